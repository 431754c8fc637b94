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

        /// <summary>Base address of the stand-in server (stubs/StandInServer), started once for all tests.</summary>
        public static string StandInUrl { get; private set; }

        public static string WawiCutFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WawiCut");

        [ModuleInitializer]
        internal static void Init()
        {
            // GetFolderPath answers "" for a folder that does not exist, so both are created.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(Root, "config")).FullName);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Root, "data")).FullName);
            Environment.SetEnvironmentVariable("HOME", Root);

            var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            probe.Start();
            var port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            StandInServer.Server.Start(port);
            StandInUrl = $"http://127.0.0.1:{port}/";
            Environment.SetEnvironmentVariable("WCS_PROXY_URL", StandInUrl + "ai");
            Environment.SetEnvironmentVariable("WCS_PIXIAN_URL", StandInUrl + "pixian");
            Environment.SetEnvironmentVariable("WCS_RELEASE_API_URL", StandInUrl + "release/");
            Environment.SetEnvironmentVariable("WCS_STRIPE_API_URL", StandInUrl.TrimEnd('/'));
        }
    }
}
