/*
 * Collects repair-helper events in memory and writes them as JSON files into a pending-telemetry
 * folder under the user profile. Initialize stores the version and fixes the folder. Before it
 * runs, Record calls still queue events, but Flush writes nothing. All events in one process share
 * a single session id. Flush wraps them with source, platform and version, and reports success or
 * failure through AuditLogger instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace WorkBuddyRepair.Logger
{
    /// <summary>
    /// 遥测写盘器：
    /// - 写入路径：%USERPROFILE%\.workbuddy\pending-telemetry\repair-<epochMs>.json
    /// - JSON 字段 camelCase（source / platform / appVersion / sessionId / events）
    /// - event.name = "repair_helper.issue_found" / "repair_helper.repair_result" /
    ///   "repair_helper.relaunch"
    /// </summary>
    public static class TelemetryWriter
    {
        /// <summary>
        /// Set by Initialize and copied into every payload.
        /// </summary>
        public static string AppVersion { get; private set; } = "";
        /// <summary>
        /// Created once per process, so every file written in one run carries the same id.
        /// </summary>
        private static readonly string _sessionId = Guid.NewGuid().ToString("N");
        /// <summary>
        /// Not synchronized: recording from several threads at once is unsupported. A successful
        /// Flush clears it, so each file holds only the events recorded since the last one.
        /// </summary>
        private static readonly List<TelemetryEvent> _events = new List<TelemetryEvent>();
        /// <summary>
        /// Null means flushing is off. This is the case before Initialize runs, or when building
        /// the path threw.
        /// </summary>
        private static string? _pendingDir;

        // TelemetryPayload 默认合同名本来就是 camelCase 的属性名（source/platform/appVersion/
        // sessionId/events），所以这里只需要统一 Ignore null 和 CamelCase 命名即可。
        private static readonly JsonSerializerSettings _jsonSettings = new JsonSerializerSettings
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver(),
            NullValueHandling = NullValueHandling.Ignore,
            DefaultValueHandling = DefaultValueHandling.Ignore
        };

        /// <summary>
        /// Calling it again replaces the version and recomputes the folder. Events already queued
        /// are kept.
        /// </summary>
        public static void Initialize(string appVersion)
        {
            AppVersion = appVersion;
            try
            {
                // Uses the USERPROFILE variable first. Falls back to the profile special folder
                // only when that variable is unset.
                _pendingDir = Path.Combine(
                    Environment.GetEnvironmentVariable("USERPROFILE") ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    ".workbuddy", "pending-telemetry");
            }
            catch
            {
                // If building the path throws, flushing is switched off instead of Initialize
                // failing.
                _pendingDir = null;
            }
        }

        public static void RecordIssueFound(string issueKind)
        {
            // Timestamps use the round-trip "O" format in UTC, so they end in "Z".
            _events.Add(new TelemetryEvent
            {
                Name = "repair_helper.issue_found",
                Timestamp = DateTime.UtcNow.ToString("O"),
                IssueKind = issueKind
            });
        }

        public static void RecordRepairResult(string issueKind, bool success, long costMs, string? errorMsg = null)
        {
            // A null errorMsg is dropped from the JSON. CostMs is always written, even when it is
            // 0.
            _events.Add(new TelemetryEvent
            {
                Name = "repair_helper.repair_result",
                Timestamp = DateTime.UtcNow.ToString("O"),
                IssueKind = issueKind,
                Status = success ? "success" : "failed",
                CostMs = costMs,
                ErrorMsg = errorMsg
            });
        }

        public static void RecordRelaunch(string via, bool success)
        {
            // Only Via and Status are set. CostMs stays 0 and is still serialized, because of its
            // own attribute.
            _events.Add(new TelemetryEvent
            {
                Name = "repair_helper.relaunch",
                Timestamp = DateTime.UtcNow.ToString("O"),
                Via = via,
                Status = success ? "success" : "failed"
            });
        }

        public static void Flush()
        {
            // When the folder is unknown, events simply stay queued.
            if (_events.Count == 0 || _pendingDir == null) return;
            try
            {
                // Creates the folder chain if it is missing; does nothing if it already exists.
                Directory.CreateDirectory(_pendingDir);
                var payload = new TelemetryPayload
                {
                    Source = "repair-helper",
                    Platform = "win32",
                    AppVersion = AppVersion,
                    SessionId = _sessionId,
                    Events = _events.ToArray()
                };
                // The shared settings omit null fields.
                var json = JsonConvert.SerializeObject(payload, _jsonSettings);
                var epochMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                // The file name is the current Unix time in milliseconds, in the form
                // repair-<ms>.json.
                var path = Path.Combine(_pendingDir, $"repair-{epochMs}.json");
                // UTF8Encoding(false) writes no byte-order mark, so the file starts directly with
                // "{".
                File.WriteAllText(path, json, new System.Text.UTF8Encoding(false));
                // The log line runs before Clear so its count matches the events just written.
                AuditLogger.Info($"telemetry.flushed: {_events.Count} events → {path}");
                _events.Clear();
            }
            catch (Exception ex)
            {
                // On any failure the events stay queued. The next Flush writes them again along
                // with newer ones.
                AuditLogger.Warn($"telemetry.flush.failed: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Name and Timestamp default to empty strings, so they always appear in the JSON. The other
    /// string fields vanish when null.
    /// </summary>
    public sealed class TelemetryEvent
    {
        [JsonProperty("name")]
        public string Name { get; set; } = "";

        [JsonProperty("timestamp")]
        public string Timestamp { get; set; } = "";

        [JsonProperty("issueKind")]
        public string? IssueKind { get; set; }

        [JsonProperty("status")]
        public string? Status { get; set; }

        /// <summary>
        /// DefaultValueHandling.Include here overrides the Ignore in the shared settings. As a
        /// result, costMs: 0 appears on issue_found and relaunch events too.
        /// </summary>
        [JsonProperty("costMs", DefaultValueHandling = DefaultValueHandling.Include)]
        public long CostMs { get; set; }

        [JsonProperty("errorMsg")]
        public string? ErrorMsg { get; set; }

        [JsonProperty("via")]
        public string? Via { get; set; }
    }

    /// <summary>
    /// The explicit names are already camel case, so the camel-case resolver leaves them as
    /// written.
    /// </summary>
    public sealed class TelemetryPayload
    {
        [JsonProperty("source")]
        public string Source { get; set; } = "";
        [JsonProperty("platform")]
        public string Platform { get; set; } = "";
        [JsonProperty("appVersion")]
        public string AppVersion { get; set; } = "";
        [JsonProperty("sessionId")]
        public string SessionId { get; set; } = "";
        /// <summary>
        /// Defaults to an empty array. Flush fills it with an array copied from the queued list.
        /// </summary>
        [JsonProperty("events")]
        public TelemetryEvent[] Events { get; set; } = Array.Empty<TelemetryEvent>();
    }
}
