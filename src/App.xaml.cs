/*
 * Entry point for a repair helper that runs in one of two modes. With --preflight-only it runs the
 * null-device, directory and app-integrity scanners, logs a summary and exits with code 1 if any
 * issue is fatal, otherwise 0, without showing any UI. Otherwise it builds a RepairContext from a
 * command-line JSON string or file, or falls back to an empty context, and hands it to the WPF
 * App, whose OnStartup passes it to MainWindow. Audit logging and telemetry start first and are
 * flushed or shut down after the UI loop returns.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using Newtonsoft.Json;
using WorkBuddyRepair.Logger;
using WorkBuddyRepair.Models;
using WorkBuddyRepair.Scanners;
using WorkBuddyRepair.UI;

namespace WorkBuddyRepair
{
    public partial class App : Application
    {
        /// <summary>
        /// Main assigns this after InitializeComponent and before Run; OnStartup reads it during
        /// Run, so it must be set by then or MainWindow receives null.
        /// </summary>
        public RepairContext StartupContext { get; set; }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // The process ends only through an explicit Shutdown call; MainWindow.OnClosed makes
            // it, so closing the window ends the app and control returns to Main's cleanup.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            MainWindow = new MainWindow(StartupContext);
        }
    }

    internal static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            AuditLogger.Initialize();
            // Resolved before telemetry starts because TelemetryWriter.Initialize takes the
            // version.
            var appVersion = ResolveAppVersion();
            TelemetryWriter.Initialize(appVersion);
            var configDirEnv = Environment.GetEnvironmentVariable("WORKBUDDY_CONFIG_DIR") ?? "(not set)";
            AuditLogger.Info("helper.start", new { pid = Process.GetCurrentProcess().Id, args = args.Length, appVersion, configDirEnv });

            // Preflight mode never creates the App, and its exit code is the result; the logger is
            // shut down first because Environment.Exit ends the process at that call.
            if (args.Contains("--preflight-only"))
            {
                AuditLogger.Info("preflight.start");
                var issues = new List<RepairIssue>();
                var nullIssue = NullDeviceScanner.Scan(false);
                if (nullIssue != null) issues.Add(nullIssue);
                issues.AddRange(DirectoryScanner.ScanAll(true));
                var asarIssue = AppIntegrityScanner.Scan();
                if (asarIssue != null) issues.Add(asarIssue);

                var hasFatal = issues.Any(i => i.Severity == "fatal");
                var kinds = string.Join(",", issues.Select(i => i.Kind));
                AuditLogger.Info($"preflight.done: issueCount={issues.Count} hasFatal={hasFatal} kinds=[{kinds}]");

                AuditLogger.Shutdown();
                Environment.Exit(hasFatal ? 1 : 0);
                return;
            }

            var context = LoadContext(args);
            AuditLogger.Info("helper.context.loaded", new
            {
                issueCount = context.Issues.Length,
                reason = context.Reason,
                blocking = context.Blocking,
                relaunchCount = context.RelaunchCount,
            });

            var app = new App();
            app.InitializeComponent();
            app.StartupContext = context;
            app.Run();

            // Runs only after the app's Run returns, which requires an explicit Shutdown given the
            // shutdown mode set in OnStartup; closing the window makes it.
            TelemetryWriter.Flush();
            AuditLogger.Info("helper.exit");
            AuditLogger.Shutdown();
        }

        /// <summary>
        /// Returns a context in every case: either the parsed one, or a fallback whose Reason tells
        /// why. "no-context-arg" means no flag supplied JSON, and "context-decode-failed" covers
        /// both a thrown exception and a null deserialization result.
        /// </summary>
        static RepairContext LoadContext(string[] args)
        {
            var json = ExtractContextJson(args);
            if (json == null)
            {
                AuditLogger.Warn("context.parse", new { reason = "no-context-arg" });
                return MakeFallback("no-context-arg");
            }

            try
            {
                // Only the first 100 characters are logged; Math.Min keeps Substring in range for
                // shorter input, so a 40-character string logs all 40.
                AuditLogger.Info($"context.json.raw: length={json.Length} first100={json.Substring(0, Math.Min(100, json.Length))}");
                var ctx = JsonConvert.DeserializeObject<RepairContext>(json);
                if (ctx != null)
                {
                    AuditLogger.Info($"context.parsed: issues={ctx.Issues.Length} reason={ctx.Reason}");
                    return ctx;
                }
            }
            catch (Exception ex)
            {
                AuditLogger.Warn($"context.parse.failed: {ex.GetType().Name}: {ex.Message}");
            }

            return MakeFallback("context-decode-failed");
        }

        /// <summary>
        /// Scans arguments left to right and returns the first usable value: --context-json yields
        /// the next argument as is, and --context-file yields that file's trimmed text. A flag in
        /// last position has no value and is skipped. An unreadable file is logged and scanning
        /// continues, so a later flag can still supply the context; null means nothing matched.
        /// </summary>
        static string ExtractContextJson(string[] args)
        {
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--context-json" && i + 1 < args.Length)
                    return args[i + 1];
                if (args[i] == "--context-file" && i + 1 < args.Length)
                {
                    try
                    {
                        return File.ReadAllText(args[i + 1]).Trim();
                    }
                    catch (Exception ex)
                    {
                        AuditLogger.Warn($"context.file.read.failed: {ex.Message}");
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Empty, non-blocking context with pid 0 and a round-trip ("O", ISO 8601) UTC timestamp,
        /// so the window starts with no issues.
        /// </summary>
        static RepairContext MakeFallback(string reason) => new RepairContext
        {
            SchemaVersion = 1,
            Reason = reason,
            TriggeredAt = DateTime.UtcNow.ToString("O"),
            Pid = 0,
            Issues = Array.Empty<RepairIssue>(),
            Blocking = false,
            RelaunchCount = 0
        };

        /// <summary>
        /// Prefers the ProductVersion of WorkBuddy.exe found one, then two directories above the
        /// helper's base directory. A missing file or empty version moves on to the next candidate,
        /// and any exception abandons the probe. The fallback is the helper assembly's own version,
        /// or "0.0.0" if it has none.
        /// </summary>
        static string ResolveAppVersion()
        {
            try
            {
                var baseDir = AppContext.BaseDirectory;
                foreach (var rel in new[] { "..", Path.Combine("..", "..") })
                {
                    var path = Path.GetFullPath(Path.Combine(baseDir, rel, "WorkBuddy.exe"));
                    if (File.Exists(path))
                    {
                        var info = FileVersionInfo.GetVersionInfo(path);
                        if (!string.IsNullOrEmpty(info.ProductVersion))
                            return info.ProductVersion;
                    }
                }
            }
            catch { }
            return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0.0.0";
        }
    }
}
