/*
 * Turns scan issues into shell commands, and either returns them joined by CRLF or runs them
 * elevated. BuildCommands is the only source of commands for both paths. A NullDevice issue gives
 * two reg add lines. A DirInaccessible issue gives an optional rmdir, an optional mkdir and an
 * icacls grant, all chosen by the DirPolicyConfig entry whose expanded path matches the issue.
 * Every other kind gives nothing. RunBatch writes the commands into a temporary .cmd file and
 * starts it through cmd.exe with the runas verb. It then waits, maps the exit code back to the
 * failing command and deletes the script in its finally block.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32;
using WorkBuddyRepair.Config;
using WorkBuddyRepair.Logger;
using WorkBuddyRepair.Models;

namespace WorkBuddyRepair.Repair
{
    /// <summary>
    /// 把问题转成修复命令：一次 UAC 提权的 .cmd 批处理执行，或作为手动修复命令给管理员粘贴。
    /// 只有 Null 设备与目录问题有命令。
    /// </summary>
    public static class RepairExecutor
    {
        private const string NullDeviceKey = @"HKLM\SYSTEM\CurrentControlSet\Services\Null";

        public static string GetManualFixCommand(RepairIssue[] issues)
        {
            // An empty issue list, or one holding only kinds with no commands, returns an empty
            // string.
            return string.Join("\r\n", BuildCommands(issues));
        }

        public static RepairResult RunBatch(RepairIssue[] issues)
        {
            var commands = BuildCommands(issues);
            // When there is nothing to run, no UAC prompt is shown and the result counts as
            // success.
            if (commands.Count == 0)
            {
                AuditLogger.Info("repair.batch.skipped", new { reason = "no-commands" });
                return new RepairResult { Success = true };
            }

            // When EnableLUA is 0 there is no consent prompt to elevate through, so a non-admin
            // caller is stopped here with the sentinel message described on RepairResult.
            if (IsUacDisabled() && !new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator))
            {
                AuditLogger.Warn("repair.batch.blocked", new { reason = "uac-disabled-not-admin" });
                return new RepairResult { Success = false, ErrorMessage = "uac-disabled-not-admin" };
            }

            // The N-format GUID gives each run its own script name in the temp folder.
            var script = Path.Combine(Path.GetTempPath(), $"workbuddy-repair-{Guid.NewGuid():N}.cmd");
            try
            {
                // The paths may hold non-ASCII user names, so the script is UTF-8 (no mark) under code page 65001.
                var lines = new List<string> { "@echo off", "chcp 65001 >nul" };
                // Each command is suffixed with "|| exit /b" and its 1-based position, so the
                // first failing command ends the script with that number. For example, with three
                // commands a failure in the second exits with 2, and exit code 0 means every
                // command succeeded.
                lines.AddRange(commands.Select((c, i) => $"{c} || exit /b {i + 1}"));
                File.WriteAllLines(script, lines, new UTF8Encoding(false));

                using (var proc = Process.Start(new ProcessStartInfo
                {
                    FileName = "cmd.exe",
                    Arguments = $"/c \"{script}\"",
                    Verb = "runas",
                    UseShellExecute = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                }))
                {
                    proc.WaitForExit();
                    var step = proc.ExitCode;
                    if (step == 0)
                    {
                        AuditLogger.Info("repair.batch.success", new { steps = commands.Count });
                        // A reboot is reported only when any of the given issues is a NullDevice
                        // issue.
                        return new RepairResult { Success = true, RequiresReboot = issues.Any(i => i.Kind == IssueKind.NullDevice) };
                    }
                    // The step is converted back to a 0-based index. A code outside 1..Count, such
                    // as one set by cmd itself, gives null, and the message then names no command.
                    var failed = commands.ElementAtOrDefault(step - 1);
                    AuditLogger.Error("repair.batch.failed", new { step, command = failed });
                    return new RepairResult { Success = false, ErrorMessage = $"修复第 {step} 步失败：{failed}" };
                }
            }
            catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
            {
                // Native error 1223 is ERROR_CANCELLED, which Process.Start raises when the user
                // declines the UAC prompt. It is reported as a cancel with Success left false, not
                // as a failure.
                AuditLogger.Info("repair.batch.cancelled");
                return new RepairResult { UserCancelled = true };
            }
            catch (Exception ex)
            {
                AuditLogger.Error("repair.batch.exception", new { error = ex.Message });
                return new RepairResult { Success = false, ErrorMessage = ex.Message };
            }
            finally
            {
                // The script is deleted after success, failure and cancel alike. A delete error is
                // swallowed so that it cannot replace the result already chosen.
                try { File.Delete(script); } catch { }
            }
        }

        private static bool IsUacDisabled()
        {
            using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System"))
            {
                // Only a value that unboxes as int 0 counts as disabled. A missing key or a
                // missing value gives false.
                return key?.GetValue("EnableLUA") is 0;
            }
        }

        private static List<string> BuildCommands(IEnumerable<RepairIssue> issues)
        {
            // The elevated batch may run as another account, so the user who runs the helper is
            // written into the grant.
            var user = $@"{Environment.UserDomainName}\{Environment.UserName}";
            var entries = DirPolicyConfig.Entries;
            var commands = new List<string>();
            foreach (var issue in issues)
            {
                if (issue.Kind == IssueKind.NullDevice)
                {
                    commands.Add($"reg add \"{NullDeviceKey}\" /v Start /t REG_DWORD /d 1 /f");
                    commands.Add($"reg add \"{NullDeviceKey}\" /v Type /t REG_DWORD /d 1 /f");
                }
                else if (issue.Kind == IssueKind.DirInaccessible)
                {
                    // A path with no policy entry, such as a claw-workspace issue from the context,
                    // is repaired as a directory.
                    var policy = entries
                        .FirstOrDefault(e => string.Equals(DirPolicyConfig.ExpandPath(e.Path), issue.Path, StringComparison.OrdinalIgnoreCase))?.Repair
                        ?? new DirRepairPolicy(true, "(OI)(CI)F");
                    // Reasons.Contains needs the exact element "reparse-point", as
                    // DirectoryScanner records it. The rmdir comes before the mkdir, so a policy
                    // with Mkdir recreates the path as an ordinary folder.
                    if (policy.RemoveIfReparsePoint && issue.Reasons.Contains("reparse-point"))
                        commands.Add($"rmdir \"{issue.Path}\"");
                    if (policy.Mkdir)
                        commands.Add($"if not exist \"{issue.Path}\" mkdir \"{issue.Path}\"");
                    // The grant always ends a directory issue's commands, so even a policy with
                    // neither rmdir nor mkdir emits this line. Its mask comes from the policy, for
                    // example (OI)(CI)F in the fallback.
                    commands.Add($"icacls \"{issue.Path}\" /grant \"{user}:{policy.IcaclsMask}\"");
                }
            }
            return commands;
        }
    }
}
