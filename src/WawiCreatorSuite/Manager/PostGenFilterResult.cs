/*
 * Display data for a post-generation check: a result holds a score, a problem count and a list of
 * criteria, each an icon, a text, a brush and a points label, built by three factories that set
 * icon and colour and add a points label only for failures and warnings. Nothing here computes the
 * score or the count.
 */
using System.Collections.Generic;
using System.Windows.Media;

namespace BelnoTo.WawiCreatorSuite.Manager
{
    /// <summary>
    /// Ergebnis des Post-Generation-Checks.
    /// </summary>
    public class PostGenFilterResult
    {
        public int Score { get; set; }
        public int ProblemCount { get; set; }
        public List<PostGenCriteriaItem> Criteria { get; set; } = new List<PostGenCriteriaItem>();
    }

    /// <summary>
    /// Einzelnes Kriterium im Post-Generation-Ergebnis (Icon, Text, Farbe, Punkte).
    /// </summary>
    public class PostGenCriteriaItem
    {
        public string Icon { get; set; } = "";
        public string Text { get; set; } = "";
        /// <summary>
        /// Black applies only to items created directly rather than through a factory.
        /// </summary>
        public Brush TextColor { get; set; } = Brushes.Black;
        public string PointsText { get; set; } = "";

        /// <summary>
        /// The brushes are shared by every item the factories create.
        /// </summary>
        private static readonly Brush GreenBrush = new SolidColorBrush(Color.FromRgb(76, 175, 80));
        private static readonly Brush RedBrush = new SolidColorBrush(Color.FromRgb(244, 67, 54));
        private static readonly Brush OrangeBrush = new SolidColorBrush(Color.FromRgb(255, 152, 0));

        public static PostGenCriteriaItem Ok(string text)
        {
            return new PostGenCriteriaItem
            {
                Icon = "✓",
                Text = text,
                TextColor = GreenBrush
            };
        }

        /// <summary>
        /// Only a positive deduction shows, e.g. 5 gives "-5" while 0 or a negative value leaves
        /// the label empty; Warning applies the same rule.
        /// </summary>
        public static PostGenCriteriaItem Fail(string text, int pointsDeducted = 0)
        {
            return new PostGenCriteriaItem
            {
                Icon = "✗",
                Text = text,
                TextColor = RedBrush,
                PointsText = pointsDeducted > 0 ? $"-{pointsDeducted}" : ""
            };
        }

        public static PostGenCriteriaItem Warning(string text, int pointsDeducted = 0)
        {
            return new PostGenCriteriaItem
            {
                Icon = "⚠",
                Text = text,
                TextColor = OrangeBrush,
                PointsText = pointsDeducted > 0 ? $"-{pointsDeducted}" : ""
            };
        }
    }
}
