/*
 * Runs the queued issue fixes for the creator window one at a time and reports whether the version
 * is clean afterwards. It takes a snapshot of `_pendingIssues` and clears it. Each item is a title
 * paired with an async action that returns success. Fixing stops at the first failure, and the
 * unrun items go back into the queue. In interactive mode a progress dialog is shown and the
 * window is disabled while fixes run. After a full success the resolver root is reset and the
 * version is re-analysed.
 */
using System.Collections.Concurrent;
using ObbeLix.Client.Paradox;
using System.Windows;
using System.Net.Http;
using Microsoft.Win32;
using ObbeLix.Client.Services;
using ObbeLix.Client.ViewModels;

namespace ObbeLix.Client.Views;

public partial class CreatorWindow
{
    private async Task<bool> RunFixesAsync(bool interactive)
    {
        // With nothing queued this counts as success, and the UI and watchdog are left untouched.
        if (_pendingIssues.Count == 0) return true;
        _fixing = true;
        BtnFixIssues.IsEnabled = false;
        // 修复期间独占，停止看门狗，防止自动重试干扰造成按钮/标记纠缠
        EmbeddedServer.StopWatchdog();
        // The queue is snapshotted and cleared first, so an action or the later re-analysis can
        // add issues without changing the list being iterated.
        var queue = _pendingIssues.ToList();
        _pendingIssues.Clear();

        // 进度窗口；自动模式不弹窗

        ProgressDialog? progressWin = null;

        if (interactive) {
            progressWin = new ProgressDialog("正在自动修复") { Owner = this };
            progressWin.SetStatus($"共 {queue.Count} 项问题");
            progressWin.Show();
            IsEnabled = false;   // 修复期间锁定 UI，防止绑定刷新覆盖按钮状态
        }

        var failed = false;
        try
        {
            for (int i = 0; i < queue.Count; i++)
            {
                var (title, action) = queue[i];
                progressWin?.SetStatus($"正在修复（{i + 1}/{queue.Count}）：{title}");
                progressWin?.Append($"▶ {title}");
                AppendValidateLog($"▶ 正在修复：{title}", "");
                bool ok;
                // An exception thrown by an action is logged and treated as a failed fix, so the
                // loop never exits through it.
                try { ok = await action(); }
                catch (Exception ex) { ok = false; AppendValidateLog($"❌ 修复异常：{ex.Message}", ""); }
                if (!ok)
                {
                    progressWin?.Append($"❌ 修复失败：{title}");
                    AppendValidateLog($"❌ 修复失败：{title}", "");
                    progressWin?.Finish($"❌ 修复失败：{title}");
                    failed = true;
                    // Stop at the first failure; the failed item and the rest of the snapshot are
                    // not run and are put back into _pendingIssues.
                    for (int j = i; j < queue.Count; j++) _pendingIssues.Add(queue[j]);
                    break;
                }
                progressWin?.Append($"✅ 已修复：{title}");
            }
            if (!failed) {
                progressWin?.SetStatus("✅ 全部问题已修复");
            }
        }
        finally
        {
            // This runs even if the loop throws, so the window and button are always re-enabled.
            if (interactive) {
                IsEnabled = true;
            }
            _fixing = false;
            BtnFixIssues.IsEnabled = true;
        }

        // On failure the progress dialog is not closed here and keeps showing its Finish message.
        if (failed) return false;
        await Task.Delay(interactive ? 700 : 0);   // 展示结果后再关闭，自动模式不停顿
        progressWin?.Close();
        AppendValidateLog("✅ 全部问题已修复", "");
        // 修复可能新落盘 descriptor，重新设置解析根
        EmbeddedServer.SetRoot(_versionRoot);
        await AnalyzeVersionAsync();           // 重新校验，确认问题是否真正消除
        // The result reflects whatever the re-analysis leaves in `_pendingIssues`, not just
        // whether each action returned true.
        return _pendingIssues.Count == 0;
    }
}
