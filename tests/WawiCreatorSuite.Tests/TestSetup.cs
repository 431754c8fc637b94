using System.Runtime.CompilerServices;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WawiCreatorSuite.Tests
{
    /// <summary>
    /// Points the per-user folders (%AppData% and %LocalAppData%, $HOME-based here) at a temporary
    /// folder before any test runs, so no test touches the real ones.
    /// </summary>
    internal static class TestSetup
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "wcs-tests-" + Guid.NewGuid().ToString("N"));

        public static string WawiCutFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WawiCut");

        [ModuleInitializer]
        internal static void Init()
        {
            // GetFolderPath answers "" for a folder that does not exist, so both are created.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(Root, "config")).FullName);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Root, "data")).FullName);
            Environment.SetEnvironmentVariable("HOME", Root);
        }
    }
}
