/*
 * Walks every DirPolicyConfig entry and returns one DirInaccessible issue per entry that failed,
 * in entry order. Each issue takes the entry's Kind as KindStr and keeps the entry's Severity. A
 * file entry is opened for read and write. A directory entry is created if it is missing and its
 * policy allows it. It is flagged if it is a reparse point under a policy that removes such
 * points. It is probed by writing and deleting a temporary file only when no earlier step recorded
 * a reason.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using WorkBuddyRepair.Config;
using WorkBuddyRepair.Logger;
using WorkBuddyRepair.Models;

namespace WorkBuddyRepair.Scanners
{
    /// <summary>
    /// 按 DirPolicyConfig.Entries 逐项检查目录与数据库文件：重解析点、缺失（普通扫描按 Mkdir 创建）、写入探测。
    /// 验证扫描（isPostRepairVerify）不创建目录，缺失的目录由主程序启动时自行创建。
    /// </summary>
    public static class DirectoryScanner
    {
        public static List<RepairIssue> ScanAll(bool isPostRepairVerify)
        {
            var issues = new List<RepairIssue>();
            foreach (var entry in DirPolicyConfig.Entries)
            {
                var path = DirPolicyConfig.ExpandPath(entry.Path);
                var reasons = new List<string>();

                if (entry.EntryType == DirEntryType.File)
                {
                    // An optional file that does not exist is skipped. A required missing file
                    // fails the open below and is reported as write-probe-failed.
                    if (!File.Exists(path) && entry.Optional) continue;
                    try
                    {
                        // The share flags let the open succeed while another process holds the
                        // file with compatible sharing. The stream is closed at once.
                        using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite | FileShare.Delete)) { }
                    }
                    catch (Exception ex)
                    {
                        reasons.Add($"write-probe-failed: {ex.Message}");
                    }
                }
                else
                {
                    if (!Directory.Exists(path))
                    {
                        // In verify mode a missing directory is neither created nor reported, and
                        // its write probe is skipped as well.
                        if (isPostRepairVerify) continue;
                        // With Mkdir off, a missing directory falls through with no reason. The
                        // write probe then fails on it and reports write-probe-failed.
                        if (entry.Repair.Mkdir)
                        {
                            try { Directory.CreateDirectory(path); }
                            catch (Exception ex) { reasons.Add($"mkdir-failed: {ex.Message}"); }
                        }
                    }
                    else if (entry.Repair.RemoveIfReparsePoint && File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint))
                    {
                        reasons.Add("reparse-point");
                    }

                    // The probe runs only when nothing is already wrong, so a failed mkdir or a
                    // reparse point gives exactly one reason.
                    if (reasons.Count == 0)
                    {
                        try
                        {
                            var probe = Path.Combine(path, $".write-probe-{Guid.NewGuid():N}");
                            File.WriteAllText(probe, "");
                            File.Delete(probe);
                        }
                        catch (Exception ex)
                        {
                            reasons.Add($"write-probe-failed: {ex.Message}");
                        }
                    }
                }

                if (reasons.Count == 0) continue;
                issues.Add(new RepairIssue
                {
                    Kind = IssueKind.DirInaccessible,
                    KindStr = entry.Kind,
                    Severity = entry.Severity,
                    Path = path,
                    Reasons = reasons.ToArray()
                });
            }

            AuditLogger.Info("scan.dirs", new { isPostRepairVerify, issues = issues.Select(i => i.KindStr + ":" + string.Join("|", i.Reasons)) });
            return issues;
        }
    }
}
