/*
 * Removes an image's background through a proxy: the WPF bitmap is re-encoded as PNG, posted as a
 * multipart form field with a client key header, and the returned bytes are decoded into a new
 * BitmapImage. RemoveBackgroundAsync returns a tuple where either the image or the error message
 * is null, and every exception, including the two-minute timeout, becomes an error message instead
 * of propagating.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;

namespace BelnoTo.WawiCreatorSuite.Manager
{
    public static class PixianApiClient
    {
        // Routet über den Proxy.
        private static readonly string ProxyUrl = Environment.GetEnvironmentVariable("WCS_PIXIAN_URL") ?? "https://www.creator-proxy.example/api/pixian.php";
        private const string ClientKey = "YOUR_CLIENT_KEY";

        public static async Task<(BitmapImage resultImage, string errorMessage)> RemoveBackgroundAsync(BitmapImage image)
        {
            try
            {
                using (var httpClient = new HttpClient())
                {
                    httpClient.Timeout = TimeSpan.FromMinutes(2);
                    // The key travels as a header on this request; the client is created per call,
                    // so nothing is shared between calls.
                    httpClient.DefaultRequestHeaders.Add("X-Client-Key", ClientKey);

                    // Convert BitmapImage to byte array
                    byte[] imageBytes = BitmapImageToByteArray(image);
                    using (var formData = new MultipartFormDataContent())
                    {
                        using (var imageContent = new ByteArrayContent(imageBytes))
                        {
                            imageContent.Headers.ContentType = new MediaTypeHeaderValue("image/png");
                            // Field name "image" and file name image.png; the content type matches
                            // the PNG encoding done by BitmapImageToByteArray.
                            formData.Add(imageContent, "image", "image.png");
                            HttpResponseMessage response = await httpClient.PostAsync(ProxyUrl, formData);

                            if (!response.IsSuccessStatusCode)
                            {
                                string errorContent = await response.Content.ReadAsStringAsync();
                                // The numeric and named status plus the proxy's body form the
                                // message; no image is returned.
                                return (null, $"Pixian-Proxy Fehler: {(int)response.StatusCode} {response.StatusCode}\n{errorContent}");
                            }

                            byte[] resultBytes = await response.Content.ReadAsByteArrayAsync();

                            using (var stream = new MemoryStream(resultBytes))
                            {
                                var resultImage = new BitmapImage();
                                resultImage.BeginInit();
                                // OnLoad decodes the whole stream during EndInit, so the image
                                // stays usable after the MemoryStream is disposed below.
                                resultImage.CacheOption = BitmapCacheOption.OnLoad;
                                resultImage.StreamSource = stream;
                                resultImage.EndInit();

                                return (resultImage, null);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                return (null, "Pixian-Proxy Verbindungsfehler: " + ex.Message);
            }
        }

        /// <summary>
        /// Whatever the source format, the result is a single-frame PNG.
        /// </summary>
        private static byte[] BitmapImageToByteArray(BitmapImage bitmapImage)
        {
            PngBitmapEncoder encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmapImage));

            using (MemoryStream ms = new MemoryStream())
            {
                encoder.Save(ms);
                return ms.ToArray();
            }
        }
    }
}
