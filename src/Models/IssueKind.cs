namespace WorkBuddyRepair.Models
{
    /// <summary>
    /// 异常类型枚举。值来源：cep/main.js DetectorRegistry。
    /// 所有问题都转化为这一个 RepairIssue.Kind 结构，前端单链渲染。
    /// </summary>
    public enum IssueKind
    {
        /// <summary>
        /// Unknown is negative so it can never collide with a detector value, which starts at 0.
        /// </summary>
        Unknown = -1,
        NullDevice = 0,
        DirInaccessible = 1,
        AsarUnpacked = 2,
        DiskSpace = 3,
        Network = 4,
        NonAsciiPath = 5
    }
}
