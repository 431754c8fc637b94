/*
 * Keeps running counts of words and images used without a subscription in a local SQLite file,
 * with one row per day and one per month. Report adds to both rows for a date and creates either
 * row on first use. GetDay and GetMonth return the stored row, or an unsaved row with zero counts
 * when none exists yet. Every access runs under one lock on a fresh connection from Open, which
 * creates the folder and tables once per process.
 */
using System.IO;
using BelnoTo.Model;
using SQLite;

namespace BelnoTo.Licensing
{
    /// <summary>
    /// Counts the words and images used without a subscription, per day (TrialDaily) and per month
    /// (Trial), in %AppData%\WawiCut\trial.db. The trial is a daily free allowance.
    /// </summary>
    public static class TrialManager
    {
        public const int DailyWordQuota = 2500;
        public const int DailyImageQuota = 10;

        /// <summary>
        /// Sync serialises every read-modify-write, so two concurrent Reports for the same day
        /// cannot both read the old row before either writes, which would lose one increment.
        /// </summary>
        private static readonly object Sync = new();

        private static string DbPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WawiCut", "trial.db");

        /// <summary>Words used today.</summary>
        public static int WordCount => GetDay(DateTime.Today).WordCount;

        /// <summary>Images used today.</summary>
        public static int ImageCount => GetDay(DateTime.Today).ImageCount;

        public static void ReportUsedWords(int value) => Report(DateTime.Today, value, 0);

        public static void ReportUsedImages(int value) => Report(DateTime.Today, 0, value);

        /// <summary>Adds to the day's row and to the month's row of the given date.</summary>
        public static void Report(DateTime day, int words, int images)
        {
            lock (Sync)
            {
                using var db = Open();
                // Day, month and year are compared separately, so the time of day is ignored. A
                // missing row starts from zero counts and ID 0.
                var daily = db.Table<TrialDaily>().FirstOrDefault(t => t.Day == day.Day && t.Month == day.Month && t.Year == day.Year)
                            ?? new TrialDaily { Day = day.Day, Month = day.Month, Year = day.Year };
                daily.WordCount += words;
                daily.ImageCount += images;
                // ID 0 means the row came from the fallback above and was never stored, so it is
                // inserted; a loaded row is updated.
                if (daily.ID == 0) db.Insert(daily); else db.Update(daily);

                var monthly = db.Table<Trial>().FirstOrDefault(t => t.Month == day.Month && t.Year == day.Year)
                              ?? new Trial { Month = day.Month, Year = day.Year };
                monthly.WordCount += words;
                monthly.ImageCount += images;
                if (monthly.ID == 0) db.Insert(monthly); else db.Update(monthly);
            }
        }

        public static TrialDaily GetDay(DateTime day)
        {
            lock (Sync)
            {
                using var db = Open();
                // Nothing is written here: a day without usage returns a fresh zero row that is
                // not stored.
                return db.Table<TrialDaily>().FirstOrDefault(t => t.Day == day.Day && t.Month == day.Month && t.Year == day.Year)
                       ?? new TrialDaily { Day = day.Day, Month = day.Month, Year = day.Year };
            }
        }

        public static Trial GetMonth(DateTime day)
        {
            lock (Sync)
            {
                using var db = Open();
                return db.Table<Trial>().FirstOrDefault(t => t.Month == day.Month && t.Year == day.Year)
                       ?? new Trial { Month = day.Month, Year = day.Year };
            }
        }

        /// <summary>
        /// Only Open reads or sets this, and Open is only called inside lock(Sync).
        /// </summary>
        private static bool tablesCreated;

        /// <summary>Opens the trial database; folder and tables are made on the first open only.</summary>
        private static SQLiteConnection Open()
        {
            // The folder is created before the connection opens, because the connection needs it
            // to create the database file.
            if (!tablesCreated) Directory.CreateDirectory(Path.GetDirectoryName(DbPath));
            var db = new SQLiteConnection(DbPath);
            if (!tablesCreated)
            {
                // After the first open in a process, these calls are skipped for every later
                // connection.
                db.CreateTable<Trial>();
                db.CreateTable<TrialDaily>();
                tablesCreated = true;
            }
            return db;
        }
    }
}
