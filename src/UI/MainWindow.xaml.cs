/*
 * Drives a repair window that scans the machine for startup problems, shows them, runs an elevated
 * batch repair and then either relaunches the main app or asks for a reboot. The constructor
 * starts a background scan whose results are merged with the issues handed in through the context;
 * the window stays hidden until that finishes and the app exits silently if nothing was found.
 * Every screen change goes through SetPhase, which redraws banner, content and footer from the
 * shared fields _phase, _issues, _requiresReboot and _failureMessage. Background work always
 * marshals back through the Dispatcher before touching those fields or any control.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Newtonsoft.Json;
using WorkBuddyRepair.Models;
using WorkBuddyRepair.Repair;
using WorkBuddyRepair.Scanners;
using WorkBuddyRepair.Logger;

namespace WorkBuddyRepair.UI
{
    public partial class MainWindow : Window
    {
        private readonly RepairContext _context;
        /// <summary>
        /// Current issue list shown in the UI; it starts as the context issues and is replaced once
        /// after the startup scan and again after a successful repair.
        /// </summary>
        private RepairIssue[] _issues;
        /// <summary>
        /// Read by all three Update methods and by OnPrimaryClick, so it must be set through
        /// SetPhase to keep the screen and button behaviour in step.
        /// </summary>
        private RepairPhase _phase;
        /// <summary>
        /// Copied from the repair result on success; it switches the success screen to the reboot
        /// variant and blocks any relaunch.
        /// </summary>
        private bool _requiresReboot;
        /// <summary>
        /// True after a successful repair when the issue list held a non-ASCII path issue; it
        /// selects launcher.exe over the main exe and labels the relaunch telemetry.
        /// </summary>
        private bool _nonAsciiWasFixed;
        /// <summary>
        /// Holds the pending auto-relaunch timer so a newer repair or closing the window can cancel
        /// it.
        /// </summary>
        private CancellationTokenSource _relaunchCts;
        /// <summary>
        /// Error text from a failed repair; the special value "uac-disabled-not-admin" selects a
        /// dedicated banner and message instead of showing the raw text.
        /// </summary>
        private string _failureMessage;

        /// <summary>
        /// True when at least one issue can go to the elevated batch; this picks between the repair
        /// and reinstall paths. A list holding only a non-ASCII path issue still counts, although
        /// DoRepair later keeps that kind out of the batch.
        /// </summary>
        private bool HasActionableIssues => _issues.Any(IsBatchFixable);

        /// <summary>
        /// Disk space, network and unpacked-archive issues are excluded because the batch repair
        /// cannot fix them; every other kind counts as fixable.
        /// </summary>
        private static bool IsBatchFixable(RepairIssue i) =>
            i.Kind != IssueKind.DiskSpace
            && i.Kind != IssueKind.Network
            && i.Kind != IssueKind.AsarUnpacked;

        public MainWindow(RepairContext context)
        {
            _context = context;
            // Seeded from the context so HasActionableIssues and the Update methods have a valid
            // list before the background scan replaces it.
            _issues = context.Issues;

            InitializeComponent();

            // The scan runs off the UI thread; the window is only shown once results come back
            // through the Dispatcher.
            Task.Run(() => RunScanAndMaybeShow());
        }

        /// <summary>
        /// Runs three scanners in sequence, merges their findings after the context issues, then
        /// applies the result on the UI thread. It either shuts the app down when both lists are
        /// empty or shows the window in the Idle phase.
        /// </summary>
        private void RunScanAndMaybeShow()
        {
            AuditLogger.Info("model.scan.start");

            RepairIssue[] merged;
            var scanned = new List<RepairIssue>();
            try
            {
                // The unprivileged probe is used here; the post-repair rescan in DoRepair uses the
                // privileged one.
                var nd = NullDeviceScanner.Scan(probeWithPrivilege: false);
                if (nd != null) scanned.Add(nd);

                scanned.AddRange(DirectoryScanner.ScanAll(isPostRepairVerify: false));

                var ai = AppIntegrityScanner.Scan();
                if (ai != null) scanned.Add(ai);

                merged = MergeIssues(_context.Issues, scanned.ToArray());
            }
            catch (Exception ex)
            {
                AuditLogger.Error("model.scan.exception: " + ex.GetType().Name + ": " + ex.Message);
                // If a scanner throws, the issues found by the scanners before it are still merged
                // with the context issues.
                merged = MergeIssues(_context.Issues, scanned.ToArray());
            }

            // All field and UI updates happen inside this dispatcher callback, because the scan
            // above ran on a pool thread.
            Dispatcher.InvokeAsync(() =>
            {
                _issues = merged;

                AuditLogger.Info("model.scan.done", new
                {
                    total = _issues.Length,
                    fatal = _issues.Count(i => i.Severity == "fatal"),
                });

                foreach (var i in _issues)
                {
                    AuditLogger.Info("model.scan.issue: kind=" + i.KindStr
                        + " severity=" + i.Severity
                        + " path=" + i.Path
                        + " reasons=[" + string.Join("|", i.Reasons) + "]");
                }

                // Telemetry records only fatal issues, one entry per issue, including duplicates
                // of the same kind.
                foreach (var f in _issues.Where(i => i.Severity == "fatal"))
                {
                    TelemetryWriter.RecordIssueFound(f.KindStr);
                }

                // Both lists must be empty before exiting. The scan result already includes the
                // context issues, so this is a guard rather than a second condition.
                if (_issues.Length == 0 && _context.Issues.Length == 0)
                {
                    AuditLogger.Info("model.scan.clean: no issues, exiting silently");
                    // The logger is shut down before the application, so the final log line is
                    // written before the process ends.
                    AuditLogger.Shutdown();
                    Application.Current.Shutdown();
                    return;
                }

                this.Show();
                SetPhase(RepairPhase.Idle);
            });
        }

        /// <summary>
        /// Deduplicates by the key KindStr + ":" + Path, keeping the first occurrence, so context
        /// issues win over scanned ones with the same key. For example, a context issue
        /// "DirInaccessible:C:\a" and a scanned one with the same key give a single entry, the
        /// context one, while a scanned "DirInaccessible:C:\b" is appended after all context
        /// issues.
        /// </summary>
        private static RepairIssue[] MergeIssues(RepairIssue[] contextIssues, RepairIssue[] scanned)
        {
            var keySet = new HashSet<string>();
            var result = new List<RepairIssue>();

            foreach (var i in contextIssues)
            {
                var key = i.KindStr + ":" + i.Path;
                if (keySet.Add(key)) result.Add(i);
            }

            foreach (var i in scanned)
            {
                var key = i.KindStr + ":" + i.Path;
                if (keySet.Add(key)) result.Add(i);
            }

            return result.ToArray();
        }

        private void SetPhase(RepairPhase phase)
        {
            _phase = phase;
            UpdateBanner();
            UpdateContent();
            UpdateFooter();
        }

        /// <summary>
        /// Picks the colours, icon and texts for the current phase; every branch assigns all five
        /// locals, which the definite-assignment rule requires before they are used below.
        /// </summary>
        private void UpdateBanner()
        {
            string bgColor, dotColor, iconText, title, subtitle;

            switch (_phase)
            {
                case RepairPhase.Scanning:
                    bgColor = "#FFF3E0"; dotColor = "#FF9800"; iconText = "…";
                    title = "正在检测启动环境...";
                    subtitle = "请稍候...";
                    break;

                case RepairPhase.Idle:
                    if (_issues.Length == 0)
                    {
                        bgColor = "#E8F5E9"; dotColor = "#4CAF50"; iconText = "✓";
                        title = "WorkBuddy 启动环境正常";
                        subtitle = "未发现需要修复的问题。";
                    }
                    else
                    {
                        bgColor = "#FFF3E0"; dotColor = "#FF9800"; iconText = "!";
                        title = "检测到环境异常，WorkBuddy 无法启动";
                        // When nothing is batch-fixable the subtitle points to the reinstall
                        // button; otherwise it warns that the repair asks for admin rights,
                        // matching the button UpdateFooter shows.
                        subtitle = !HasActionableIssues
                            ? $"共发现 {_issues.Length} 项问题。请点击「立即重装」重新安装 WorkBuddy。"
                            : $"共发现 {_issues.Length} 项问题。点击「立即修复」将请求管理员权限进行修复。";
                    }
                    break;

                case RepairPhase.Repairing:
                    bgColor = "#E3F2FD"; dotColor = "#2196F3"; iconText = "⚙";
                    title = "正在修复...";
                    subtitle = "请在弹出的 UAC 对话框中点击「是」以授权。";
                    break;

                case RepairPhase.Success:
                    if (_requiresReboot)
                    {
                        bgColor = "#E8F5E9"; dotColor = "#4CAF50"; iconText = "✓";
                        title = "修复完成 - 需要重启电脑";
                        subtitle = "Null 设备已修复。重启后 WorkBuddy 即可正常启动。";
                    }
                    else
                    {
                        bgColor = "#E8F5E9"; dotColor = "#4CAF50"; iconText = "✓";
                        title = "修复完成";
                        subtitle = "环境异常已修复，WorkBuddy 即将重新启动。";
                    }
                    break;

                case RepairPhase.Failure:
                    if (_failureMessage == "uac-disabled-not-admin")
                    {
                        bgColor = "#FFEBEE"; dotColor = "#F44336"; iconText = "✕";
                        title = "自动修复失败";
                        subtitle = "当前系统已禁用 UAC，无法自动提权。请将下方命令发送给管理员执行。";
                    }
                    else
                    {
                        bgColor = "#FFEBEE"; dotColor = "#F44336"; iconText = "✕";
                        title = "自动修复失败";
                        subtitle = "请复制下方命令，在管理员 CMD 中手动执行。";
                    }
                    break;

                case RepairPhase.Cancelled:
                    bgColor = "#FFF3E0"; dotColor = "#FF9800"; iconText = "!";
                    title = "修复未完成";
                    subtitle = "您取消了管理员授权。可以点击「重新修复」再次尝试。";
                    break;

                default:
                    bgColor = "#FFF3E0"; dotColor = "#FF9800"; iconText = "!";
                    title = "WorkBuddy 启动修复"; subtitle = "";
                    break;
            }

            // Hex strings are parsed into new brushes on every call; ConvertFromString returns
            // object, hence the cast to Color.
            BannerPanel.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(bgColor));
            BannerEllipse.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString(dotColor));
            BannerIconText.Text = iconText;
            BannerTitle.Text = title;
            BannerSubtitle.Text = subtitle;
        }

        /// <summary>
        /// Collapses all four content panels first so exactly one, or none for an unhandled phase,
        /// is visible afterwards.
        /// </summary>
        private void UpdateContent()
        {
            IssueScrollViewer.Visibility = Visibility.Collapsed;
            ProgressPanel.Visibility = Visibility.Collapsed;
            CenterMessagePanel.Visibility = Visibility.Collapsed;
            ManualFixPanel.Visibility = Visibility.Collapsed;

            switch (_phase)
            {
                case RepairPhase.Scanning:
                    ProgressLabel.Text = "正在检测启动环境...";
                    ProgressPanel.Visibility = Visibility.Visible;
                    break;

                case RepairPhase.Idle:
                    if (_issues.Length == 0)
                    {
                        CenterMessage.Text = "所有检测项均已通过，WorkBuddy 可以正常启动。";
                        CenterMessage.Foreground = (Brush)FindResource("SuccessBrush");
                        CenterMessagePanel.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        BuildIssueCards();
                        IssueScrollViewer.Visibility = Visibility.Visible;
                    }
                    break;

                case RepairPhase.Cancelled:
                    // The cancelled screen shows the same cards as Idle, so the user can retry
                    // from the same list.
                    BuildIssueCards();
                    IssueScrollViewer.Visibility = Visibility.Visible;
                    break;

                case RepairPhase.Repairing:
                    ProgressLabel.Text = "正在执行修复操作，请勿关闭窗口...";
                    ProgressPanel.Visibility = Visibility.Visible;
                    break;

                case RepairPhase.Success:
                    CenterMessage.Text = _requiresReboot
                        ? "修复已完成。\n\n请重启电脑后再启动 WorkBuddy。"
                        : "修复已完成。\n\nWorkBuddy 正在重新启动...";
                    CenterMessage.Foreground = (Brush)FindResource("SuccessBrush");
                    CenterMessagePanel.Visibility = Visibility.Visible;
                    break;

                case RepairPhase.Failure:
                    ErrorMessageBox.Text = _failureMessage == "uac-disabled-not-admin"
                        ? "系统 UAC（用户账户控制）已被禁用，修复工具无法自动获取管理员权限。请将下方命令复制后发送给管理员，由管理员在 CMD（管理员模式）中执行。"
                        : (_failureMessage ?? "未知错误");
                    // The manual command is built from the whole current list, not only from the
                    // kinds that were sent to the batch.
                    ManualCommandBox.Text = RepairExecutor.GetManualFixCommand(_issues);
                    ManualFixPanel.Visibility = Visibility.Visible;
                    break;
            }
        }

        /// <summary>
        /// Cards appear in a fixed order: one card per null-device issue, then all
        /// inaccessible-directory issues collected into a single group card, then one card per
        /// remaining issue. The panel is cleared first, so rebuilding after a cancel does not
        /// duplicate cards.
        /// </summary>
        private void BuildIssueCards()
        {
            IssueListPanel.Children.Clear();

            var nullDevIssues = _issues.Where(i => i.Kind == IssueKind.NullDevice).ToArray();
            var dirIssues = _issues.Where(i => i.Kind == IssueKind.DirInaccessible).ToArray();
            var otherIssues = _issues.Where(i => i.Kind != IssueKind.DirInaccessible && i.Kind != IssueKind.NullDevice).ToArray();

            foreach (var issue in nullDevIssues)
            {
                IssueListPanel.Children.Add(new IssueCard(issue, null));
                IssueListPanel.Children.Add(MakeSpacer());
            }

            if (dirIssues.Length > 0)
            {
                IssueListPanel.Children.Add(new IssueGroupCard("目录异常", dirIssues));
                IssueListPanel.Children.Add(MakeSpacer());
            }

            foreach (var issue in otherIssues)
            {
                // Only unpacked-archive issues get an extra action, which opens the reinstall page
                // the same way the footer reinstall button does.
                Action extraAction = issue.Kind == IssueKind.AsarUnpacked
                    ? () => OnReinstallClick(null, null)
                    : null;
                IssueListPanel.Children.Add(new IssueCard(issue, extraAction));
                IssueListPanel.Children.Add(MakeSpacer());
            }
        }

        private static UIElement MakeSpacer()
        {
            // Fixed 10-unit gap added after every card, including the last one.
            return new Rectangle { Height = 10 };
        }

        private void UpdateFooter()
        {
            // The secondary button is hidden by default, so only phases that set it visible show
            // it.
            SecondaryButton.Visibility = Visibility.Collapsed;

            switch (_phase)
            {
                case RepairPhase.Scanning:
                    PrimaryButton.Content = "检测中...";
                    PrimaryButton.IsEnabled = false;
                    PrimaryButton.Style = (Style)FindResource("NeutralButton");
                    break;

                case RepairPhase.Idle:
                    if (_issues.Length == 0)
                    {
                        PrimaryButton.Content = "完成";
                        PrimaryButton.IsEnabled = true;
                        PrimaryButton.Style = (Style)FindResource("SuccessButton");
                        // With no issues the method breaks here, before the secondary button is
                        // made visible, so only the single done button appears.
                        break;
                    }
                    if (HasActionableIssues)
                    {
                        PrimaryButton.Content = "立即修复";
                        PrimaryButton.IsEnabled = true;
                        PrimaryButton.Style = (Style)FindResource("PrimaryButton");
                    }
                    else
                    {
                        PrimaryButton.Content = "立即重装";
                        PrimaryButton.IsEnabled = true;
                        PrimaryButton.Style = (Style)FindResource("DangerButton");
                    }
                    SecondaryButton.Content = "稍后再说";
                    SecondaryButton.Visibility = Visibility.Visible;
                    break;

                case RepairPhase.Repairing:
                    PrimaryButton.Content = "修复中...";
                    PrimaryButton.IsEnabled = false;
                    PrimaryButton.Style = (Style)FindResource("NeutralButton");
                    break;

                case RepairPhase.Success:
                    if (_requiresReboot)
                    {
                        PrimaryButton.Content = "立即重启";
                        PrimaryButton.IsEnabled = true;
                        PrimaryButton.Style = (Style)FindResource("SuccessButton");
                        SecondaryButton.Content = "稍后重启";
                        SecondaryButton.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        PrimaryButton.Content = "完成";
                        PrimaryButton.IsEnabled = true;
                        PrimaryButton.Style = (Style)FindResource("SuccessButton");
                    }
                    break;

                case RepairPhase.Failure:
                    PrimaryButton.Content = "退出";
                    PrimaryButton.IsEnabled = true;
                    PrimaryButton.Style = (Style)FindResource("NeutralButton");
                    break;

                case RepairPhase.Cancelled:
                    PrimaryButton.Content = "重新修复";
                    PrimaryButton.IsEnabled = true;
                    PrimaryButton.Style = (Style)FindResource("PrimaryButton");
                    SecondaryButton.Content = "退出";
                    SecondaryButton.Visibility = Visibility.Visible;
                    break;
            }
        }

        /// <summary>
        /// Phases without a case, Scanning and Repairing, do nothing here; UpdateFooter also
        /// disables the button in those phases.
        /// </summary>
        private void OnPrimaryClick(object sender, RoutedEventArgs e)
        {
            switch (_phase)
            {
                case RepairPhase.Idle:
                    if (_issues.Length == 0) { this.Close(); return; }
                    if (HasActionableIssues) DoRepair();
                    else OnReinstallClick(sender, e);
                    break;
                case RepairPhase.Cancelled:
                    if (HasActionableIssues) DoRepair();
                    else OnReinstallClick(sender, e);
                    break;
                case RepairPhase.Success:
                    if (_requiresReboot) DoReboot();
                    else { MaybeRelaunchMainApp(); this.Close(); }
                    break;
                case RepairPhase.Failure:
                    this.Close();
                    break;
            }
        }

        /// <summary>
        /// Every use of the secondary button (later, reboot later, exit) just closes the window,
        /// which ends the application in OnClosed.
        /// </summary>
        private void OnSecondaryClick(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void OnCopyClick(object sender, RoutedEventArgs e)
        {
            var cmd = RepairExecutor.GetManualFixCommand(_issues);
            Clipboard.SetText(cmd);
            AuditLogger.Info("copy.manualfix");

            // The original content is captured so it can be restored; the foreground is reset to
            // the TextSecondaryBrush resource instead of its previous value.
            var original = CopyButton.Content;
            CopyButton.Content = "✓ 已复制到剪贴板";
            CopyButton.Foreground = (Brush)FindResource("SuccessBrush");

            Task.Delay(2000).ContinueWith(_ =>
            {
                // Skips the restore if the dispatcher is already shutting down, so no work is
                // queued on a dying UI thread.
                if (!Dispatcher.HasShutdownStarted)
                {
                    Dispatcher.InvokeAsync(() =>
                    {
                        CopyButton.Content = original;
                        CopyButton.Foreground = (Brush)FindResource("TextSecondaryBrush");
                    });
                }
            });
        }

        /// <summary>
        /// Opens a prefilled mail draft through the shell, with subject and body percent-escaped
        /// for the URI. If the shell cannot start it, the download page is opened instead and a
        /// second failure is swallowed.
        /// </summary>
        private void OnFeedbackClick(object sender, RoutedEventArgs e)
        {
            try
            {
                var subject = Uri.EscapeDataString("WorkBuddy startup repair feedback");
                var body = Uri.EscapeDataString(
                    $"OS: {Environment.OSVersion}\nIssues: {_issues.Length}\nReason: {_context.Reason}");
                Process.Start(new ProcessStartInfo
                {
                    FileName = $"mailto:feedback@support.example?subject={subject}&body={body}",
                    UseShellExecute = true,
                });
            }
            catch
            {
                try
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = "https://download.example/work/",
                        UseShellExecute = true,
                    });
                }
                catch { }
            }
        }

        /// <summary>
        /// Opens the download page with the default handler; a failure is only logged and nothing
        /// changes on screen. Issue cards call it with null arguments, which it does not read.
        /// </summary>
        private void OnReinstallClick(object sender, RoutedEventArgs e)
        {
            AuditLogger.Info("ui.reinstall.opened");
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = "https://download.example/work/",
                    UseShellExecute = true,
                });
            }
            catch (Exception ex)
            {
                AuditLogger.Error("ui.reinstall.failed", new { error = ex.Message });
            }
        }

        /// <summary>
        /// Switches to Repairing at once, runs the batch on a pool thread, then applies the result
        /// on the UI thread. A user cancel is checked before success, so a cancelled run never
        /// counts as a failure.
        /// </summary>
        private void DoRepair()
        {
            SetPhase(RepairPhase.Repairing);
            // The measured cost covers the batch call only, since it is read before the rescan
            // starts.
            var repairStopwatch = Stopwatch.StartNew();

            Task.Run(() =>
            {
                // Non-ASCII path issues are never sent to the elevated batch, nor are the disk space,
                // network and unpacked-archive issues it cannot fix. If no issue is left for it,
                // repair counts as an immediate success with no UAC prompt.
                var elevatedIssues = _issues.Where(i => i.Kind != IssueKind.NonAsciiPath && IsBatchFixable(i)).ToArray();
                RepairResult result;
                if (elevatedIssues.Length > 0)
                {
                    result = RepairExecutor.RunBatch(elevatedIssues);
                }
                else
                {
                    result = new RepairResult { Success = true, UserCancelled = false, RequiresReboot = false };
                }
                var costMs = repairStopwatch.ElapsedMilliseconds;

                Dispatcher.InvokeAsync(() =>
                {
                    if (result.UserCancelled)
                    {
                        // Telemetry walks the list from before the repair, so each fatal issue
                        // gets one result entry.
                        foreach (var fatal in _issues.Where(i => i.Severity == "fatal"))
                        {
                            TelemetryWriter.RecordRepairResult(fatal.KindStr, false, costMs, "user-cancelled");
                        }
                        SetPhase(RepairPhase.Cancelled);
                    }
                    else if (result.Success)
                    {
                        // Both flags are set before the rescan and SetPhase, because UpdateBanner,
                        // UpdateContent and MaybeRelaunchMainApp read them.
                        _requiresReboot = result.RequiresReboot;
                        _nonAsciiWasFixed = _issues.Any(i => i.Kind == IssueKind.NonAsciiPath);

                        foreach (var fatal in _issues.Where(i => i.Severity == "fatal"))
                        {
                            TelemetryWriter.RecordRepairResult(fatal.KindStr, true, costMs, null);
                        }

                        // 重新扫描并合并，保留未修复项
                        var rescan = new List<RepairIssue>();
                        // The rescan runs inside the dispatcher callback, so it occupies the UI
                        // thread until it returns.
                        var nd = NullDeviceScanner.Scan(probeWithPrivilege: true);
                        if (nd != null) rescan.Add(nd);
                        rescan.AddRange(DirectoryScanner.ScanAll(isPostRepairVerify: true));
                        var ai = AppIntegrityScanner.Scan();
                        if (ai != null) rescan.Add(ai);

                        // Context issues whose kind went to the batch are dropped, because the
                        // rescan finds them again if they are still present; kinds never attempted
                        // are kept. For example, context issues of kinds NullDevice and
                        // NonAsciiPath with only NullDevice in the batch leave NonAsciiPath in
                        // remaining.
                        var repairedKindStrs = new HashSet<string>(elevatedIssues.Select(i => i.KindStr));
                        var remaining = _context.Issues
                            .Where(i => !repairedKindStrs.Contains(i.KindStr))
                            .ToArray();

                        // Because SetPhase uses this merged list, Success is shown even if the
                        // rescan still finds problems.
                        _issues = MergeIssues(remaining, rescan.ToArray());

                        SetPhase(RepairPhase.Success);

                        // Captured before the timer starts; running instances of the relaunch
                        // target are killed only when the batch attempted a fatal issue.
                        var repairedFatal = elevatedIssues.Any(i => i.Severity == "fatal");

                        // Auto-relaunch happens only when no reboot is needed and no fatal issue
                        // remains after the rescan.
                        if (!_requiresReboot && !_issues.Any(i => i.Severity == "fatal"))
                        {
                            // Any earlier timer is cancelled before a new one replaces it, so only
                            // the latest repair can trigger a relaunch.
                            _relaunchCts?.Cancel();
                            _relaunchCts = new CancellationTokenSource();
                            var token = _relaunchCts.Token;
                            // With OnlyOnRanToCompletion a cancelled delay skips the continuation
                            // completely; the token check inside covers a cancel that arrives
                            // after the delay has finished.
                            Task.Delay(2000, token).ContinueWith(_ =>
                            {
                                if (!token.IsCancellationRequested && !Dispatcher.HasShutdownStarted)
                                {
                                    Dispatcher.InvokeAsync(() =>
                                    {
                                        MaybeRelaunchMainApp(repairedFatal);
                                        this.Close();
                                    });
                                }
                            }, TaskContinuationOptions.OnlyOnRanToCompletion);
                        }
                    }
                    else
                    {
                        // Stored before SetPhase because the banner and content both branch on
                        // this message.
                        _failureMessage = result.ErrorMessage;
                        foreach (var fatal in _issues.Where(i => i.Severity == "fatal"))
                        {
                            TelemetryWriter.RecordRepairResult(fatal.KindStr, false, costMs, result.ErrorMessage);
                        }
                        SetPhase(RepairPhase.Failure);
                    }
                });
            });
        }

        /// <summary>
        /// Starts shutdown with a 5-second restart delay under the runas verb, so Windows asks for
        /// elevation. The window closes only if the start succeeds; if it throws, including when
        /// the elevation prompt is declined, the error is logged, a message box appears and the
        /// window stays open.
        /// </summary>
        private void DoReboot()
        {
            AuditLogger.Info("reboot.initiated");
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = "shutdown",
                    Arguments = "/r /t 5 /c \"WorkBuddy repair done. Restarting in 5 seconds.\"",
                    UseShellExecute = true,
                    Verb = "runas",
                });
                this.Close();
            }
            catch (Exception ex)
            {
                AuditLogger.Error("reboot.failed", new { error = ex.Message });
                MessageBox.Show("无法自动重启。请手动重启电脑后再启动 WorkBuddy。",
                    "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Cancels a pending auto-relaunch before shutting down, so the timer cannot start the main
        /// app after the window is gone. Closing this window always ends the whole application.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            _relaunchCts?.Cancel();
            _relaunchCts?.Dispose();
            _relaunchCts = null;
            base.OnClosed(e);
            Application.Current.Shutdown();
        }

        /// <summary>
        /// Does nothing while a reboot is pending. Otherwise it looks for the target exe one and
        /// two folders above the app's base directory, optionally kills running copies of it, and
        /// starts it with a relaunch counter argument.
        /// </summary>
        private void MaybeRelaunchMainApp(bool killExisting = false)
        {
            if (_requiresReboot)
            {
                AuditLogger.Info("relaunch.skipped", new { reason = "requires-reboot" });
                return;
            }

            var baseDir = AppContext.BaseDirectory;
            string exe = null;
            // After a non-ASCII path fix the main app is started through launcher.exe, looked
            // for in the same two folders; without one the main exe is used.
            if (_nonAsciiWasFixed)
                exe = new[] { "..", System.IO.Path.Combine("..", "..") }
                    .Select(rel => System.IO.Path.GetFullPath(System.IO.Path.Combine(baseDir, rel, "launcher.exe")))
                    .FirstOrDefault(File.Exists);

            // repair 工具部署在 WorkBuddy/repair/ 下，主程序 WorkBuddy.exe 在上级目录。
            if (exe == null)
            {
                foreach (var rel in new[] { "..", System.IO.Path.Combine("..", "..") })
                {
                    var candidate = System.IO.Path.GetFullPath(System.IO.Path.Combine(baseDir, rel, "WorkBuddy.exe"));
                    if (File.Exists(candidate)) { exe = candidate; break; }
                }
            }

            if (exe == null)
            {
                AuditLogger.Warn("relaunch.exe-not-found");
                return;
            }

            try
            {
                // A missing count in the context counts as zero, so the first relaunch passes 1
                // and a context count of 2 passes 3.
                var relaunchCount = _context.RelaunchCount.GetValueOrDefault() + 1;

                if (killExisting)
                {
                    // Matches processes by the target's file name without extension, so the
                    // launcher name is used when the launcher was chosen.
                    var procs = Process.GetProcessesByName(System.IO.Path.GetFileNameWithoutExtension(exe));
                    foreach (var p in procs)
                    {
                        // Kill and wait errors are ignored so one stubborn process does not stop
                        // the relaunch; each process waits at most 3000 ms and is always disposed.
                        try { try { p.Kill(); p.WaitForExit(3000); } catch { } }
                        finally { p.Dispose(); }
                    }
                    if (procs.Length > 0)
                    {
                        AuditLogger.Info($"relaunch.killed-existing: count={procs.Length}");
                    }
                }

                // The working directory is set to the exe's folder so the started app resolves
                // relative paths from there.
                Process.Start(new ProcessStartInfo
                {
                    FileName = exe,
                    UseShellExecute = true,
                    Arguments = $"--wb-repair-relaunch {relaunchCount}",
                    WorkingDirectory = System.IO.Path.GetDirectoryName(exe),
                });
                AuditLogger.Info("relaunch.success", new { target = exe, count = relaunchCount });
                // _nonAsciiWasFixed is set when the repaired issues held a non-ASCII path issue.
                TelemetryWriter.RecordRelaunch(_nonAsciiWasFixed ? "launcher" : "workbuddy", true);
            }
            catch (Exception ex)
            {
                AuditLogger.Error("relaunch.failed", new { error = ex.Message });
                TelemetryWriter.RecordRelaunch(_nonAsciiWasFixed ? "launcher" : "workbuddy", false);
            }
        }
    }
}
