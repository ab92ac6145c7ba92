namespace WorkBuddyRepair.UI
{
    /// <summary>
    /// 修复阶段状态机。窗口生命周期就是一个扫描周期，不做跨窗口状态保留。
    /// 状态流转：Scanning → Idle → Repairing → Success/Failure/Cancelled → Idle/Success
    /// </summary>
    public enum RepairPhase
    {
        /// <summary>首屏扫描阶段（模态）：检测器并发运行中</summary>
        Scanning = 0,

        /// <summary>扫描完成，且存在可修复问题（包括 needsManualIntervention 项）：显示问题列表</summary>
        Idle = 1,

        /// <summary>自动修复中（模态）：按钮禁用 + 可见「取消」按钮 + 进度状态文字</summary>
        Repairing = 2,

        /// <summary>全部可修已解决：单条高亮成功态消息 + 3s 倒计时自动启动 + 一条兜底提示行</summary>
        Success = 3,

        /// <summary>自动修复失败：进度条停在原位 + 带操作名的错误文案 + 只留重试，不留"取消"按钮</summary>
        Failure = 4,

        /// <summary>用户取消修复：保留取消前进度 + 已完成项明细，以正常中性色显示回到初始状态</summary>
        Cancelled = 5
    }
}
