using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;

namespace ObbeLix.Client.Services;

/// <summary>后台下载任务（任务抽屉的一行）。下载本身在 PageDetailWindow 里进行，这里只存状态与控制柄。</summary>
public class DownloadTask : INotifyPropertyChanged
{
    private int _progress;
    private string _status = "";
    private string _detail = "";
    private string _finalPath = "";

    /// <summary>版本页 Id。</summary>
    public string Id { get; init; } = "";
    public string Name { get; set; } = "";
    /// <summary>0-100。</summary>
    public int Progress { get => _progress; set { _progress = value; OnPropertyChanged(); } }
    /// <summary>"下载中"、"已完成"、"已暂停"、"已取消" 或 "失败"。</summary>
    public string Status { get => _status; set { _status = value; OnPropertyChanged(); OnPropertyChanged(nameof(IsActive)); } }
    public string Detail { get => _detail; set { _detail = value; OnPropertyChanged(); } }
    public bool IsActive => Status == "下载中";
    public bool IsFast { get; set; }
    /// <summary>完成后的 .ggmz；文件仍是 .part 时为空。</summary>
    public string FinalPath { get => _finalPath; set { _finalPath = value; OnPropertyChanged(); } }
    public string PartPath { get; set; } = "";
    public CancellationTokenSource? Cts { get; set; }
    /// <summary>从 .part 现有长度继续下载。</summary>
    public Func<Task>? ResumeAsync { get; set; }
    public bool PauseRequested { get; set; }
    public bool DeleteRequested { get; set; }

    public event PropertyChangedEventHandler? PropertyChanged;

    internal void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

/// <summary>全程序共用的下载任务列表与控制（暂停、继续、删除）。列表可在任意线程改动。</summary>
public static class DownloadTaskService
{
    private static readonly object Sync = new();

    public static ObservableCollection<DownloadTask> Tasks { get; } = CreateTasks();

    private static ObservableCollection<DownloadTask> CreateTasks()
    {
        var tasks = new ObservableCollection<DownloadTask>();
        try { AllowCrossThreadBinding(tasks); } catch { /* 没有 WPF 运行时（如测试）时无需同步 */ }
        return tasks;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void AllowCrossThreadBinding(ObservableCollection<DownloadTask> tasks)
        => System.Windows.Data.BindingOperations.EnableCollectionSynchronization(tasks, Sync);

    /// <summary>同一版本只有一条任务；新的排在最前。</summary>
    public static DownloadTask GetOrAdd(string id, string name)
    {
        lock (Sync)
        {
            var task = Tasks.FirstOrDefault(t => t.Id == id);
            if (task == null)
            {
                task = new DownloadTask { Id = id };
                Tasks.Insert(0, task);
            }
            task.Name = name;
            return task;
        }
    }

    public static List<DownloadTask> OtherActive(string exceptId)
    {
        lock (Sync) return Tasks.Where(t => t.IsActive && t.Id != exceptId).ToList();
    }

    /// <summary>取消传输并保留 .part；下载循环把状态改为"已暂停"。</summary>
    public static void Pause(DownloadTask task)
    {
        if (!task.IsActive || task.Cts == null) return;
        task.PauseRequested = true;
        task.Cts.Cancel();
    }

    public static void Resume(DownloadTask task)
    {
        if (task.IsActive || task.ResumeAsync == null) return;
        _ = task.ResumeAsync();
    }

    /// <summary>下载中的任务：取消，由下载循环删除 .part 并移出列表；否则在此删除 .part 并移出。</summary>
    public static void Remove(DownloadTask task)
    {
        if (task.IsActive && task.Cts != null)
        {
            task.DeleteRequested = true;
            task.Cts.Cancel();
            return;
        }
        task.ResumeAsync = null;
        try { if (File.Exists(task.PartPath)) File.Delete(task.PartPath); } catch { }
        lock (Sync) Tasks.Remove(task);
    }

    /// <summary>去掉已完成但文件已不在的任务（改名失败时完成的文件仍是 .part）。</summary>
    public static void PurgeCompletedWithoutFile()
    {
        lock (Sync)
            foreach (var task in Tasks.Where(t => t.Status == "已完成" && !File.Exists(t.FinalPath) && !File.Exists(t.PartPath)).ToList())
                Tasks.Remove(task);
    }

    /// <summary>让列表各行重读全部属性（Cts、ResumeAsync 等不单独通知的也包括在内）。</summary>
    public static void Refresh()
    {
        lock (Sync)
            foreach (var task in Tasks) task.OnPropertyChanged("");
    }

    /// <summary>在资源管理器中选中文件（完成的文件，否则 .part）；文件都不在时返回 false。</summary>
    public static bool RevealInExplorer(DownloadTask task)
    {
        var path = File.Exists(task.FinalPath) ? task.FinalPath : File.Exists(task.PartPath) ? task.PartPath : null;
        if (path == null) return false;
        try { Process.Start("explorer.exe", $"/select,\"{path}\""); } catch { }
        return true;
    }
}
