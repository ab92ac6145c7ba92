/*
 * Card for a single repair issue. IssueCard holds an optional badge-click callback and binds to an
 * IssueCardViewModel, which turns the issue's kind, severity and reason codes into accent brushes,
 * a type label, a readable description and badge text. IssueRowItem in the group card reuses the
 * same view model without a badge action.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using WorkBuddyRepair.Models;

namespace WorkBuddyRepair.UI
{
    public partial class IssueCard : UserControl
    {
        /// <summary>
        /// Null when the card has no badge action; clicks then do nothing, and the view model shows
        /// an arrow cursor instead of a hand.
        /// </summary>
        private readonly Action _onBadgeClick;

        public IssueCard(RepairIssue issue, Action onBadgeClick = null)
        {
            _onBadgeClick = onBadgeClick;
            // The view model is assigned before InitializeComponent builds the XAML, so the
            // bindings find it from the start.
            DataContext = new IssueCardViewModel(issue, onBadgeClick != null);
            InitializeComponent();
        }

        private void OnBadgeClick(object sender, MouseButtonEventArgs e)
        {
            _onBadgeClick?.Invoke();
        }
    }

    internal class IssueCardViewModel
    {
        private readonly RepairIssue _issue;

        public IssueCardViewModel(RepairIssue issue, bool hasBadgeAction)
        {
            _issue = issue;
            // Fatal issues get one accent color, and every other severity gets the second.
            var rawColor = issue.Severity == "fatal" ? "#F44336" : "#FF9800";
            var color = (Color)ColorConverter.ConvertFromString(rawColor);
            AccentBrush = new SolidColorBrush(color);
            // Same color at alpha 30 of 255, about 12% opacity, for the badge background.
            BadgeBgBrush = new SolidColorBrush(Color.FromArgb(30, color.R, color.G, color.B));
            BadgeCursor = hasBadgeAction ? Cursors.Hand : Cursors.Arrow;
        }

        public SolidColorBrush AccentBrush { get; }
        public SolidColorBrush BadgeBgBrush { get; }
        public Cursor BadgeCursor { get; }

        public string TypeLabel
        {
            get
            {
                switch (_issue.Kind)
                {
                    case IssueKind.NullDevice: return "Null 设备异常";
                    // Directory issues are told apart by KindStr; an unrecognised or null value
                    // falls to the generic directory label.
                    case IssueKind.DirInaccessible:
                        switch (_issue.KindStr)
                        {
                            case "workbuddy-app": return "应用数据目录";
                            case "workbuddy-root": return "配置目录";
                            case "workbuddy-logs": return "日志目录";
                            case "claw-workspace": return "工作区目录";
                            case "workbuddy-db": return "数据库文件";
                            default: return "目录异常";
                        }
                    case IssueKind.DiskSpace: return "磁盘空间";
                    case IssueKind.Network: return "网络连接";
                    case IssueKind.AsarUnpacked: return "安装文件损坏";
                    case IssueKind.NonAsciiPath: return "用户名路径异常";
                    default: return "其他";
                }
            }
        }

        public string Description => HumanizeReason(_issue);
        public string IssuePath => _issue.Path;
        /// <summary>
        /// AsarUnpacked always shows the reinstall label whatever its severity; other kinds show
        /// the fatal or the advisory label.
        /// </summary>
        public string BadgeText => _issue.Kind == IssueKind.AsarUnpacked ? "立即重装" : (_issue.Severity == "fatal" ? "需要修复" : "建议修复");

        /// <summary>
        /// Reasons are checked in order, and the first one that matches any pattern sets the text.
        /// Within one reason the tests run top to bottom, so a reason containing both
        /// "mkdir-failed" and "EACCES" gets the uncreatable-directory message. The first three
        /// tests are exact or prefix matches, the rest substring matches. With no matching reason,
        /// including an empty list, the generic needs-repair text is returned.
        /// </summary>
        private static string HumanizeReason(RepairIssue issue)
        {
            foreach (var r in issue.Reasons)
            {
                if (r == "unpacked-dir-missing") return "安装包解压目录缺失，请重新安装 WorkBuddy";
                if (r.StartsWith("missing-binary:")) return "关键组件文件缺失，请重新安装 WorkBuddy";
                if (r.StartsWith("missing-config:")) return "关键配置文件缺失，请重新安装 WorkBuddy";
                if (r.Contains("disk-space-critical")) return ParseDiskMsg(r, true);
                if (r.Contains("disk-space-low")) return ParseDiskMsg(r, false);
                if (r.Contains("null-device-missing")) return "Null 设备注册表被删除 (通常由火绒「系统优化」导致)";
                if (r.Contains("null-device-disabled")) return "Null 设备被禁用，需要重新启用";
                if (r.Contains("null-device-start-missing") || r.Contains("null-device-type-missing")) return "Null 设备注册表不完整";
                if (r.Contains("missing-and-uncreatable") || r.Contains("mkdir-failed")) return "目录不存在且无法创建";
                if (r.Contains("write-probe-failed") || r.Contains("EACCES")) return "当前用户无写入权限";
                if (r.Contains("owner-missing-rw")) return "缺少读写权限";
                if (r.Contains("userprofile-non-ascii") || r.Contains("8dot3-unavailable"))
                    return "用户名含中文且系统 8.3 短路径不可用，WorkBuddy 无法启动";
                if (r.Contains("shortcut-needs-launcher")) return "需将快捷方式指向 launcher.exe 以绕过启动 crash";
                if (r.Contains("launcher-not-found")) return "未找到 launcher.exe，请重新安装 WorkBuddy";
            }
            return "需要修复";
        }

        private static string ParseDiskMsg(string reason, bool critical)
        {
            // Pulls the number between "free=" and the first "MB". For "disk-space-low
            // free=320MB", freeIdx is 15 and mbIdx 23, so the substring from 20 with length 3 is
            // "320". If either marker is absent, "MB" comes first, or the text is not an integer,
            // the message without a figure is used.
            var freeIdx = reason.IndexOf("free=", StringComparison.Ordinal);
            var mbIdx = reason.IndexOf("MB", StringComparison.Ordinal);
            if (freeIdx >= 0 && mbIdx > freeIdx && int.TryParse(reason.Substring(freeIdx + 5, mbIdx - freeIdx - 5), out var mb))
            {
                return critical
                    ? $"可用空间仅 {mb} MB，WorkBuddy 无法正常启动，请清理磁盘后重试"
                    : $"可用空间 {mb} MB（建议 ≥ 500 MB），清理后可获得更稳定的体验";
            }
            return critical
                ? "磁盘可用空间严重不足，WorkBuddy 无法正常启动"
                : "磁盘可用空间偏低，建议清理后再使用";
        }
    }
}
