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
            // The outside servers are the local stand-in (stubs/server.py), never the real ones.
            string stub = Environment.GetEnvironmentVariable("ZENVETOR_STUB_URL") ?? "http://127.0.0.1:8765";
            foreach (var v in new[] { "ZENVETOR_VERIFY_URL=/verify", "ZENVETOR_ACCOUNT_URL=/account" })
            {
                string[] kv = v.Split('=');
                if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable(kv[0])))
                    Environment.SetEnvironmentVariable(kv[0], stub + kv[1]);
            }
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
