using System;
using WorkBuddyRepair.Config;
using WorkBuddyRepair.Models;
using WorkBuddyRepair.Repair;
using Xunit;

namespace WorkBuddyRepair.Tests
{
    public class RepairExecutorTests
    {
        private static readonly string User = $@"{Environment.UserDomainName}\{Environment.UserName}";

        private static RepairIssue Dir(string kindStr, string path, params string[] reasons) => new RepairIssue
        {
            Kind = IssueKind.DirInaccessible, KindStr = kindStr, Severity = "fatal", Path = path, Reasons = reasons
        };

        [Fact]
        public void ManualFixCommandFollowsEachIssuesPolicy()
        {
            // These asserts depend on entry 0 being the root directory and entry 3 being the
            // database file.
            var root = DirPolicyConfig.ExpandPath(DirPolicyConfig.Entries[0].Path);
            var db = DirPolicyConfig.ExpandPath(DirPolicyConfig.Entries[3].Path);
            var nullKey = @"HKLM\SYSTEM\CurrentControlSet\Services\Null";

            Assert.Equal(
                $"reg add \"{nullKey}\" /v Start /t REG_DWORD /d 1 /f\r\n" +
                $"reg add \"{nullKey}\" /v Type /t REG_DWORD /d 1 /f",
                RepairExecutor.GetManualFixCommand(new[] { new RepairIssue { Kind = IssueKind.NullDevice } }));

            Assert.Equal(
                $"if not exist \"{root}\" mkdir \"{root}\"\r\n" +
                $"icacls \"{root}\" /grant \"{User}:(OI)(CI)F\"",
                RepairExecutor.GetManualFixCommand(new[] { Dir("workbuddy-root", root, "mkdir-failed: x") }));

            // The policy is found by path, ignoring case.
            var dbUpper = db.ToUpperInvariant();
            // Only the icacls line is expected for the database path, so its policy emits neither
            // rmdir nor mkdir, and its mask is F.
            Assert.Equal(
                $"icacls \"{dbUpper}\" /grant \"{User}:F\"",
                RepairExecutor.GetManualFixCommand(new[] { Dir("workbuddy-db", dbUpper, "write-probe-failed: x") }));

            // StartsWith checks only the rmdir-then-mkdir order; the icacls line that follows is
            // not compared.
            Assert.StartsWith(
                $"rmdir \"{root}\"\r\nif not exist \"{root}\" mkdir \"{root}\"\r\n",
                RepairExecutor.GetManualFixCommand(new[] { Dir("workbuddy-root", root, "reparse-point") }));

            // DiskSpace has no branch in BuildCommands, and joining an empty list gives the empty
            // string.
            Assert.Equal("", RepairExecutor.GetManualFixCommand(new[] { new RepairIssue { Kind = IssueKind.DiskSpace, Reasons = new[] { "disk-space-low free=320MB" } } }));
        }
    }
}
