using System;
using System.IO;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method)]
    sealed class ModuleInitializerAttribute : Attribute { }
}

namespace Zenvetor.Tests
{
    // Every test runs on a temporary data folder, never the real user folders.
    static class Sandbox
    {
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Init()
        {
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("ZENVETOR_REVIEW_DATA")))
                Environment.SetEnvironmentVariable("ZENVETOR_REVIEW_DATA",
                    Path.Combine(Path.GetTempPath(), "zenvetor-tests-" + Guid.NewGuid().ToString("N")));
        }

        // A fresh, empty data folder for a test that reads or writes the settings files.
        internal static void Clear()
        {
            if (Directory.Exists(Store.Dir)) Directory.Delete(Store.Dir, true);
            Directory.CreateDirectory(Store.Dir);
        }

        internal static string SettingsPath { get { return Path.Combine(Store.Dir, "settings.json"); } }
    }
}
