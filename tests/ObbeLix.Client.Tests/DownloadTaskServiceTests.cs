using ObbeLix.Client.Services;

namespace ObbeLix.Client.Tests;

public class DownloadTaskServiceTests
{
    [Fact]
    public void RemoveDeletesPausedPartAndLeavesARunningOneToItsDownload()
    {
        using var dir = new TestDir();
        var paused = DownloadTaskService.GetOrAdd("rm-paused", "v1");
        paused.PartPath = dir.File("a.ggmz.part", "x");
        paused.Status = "已暂停";
        DownloadTaskService.Remove(paused);
        Assert.False(File.Exists(paused.PartPath));
        Assert.DoesNotContain(paused, DownloadTaskService.Tasks);

        // A running download is cancelled; its own loop deletes the .part and drops the task.
        var running = DownloadTaskService.GetOrAdd("rm-running", "v2");
        running.PartPath = dir.File("b.ggmz.part", "x");
        running.Status = "下载中";
        running.Cts = new CancellationTokenSource();
        DownloadTaskService.Remove(running);
        Assert.True(running.DeleteRequested && running.Cts.IsCancellationRequested);
        Assert.True(File.Exists(running.PartPath));
        DownloadTaskService.Tasks.Remove(running);
    }

    [Fact]
    public void PurgeDropsFinishedTaskWhoseFileIsGone()
    {
        using var dir = new TestDir();
        var gone = DownloadTaskService.GetOrAdd("purge-gone", "v1");
        gone.Status = "已完成";
        gone.FinalPath = Path.Combine(dir.Path, "gone.ggmz");
        var kept = DownloadTaskService.GetOrAdd("purge-kept", "v2");
        kept.Status = "已完成";
        kept.FinalPath = dir.File("kept.ggmz", "x");
        // Finished but not renamed (target busy): the whole file is still the .part.
        var unrenamed = DownloadTaskService.GetOrAdd("purge-part", "v3");
        unrenamed.Status = "已完成";
        unrenamed.PartPath = dir.File("part.ggmz.part", "x");

        DownloadTaskService.PurgeCompletedWithoutFile();
        Assert.DoesNotContain(gone, DownloadTaskService.Tasks);
        Assert.Contains(kept, DownloadTaskService.Tasks);
        Assert.Contains(unrenamed, DownloadTaskService.Tasks);
        DownloadTaskService.Tasks.Remove(kept);
        DownloadTaskService.Tasks.Remove(unrenamed);
    }
}
