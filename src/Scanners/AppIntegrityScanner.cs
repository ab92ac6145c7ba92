/*
 * Checks that the installed app's unpacked asset files exist. It returns one fatal AsarUnpacked
 * issue listing the missing files, or null when none are missing. Scan first takes the nearest of
 * the parent and grandparent of the running binaries that holds WorkBuddy.exe. If neither holds
 * it, Scan logs a warning and skips the check. It then tests each AppIntegrityConfig entry, either
 * as an exact file or as a file-name pattern in its folder.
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
    /// 检查安装目录（WorkBuddy.exe 所在目录）下 app.asar.unpacked 的关键文件，条目见 AppIntegrityConfig。
    /// </summary>
    public static class AppIntegrityScanner
    {
        public static RepairIssue Scan()
        {
            // The main exe is searched one level up and then two levels up, as ResolveAppVersion does.
            var installDir = new[] { "..", Path.Combine("..", "..") }
                .Select(rel => Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, rel)))
                .FirstOrDefault(dir => File.Exists(Path.Combine(dir, "WorkBuddy.exe")));
            // Returning null makes a skipped check look to the caller the same as a passed one;
            // only the warning line tells them apart.
            if (installDir == null)
            {
                AuditLogger.Warn("scan.integrity.skipped", new { reason = "install-dir-not-found" });
                return null;
            }

            var unpackedDir = Path.Combine(installDir, "app.asar.unpacked");
            var reasons = new List<string>();
            if (!Directory.Exists(unpackedDir))
            {
                // When the whole folder is gone, this one reason replaces all per-entry reasons.
                reasons.Add("unpacked-dir-missing");
            }
            else
            {
                foreach (var entry in AppIntegrityConfig.Entries)
                {
                    // The entries are written with backslashes; the separator is the platform's.
                    var full = Path.Combine(installDir, entry.Path.Replace('\\', Path.DirectorySeparatorChar));
                    var folder = Path.GetDirectoryName(full);
                    // For a non-Exact entry, the file-name part is passed to EnumerateFiles as a
                    // search pattern. A missing folder counts as not found and does not throw.
                    var found = entry.Match == MatchMode.Exact
                        ? File.Exists(full)
                        : Directory.Exists(folder) && Directory.EnumerateFiles(folder, Path.GetFileName(full)).Any();
                    if (!found)
                        reasons.Add((entry.Path.EndsWith(".json") ? "missing-config:" : "missing-binary:") + entry.Path);
                }
            }

            AuditLogger.Info("scan.integrity", new { installDir, reasons });
            if (reasons.Count == 0) return null;
            return new RepairIssue
            {
                Kind = IssueKind.AsarUnpacked,
                KindStr = "asar-unpacked",
                Severity = "fatal",
                Path = unpackedDir,
                Reasons = reasons.ToArray()
            };
        }
    }
}
