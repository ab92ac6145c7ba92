namespace WorkBuddyRepair.Repair
{
    /// <summary>
    /// 一次提权批处理的结果。ErrorMessage 为 "uac-disabled-not-admin" 时是 UAC 关闭且非管理员的哨兵值。
    /// </summary>
    public sealed class RepairResult
    {
        public bool Success { get; set; }
        public bool UserCancelled { get; set; }
        public bool RequiresReboot { get; set; }
        public string ErrorMessage { get; set; }
    }
}
