using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace BelnoTo.WawiCutWrite
{
    // Manager zur Prüfung auf neue WawiCut-Releases via WebApp-API
    public static class ReleaseManager
    {
        // URL zur WebApp-API
        private static readonly string BaseUrl = Environment.GetEnvironmentVariable("WCS_RELEASE_API_URL") ?? "https://release-api.example/";
        private static readonly string ApiKey = "YOUR_API_KEY";

        // Ruft die Liste der WawiCut-Releases von der API ab
        public static async Task<List<CyvinixRelease>> GetReleases()
        {
            // A new client per call; the API key header is set on each one because nothing is
            // shared between calls.
            using (var client = new HttpClient())
            {
                client.DefaultRequestHeaders.Add("X-Api-Key", ApiKey);
                // BaseUrl already ends in "/", so the joined URL contains a double slash before
                // the path.
                var url = BaseUrl + "/WawiRelease/getWawiReleaseList";
                var response = await client.GetAsync(url);
                // Wirft bei HttpStatusCode != 20x eine Exception
                response.EnsureSuccessStatusCode();
                // Deserialisieren
                var json = await response.Content.ReadAsStringAsync();
                // Deserialisation is case-sensitive by default, so the JSON property names must
                // match the CyvinixRelease properties exactly; a body of "null" yields null.
                return JsonSerializer.Deserialize<List<CyvinixRelease>>(json);
            }
        }

        // Ruft die Liste aller Änderungen von der API ab
        public static async Task<List<CyvinixChange>> GetChanges()
        {
            using (var client = new HttpClient())
            {
                client.DefaultRequestHeaders.Add("X-Api-Key", ApiKey);
                var url = BaseUrl + "/WawiChange/getWawiChangeList";
                var response = await client.GetAsync(url);
                response.EnsureSuccessStatusCode();
                // Deserialisieren
                var json = await response.Content.ReadAsStringAsync();
                return JsonSerializer.Deserialize<List<CyvinixChange>>(json);
            }
        }

        // Ruft die Änderungen zu einem bestimmten Release ab
        public static async Task<List<CyvinixChange>> GetChanges(int releaseId)
        {
            using (var client = new HttpClient())
            {
                client.DefaultRequestHeaders.Add("X-Api-Key", ApiKey);
                // The release id is appended as a query parameter to the same endpoint that
                // GetChanges() calls without one.
                var url = $"{BaseUrl}/WawiChange/getWawiChangeList?releaseId={releaseId}";
                var response = await client.GetAsync(url);
                response.EnsureSuccessStatusCode();
                var json = await response.Content.ReadAsStringAsync();
                return JsonSerializer.Deserialize<List<CyvinixChange>>(json);
            }
        }

        // Lädt die Setup-Datei eines Releases nach targetPath und meldet den Fortschritt in Prozent
        public static async Task DownloadSetup(int releaseId, string targetPath, IProgress<double> progress = null)
        {
            using (var client = new HttpClient())
            {
                client.DefaultRequestHeaders.Add("X-Api-Key", ApiKey);
                var url = $"{BaseUrl}/WawiRelease/getWawiReleaseSetup?releaseId={releaseId}";
                using var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
                response.EnsureSuccessStatusCode();
                var total = response.Content.Headers.ContentLength ?? 0;
                using var source = await response.Content.ReadAsStreamAsync();
                using var target = File.Create(targetPath);
                var buffer = new byte[81920];
                long done = 0;
                int read;
                while ((read = await source.ReadAsync(buffer)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read));
                    done += read;
                    if (total > 0) progress?.Report(done * 100.0 / total);
                }
            }
        }
    }
}
