using System;

namespace WorkBuddyRepair.Models
{
    /// <summary>
    /// 单个启动环境问题。上下文 JSON 里为 kind / kindStr / severity / path / reasons；
    /// kind 可写枚举名或数值。KindStr 区分同一 Kind 的问题（目录问题即 DirPolicyConfig 条目的 Kind）。
    /// </summary>
    public sealed class RepairIssue
    {
        public IssueKind Kind { get; set; }
        public string KindStr { get; set; }
        /// <summary>"fatal" | "error" | "warning"</summary>
        public string Severity { get; set; }
        public string Path { get; set; }
        public string[] Reasons { get; set; } = Array.Empty<string>();
    }
}
