using Stripe;
using Stripe.Billing;
using BelnoTo.WawiCutWrite.Logging;

namespace BelnoTo.Licensing
{
    /// <summary>The subscription found for a licence: its customer and quotas (from the subscription's metadata).</summary>
    public class SubscriptionInfo
    {
        public bool Active { get; set; }
        public string CustomerId { get; set; } = "";
        public int WordQuota { get; set; }
        public int WordsUsed { get; set; }
        public int ImageQuota { get; set; }
        public int ImagesUsed { get; set; }
    }

    /// <summary>
    /// Subscription billing through Stripe: finds the active subscription of the licence email whose
    /// customer carries the licence code, and reports used words and images as metered usage.
    /// </summary>
    public static class StripeManager
    {
        public const string WordsEvent = "woerter";
        public const string ImagesEvent = "bilder";

        private static readonly string ApiBase = Environment.GetEnvironmentVariable("WCS_STRIPE_API_URL") ?? "https://api.stripe.com";
        private static readonly string ApiKey = "YOUR_STRIPE_KEY";

        private static StripeClient Client() => new(ApiKey, apiBase: ApiBase, meterEventsBase: ApiBase);

        /// <summary>Inactive when there is no customer with this email and licence code or no active subscription.</summary>
        public static async Task<SubscriptionInfo> CheckSubscriptionAsync(string email, string licenseCode)
        {
            var client = Client();
            var customers = await new CustomerService(client).ListAsync(new CustomerListOptions { Email = email, Limit = 10 });
            var customer = customers.Data.FirstOrDefault(c => c.Metadata != null
                && c.Metadata.TryGetValue("license_code", out var code) && code == licenseCode);
            if (customer == null) return new SubscriptionInfo();

            var subscriptions = await new SubscriptionService(client).ListAsync(new SubscriptionListOptions { Customer = customer.Id, Status = "active", Limit = 1 });
            var subscription = subscriptions.Data.FirstOrDefault();
            int Meta(string key) => subscription?.Metadata != null && subscription.Metadata.TryGetValue(key, out var v) && int.TryParse(v, out var n) ? n : 0;
            return new SubscriptionInfo
            {
                Active = subscription != null,
                CustomerId = customer.Id,
                WordQuota = Meta("woerter"),
                WordsUsed = Meta("woerter_verbraucht"),
                ImageQuota = Meta("bilder"),
                ImagesUsed = Meta("bilder_verbraucht")
            };
        }

        public static void ReportUsedWords(int value, string customerId) => _ = ReportUsageAsync(WordsEvent, value, customerId);

        /// <summary>One meter event of the given usage for the customer; failures are logged, not thrown.</summary>
        public static async Task<bool> ReportUsageAsync(string eventName, int value, string customerId)
        {
            try
            {
                await new MeterEventService(Client()).CreateAsync(new MeterEventCreateOptions
                {
                    EventName = eventName,
                    Payload = new Dictionary<string, string> { ["stripe_customer_id"] = customerId, ["value"] = value.ToString() }
                });
                return true;
            }
            catch (Exception ex)
            {
                Logger.WriteLog($"Verbrauch konnte nicht gemeldet werden ({eventName}: {value}): {ex.Message}", 1, "", ex, "Methode: ReportUsageAsync", "Klasse: StripeManager");
                return false;
            }
        }
    }
}
