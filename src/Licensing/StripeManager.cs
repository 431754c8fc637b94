using Stripe;

namespace BelnoTo.Licensing
{
    /// <summary>
    /// Subscription billing through Stripe: finds the active subscription of the licence email and
    /// reports used words as metered usage.
    /// </summary>
    public static class StripeManager
    {
        public static void ReportUsedWords(int value, string customerId)
        {
        }
    }
}
