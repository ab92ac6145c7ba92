/*
 * Holds the list of files that must exist under the install directory for the app to start. These
 * are the native addons and libraries under app.asar.unpacked and the CLI product.json. Each entry
 * pairs a backslash path relative to that directory with a match mode and a note. The code here
 * only holds data and performs no checks.
 */
namespace WorkBuddyRepair.Config
{
    /// <summary>
    /// App 完整性校验配置。
    /// 来源：metadata/app-integrity-checks.json v1.1
    /// </summary>
    public sealed record AppIntegrityEntry(
        string Path,
        MatchMode Match,
        string Note);

    /// <summary>
    /// Exact compares the whole relative path as written. Glob allows wildcard matching.
    /// </summary>
    public enum MatchMode
    {
        /// <summary>精确匹配相对 install_dir 的路径</summary>
        Exact = 0,
        /// <summary>通配匹配</summary>
        Glob  = 1
    }

    /// <summary>
    /// Static data only: no loading, no validation, no lookup helpers.
    /// </summary>
    public static class AppIntegrityConfig
    {
        public static readonly AppIntegrityEntry[] Entries = new[]
        {
            // ---- native modules win32-x64 ----
            new AppIntegrityEntry(
                @"app.asar.unpacked\node_modules\better-sqlite3\build\Release\better_sqlite3.node",
                MatchMode.Exact, "better-sqlite3 node-gyp 主路径，主进程 require() 依赖"),
            new AppIntegrityEntry(
                @"app.asar.unpacked\node_modules\@lydell\node-pty-win32-x64\prebuilds\win32-x64\conpty.node",
                MatchMode.Exact, "@lydell/node-pty win32-x64 主路径"),
            new AppIntegrityEntry(
                @"app.asar.unpacked\node_modules\@lydell\node-pty-win32-x64\prebuilds\win32-x64\conpty_console_list.node",
                MatchMode.Exact, "@lydell/node-pty win32-x64 console list addon"),
            new AppIntegrityEntry(
                @"app.asar.unpacked\node_modules\@lydell\node-pty-win32-x64\prebuilds\win32-x64\conpty\conpty.dll",
                MatchMode.Exact, "@lydell/node-pty win32-x64 conpty.dll"),
            new AppIntegrityEntry(
                @"app.asar.unpacked\node_modules\@lydell\node-pty-win32-x64\prebuilds\win32-x64\conpty\OpenConsole.exe",
                MatchMode.Exact, "@lydell/node-pty win32-x64 OpenConsole.exe"),
            new AppIntegrityEntry(
                @"app.asar.unpacked\node_modules\node-pty\prebuilds\win32-x64\pty.node",
                MatchMode.Exact, "node-pty win32-x64 fallback 路径（Windows Server 2016）"),
            new AppIntegrityEntry(
                @"app.asar.unpacked\node_modules\node-pty\prebuilds\win32-x64\conpty.node",
                MatchMode.Exact, "node-pty win32-x64 fallback conpty.node"),
            new AppIntegrityEntry(
                @"app.asar.unpacked\node_modules\node-pty\prebuilds\win32-x64\winpty-agent.exe",
                MatchMode.Exact, "node-pty win32-x64 fallback winpty-agent.exe"),
            new AppIntegrityEntry(
                @"app.asar.unpacked\node_modules\node-pty\prebuilds\win32-x64\winpty.dll",
                MatchMode.Exact, "node-pty win32-x64 fallback winpty.dll"),
            new AppIntegrityEntry(
                @"app.asar.unpacked\node_modules\@tencent\docs-engine\lib\win32-x64\start_server_addon.node",
                MatchMode.Exact, "docs-engine win32-x64 native addon"),
            new AppIntegrityEntry(
                @"app.asar.unpacked\node_modules\@tencent\docs-engine\lib\win32-x64\editor_sdk_ffi.dll",
                MatchMode.Exact, "docs-engine win32-x64 动态库"),

            // ---- product.json（自包含性边界关键文件）----
            new AppIntegrityEntry(
                @"app.asar.unpacked\cli\product.json",
                MatchMode.Exact, "产品配置文件，主进程启动阶段必须存在")
        };
    }
}
