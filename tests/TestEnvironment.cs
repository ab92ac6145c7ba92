using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace WorkBuddyRepair.Tests
{
    /// <summary>
    /// DirPolicyConfig reads WORKBUDDY_CONFIG_DIR once per process, so the config root and the
    /// user profile point at temporary folders before any test touches them.
    /// </summary>
    internal static class TestEnvironment
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "wb-repair-tests-" + Guid.NewGuid().ToString("N"));
        public static string ConfigDir => Path.Combine(Root, "config");
        public static string UserProfile => Path.Combine(Root, "home");

        [ModuleInitializer]
        internal static void Initialize()
        {
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("WORKBUDDY_CONFIG_DIR", ConfigDir);
            Environment.SetEnvironmentVariable("USERPROFILE", UserProfile);
        }
    }
}
