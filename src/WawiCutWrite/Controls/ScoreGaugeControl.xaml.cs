/*
 * Draws a semicircular gauge on a canvas and points a needle at a score from 0 to 100. A score
 * maps linearly to an angle from 180° to 360°. Because screen y grows downward, that range sweeps
 * clockwise over the upper half. The same mapping places the coloured bands, rings, ticks, labels
 * and needle. SetScore clamps and stores the score, and once the control is loaded it also moves
 * the needle and recolours the badge; before that, OnLoaded applies the stored score without
 * animation.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace BelnoTo.WawiCutWrite.Controls
{
    public partial class ScoreGaugeControl : UserControl
    {
        /// <summary>
        /// Title text for the gauge; it is "Score" when nothing sets it.
        /// </summary>
        public static readonly DependencyProperty GaugeTitleProperty =
            DependencyProperty.Register("GaugeTitle", typeof(string), typeof(ScoreGaugeControl),
                new PropertyMetadata("Score"));

        public string GaugeTitle
        {
            get { return (string)GetValue(GaugeTitleProperty); }
            set { SetValue(GaugeTitleProperty, value); }
        }

        // Center and radius (larger: wider margin for ticks + labels)
        private const double CX = 110;
        private const double CY = 132;
        private const double Radius = 90;
        /// <summary>
        /// WPF's y axis points down, so angles rising from 180° through 270° to 360° run from the
        /// left end, over the top, to the right end; score 50 lands at 270°, straight up.
        /// </summary>
        private const double StartDeg = 180;   // 9 o'clock = score 0
        private const double EndDeg = 360;     // 3 o'clock = score 100 (= 0 deg)
        private const double SweepDeg = 180;   // semicircle

        /// <summary>
        /// Last clamped score, always 0–100; it is stored even before loading so OnLoaded can apply
        /// it.
        /// </summary>
        private int _score;
        /// <summary>
        /// Set after the first OnLoaded so the tick lines and labels, which are appended to the
        /// canvas children, are not added twice.
        /// </summary>
        private bool _ticksDrawn;

        public ScoreGaugeControl()
        {
            InitializeComponent();
            Loaded += OnLoaded;
        }

        /// <summary>
        /// Arcs and rings overwrite their Path data, so redrawing them on every Loaded does no
        /// harm. The needle is placed without animation.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            DrawColorArcs();
            DrawRings();
            // Loaded comes again each time the tab is shown; the ticks are added to the canvas only once.
            if (!_ticksDrawn) DrawTickMarks();
            _ticksDrawn = true;
            UpdateNeedle(_score, false);
            UpdateScoreBadge(_score);
        }

        /// <summary>
        /// Clamps first, so -5 becomes 0 and 130 becomes 100. Before loading only the value is
        /// stored; after loading the needle moves, animated by default.
        /// </summary>
        public void SetScore(int score, bool animate = true)
        {
            _score = Math.Max(0, Math.Min(100, score));
            if (!IsLoaded) return;
            UpdateNeedle(_score, animate);
            UpdateScoreBadge(_score);
        }

        public int GetScore()
        {
            return _score;
        }

        // --- Arc drawing ---

        private void DrawColorArcs()
        {
            // Red: 0-40
            ArcRed.Stroke = MakeBrush(0xF4, 0x43, 0x36);
            ArcRed.Data = BuildArc(0, 40);

            // Orange: 40-60
            ArcOrange.Stroke = MakeBrush(0xFF, 0x98, 0x00);
            ArcOrange.Data = BuildArc(40, 60);

            // Yellow: 60-80
            ArcYellow.Stroke = MakeBrush(0xFF, 0xC1, 0x07);
            ArcYellow.Data = BuildArc(60, 80);

            // Green: 80-100
            ArcGreen.Stroke = MakeBrush(0x4C, 0xAF, 0x50);
            ArcGreen.Data = BuildArc(80, 100);
        }

        /// <summary>
        /// Both rings span the full 0–100 range, one at radius 78 inside the bands' radius of 90
        /// and one outside it at 102.
        /// </summary>
        private void DrawRings()
        {
            InnerRing.Data = BuildArc(0, 100, radius: 78);
            OuterRing.Data = BuildArc(0, 100, radius: 102);
        }

        /// <summary>
        /// Draws eleven major ticks every 10 points, then ten minor ticks at the odd multiples of
        /// 5. Majors at multiples of 20 are longer, thicker and labelled. For tick 20 the angle is
        /// 216°, the line runs from radius 76 to 103, and the label sits at radius 62.
        /// </summary>
        private void DrawTickMarks()
        {
            for (int tick = 0; tick <= 100; tick += 10)
            {
                double angle = PercentToRad(tick);
                bool isLabel = (tick % 20 == 0);
                double innerR = Radius - (isLabel ? 14 : 9);
                double outerR = Radius + (isLabel ? 13 : 10);

                var line = new Line
                {
                    X1 = CX + innerR * Math.Cos(angle),
                    Y1 = CY + innerR * Math.Sin(angle),
                    X2 = CX + outerR * Math.Cos(angle),
                    Y2 = CY + outerR * Math.Sin(angle),
                    Stroke = MakeBrush(0x66, 0x66, 0x66),
                    StrokeThickness = isLabel ? 2.0 : 1.2,
                    StrokeStartLineCap = PenLineCap.Round,
                    StrokeEndLineCap = PenLineCap.Round
                };
                GaugeCanvas.Children.Add(line);

                // Numeric labels for major ticks
                if (isLabel)
                {
                    double labelR = 62;
                    double lx = CX + labelR * Math.Cos(angle);
                    double ly = CY + labelR * Math.Sin(angle);

                    var tb = new TextBlock
                    {
                        Text = tick.ToString(),
                        FontSize = 11,
                        FontWeight = FontWeights.SemiBold,
                        Foreground = MakeBrush(0x64, 0x64, 0x64)
                    };

                    // Measure to center on position
                    tb.Measure(new Size(50, 20));
                    // DesiredSize is only filled after Measure; subtracting half of it puts the
                    // text's centre, not its corner, on the label point.
                    double tw = tb.DesiredSize.Width;
                    double th = tb.DesiredSize.Height;
                    Canvas.SetLeft(tb, lx - tw / 2);
                    Canvas.SetTop(tb, ly - th / 2);
                    GaugeCanvas.Children.Add(tb);
                }
            }

            // Minor ticks (every 5)
            for (int tick = 0; tick <= 100; tick += 5)
            {
                // Multiples of 10 were drawn by the first loop, so they are skipped to avoid
                // overlapping lines.
                if (tick % 10 == 0) continue;
                double angle = PercentToRad(tick);
                double innerR = Radius - 6;
                double outerR = Radius + 7;

                var line = new Line
                {
                    X1 = CX + innerR * Math.Cos(angle),
                    Y1 = CY + innerR * Math.Sin(angle),
                    X2 = CX + outerR * Math.Cos(angle),
                    Y2 = CY + outerR * Math.Sin(angle),
                    Stroke = MakeBrush(0xAA, 0xAA, 0xAA),
                    StrokeThickness = 0.8
                };
                GaugeCanvas.Children.Add(line);
            }
        }

        // --- Needle ---

        private double _currentNeedleAngle = StartDeg; // start at 0%

        /// <summary>
        /// The needle is a four-point kite: a tip 74 units out along the score angle, a tail 16
        /// units the opposite way, and two side points 2.8 units out on the perpendicular through
        /// the centre. For example, score 75 gives 180 + 135 = 315°, up and to the right.
        /// </summary>
        private void UpdateNeedle(int score, bool animate)
        {
            // Score maps to angle on the arc: 180 + 180 * (score/100) degrees
            double targetAngleDeg = StartDeg + (SweepDeg * (score / 100.0));
            double targetAngleRad = targetAngleDeg * Math.PI / 180.0;

            // Needle tip at center + 74, tail at center - 16
            double tipR = 74;
            double tailR = 16;
            double spreadR = 2.8;

            double tipX = CX + tipR * Math.Cos(targetAngleRad);
            double tipY = CY + tipR * Math.Sin(targetAngleRad);

            double tailX = CX - tailR * Math.Cos(targetAngleRad);
            double tailY = CY - tailR * Math.Sin(targetAngleRad);

            // Perpendicular for spread at tail
            double perpAngle = targetAngleRad + Math.PI / 2;
            double spreadX1 = CX + spreadR * Math.Cos(perpAngle);
            double spreadY1 = CY + spreadR * Math.Sin(perpAngle);
            double spreadX2 = CX - spreadR * Math.Cos(perpAngle);
            double spreadY2 = CY - spreadR * Math.Sin(perpAngle);

            var finalPoints = new PointCollection
            {
                new Point(tipX, tipY),
                new Point(spreadX1, spreadY1),
                new Point(tailX, tailY),
                new Point(spreadX2, spreadY2)
            };

            // When animating, the polygon is drawn in its score-0 pose and a RotateTransform about
            // the gauge centre turns it, so the animated value is the offset from 180°, not the
            // absolute angle.
            if (animate && IsLoaded)
            {
                // Animate via RotateTransform (origin=center of gauge)
                var rotate = new RotateTransform(_currentNeedleAngle, CX, CY);
                NeedleShape.RenderTransform = rotate;

                // Compute static polygon at 180 deg (pointing left = score 0); rotation delta = targetDeg - 180
                double baseAngle = StartDeg * Math.PI / 180.0;
                double bTipX = CX + tipR * Math.Cos(baseAngle);
                double bTipY = CY + tipR * Math.Sin(baseAngle);
                double bTailX = CX - tailR * Math.Cos(baseAngle);
                double bTailY = CY - tailR * Math.Sin(baseAngle);
                double bPerp = baseAngle + Math.PI / 2;
                double bSx1 = CX + spreadR * Math.Cos(bPerp);
                double bSy1 = CY + spreadR * Math.Sin(bPerp);
                double bSx2 = CX - spreadR * Math.Cos(bPerp);
                double bSy2 = CY - spreadR * Math.Sin(bPerp);

                NeedleShape.Points = new PointCollection
                {
                    new Point(bTipX, bTipY),
                    new Point(bSx1, bSy1),
                    new Point(bTailX, bTailY),
                    new Point(bSx2, bSy2)
                };

                // Moving from score 0 to 60 animates from 0° to 108°. The start is the previously
                // stored target, so a call during a running animation begins from that target
                // rather than from where the needle is currently drawn.
                double fromDelta = _currentNeedleAngle - StartDeg;
                double toDelta = targetAngleDeg - StartDeg;

                var anim = new DoubleAnimation
                {
                    From = fromDelta,
                    To = toDelta,
                    Duration = TimeSpan.FromMilliseconds(800),
                    EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
                };
                rotate.BeginAnimation(RotateTransform.AngleProperty, anim);
            }
            else
            {
                // The transform must be cleared here because these points are absolute, and a
                // rotation left over from an earlier animation would turn them a second time.
                NeedleShape.RenderTransform = null;
                NeedleShape.Points = finalPoints;
            }

            // Stored in both branches so the next animated call starts from this angle.
            _currentNeedleAngle = targetAngleDeg;
        }

        /// <summary>
        /// Thresholds match the arc bands, and a boundary score belongs to the higher band: 80 is
        /// green, 79 amber, 40 orange and 39 red.
        /// </summary>
        private void UpdateScoreBadge(int score)
        {
            ScoreText.Text = score.ToString();

            if (score >= 80)
                ScoreBadge.Background = MakeBrush(0x4C, 0xAF, 0x50);  // green
            else if (score >= 60)
                ScoreBadge.Background = MakeBrush(0xFF, 0xC1, 0x07);  // amber
            else if (score >= 40)
                ScoreBadge.Background = MakeBrush(0xFF, 0x98, 0x00);  // orange
            else
                ScoreBadge.Background = MakeBrush(0xF4, 0x43, 0x36);  // red
        }

        // --- Helpers ---

        private static Geometry BuildArc(int fromPercent, int toPercent, double radius = Radius, double strokeIgnore = 0)
        {
            // Arcs run clockwise from the lower score to the higher, matching the direction in
            // which angles grow on screen; for example, the 40–60 band runs from 252° to 288°.
            double startRad = PercentToRad(fromPercent);
            double endRad = PercentToRad(toPercent);

            double sweepRad = endRad - startRad;

            Point start = new Point(CX + radius * Math.Cos(startRad), CY + radius * Math.Sin(startRad));
            Point end = new Point(CX + radius * Math.Cos(endRad), CY + radius * Math.Sin(endRad));

            // No sweep here exceeds π, so the small-arc flag is always chosen. For the full-range
            // rings the endpoints are exactly opposite, and the clockwise sweep direction alone
            // selects the upper half.
            bool isLargeArc = Math.Abs(sweepRad) > Math.PI;

            var figure = new PathFigure
            {
                StartPoint = start,
                IsClosed = false
            };

            figure.Segments.Add(new ArcSegment
            {
                Point = end,
                Size = new Size(radius, radius),
                SweepDirection = SweepDirection.Clockwise,
                IsLargeArc = isLargeArc
            });

            var geo = new PathGeometry();
            geo.Figures.Add(figure);
            return geo;
        }

        /// <summary>
        /// Same mapping the needle uses, in radians: 0 gives π, 50 gives 1.5π and 100 gives 2π.
        /// </summary>
        private static double PercentToRad(double percent)
        {
            return (StartDeg + SweepDeg * (percent / 100.0)) * Math.PI / 180.0;
        }

        private static SolidColorBrush MakeBrush(byte r, byte g, byte b)
        {
            return new SolidColorBrush(Color.FromRgb(r, g, b));
        }
    }
}
