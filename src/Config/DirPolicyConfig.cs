/*
 * Describes the per-user config directory checks. For each directory or file it records whether
 * the item must exist and be accessible, how severe a failure is, and whether it blocks the
 * single-instance lock. It also records the repair to apply: create, grant an icacls mask, or
 * remove a reparse point. The root is resolved once and every entry path is built from it. The
 * fallback root still holds an unexpanded %USERPROFILE%, so ExpandPath turns entry paths into real
 * ones.
 */
using System;

namespace WorkBuddyRepair.Config
{
    /// <summary>
    /// CorpHealth 修复权限契约：明确每个目录的修复动作类型
    /// </summary>
    public sealed record DirRepairPolicy(
        bool Mkdir,
        string IcaclsMask,
        bool RemoveIfReparsePoint = false);

    /// <summary>
    /// 目录级检测配置条目。
    /// 来源：cep/main.js v4.3.1 corpCheckDirAccess 规则表
    /// </summary>
    public sealed record DirPolicyEntry(
        string Kind,
        string Path,
        DirEntryType EntryType,
        string Severity,                // "fatal" | "error" | "warning"
        bool AffectsSingletonLock,
        bool Optional,
        DirRepairPolicy Repair,
        string Note = "");

    /// <summary>
    /// In the table, Dir entries always get Mkdir true with an inheriting (OI)(CI)F mask. File
    /// entries get Mkdir false with plain F.
    /// </summary>
    public enum DirEntryType { Dir, File }

    /// <summary>
    /// 目录权限策略表。
    /// 关键口径：
    ///   - 配置根目录默认 %USERPROFILE%\.workbuddy，可由环境变量 WORKBUDDY_CONFIG_DIR 覆盖。
    ///   - SingletonLock 只依赖配置根目录\app 及其自身，
    ///     绝不依赖 app.asar.unpacked 目录自身。
    ///   - app.asar.unpacked 文件完整性不走 DirPolicy，走 AppIntegrityConfig。
    /// </summary>
    public static class DirPolicyConfig
    {
        /// <summary>
        /// Set during type initialization. Changing WORKBUDDY_CONFIG_DIR after this class is first
        /// used has no effect.
        /// </summary>
        private static readonly string WorkbuddyConfigDir = ResolveWorkbuddyConfigDir();

        /// <summary>
        /// For example, " D:\cfg\ " becomes "D:\cfg". An unset or whitespace-only variable falls
        /// through to the default.
        /// </summary>
        private static string ResolveWorkbuddyConfigDir()
        {
            // The ?? "" turns an unset variable into an empty string, so Trim cannot be called on
            // null.
            var dir = (Environment.GetEnvironmentVariable("WORKBUDDY_CONFIG_DIR") ?? "").Trim();
            // Trailing separators are stripped because entries append @"\app" and similar.
            // "D:\cfg\" would otherwise yield "D:\cfg\\app".
            if (!string.IsNullOrEmpty(dir)) return dir.TrimEnd('\\', '/');
            // Returned unexpanded; ExpandPath resolves it later.
            return @"%USERPROFILE%\.workbuddy";
        }

        /// <summary>
        /// Each read builds a fresh six-entry array from the cached root. Edits to one returned
        /// array do not reach the next read.
        /// </summary>
        public static DirPolicyEntry[] Entries => BuildEntries(WorkbuddyConfigDir);

        private static DirPolicyEntry[] BuildEntries(string workbuddyConfigDir)
        {
            // Only the root and app directories set AffectsSingletonLock and RemoveIfReparsePoint.
            // Logs is fatal but sets neither. The three database files are Optional because they
            // may not exist before first start. They have Mkdir false, so repair only changes
            // their permissions.
            return new[]
            {
                // Kind          Path                                       EntryType Severity AffectsLock Optional  Repair
                new DirPolicyEntry(
                    "workbuddy-root", workbuddyConfigDir,
                    DirEntryType.Dir, "fatal", true, false,
                    new DirRepairPolicy(true, @"(OI)(CI)F", true),
                    "WorkBuddy 根配置目录，SingletonLock 依赖此目录可写"),
                new DirPolicyEntry(
                    "workbuddy-app", workbuddyConfigDir + @"\app",
                    DirEntryType.Dir, "fatal", true, false,
                    new DirRepairPolicy(true, @"(OI)(CI)F", true),
                    "Electron userData 目录，SingletonLock 直接依赖"),
                new DirPolicyEntry(
                    "workbuddy-logs", workbuddyConfigDir + @"\logs",
                    DirEntryType.Dir, "fatal", false, false,
                    new DirRepairPolicy(true, @"(OI)(CI)F", false),
                    "日志目录，不影响 SingletonLock"),
                // SQLite DB
                new DirPolicyEntry(
                    "workbuddy-db", workbuddyConfigDir + @"\workbuddy.db",
                    DirEntryType.File, "fatal", false, true,
                    new DirRepairPolicy(false, "F", false),
                    "主数据库文件，首次启动前不存在，Optional=true 放行"),
                new DirPolicyEntry(
                    "workbuddy-db", workbuddyConfigDir + @"\workbuddy.db-wal",
                    DirEntryType.File, "fatal", false, true,
                    new DirRepairPolicy(false, "F", false),
                    "SQLite WAL 文件，只修权限，不删除"),
                new DirPolicyEntry(
                    "workbuddy-db", workbuddyConfigDir + @"\workbuddy.db-shm",
                    DirEntryType.File, "fatal", false, true,
                    new DirRepairPolicy(false, "F", false),
                    "SQLite SHM 文件，只修权限，不删除"),
            };
        }

        /// <summary>
        /// 展开环境变量（如 %USERPROFILE%）；含 ".." 的路径原样返回，不做展开
        /// </summary>
        public static string ExpandPath(string path)
        {
            // A ".." anywhere in the path, even inside a name like "a..b", returns the path
            // unchanged with its variables unexpanded.
            if (path.Contains("..")) return path; // 防御性：拒绝 ".." 写法
            // Unknown variables stay as written. For example, "%NOPE%\x" comes back unchanged.
            return Environment.ExpandEnvironmentVariables(path);
        }
    }
}
