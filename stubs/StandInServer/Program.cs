// STAND-IN, not the real services: one small HTTP server on 127.0.0.1 that stands in for the servers
// the program calls and that cannot be reached here. It implements only what the program sends and parses:
//   POST /ai       the AI proxy (chat completions): the reply is built from the messages received
//   POST /pixian   the image background service: returns the image it received
//   GET  /release/.../WawiRelease/getWawiReleaseList, .../WawiChange/getWawiChangeList[?releaseId=N],
//        .../WawiRelease/getWawiReleaseSetup?releaseId=N
//                  the release API, serving releases.json and setup.bin as every release's setup file
//                  (401 without X-Api-Key)
//   /v1/customers, /v1/subscriptions, /v1/billing/meter_events
//                  billing (Stripe API): answers unpaid, no customer and no subscription; only a test's
//                  own call (AddPaidCustomer) adds one. Meter events add to that customer's usage.
// Start: dotnet run --project stubs/StandInServer -- 5080   (then set WCS_PROXY_URL=http://127.0.0.1:5080/ai,
// WCS_PIXIAN_URL=http://127.0.0.1:5080/pixian, WCS_RELEASE_API_URL=http://127.0.0.1:5080/release/,
// WCS_STRIPE_API_URL=http://127.0.0.1:5080)
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace StandInServer
{
    public static class Server
    {
        /// <summary>AI requests that are still to be answered with 503 (a test's own call sets it).</summary>
        public static int FailNextAiRequests;

        /// <summary>The body of the last AI request, as received.</summary>
        public static string LastAiRequest { get; private set; } = "";

        private class Customer
        {
            public string Email, LicenseCode, Id;
            public int Words, Images, WordsUsed, ImagesUsed;
        }

        private static readonly List<Customer> PaidCustomers = new();

        /// <summary>Test hook: a customer with an active subscription and these quotas.</summary>
        public static void AddPaidCustomer(string email, string licenseCode, int words, int images)
        {
            lock (PaidCustomers)
                PaidCustomers.Add(new Customer { Email = email, LicenseCode = licenseCode, Id = "cus_" + (PaidCustomers.Count + 1), Words = words, Images = images });
        }

        public static string ReleaseApiKey = Environment.GetEnvironmentVariable("WCS_RELEASE_API_KEY") ?? "YOUR_API_KEY";

        public static void Main(string[] args)
        {
            var port = args.Length > 0 ? int.Parse(args[0]) : 5080;
            using var listener = Start(port);
            Console.WriteLine($"Stand-in server on http://127.0.0.1:{port}/ (ai, pixian, release, v1 billing). Ctrl+C ends it.");
            Thread.Sleep(Timeout.Infinite);
        }

        public static HttpListener Start(int port)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            _ = Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = await listener.GetContextAsync(); } catch { return; }
                    _ = Task.Run(() => Handle(ctx));
                }
            });
            return listener;
        }

        private static void Handle(HttpListenerContext ctx)
        {
            var path = ctx.Request.Url.AbsolutePath;
            try
            {
                if (path.StartsWith("/ai")) Ai(ctx);
                else if (path.StartsWith("/pixian")) Pixian(ctx);
                else if (path.StartsWith("/release")) Release(ctx, path);
                else if (path.StartsWith("/v1/")) Billing(ctx, path);
                else Reply(ctx, 404, "text/plain", "unbekannter Pfad");
            }
            catch (Exception ex)
            {
                Reply(ctx, 500, "text/plain", ex.Message);
            }
        }

        private static void Ai(HttpListenerContext ctx)
        {
            var body = new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd();
            LastAiRequest = body;
            if (Interlocked.Decrement(ref FailNextAiRequests) >= 0) { Reply(ctx, 503, "text/plain", "voruebergehend nicht verfuegbar"); return; }
            Interlocked.Exchange(ref FailNextAiRequests, 0);

            JsonNode request;
            try { request = JsonNode.Parse(body); } catch (JsonException) { request = null; }
            var messages = request?["messages"] as JsonArray;
            var user = messages?.LastOrDefault(m => (string)m?["role"] == "user")?["content"]?.GetValue<string>();
            if (string.IsNullOrWhiteSpace((string)request?["model"]) || string.IsNullOrWhiteSpace(user))
            {
                Reply(ctx, 400, "application/json", "{\"error\":\"model und eine user-Nachricht mit Inhalt werden erwartet\"}");
                return;
            }

            // The reply holds only choices, with one assistant message built by Answer from the
            // last user message; the model is checked but not used. A real chat-completions
            // service writes the content with that model and also returns fields such as id, model
            // and usage, which this stub leaves out.
            var answer = new JsonObject
            {
                ["choices"] = new JsonArray(new JsonObject
                {
                    ["message"] = new JsonObject { ["role"] = "assistant", ["content"] = Answer(user) }
                })
            };
            Reply(ctx, 200, "application/json", answer.ToJsonString());
        }

        /// <summary>
        /// A prompt that shows the JSON it wants back gets that JSON; any other prompt is answered
        /// with its own text.
        /// </summary>
        private static string Answer(string user)
        {
            int start = user.IndexOf('{'), end = user.LastIndexOf('}');
            if (start >= 0 && end > start)
            {
                try { return JsonNode.Parse(user.Substring(start, end - start + 1)).ToJsonString(); }
                catch (JsonException) { }
            }
            return user;
        }

        private static void Pixian(HttpListenerContext ctx)
        {
            var contentType = ctx.Request.ContentType ?? "";
            var boundaryAt = contentType.IndexOf("boundary=", StringComparison.OrdinalIgnoreCase);
            byte[] image = null;
            if (boundaryAt >= 0 && !string.IsNullOrEmpty(ctx.Request.Headers["X-Client-Key"]))
            {
                using var ms = new MemoryStream();
                ctx.Request.InputStream.CopyTo(ms);
                image = FindPart(ms.ToArray(), contentType.Substring(boundaryAt + 9).Trim('"'), "image");
            }
            if (image == null) { Reply(ctx, 400, "text/plain", "Feld 'image' und Header X-Client-Key erwartet"); return; }
            // The Pixian service returns the image with its background removed; this stub writes
            // back the received bytes unchanged and always labels them image/png, whatever their
            // format.
            ctx.Response.StatusCode = 200;
            ctx.Response.ContentType = "image/png";
            ctx.Response.OutputStream.Write(image);
            ctx.Response.Close();
        }

        /// <summary>Returns the bytes of the multipart field with the given name, or null.</summary>
        private static byte[] FindPart(byte[] body, string boundary, string field)
        {
            var text = Encoding.Latin1.GetString(body);
            var delimiter = "--" + boundary;
            foreach (var part in text.Split(delimiter))
            {
                var headerEnd = part.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                if (headerEnd < 0) continue;
                var headers = part.Substring(0, headerEnd);
                if (!headers.Contains($"name={field}") && !headers.Contains($"name=\"{field}\"")) continue;
                var data = part.Substring(headerEnd + 4);
                if (data.EndsWith("\r\n")) data = data[..^2];
                return Encoding.Latin1.GetBytes(data);
            }
            return null;
        }

        private static void Release(HttpListenerContext ctx, string path)
        {
            if (ctx.Request.Headers["X-Api-Key"] != ReleaseApiKey) { Reply(ctx, 401, "text/plain", "X-Api-Key fehlt oder ist falsch"); return; }
            var data = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "releases.json")));
            if (path.EndsWith("/WawiRelease/getWawiReleaseList"))
            {
                Reply(ctx, 200, "application/json", data["releases"].ToJsonString());
            }
            else if (path.EndsWith("/WawiChange/getWawiChangeList"))
            {
                var changes = data["changes"].AsArray().AsEnumerable();
                if (int.TryParse(ctx.Request.QueryString["releaseId"], out var releaseId))
                    changes = changes.Where(c => (int)c["releaseId"] == releaseId);
                Reply(ctx, 200, "application/json", new JsonArray(changes.Select(c => c.DeepClone()).ToArray()).ToJsonString());
            }
            else if (path.EndsWith("/WawiRelease/getWawiReleaseSetup"))
            {
                if (!data["releases"].AsArray().Any(r => ((int)r["id"]).ToString() == ctx.Request.QueryString["releaseId"])) { Reply(ctx, 404, "text/plain", "unbekanntes Release"); return; }
                ctx.Response.StatusCode = 200;
                ctx.Response.ContentType = "application/octet-stream";
                var setup = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "setup.bin"));
                ctx.Response.ContentLength64 = setup.Length;
                ctx.Response.OutputStream.Write(setup);
                ctx.Response.Close();
            }
            else Reply(ctx, 404, "text/plain", "unbekannter Pfad");
        }

        private static void Billing(HttpListenerContext ctx, string path)
        {
            // Any bearer token passes here, and basic auth gets 401. Stripe accepts both forms and
            // rejects an unknown key.
            if (!(ctx.Request.Headers["Authorization"] ?? "").StartsWith("Bearer ")) { Reply(ctx, 401, "application/json", "{\"error\":{\"message\":\"no api key\"}}"); return; }
            var query = ctx.Request.QueryString;
            List<Customer> customers;
            lock (PaidCustomers) customers = PaidCustomers.ToList();
            JsonNode CustomerJson(Customer c) => new JsonObject { ["id"] = c.Id, ["object"] = "customer", ["email"] = c.Email, ["metadata"] = new JsonObject { ["license_code"] = c.LicenseCode } };
            JsonNode SubscriptionJson(Customer c) => new JsonObject
            {
                ["id"] = "sub_" + c.Id, ["object"] = "subscription", ["status"] = "active", ["customer"] = c.Id,
                ["metadata"] = new JsonObject { ["woerter"] = c.Words.ToString(), ["woerter_verbraucht"] = c.WordsUsed.ToString(), ["bilder"] = c.Images.ToString(), ["bilder_verbraucht"] = c.ImagesUsed.ToString() }
            };
            string List(IEnumerable<JsonNode> items) => new JsonObject { ["object"] = "list", ["data"] = new JsonArray(items.ToArray()), ["has_more"] = false, ["url"] = path }.ToJsonString();

            if (path == "/v1/customers")
                Reply(ctx, 200, "application/json", List(customers.Where(c => c.Email == query["email"]).Select(CustomerJson)));
            else if (path == "/v1/subscriptions")
                Reply(ctx, 200, "application/json", List(customers.Where(c => c.Id == query["customer"] && query["status"] is null or "active").Select(SubscriptionJson)));
            else if (path == "/v1/billing/meter_events" && ctx.Request.HttpMethod == "POST")
            {
                var form = System.Web.HttpUtility.ParseQueryString(new StreamReader(ctx.Request.InputStream).ReadToEnd());
                var customer = customers.FirstOrDefault(c => c.Id == form["payload[stripe_customer_id]"]);
                if (customer == null || !int.TryParse(form["payload[value]"], out var value)) { Reply(ctx, 400, "application/json", "{\"error\":{\"message\":\"unknown customer or value\"}}"); return; }
                // Stripe records a meter event only for an existing meter's event name, and it
                // does not write usage into subscription metadata. This stub takes any name,
                // counts every name except bilder as words, and adds the value to the counters the
                // subscription metadata reports.
                lock (PaidCustomers) { if (form["event_name"] == "bilder") customer.ImagesUsed += value; else customer.WordsUsed += value; }
                Reply(ctx, 200, "application/json", new JsonObject
                {
                    ["object"] = "billing.meter_event", ["event_name"] = form["event_name"], ["identifier"] = Guid.NewGuid().ToString("N"),
                    ["payload"] = new JsonObject { ["stripe_customer_id"] = customer.Id, ["value"] = value.ToString() },
                    ["timestamp"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), ["created"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), ["livemode"] = false
                }.ToJsonString());
            }
            else Reply(ctx, 404, "application/json", "{\"error\":{\"message\":\"unbekannter Pfad\"}}");
        }

        private static void Reply(HttpListenerContext ctx, int status, string contentType, string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = contentType + "; charset=utf-8";
            ctx.Response.OutputStream.Write(bytes);
            ctx.Response.Close();
        }
    }
}
