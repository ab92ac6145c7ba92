/*
 * Runs both scanners against real folders. The directory scanner is tested on a config root
 * blocked by a file, then on an empty root it must create, then in verify mode where nothing is
 * created. The integrity scanner is tested on a fake install above the test binaries with all,
 * some and none of its files present.
 */
using System;
using System.IO;
using System.Linq;
using WorkBuddyRepair.Config;
using WorkBuddyRepair.Models;
using WorkBuddyRepair.Scanners;
using Xunit;

namespace WorkBuddyRepair.Tests
{
    public class ScannerTests
    {
        [Fact]
        public void DirectoryScanReportsBlockedRootCreatesMissingDirsAndVerifyCreatesNone()
        {
            var root = TestEnvironment.ConfigDir;
            // A file at the root path makes Directory.CreateDirectory throw. The root therefore
            // gets mkdir-failed, and because the probe is skipped it gets no second reason.
            File.WriteAllText(root, "not a directory");
            var blocked = DirectoryScanner.ScanAll(false).Single(i => i.KindStr == "workbuddy-root");
            Assert.Equal(IssueKind.DirInaccessible, blocked.Kind);
            Assert.Equal("fatal", blocked.Severity);
            Assert.Equal(root, blocked.Path);
            Assert.StartsWith("mkdir-failed: ", Assert.Single(blocked.Reasons));

            File.Delete(root);
            // With the file gone, the scan creates the missing directories and every probe passes,
            // so no issue remains. The checks that follow show that the subfolders were created as
            // well.
            Assert.Empty(DirectoryScanner.ScanAll(false));
            Assert.True(Directory.Exists(root));
            Assert.True(Directory.Exists(root + @"\app"));
            Assert.True(Directory.Exists(root + @"\logs"));

            Directory.Delete(root + @"\logs");
            // Verify mode skips the missing logs folder entirely, raising no issue and not
            // recreating it.
            Assert.Empty(DirectoryScanner.ScanAll(true));
            Assert.False(Directory.Exists(root + @"\logs"));
        }

        [Fact]
        public void IntegrityScanReportsMissingFilesByKind()
        {
            // The main app's exe sits in the folder above the test binaries, as it does above the helper.
            var installDir = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, ".."));
            var exe = Path.Combine(installDir, "WorkBuddy.exe");
            var unpacked = Path.Combine(installDir, "app.asar.unpacked");
            string Local(AppIntegrityEntry e) => Path.Combine(installDir, e.Path.Replace('\\', Path.DirectorySeparatorChar));
            // An empty WorkBuddy.exe is enough, since the scanner only checks that it exists.
            File.WriteAllText(exe, "");
            try
            {
                foreach (var entry in AppIntegrityConfig.Entries)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(Local(entry)));
                    File.WriteAllText(Local(entry), "");
                }
                // Null here means that the files written above satisfy every entry.
                Assert.Null(AppIntegrityScanner.Scan());

                var binary = AppIntegrityConfig.Entries.First();
                var config = AppIntegrityConfig.Entries.Single(e => e.Path.EndsWith("product.json"));
                File.Delete(Local(binary));
                File.Delete(Local(config));
                var issue = AppIntegrityScanner.Scan();
                Assert.Equal(IssueKind.AsarUnpacked, issue.Kind);
                Assert.Equal(unpacked, issue.Path);
                // Reasons follow config order, so this expects the first entry to be a binary and
                // product.json to come after it.
                Assert.Equal(new[] { "missing-binary:" + binary.Path, "missing-config:" + config.Path }, issue.Reasons);

                Directory.Delete(unpacked, true);
                // Deleting the whole unpacked folder reduces the reasons to the single
                // "unpacked-dir-missing".
                Assert.Equal(new[] { "unpacked-dir-missing" }, AppIntegrityScanner.Scan().Reasons);
            }
            finally
            {
                // The exe and the unpacked folder are removed even when an assert fails, so no
                // later test finds them.
                File.Delete(exe);
                if (Directory.Exists(unpacked)) Directory.Delete(unpacked, true);
            }
        }
    }
}
