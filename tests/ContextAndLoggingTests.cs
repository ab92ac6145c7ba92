/*
 * Checks three contracts. First, context JSON deserializes into RepairContext, with enum kinds
 * written by name or by number and missing arrays left empty. Second, the telemetry file is
 * camel-case JSON without a byte-order mark. Third, the audit log keeps lines written before
 * Shutdown and drops lines written after it. All file checks read under
 * TestEnvironment.UserProfile, which TestEnvironment points at a temporary folder before any test
 * runs.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WorkBuddyRepair.Logger;
using WorkBuddyRepair.Models;
using Xunit;

namespace WorkBuddyRepair.Tests
{
    public class ContextAndLoggingTests
    {
        [Fact]
        public void ContextJsonLoadsAsMainReadsIt()
        {
            // Newtonsoft matches camelCase names to the PascalCase properties without regard to
            // case. It reads an enum from its name or from its integer, so kind can be
            // "DirInaccessible" or 5.
            var ctx = JsonConvert.DeserializeObject<RepairContext>(@"{
                ""schemaVersion"": 1, ""reason"": ""startup-failed"", ""pid"": 42, ""blocking"": true, ""relaunchCount"": 2,
                ""issues"": [
                    { ""kind"": ""DirInaccessible"", ""kindStr"": ""claw-workspace"", ""severity"": ""error"", ""path"": ""C:\\ws"",
                      ""reasons"": [""write-probe-failed: denied""] },
                    { ""kind"": 5, ""kindStr"": ""non-ascii-path"", ""severity"": ""fatal"", ""path"": ""C:\\Users\\张三"" }
                ] }");

            Assert.Equal(2, ctx.Issues.Length);
            Assert.Equal(IssueKind.DirInaccessible, ctx.Issues[0].Kind);
            Assert.Equal("claw-workspace", ctx.Issues[0].KindStr);
            Assert.Equal(new[] { "write-probe-failed: denied" }, ctx.Issues[0].Reasons);
            Assert.Equal(IssueKind.NonAsciiPath, ctx.Issues[1].Kind);
            // The second issue has no reasons key, so the empty array from the property
            // initializer survives deserialization.
            Assert.Empty(ctx.Issues[1].Reasons);
            Assert.Equal(2, ctx.RelaunchCount);

            // A context with no issues key still gives an empty array, not null.
            Assert.Empty(JsonConvert.DeserializeObject<RepairContext>(@"{ ""reason"": ""x"" }").Issues);
        }

        [Fact]
        public void TelemetryFileIsCamelCaseJsonWithoutMark()
        {
            TelemetryWriter.Initialize("1.2.3");
            TelemetryWriter.RecordRepairResult("workbuddy-root", true, 0);
            TelemetryWriter.Flush();

            // Assert.Single relies on this being the only telemetry file in the fresh temporary
            // profile.
            var file = Assert.Single(Directory.GetFiles(Path.Combine(TestEnvironment.UserProfile, ".workbuddy", "pending-telemetry")));
            var bytes = File.ReadAllBytes(file);
            // A first byte of '{' shows that no UTF-8 byte-order mark comes before the JSON.
            Assert.Equal((byte)'{', bytes[0]);
            var json = JObject.Parse(File.ReadAllText(file));
            Assert.Equal("1.2.3", (string)json["appVersion"]);
            Assert.NotNull(json["sessionId"]);
            Assert.Equal(0L, (long)json["events"][0]["costMs"]);
        }

        [Fact]
        public void AuditLoggerAppendsLineWithDataAndIgnoresCallsAfterShutdown()
        {
            AuditLogger.Initialize();
            AuditLogger.Warn("test.line", new { answer = 42 });
            AuditLogger.Shutdown();
            // After Shutdown, Info finds the writer null and writes nothing, which the last assert
            // checks.
            AuditLogger.Info("after.shutdown");

            var lines = File.ReadAllLines(Path.Combine(TestEnvironment.UserProfile, ".workbuddy", "logs", "repair-helper.log"));
            Assert.Contains(lines, l => l.Contains("WARN test.line {\"answer\":42}"));
            Assert.DoesNotContain(lines, l => l.Contains("after.shutdown"));
        }
    }
}
