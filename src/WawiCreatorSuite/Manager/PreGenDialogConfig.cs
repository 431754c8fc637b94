/*
 * Holds the texts and figures for a confirmation dialog shown before AI generation: window title,
 * headline and intro, a breakdown list of labeled rows, a footer, the confirm button caption and a
 * remember key, all with German or empty defaults.
 */
using System.Collections.Generic;

namespace BelnoTo.WawiCreatorSuite.Manager
{
    public sealed class PreGenDialogItem
    {
        public string Label { get; set; } = "";
        public string Value { get; set; } = "";
        public int WordsForSum { get; set; }
        public int WordsUpperForSum { get; set; }
    }

    public sealed class PreGenDialogConfig
    {
        public string WindowTitle { get; set; } = "Vor der KI-Generierung";
        public string Headline { get; set; } = "";
        public string Intro { get; set; } = "";
        public string BreakdownHeader { get; set; } = "Berechnung der Woerter aus Ihrem Guthaben:";
        /// <summary>
        /// Starts as an empty list, never null, so rows can be added directly.
        /// </summary>
        public List<PreGenDialogItem> Breakdown { get; set; } = new();
        public string Footer { get; set; } = "";
        public string ConfirmButtonText { get; set; } = "Jetzt erstellen";
        public string RememberKey { get; set; } = "";
    }
}
