/*
 * Opens the Null service key from HKLM for reading only and collects a reason for each missing or
 * disabling value. It returns null when nothing is found. Otherwise it returns one fatal
 * NullDevice issue whose Path is the same HKLM key string that RepairExecutor passes to its reg
 * add commands.
 */
using System.Collections.Generic;
using Microsoft.Win32;
using WorkBuddyRepair.Logger;
using WorkBuddyRepair.Models;

namespace WorkBuddyRepair.Scanners
{
    /// <summary>
    /// 只读检查 HKLM\SYSTEM\CurrentControlSet\Services\Null：键缺失、Start 缺失或为 4（禁用）、Type 缺失。
    /// </summary>
    public static class NullDeviceScanner
    {
        private const string KeyPath = @"SYSTEM\CurrentControlSet\Services\Null";

        public static RepairIssue Scan(bool probeWithPrivilege)
        {
            var reasons = new List<string>();
            using (var key = Registry.LocalMachine.OpenSubKey(KeyPath, false))
            {
                if (key == null)
                {
                    reasons.Add("null-device-missing");
                }
                else
                {
                    var start = key.GetValue("Start");
                    if (start == null) reasons.Add("null-device-start-missing");
                    else if (start is 4) reasons.Add("null-device-disabled");
                    if (key.GetValue("Type") == null) reasons.Add("null-device-type-missing");
                }
            }

            AuditLogger.Info("scan.null-device", new { probeWithPrivilege, reasons });
            if (reasons.Count == 0) return null;
            return new RepairIssue
            {
                Kind = IssueKind.NullDevice,
                KindStr = "null-device",
                Severity = "fatal",
                Path = @"HKLM\" + KeyPath,
                Reasons = reasons.ToArray()
            };
        }
    }
}
