using System;

namespace WorkBuddyRepair.Models
{
    /// <summary>
    /// 主程序启动失败时交给修复工具的上下文（--context-json / --context-file）。
    /// JSON 字段：schemaVersion / reason / triggeredAt / pid / issues / blocking / relaunchCount。
    /// </summary>
    public sealed class RepairContext
    {
        public int SchemaVersion { get; set; }
        public string Reason { get; set; }
        public string TriggeredAt { get; set; }
        public int Pid { get; set; }
        public RepairIssue[] Issues { get; set; } = Array.Empty<RepairIssue>();
        public bool Blocking { get; set; }
        public int? RelaunchCount { get; set; }
    }
}
