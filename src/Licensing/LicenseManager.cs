namespace BelnoTo.Licensing
{
    /// <summary>
    /// Leitet gemeldete Wortverbraeuche je nach Lizenzart an die Trial- oder die Abo-Abrechnung weiter.
    /// </summary>
    public static class LicenseManager
    {
        /// <summary>
        /// A mutable static field with no lock; it decides which billing path each report takes.
        /// </summary>
        public static bool IsTrial = true;

        public static int GetTrialWordCount() => TrialManager.WordCount;

        /// <summary>
        /// customerId is passed on only for subscription billing and is ignored in trial mode.
        /// </summary>
        public static void ReportUsedWords(int value, string customerId)
        {
            if (IsTrial) TrialManager.ReportUsedWords(value);
            else StripeManager.ReportUsedWords(value, customerId);
        }
    }
}
