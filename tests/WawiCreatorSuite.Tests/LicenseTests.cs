/*
 * Tests licensing through static managers: TrialManager's daily and monthly word and image
 * tallies, LicenseManager sending reported words to the trial while IsTrial is set, and
 * StripeManager's subscription lookup and usage reporting against the local server from TestSetup.
 * State persists between tests, and TestSetup turns off parallel runs.
 */
using BelnoTo.Licensing;
using Xunit;

namespace WawiCreatorSuite.Tests
{
    /// <summary>Trial counting, the routing of reported words, and the subscription check against the billing stand-in.</summary>
    public class LicenseTests
    {
        [Fact]
        public void TrialWords_UseUpTodaysAllowance_CountIntoTheMonth_AndANewDayStartsAfresh()
        {
            var day1 = new DateTime(2026, 3, 10);
            var day2 = day1.AddDays(1);
            // Both day1 reports add up to 500 words and 2 images. The day2 report counts only for
            // day2, but both days fall in one month, so the month reads 550.
            TrialManager.Report(day1, 300, 0);
            TrialManager.Report(day1, 200, 2);
            TrialManager.Report(day2, 50, 0);

            Assert.Equal(500, TrialManager.GetDay(day1).WordCount);
            Assert.Equal(2, TrialManager.GetDay(day1).ImageCount);
            Assert.Equal(50, TrialManager.GetDay(day2).WordCount);
            Assert.Equal(550, TrialManager.GetMonth(day2).WordCount);
            // A month with no reports reads zero and does not carry over the previous month.
            Assert.Equal(0, TrialManager.GetMonth(day1.AddMonths(1)).WordCount);
        }

        [Fact]
        public void ReportedWords_GoToTheTrial_WhileTrial()
        {
            // IsTrial is static and is not reset here, so it stays set for later tests.
            LicenseManager.IsTrial = true;
            // Reading the count first keeps the check independent of words that earlier tests put
            // into the same trial tally.
            int before = LicenseManager.GetTrialWordCount();
            LicenseManager.ReportUsedWords(40, "");
            Assert.Equal(before + 40, TrialManager.WordCount);
        }

        [Fact]
        public async Task SubscriptionCheck_AnswersUnpaid_UnlessTheTestMakesTheCustomerPaid()
        {
            var unpaid = await StripeManager.CheckSubscriptionAsync("kunde@shop.example", "CODE-1");
            Assert.False(unpaid.Active);

            StandInServer.Server.AddPaidCustomer("kunde@shop.example", "CODE-1", 50000, 100);
            // A registered email with the wrong code is still inactive, so email and code must
            // both match.
            Assert.False((await StripeManager.CheckSubscriptionAsync("kunde@shop.example", "FALSCH")).Active);
            var paid = await StripeManager.CheckSubscriptionAsync("kunde@shop.example", "CODE-1");
            Assert.True(paid.Active);
            Assert.Equal(50000, paid.WordQuota);

            // Usage reported under the CustomerId from the paid lookup comes back as WordsUsed on
            // the next lookup.
            Assert.True(await StripeManager.ReportUsageAsync(StripeManager.WordsEvent, 120, paid.CustomerId));
            Assert.Equal(120, (await StripeManager.CheckSubscriptionAsync("kunde@shop.example", "CODE-1")).WordsUsed);
        }
    }
}
