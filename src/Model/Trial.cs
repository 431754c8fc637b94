/*
 * Two SQLite table models store word and image counts, one tagged with month and year, the other
 * with day, month and year, each row keyed by an auto-incremented integer ID.
 */
using SQLite;

namespace BelnoTo.Model
{
    public class Trial
    {
        [PrimaryKey, AutoIncrement]
        public int ID { get; set; }
        public int WordCount { get; set; }
        public int ImageCount { get; set; }
        public int Month { get; set; }
        public int Year { get; set; }
    }
    public class TrialDaily
    {
        [PrimaryKey, AutoIncrement]
        public int ID { get; set; }
        public int WordCount { get; set; }
        public int ImageCount { get; set; }
        public int Day { get; set; }
        public int Month { get; set; }
        public int Year { get; set; }
    }
}
