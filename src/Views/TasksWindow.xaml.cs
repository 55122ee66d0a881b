/*
 * Drawer window listing the download/import tasks held in the static DownloadTaskService.Tasks
 * collection, with pause, resume, delete and reveal per task. Each button finds its task through
 * the element's Tag, calls the service, then refreshes the empty-list hint.
 */
using Microsoft.Win32;
using System;
using System.Windows;
using ObbeLix.Client.Services;

namespace ObbeLix.Client.Views;

/// <summary>下载/导入任务列表窗口（右侧抽屉）。</summary>
public partial class TasksWindow : Window
{
    private readonly RightDock _dock;

    public TasksWindow()
    {
        InitializeComponent();
        _dock = new RightDock(this, 360);
        _dock.Attach();
        // Drops completed entries whose file is gone before binding, so the list opens without
        // stale rows.
        DownloadTaskService.PurgeCompletedWithoutFile();
        List.ItemsSource = DownloadTaskService.Tasks;
        DownloadTaskService.Tasks.CollectionChanged += OnTasksChanged;
        UpdateEmpty();
    }

    private void OnTasksChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // Invoke runs the refresh on the UI thread whichever thread changed the collection.
        Dispatcher.Invoke(UpdateEmpty);
    }

    private void UpdateEmpty()
    {
        TxtEmpty.Visibility = DownloadTaskService.Tasks.Count == 0
            ? Visibility.Visible : Visibility.Collapsed;
    }

    private void PauseResume_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not DownloadTask task) return;
        if (task.IsActive) DownloadTaskService.Pause(task);
        else DownloadTaskService.Resume(task);
        UpdateEmpty();
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not DownloadTask task) return;
        if (!DarkDialog.ShowConfirm($"删除任务「{task.Name}」？\n\n正在下载的任务会被取消，未完成的部分文件会被删除。", "删除任务")) return;
        DownloadTaskService.Remove(task);
        UpdateEmpty();
    }

    private void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not DownloadTask task) return;
        if (!DownloadTaskService.RevealInExplorer(task))
        {
            // When the file can't be revealed, the entry is taken out of the collection directly
            // rather than through DownloadTaskService.Remove.
            DownloadTaskService.Tasks.Remove(task);
            UpdateEmpty();
            DarkDialog.ShowInfo($"文件已不存在，已从任务列表清除。\n\n{task.FinalPath}", "打开目录");
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    protected override void OnClosed(EventArgs e)
    {
        // Tasks outlives this window, so without unsubscribing the static collection would keep
        // the closed window referenced and keep calling its handler.
        DownloadTaskService.Tasks.CollectionChanged -= OnTasksChanged;
        base.OnClosed(e);
    }
}
