/*
 * Backs a settings tab where the user chooses expertise, style, language, length, text format and
 * which product texts to generate with AI. On save, SavePromptSettings reads every control and
 * builds a system prompt and four task prompts from fixed instruction blocks and the chosen
 * values. It also derives model parameters from three fixed levels and the word count, and writes
 * everything with the raw choices to prompt.json in the roaming application data folder. On
 * construction, LoadPromptSettings reads that file, and LoadValuesFromJson restores only the
 * control values; the prompt texts are rebuilt on each save. The change handlers keep word-count
 * labels, the short description slider's enabled state and a missing-headings warning in step with
 * the controls.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using BelnoTo.WawiCutWrite.Logging; // Logger einbinden

namespace BelnoTo.WawiCutWrite
{
    public partial class PromptMakerTab : UserControl
    {
        public PromptMakerTab()
        {
            // InitializeComponent must run first because it creates the named controls that
            // LoadPromptSettings then fills; before it runs, every control field is still null.
            InitializeComponent();
            
            // Gespeicherte Einstellungen laden
            LoadPromptSettings();
        }

        /// <summary>
        /// Mirrors the main text slider into its label by truncating the double, so 349.8 shows as
        /// 349 Wörter. SavePromptSettings applies the same truncation when it stores textlaenge, so
        /// label and saved value agree.
        /// </summary>
        private void TextlaengeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The event can fire while InitializeComponent is still applying the slider's initial
            // value, before a label declared later in the markup has been assigned, hence the null
            // check.
            if (TextlaengeLabel != null)
            {
                // The interpolation formats the truncated integer, so the label never shows
                // decimals, even if the slider does not snap to whole values.
                TextlaengeLabel.Text = $"{(int)e.NewValue} Wörter";
            }
        }

        /// <summary>
        /// Same mirroring for the short description slider, whose value later becomes the exact
        /// word count in the short description prompt.
        /// </summary>
        private void ShortDescLengthSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Null check for the same reason as in the main slider handler: the label may not
            // exist yet while the tab is being built.
            if (ShortDescLengthLabel != null)
            {
                ShortDescLengthLabel.Text = $"{(int)e.NewValue} Wörter";
            }
        }

        /// <summary>
        /// Shared by both short description format radio buttons, so checking either one
        /// re-evaluates whether the length slider applies.
        /// </summary>
        private void ShortDescFormatRadio_Changed(object sender, RoutedEventArgs e)
        {
            // Delegates to a separate method so the same enabling logic can also run after
            // loading, when no radio event is involved.
            UpdateShortDescSliderEnabled();
        }

        /// <summary>
        /// Enables the short description length only for the running-text format. With bullets, the
        /// slider is disabled and both labels are greyed. With running text, the label turns black
        /// and the hint takes a dark grey with 0x66 in each channel.
        /// </summary>
        private void UpdateShortDescSliderEnabled()
        {
            // Returns early while controls are still being created. The method is also called at
            // the end of LoadValuesFromJson, once the format radios are settled.
            if (ShortDescLengthSlider == null) return;
            // A missing radio or a null IsChecked counts as not running text, so the slider ends
            // up disabled in that case.
            bool isFliesstext = ShortDescFormatFliesstextRadio?.IsChecked ?? false;
            // Disabling only blocks editing. SavePromptSettings still reads and saves the slider's
            // value whichever format is chosen.
            ShortDescLengthSlider.IsEnabled = isFliesstext;
            // The colours are set as local values in code, so they take precedence over any style
            // that sets Foreground on these labels.
            if (ShortDescLengthLabel != null)
                ShortDescLengthLabel.Foreground = isFliesstext
                    ? System.Windows.Media.Brushes.Black
                    : System.Windows.Media.Brushes.Gray;
            // A new brush is created on each call for the enabled hint colour, while the disabled
            // state reuses the shared Brushes.Gray instance.
            if (ShortDescLengthHintLabel != null)
                ShortDescLengthHintLabel.Foreground = isFliesstext
                    ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x66, 0x66, 0x66))
                    : System.Windows.Media.Brushes.Gray;
        }

        /// <summary>
        /// Shows a warning when the chosen format's Tag is in the list of formats without H2
        /// headings. Any other Tag hides it, including the H2-structured tags handled in
        /// GetFormatDetails and tags absent from both lists.
        /// </summary>
        private void TextformatComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // This handler can also fire during InitializeComponent when the markup sets an
            // initial selection, possibly before the warning block exists.
            if (FormatWarningTextBlock == null) return;

            // Formats are identified by the item's Tag string, not by the displayed text. An item
            // without a Tag, or no selection at all, yields null and falls into the hide branch.
            string? selectedTag = (TextformatComboBox.SelectedItem as ComboBoxItem)?.Tag?.ToString();

            // Formate ohne H2-Überschriften anzeigen (0-5, 11-15)
            var formatsWithoutH2 = new[] { "0", "1", "2", "3", "4", "5", "11", "12", "13", "14", "15" };

            // Array.Exists uses plain string equality on the tags. For example, a Tag of 7 or 25
            // hides the warning, while 3 or 12 shows it.
            if (selectedTag != null && Array.Exists(formatsWithoutH2, t => t == selectedTag))
            {
                // The warning text is fixed; only its visibility changes with the selection.
                FormatWarningTextBlock.Text = "⚠ Dieses Format enthält keine Überschriften (H2). Für SEO-optimierte Texte werden Formate mit H2-Überschriften empfohlen.";
                FormatWarningTextBlock.Visibility = Visibility.Visible;
            }
            else
            {
                // Collapsed rather than Hidden, so the warning takes no layout space when it is
                // not shown.
                FormatWarningTextBlock.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Saves and reports the outcome through the hosting window. If the tab is not inside a
        /// MainWindow, the cast yields null and no message appears, but the file is still written
        /// or the error still logged.
        /// </summary>
        private void SavePromptSettingsButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Any exception from building or writing the file, such as an access error on the
                // settings folder, ends up in the catch below, where it is shown and logged but
                // not rethrown.
                SavePromptSettings();
                (Window.GetWindow(this) as MainWindow)?.ShowToastSuccess("Prompt-Einstellungen gespeichert.");
            }
            catch (Exception ex)
            {
                (Window.GetWindow(this) as MainWindow)?.ShowGlobalProgressError("Fehler beim Speichern der Einstellungen", ex.Message);
                // Passes the full exception object, not only its message, alongside the method and
                // class names that locate where the save failed.
                Logger.WriteLog(
                    message: "Fehler beim Speichern der Prompt-Einstellungen: " + ex.Message,
                    logType: 1, // Error
                    category: "",
                    ex: ex,
                    additionalDetails: "Methode: SavePromptSettingsButton_Click",
                    source: "Klasse: PromptMakerTab",
                    userAction: ""
                );
            }
        }

        /// <summary>
        /// Maps a format Tag to an extra block of structure rules, which the main prompt inserts
        /// inside its format section. The eight handled tags differ in paragraph count, FAQ count
        /// and whether a technical details list is required. Every other tag, including the
        /// fallback Standard, yields an empty string, so those formats get no structural rules
        /// beyond the format name.
        /// </summary>
        private string GetFormatDetails(string selectedTag)
        {
            // Hier koennen spezifischere Formatierungsanweisungen basierend auf dem ausgewaehlten Format definiert werden
            // Bei Formaten mit H2: Zusaetzliche explizite Anweisungen
            switch (selectedTag)
            {
                // Tag 25: three H2 paragraphs and exactly three FAQ entries, with no technical
                // details list.
                case "25": // Infotext D - Standardtext
                    // Each block is a verbatim string that begins with a line break, so it starts
                    // on its own line after the format name; a double quote inside it would have
                    // to be written twice. The FAQ start and end markers are literal text that the
                    // model is told to emit around the FAQ section.
                    return @"
<additional_structure>
Erstelle genau 3 Absätze mit je einer H2-Ueberschrift und P-Tag fuer den Text.

H2-Absaetze — Schreibregeln:
- Interpretiere die Eingabedaten fuer den Kaeufer, zitiere sie NICHT
- Nutze dein Fachwissen ueber die Produktkategorie fuer Einordnung und Kontext
- Jeder Absatz hat einen eigenstaendigen thematischen Schwerpunkt
- Keine Rohdaten-Auflistungen im Fliesstext

Thematische Schwerpunkte der 3 Absaetze (Reihenfolge flexibel):
- Was ist das konkret? (Aufbau, Funktion, Kernmerkmal)
- Material und dessen Eigenschaften
- Typische Einsatzbereiche und Anwendungsszenarien

VERBOTEN als Absatz-Thema:
- Montageanleitungen, Handhabungshinweise, praktische Tipps
- Pflegehinweise, Wartungsempfehlungen
- Kaufberatung, Auswahlkriterien, Entscheidungshilfen

FAQ-Sektion:
- H2-Ueberschrift: Häufige Fragen
- EXAKT 3 produktspezifische Fragen als H3-Ueberschriften (NICHT 2, sondern genau 3)
- Jede Antwort in einem P-Tag
- Fragen muessen zum Produkt passen und echten Mehrwert bieten
- Formuliere Fragen so, wie ein Kaeufer sie in eine Suchmaschine eingeben wuerde
- SNIPPET-REGEL: Der ERSTE Satz jeder Antwort MUSS die Frage direkt beantworten — mit konkretem Wert oder Fakt aus den Eingabedaten. Dieser Satz muss allein stehend als Google-Snippet oder KI-Zitat funktionieren.
- Antworten direkt und klar, ohne Meta-Kommentare oder Quellenhinweise
- FAQ-Antworten MUESSEN konkrete Daten aus den Eingabedaten verwenden (Masse, Werte, Namen) — NIEMALS vage umschreiben
  → FALSCH: Der Drucker bietet gaengige Schnittstellen fuer die Kassenanbindung.
  → RICHTIG: Der BIXOLON SRP-350plusV bietet USB 2.0, Ethernet und Bluetooth 4.2.
  → FALSCH: Er verarbeitet Bonrollen in handelsueblichen Breiten.
  → RICHTIG: Der SRP-350plusV verarbeitet Bonrollen mit 58 mm und 80 mm Breite.
  → FALSCH: Das Futter ist fuer junge Hunde geeignet.
  → RICHTIG: Das Josera Kids ist ein glutenfreies Welpenfutter mit 25 % Proteinanteil fuer Hunde ab der 8. Lebenswoche.
- Jede FAQ-Antwort maximal 2-3 Saetze. Erster Satz = Kernaussage mit Wert. Zweiter/dritter Satz = Einordnung oder Kontext.
- Die ganze FAQ-Sektion muss mit dem Marker <!--WCS_FAQ_START--> ... <!--WCS_FAQ_END--> umschlossen sein
</additional_structure>";

                // Tag 26: four paragraphs, adding a topic on special features or distinctions, and
                // five FAQ entries.
                case "26": // Infotext D - Standardtext mit 4 Absätzen und 5 Fragen
                    return @"
<additional_structure>
Erstelle genau 4 Absätze mit je einer H2-Ueberschrift und P-Tag fuer den Text.

H2-Absaetze — Schreibregeln:
- Interpretiere die Eingabedaten fuer den Kaeufer, zitiere sie NICHT
- Nutze dein Fachwissen ueber die Produktkategorie fuer Einordnung und Kontext
- Jeder Absatz hat einen eigenstaendigen thematischen Schwerpunkt
- Keine Rohdaten-Auflistungen im Fliesstext

Thematische Schwerpunkte der 4 Absaetze (Reihenfolge flexibel):
- Was ist das konkret? (Aufbau, Funktion, Kernmerkmal)
- Material und dessen Eigenschaften
- Typische Einsatzbereiche und Anwendungsszenarien
- Besonderheiten, Varianten oder Abgrenzung zu aehnlichen Kategorien

VERBOTEN als Absatz-Thema:
- Montageanleitungen, Handhabungshinweise, praktische Tipps
- Pflegehinweise, Wartungsempfehlungen
- Kaufberatung, Auswahlkriterien, Entscheidungshilfen

FAQ-Sektion:
- H2-Ueberschrift: Häufige Fragen
- EXAKT 5 produktspezifische Fragen als H3-Ueberschriften (NICHT 3, NICHT 4, sondern genau 5)
- Jede Antwort in einem P-Tag
- Fragen muessen zum Produkt passen und echten Mehrwert bieten
- Formuliere Fragen so, wie ein Kaeufer sie in eine Suchmaschine eingeben wuerde
- SNIPPET-REGEL: Der ERSTE Satz jeder Antwort MUSS die Frage direkt beantworten — mit konkretem Wert oder Fakt aus den Eingabedaten. Dieser Satz muss allein stehend als Google-Snippet oder KI-Zitat funktionieren.
- Antworten direkt und klar, ohne Meta-Kommentare oder Quellenhinweise
- FAQ-Antworten MUESSEN konkrete Daten aus den Eingabedaten verwenden (Masse, Werte, Namen) — NIEMALS vage umschreiben
  → FALSCH: Der Drucker bietet gaengige Schnittstellen fuer die Kassenanbindung.
  → RICHTIG: Der BIXOLON SRP-350plusV bietet USB 2.0, Ethernet und Bluetooth 4.2.
  → FALSCH: Er verarbeitet Bonrollen in handelsueblichen Breiten.
  → RICHTIG: Der SRP-350plusV verarbeitet Bonrollen mit 58 mm und 80 mm Breite.
  → FALSCH: Das Futter ist fuer junge Hunde geeignet.
  → RICHTIG: Das Josera Kids ist ein glutenfreies Welpenfutter mit 25 % Proteinanteil fuer Hunde ab der 8. Lebenswoche.
- Jede FAQ-Antwort maximal 2-3 Saetze. Erster Satz = Kernaussage mit Wert. Zweiter/dritter Satz = Einordnung oder Kontext.
- Die ganze FAQ-Sektion muss mit dem Marker <!--WCS_FAQ_START--> ... <!--WCS_FAQ_END--> umschlossen sein
</additional_structure>";

                // Tag 27: five paragraphs, adding compatibility, accessories or system context,
                // and five FAQ entries.
                case "27": // Infotext D - Standardtext mit 5 Absätzen und 5 Fragen
                    return @"
<additional_structure>
Erstelle genau 5 Absätze mit je einer H2-Ueberschrift und P-Tag fuer den Text.

H2-Absaetze — Schreibregeln:
- Interpretiere die Eingabedaten fuer den Kaeufer, zitiere sie NICHT
- Nutze dein Fachwissen ueber die Produktkategorie fuer Einordnung und Kontext
- Jeder Absatz hat einen eigenstaendigen thematischen Schwerpunkt
- Keine Rohdaten-Auflistungen im Fliesstext

Thematische Schwerpunkte der 5 Absaetze (Reihenfolge flexibel):
- Was ist das konkret? (Aufbau, Funktion, Kernmerkmal)
- Material und dessen Eigenschaften
- Typische Einsatzbereiche und Anwendungsszenarien
- Besonderheiten, Varianten oder Abgrenzung zu aehnlichen Kategorien
- Kompatibilitaet, Zubehoer oder Systemzusammenhaenge

VERBOTEN als Absatz-Thema:
- Montageanleitungen, Handhabungshinweise, praktische Tipps
- Pflegehinweise, Wartungsempfehlungen
- Kaufberatung, Auswahlkriterien, Entscheidungshilfen

FAQ-Sektion:
- H2-Ueberschrift: Häufige Fragen
- EXAKT 5 produktspezifische Fragen als H3-Ueberschriften (NICHT 3, NICHT 4, sondern genau 5)
- Jede Antwort in einem P-Tag
- Fragen muessen zum Produkt passen und echten Mehrwert bieten
- Formuliere Fragen so, wie ein Kaeufer sie in eine Suchmaschine eingeben wuerde
- SNIPPET-REGEL: Der ERSTE Satz jeder Antwort MUSS die Frage direkt beantworten — mit konkretem Wert oder Fakt aus den Eingabedaten. Dieser Satz muss allein stehend als Google-Snippet oder KI-Zitat funktionieren.
- Antworten direkt und klar, ohne Meta-Kommentare oder Quellenhinweise
- FAQ-Antworten MUESSEN konkrete Daten aus den Eingabedaten verwenden (Masse, Werte, Namen) — NIEMALS vage umschreiben
  → FALSCH: Der Drucker bietet gaengige Schnittstellen fuer die Kassenanbindung.
  → RICHTIG: Der BIXOLON SRP-350plusV bietet USB 2.0, Ethernet und Bluetooth 4.2.
  → FALSCH: Er verarbeitet Bonrollen in handelsueblichen Breiten.
  → RICHTIG: Der SRP-350plusV verarbeitet Bonrollen mit 58 mm und 80 mm Breite.
  → FALSCH: Das Futter ist fuer junge Hunde geeignet.
  → RICHTIG: Das Josera Kids ist ein glutenfreies Welpenfutter mit 25 % Proteinanteil fuer Hunde ab der 8. Lebenswoche.
- Jede FAQ-Antwort maximal 2-3 Saetze. Erster Satz = Kernaussage mit Wert. Zweiter/dritter Satz = Einordnung oder Kontext.
- Die ganze FAQ-Sektion muss mit dem Marker <!--WCS_FAQ_START--> ... <!--WCS_FAQ_END--> umschlossen sein
</additional_structure>";

                // Tag 28 repeats the paragraph and FAQ counts of tag 25. It adds a rule to explain
                // what specifications mean in practice and a required Technische Details bullet
                // list that must carry every specification from the input.
                case "28": // Infotext D - Inhalt und technische Daten
                    return @"
<additional_structure>
Erstelle genau 3 Absätze mit je einer H2-Ueberschrift und P-Tag fuer den Text.

H2-Absaetze — Schreibregeln:
- Interpretiere die Eingabedaten fuer den Kaeufer, zitiere sie NICHT
- Nutze dein Fachwissen ueber die Produktkategorie fuer Einordnung und Kontext
- Erklaere was die Spezifikationen in der Praxis bedeuten
- Jeder Absatz hat einen eigenstaendigen thematischen Schwerpunkt
- Keine Rohdaten-Auflistungen oder Spec-Listen in den H2-Absaetzen — dafuer gibt es den Tech-Abschnitt

Thematische Schwerpunkte der 3 Absaetze (Reihenfolge flexibel):
- Was ist das konkret? (Aufbau, Funktion, Kernmerkmal)
- Material und dessen Eigenschaften
- Typische Einsatzbereiche und Anwendungsszenarien

VERBOTEN als Absatz-Thema:
- Montageanleitungen, Handhabungshinweise, praktische Tipps
- Pflegehinweise, Wartungsempfehlungen
- Kaufberatung, Auswahlkriterien, Entscheidungshilfen

FAQ-Sektion:
- H2-Ueberschrift: Häufige Fragen
- EXAKT 3 produktspezifische Fragen als H3-Ueberschriften (NICHT 2, sondern genau 3)
- Jede Antwort in einem P-Tag
- Fragen muessen zum Produkt passen und echten Mehrwert bieten
- Formuliere Fragen so, wie ein Kaeufer sie in eine Suchmaschine eingeben wuerde
- SNIPPET-REGEL: Der ERSTE Satz jeder Antwort MUSS die Frage direkt beantworten — mit konkretem Wert oder Fakt aus den Eingabedaten. Dieser Satz muss allein stehend als Google-Snippet oder KI-Zitat funktionieren.
- Antworten direkt und klar, ohne Meta-Kommentare oder Quellenhinweise
- FAQ-Antworten MUESSEN konkrete Daten aus den Eingabedaten verwenden (Masse, Werte, Namen) — NIEMALS vage umschreiben
  → FALSCH: Der Drucker bietet gaengige Schnittstellen fuer die Kassenanbindung.
  → RICHTIG: Der BIXOLON SRP-350plusV bietet USB 2.0, Ethernet und Bluetooth 4.2.
  → FALSCH: Er verarbeitet Bonrollen in handelsueblichen Breiten.
  → RICHTIG: Der SRP-350plusV verarbeitet Bonrollen mit 58 mm und 80 mm Breite.
  → FALSCH: Das Futter ist fuer junge Hunde geeignet.
  → RICHTIG: Das Josera Kids ist ein glutenfreies Welpenfutter mit 25 % Proteinanteil fuer Hunde ab der 8. Lebenswoche.
- Jede FAQ-Antwort maximal 2-3 Saetze. Erster Satz = Kernaussage mit Wert. Zweiter/dritter Satz = Einordnung oder Kontext.
- Die ganze FAQ-Sektion muss mit dem Marker <!--WCS_FAQ_START--> ... <!--WCS_FAQ_END--> umschlossen sein

Technische Details — Schreibregeln:
- H2-Ueberschrift: Technische Details
- Als Aufzaehlungsliste mit UL und LI Tags
- ALLE technischen Spezifikationen aus den Eingabedaten muessen hier aufgelistet werden
- Nichts weglassen: Masse, Gewichte, Geschwindigkeiten, Aufloesung, Speicher, Schnittstellen, Sensoren, Zubehoer — alles erfassen
- Werte sauber formatieren: lesbare Bezeichnungen mit Einheiten (nicht Feldname=Wert)
- Rohe Kurzschreibweisen aufloesung: 7 Punkte/mm (180dpi) statt 180dpi
- Inkludiertes Zubehoer als eigenen Eintrag auflisten (z.B. Lieferumfang: Netzteil, Netzkabel, Bonrolle)
- NUR echte Spezifikationen aus den Eingabedaten listen. Bei wenigen Daten eine KURZE Liste erstellen — NIEMALS Eigenschaften erfinden, umschreiben oder aus dem Fliesstext ableiten
- VERBOTEN in der Tech-Liste: Hersteller, Modellname, Produkttyp-Beschreibungen, Verwendungszweck-Saetze, Eigenschafts-Prosa. Nur messbare/benennbare Spezifikationen
- Keine EAN, Herstellerartikelnummern oder interne Bestellnummern
</additional_structure>";

                // Tag 29: the four paragraphs and five questions of tag 26, plus the technical
                // details list.
                case "29": // Infotext D - Inhalt und technische Daten mit 4 Absätzen und 5 Fragen
                    return @"
<additional_structure>
Erstelle genau 4 Absätze mit je einer H2-Ueberschrift und P-Tag fuer den Text.

H2-Absaetze — Schreibregeln:
- Interpretiere die Eingabedaten fuer den Kaeufer, zitiere sie NICHT
- Nutze dein Fachwissen ueber die Produktkategorie fuer Einordnung und Kontext
- Erklaere was die Spezifikationen in der Praxis bedeuten
- Jeder Absatz hat einen eigenstaendigen thematischen Schwerpunkt
- Keine Rohdaten-Auflistungen oder Spec-Listen in den H2-Absaetzen — dafuer gibt es den Tech-Abschnitt

Thematische Schwerpunkte der 4 Absaetze (Reihenfolge flexibel):
- Was ist das konkret? (Aufbau, Funktion, Kernmerkmal)
- Material und dessen Eigenschaften
- Typische Einsatzbereiche und Anwendungsszenarien
- Besonderheiten, Varianten oder Abgrenzung zu aehnlichen Kategorien

VERBOTEN als Absatz-Thema:
- Montageanleitungen, Handhabungshinweise, praktische Tipps
- Pflegehinweise, Wartungsempfehlungen
- Kaufberatung, Auswahlkriterien, Entscheidungshilfen

FAQ-Sektion:
- H2-Ueberschrift: Häufige Fragen
- EXAKT 5 produktspezifische Fragen als H3-Ueberschriften (NICHT 3, NICHT 4, sondern genau 5)
- Jede Antwort in einem P-Tag
- Fragen muessen zum Produkt passen und echten Mehrwert bieten
- Formuliere Fragen so, wie ein Kaeufer sie in eine Suchmaschine eingeben wuerde
- SNIPPET-REGEL: Der ERSTE Satz jeder Antwort MUSS die Frage direkt beantworten — mit konkretem Wert oder Fakt aus den Eingabedaten. Dieser Satz muss allein stehend als Google-Snippet oder KI-Zitat funktionieren.
- Antworten direkt und klar, ohne Meta-Kommentare oder Quellenhinweise
- FAQ-Antworten MUESSEN konkrete Daten aus den Eingabedaten verwenden (Masse, Werte, Namen) — NIEMALS vage umschreiben
  → FALSCH: Der Drucker bietet gaengige Schnittstellen fuer die Kassenanbindung.
  → RICHTIG: Der BIXOLON SRP-350plusV bietet USB 2.0, Ethernet und Bluetooth 4.2.
  → FALSCH: Er verarbeitet Bonrollen in handelsueblichen Breiten.
  → RICHTIG: Der SRP-350plusV verarbeitet Bonrollen mit 58 mm und 80 mm Breite.
  → FALSCH: Das Futter ist fuer junge Hunde geeignet.
  → RICHTIG: Das Josera Kids ist ein glutenfreies Welpenfutter mit 25 % Proteinanteil fuer Hunde ab der 8. Lebenswoche.
- Jede FAQ-Antwort maximal 2-3 Saetze. Erster Satz = Kernaussage mit Wert. Zweiter/dritter Satz = Einordnung oder Kontext.
- Die ganze FAQ-Sektion muss mit dem Marker <!--WCS_FAQ_START--> ... <!--WCS_FAQ_END--> umschlossen sein

Technische Details — Schreibregeln:
- H2-Ueberschrift: Technische Details
- Als Aufzaehlungsliste mit UL und LI Tags
- ALLE technischen Spezifikationen aus den Eingabedaten muessen hier aufgelistet werden
- Nichts weglassen: Masse, Gewichte, Geschwindigkeiten, Aufloesung, Speicher, Schnittstellen, Sensoren, Zubehoer — alles erfassen
- Werte sauber formatieren: lesbare Bezeichnungen mit Einheiten (nicht Feldname=Wert)
- Rohe Kurzschreibweisen aufloesung: 7 Punkte/mm (180dpi) statt 180dpi
- Inkludiertes Zubehoer als eigenen Eintrag auflisten (z.B. Lieferumfang: Netzteil, Netzkabel, Bonrolle)
- NUR echte Spezifikationen aus den Eingabedaten listen. Bei wenigen Daten eine KURZE Liste erstellen — NIEMALS Eigenschaften erfinden, umschreiben oder aus dem Fliesstext ableiten
- VERBOTEN in der Tech-Liste: Hersteller, Modellname, Produkttyp-Beschreibungen, Verwendungszweck-Saetze, Eigenschafts-Prosa. Nur messbare/benennbare Spezifikationen
- Keine EAN, Herstellerartikelnummern oder interne Bestellnummern
</additional_structure>";

                // Tag 30: five paragraphs and five questions as in tag 27, plus the technical
                // details list.
                case "30": // Infotext D - Inhalt und technische Daten mit 5 Absätzen und 5 Fragen
                    return @"
<additional_structure>
Erstelle genau 5 Absätze mit je einer H2-Ueberschrift und P-Tag fuer den Text.

H2-Absaetze — Schreibregeln:
- Interpretiere die Eingabedaten fuer den Kaeufer, zitiere sie NICHT
- Nutze dein Fachwissen ueber die Produktkategorie fuer Einordnung und Kontext
- Erklaere was die Spezifikationen in der Praxis bedeuten
- Jeder Absatz hat einen eigenstaendigen thematischen Schwerpunkt
- Keine Rohdaten-Auflistungen oder Spec-Listen in den H2-Absaetzen — dafuer gibt es den Tech-Abschnitt

Thematische Schwerpunkte der 5 Absaetze (Reihenfolge flexibel):
- Was ist das konkret? (Aufbau, Funktion, Kernmerkmal)
- Material und dessen Eigenschaften
- Typische Einsatzbereiche und Anwendungsszenarien
- Besonderheiten, Varianten oder Abgrenzung zu aehnlichen Kategorien
- Kompatibilitaet, Zubehoer oder Systemzusammenhaenge

VERBOTEN als Absatz-Thema:
- Montageanleitungen, Handhabungshinweise, praktische Tipps
- Pflegehinweise, Wartungsempfehlungen
- Kaufberatung, Auswahlkriterien, Entscheidungshilfen

FAQ-Sektion:
- H2-Ueberschrift: Häufige Fragen
- EXAKT 5 produktspezifische Fragen als H3-Ueberschriften (NICHT 3, NICHT 4, sondern genau 5)
- Jede Antwort in einem P-Tag
- Fragen muessen zum Produkt passen und echten Mehrwert bieten
- Formuliere Fragen so, wie ein Kaeufer sie in eine Suchmaschine eingeben wuerde
- SNIPPET-REGEL: Der ERSTE Satz jeder Antwort MUSS die Frage direkt beantworten — mit konkretem Wert oder Fakt aus den Eingabedaten. Dieser Satz muss allein stehend als Google-Snippet oder KI-Zitat funktionieren.
- Antworten direkt und klar, ohne Meta-Kommentare oder Quellenhinweise
- FAQ-Antworten MUESSEN konkrete Daten aus den Eingabedaten verwenden (Masse, Werte, Namen) — NIEMALS vage umschreiben
  → FALSCH: Der Drucker bietet gaengige Schnittstellen fuer die Kassenanbindung.
  → RICHTIG: Der BIXOLON SRP-350plusV bietet USB 2.0, Ethernet und Bluetooth 4.2.
  → FALSCH: Er verarbeitet Bonrollen in handelsueblichen Breiten.
  → RICHTIG: Der SRP-350plusV verarbeitet Bonrollen mit 58 mm und 80 mm Breite.
  → FALSCH: Das Futter ist fuer junge Hunde geeignet.
  → RICHTIG: Das Josera Kids ist ein glutenfreies Welpenfutter mit 25 % Proteinanteil fuer Hunde ab der 8. Lebenswoche.
- Jede FAQ-Antwort maximal 2-3 Saetze. Erster Satz = Kernaussage mit Wert. Zweiter/dritter Satz = Einordnung oder Kontext.
- Die ganze FAQ-Sektion muss mit dem Marker <!--WCS_FAQ_START--> ... <!--WCS_FAQ_END--> umschlossen sein

Technische Details — Schreibregeln:
- H2-Ueberschrift: Technische Details
- Als Aufzaehlungsliste mit UL und LI Tags
- ALLE technischen Spezifikationen aus den Eingabedaten muessen hier aufgelistet werden
- Nichts weglassen: Masse, Gewichte, Geschwindigkeiten, Aufloesung, Speicher, Schnittstellen, Sensoren, Zubehoer — alles erfassen
- Werte sauber formatieren: lesbare Bezeichnungen mit Einheiten (nicht Feldname=Wert)
- Rohe Kurzschreibweisen aufloesung: 7 Punkte/mm (180dpi) statt 180dpi
- Inkludiertes Zubehoer als eigenen Eintrag auflisten (z.B. Lieferumfang: Netzteil, Netzkabel, Bonrolle)
- NUR echte Spezifikationen aus den Eingabedaten listen. Bei wenigen Daten eine KURZE Liste erstellen — NIEMALS Eigenschaften erfinden, umschreiben oder aus dem Fliesstext ableiten
- VERBOTEN in der Tech-Liste: Hersteller, Modellname, Produkttyp-Beschreibungen, Verwendungszweck-Saetze, Eigenschafts-Prosa. Nur messbare/benennbare Spezifikationen
- Keine EAN, Herstellerartikelnummern oder interne Bestellnummern
</additional_structure>";

                // Tag 23 comes after 30 here, but case order does not matter in a switch on
                // strings. It asks for six paragraphs, adding industry or standards context, five
                // questions and the technical list.
                case "23": // Infotext D - Inhalt und technische Daten mit 6 Absätzen und 5 Fragen
                    return @"
<additional_structure>
Erstelle genau 6 Absätze mit je einer H2-Ueberschrift und P-Tag fuer den Text.

H2-Absaetze — Schreibregeln:
- Interpretiere die Eingabedaten fuer den Kaeufer, zitiere sie NICHT
- Nutze dein Fachwissen ueber die Produktkategorie fuer Einordnung und Kontext
- Erklaere was die Spezifikationen in der Praxis bedeuten
- Jeder Absatz hat einen eigenstaendigen thematischen Schwerpunkt
- Keine Rohdaten-Auflistungen oder Spec-Listen in den H2-Absaetzen — dafuer gibt es den Tech-Abschnitt

Thematische Schwerpunkte der 6 Absaetze (Reihenfolge flexibel):
- Was ist das konkret? (Aufbau, Funktion, Kernmerkmal)
- Material und dessen Eigenschaften
- Typische Einsatzbereiche und Anwendungsszenarien
- Besonderheiten, Varianten oder Abgrenzung zu aehnlichen Kategorien
- Kompatibilitaet, Zubehoer oder Systemzusammenhaenge
- Branchenspezifischer Kontext oder Normen-Hintergrund

VERBOTEN als Absatz-Thema:
- Montageanleitungen, Handhabungshinweise, praktische Tipps
- Pflegehinweise, Wartungsempfehlungen
- Kaufberatung, Auswahlkriterien, Entscheidungshilfen

FAQ-Sektion:
- H2-Ueberschrift: Häufige Fragen
- EXAKT 5 produktspezifische Fragen als H3-Ueberschriften (NICHT 3, NICHT 4, sondern genau 5)
- Jede Antwort in einem P-Tag
- Fragen muessen zum Produkt passen und echten Mehrwert bieten
- Formuliere Fragen so, wie ein Kaeufer sie in eine Suchmaschine eingeben wuerde
- SNIPPET-REGEL: Der ERSTE Satz jeder Antwort MUSS die Frage direkt beantworten — mit konkretem Wert oder Fakt aus den Eingabedaten. Dieser Satz muss allein stehend als Google-Snippet oder KI-Zitat funktionieren.
- Antworten direkt und klar, ohne Meta-Kommentare oder Quellenhinweise
- FAQ-Antworten MUESSEN konkrete Daten aus den Eingabedaten verwenden (Masse, Werte, Namen) — NIEMALS vage umschreiben
  → FALSCH: Der Drucker bietet gaengige Schnittstellen fuer die Kassenanbindung.
  → RICHTIG: Der BIXOLON SRP-350plusV bietet USB 2.0, Ethernet und Bluetooth 4.2.
  → FALSCH: Er verarbeitet Bonrollen in handelsueblichen Breiten.
  → RICHTIG: Der SRP-350plusV verarbeitet Bonrollen mit 58 mm und 80 mm Breite.
  → FALSCH: Das Futter ist fuer junge Hunde geeignet.
  → RICHTIG: Das Josera Kids ist ein glutenfreies Welpenfutter mit 25 % Proteinanteil fuer Hunde ab der 8. Lebenswoche.
- Jede FAQ-Antwort maximal 2-3 Saetze. Erster Satz = Kernaussage mit Wert. Zweiter/dritter Satz = Einordnung oder Kontext.
- Die ganze FAQ-Sektion muss mit dem Marker <!--WCS_FAQ_START--> ... <!--WCS_FAQ_END--> umschlossen sein

Technische Details — Schreibregeln:
- H2-Ueberschrift: Technische Details
- Als Aufzaehlungsliste mit UL und LI Tags
- ALLE technischen Spezifikationen aus den Eingabedaten muessen hier aufgelistet werden
- Nichts weglassen: Masse, Gewichte, Geschwindigkeiten, Aufloesung, Speicher, Schnittstellen, Sensoren, Zubehoer — alles erfassen
- Werte sauber formatieren: lesbare Bezeichnungen mit Einheiten (nicht Feldname=Wert)
- Rohe Kurzschreibweisen aufloesung: 7 Punkte/mm (180dpi) statt 180dpi
- Inkludiertes Zubehoer als eigenen Eintrag auflisten (z.B. Lieferumfang: Netzteil, Netzkabel, Bonrolle)
- NUR echte Spezifikationen aus den Eingabedaten listen. Bei wenigen Daten eine KURZE Liste erstellen — NIEMALS Eigenschaften erfinden, umschreiben oder aus dem Fliesstext ableiten
- VERBOTEN in der Tech-Liste: Hersteller, Modellname, Produkttyp-Beschreibungen, Verwendungszweck-Saetze, Eigenschafts-Prosa. Nur messbare/benennbare Spezifikationen
- Keine EAN, Herstellerartikelnummern oder interne Bestellnummern
</additional_structure>";

                // Tag 24 is the only block asking for seven FAQ entries. It also has seven
                // paragraphs, adding a comparison with alternative approaches, plus the technical
                // list.
                case "24": // Infotext D - Inhalt und technische Daten mit 7 Absätzen und 5 Fragen
                    return @"
<additional_structure>
Erstelle genau 7 Absätze mit je einer H2-Ueberschrift und P-Tag fuer den Text.

H2-Absaetze — Schreibregeln:
- Interpretiere die Eingabedaten fuer den Kaeufer, zitiere sie NICHT
- Nutze dein Fachwissen ueber die Produktkategorie fuer Einordnung und Kontext
- Erklaere was die Spezifikationen in der Praxis bedeuten
- Jeder Absatz hat einen eigenstaendigen thematischen Schwerpunkt
- Keine Rohdaten-Auflistungen oder Spec-Listen in den H2-Absaetzen — dafuer gibt es den Tech-Abschnitt

Thematische Schwerpunkte der 7 Absaetze (Reihenfolge flexibel):
- Was ist das konkret? (Aufbau, Funktion, Kernmerkmal)
- Material und dessen Eigenschaften
- Typische Einsatzbereiche und Anwendungsszenarien
- Besonderheiten, Varianten oder Abgrenzung zu aehnlichen Kategorien
- Kompatibilitaet, Zubehoer oder Systemzusammenhaenge
- Branchenspezifischer Kontext oder Normen-Hintergrund
- Vergleich mit alternativen Loesungsansaetzen der gleichen Kategorie

VERBOTEN als Absatz-Thema:
- Montageanleitungen, Handhabungshinweise, praktische Tipps
- Pflegehinweise, Wartungsempfehlungen
- Kaufberatung, Auswahlkriterien, Entscheidungshilfen

FAQ-Sektion:
- H2-Ueberschrift: Häufige Fragen
- EXAKT 7 produktspezifische Fragen als H3-Ueberschriften (NICHT 3, NICHT 5, sondern genau 7)
- Jede Antwort in einem P-Tag
- Fragen muessen zum Produkt passen und echten Mehrwert bieten
- Formuliere Fragen so, wie ein Kaeufer sie in eine Suchmaschine eingeben wuerde
- SNIPPET-REGEL: Der ERSTE Satz jeder Antwort MUSS die Frage direkt beantworten — mit konkretem Wert oder Fakt aus den Eingabedaten. Dieser Satz muss allein stehend als Google-Snippet oder KI-Zitat funktionieren.
- Antworten direkt und klar, ohne Meta-Kommentare oder Quellenhinweise
- FAQ-Antworten MUESSEN konkrete Daten aus den Eingabedaten verwenden (Masse, Werte, Namen) — NIEMALS vage umschreiben
  → FALSCH: Der Drucker bietet gaengige Schnittstellen fuer die Kassenanbindung.
  → RICHTIG: Der BIXOLON SRP-350plusV bietet USB 2.0, Ethernet und Bluetooth 4.2.
  → FALSCH: Er verarbeitet Bonrollen in handelsueblichen Breiten.
  → RICHTIG: Der SRP-350plusV verarbeitet Bonrollen mit 58 mm und 80 mm Breite.
  → FALSCH: Das Futter ist fuer junge Hunde geeignet.
  → RICHTIG: Das Josera Kids ist ein glutenfreies Welpenfutter mit 25 % Proteinanteil fuer Hunde ab der 8. Lebenswoche.
- Jede FAQ-Antwort maximal 2-3 Saetze. Erster Satz = Kernaussage mit Wert. Zweiter/dritter Satz = Einordnung oder Kontext.
- Die ganze FAQ-Sektion muss mit dem Marker <!--WCS_FAQ_START--> ... <!--WCS_FAQ_END--> umschlossen sein

Technische Details — Schreibregeln:
- H2-Ueberschrift: Technische Details
- Als Aufzaehlungsliste mit UL und LI Tags
- ALLE technischen Spezifikationen aus den Eingabedaten muessen hier aufgelistet werden
- Nichts weglassen: Masse, Gewichte, Geschwindigkeiten, Aufloesung, Speicher, Schnittstellen, Sensoren, Zubehoer — alles erfassen
- Werte sauber formatieren: lesbare Bezeichnungen mit Einheiten (nicht Feldname=Wert)
- Rohe Kurzschreibweisen aufloesung: 7 Punkte/mm (180dpi) statt 180dpi
- Inkludiertes Zubehoer als eigenen Eintrag auflisten (z.B. Lieferumfang: Netzteil, Netzkabel, Bonrolle)
- NUR echte Spezifikationen aus den Eingabedaten listen. Bei wenigen Daten eine KURZE Liste erstellen — NIEMALS Eigenschaften erfinden, umschreiben oder aus dem Fliesstext ableiten
- VERBOTEN in der Tech-Liste: Hersteller, Modellname, Produkttyp-Beschreibungen, Verwendungszweck-Saetze, Eigenschafts-Prosa. Nur messbare/benennbare Spezifikationen
- Keine EAN, Herstellerartikelnummern oder interne Bestellnummern
</additional_structure>";

                // The empty string leaves only an empty line in the format section of the main
                // prompt.
                default: // Freie Textgroessen ohne besondere Formatierung
                    return "";
            }
        }

        /// <summary>
        /// Builds every prompt text from the current control values and the fixed instruction
        /// blocks, then overwrites prompt.json. Nothing is cached between calls: each save rebuilds
        /// all five prompts and all derived parameters, so editing any block below takes effect at
        /// the next save. Exceptions are not caught here; they propagate to the button handler.
        /// </summary>
        private void SavePromptSettings()
        {
            // Werte aus Hinweisbereich setzen (kein UI mehr)
            int reasoningEffort = 3;       // Mittlere inhaltliche Tiefe
            // The three levels are constants of 3, not control values. They feed
            // GetReasoningEffort, GetTemperature and the two penalty methods, and are also saved
            // under regler.
            int verbosity = 3;             // Ausführliche Darstellung
            int inhaltlicheBreite = 3;     // Ausgewogene Detaillierung

            // Werte aus UI-Elementen holen
            string expertise = (ExpertiseComboBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Allgemein";
            // Each ?? fallback applies only when no item is selected or the selected item has no
            // content; the fallback text then goes into the prompts exactly as written.
            string schreibstil = (SchreibstilComboBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "sachlich";
            string sprache = (SpracheComboBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Deutsch";
            string textformatName = (TextformatComboBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Standard";
            // The Tag, not the Content, selects the structure rules, and the fallback Standard
            // matches no case, so it adds no rules. Only the Content is saved, and loading matches
            // items by Content as well.
            string textformatTag = (TextformatComboBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "Standard";
            // The cast truncates, so a slider at 420.9 puts 420 into the word target of the main
            // prompt, into GetVerbosity and into the JSON.
            int textlaenge = (int)TextlaengeSlider.Value;
            // Any state other than the Du radio being checked, including neither radio checked,
            // produces Sie-Form.
            string anredeform = DuFormRadio.IsChecked == true ? "Du-Form" : "Sie-Form";
            string emoji = (EmojiComboBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Nein";
            string cta = (CallToActionComboBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Kein Call-to-Action";
            // Saved under seoFettAktiv, where LoadValuesFromJson reads it back to choose between
            // the bold and the no-SEO radio.
            bool seoFettAktiv = SeoFettRadio.IsChecked == true;

            // The four generate flags are stored for whatever reads the JSON. All four task
            // prompts are built and saved whatever these flags say.
            bool generateShortDesc = GenerateShortDescCheckBox.IsChecked == true;
            bool generateLongDesc = GenerateLongDescCheckBox.IsChecked == true;
            bool generateTitleTag = GenerateTitleTagCheckBox.IsChecked == true;
            bool generateMetaDesc = GenerateMetaDescCheckBox.IsChecked == true;
            // Stored and embedded as the exact word count of the short description prompt, even
            // when bullets are chosen and the slider is disabled.
            int shortDescLength = (int)ShortDescLengthSlider.Value;
            // Stored as lowercase fliesstext or bullets. Loading compares against fliesstext
            // ignoring case and treats any other value as bullets.
            string shortDescFormat = ShortDescFormatFliesstextRadio.IsChecked == true ? "fliesstext" : "bullets";

            // Trimming keeps surrounding whitespace out of the prompt; whitespace-only input
            // becomes empty and drops the special requirements section.
            string spezielleAnforderungen = SpezielleAnforderungenTextBox.Text?.Trim() ?? "";

            // Format-Details basierend auf dem ausgewählten Format abrufen
            string formatDetails = GetFormatDetails(textformatTag);

            // Stays empty. It is inserted into the format and output sections and saved, and on
            // load a non-blank value would select the bold radio for files that lack seoFettAktiv.
            string seoFormatierung = "";

            // Reassigned to the fixed natural-writing block right below, so that block is part of
            // every main prompt; the saved kiReduzierung flag is likewise always true.
            string kiReduzierung = "";

            // KI-Textreduzierung: Nur noch als im Prompt ausgewerteter Hinweis
            kiReduzierung = @"
<natural_writing_style>
Textbeginn:
- Starte direkt mit einer interessanten Aussage ueber das Produkt
- Vermeide Floskeln wie Entdecken Sie oder Willkommen

Stilmittel (implizit anwenden):
- Nutze gelegentlich kurze, praegnante Saetze
- Formuliere durchgehend aktiv
- Stelle EINE sinnvolle rhetorische Frage
- Erwaehne EINEN konkreten Einsatzbereich oder Anwendungsvorteil
- Verwende 1-2 alltaegliche Ausdruecke
- IMMER den konkreten Produktbegriff aus Artikelname oder Kategorie verwenden, NIEMALS das Wort Produkt
- Vermeide Phrasen wie vielfaeltige Anwendungsfaelle oder verschiedene Einsatzmoeglichkeiten

Umgang mit Eingabedaten (FALSCH → RICHTIG):
→ FALSCH: Laengsdicht = ja / RICHTIG: Die Verbindung ist laengsdicht ausgefuehrt.
→ FALSCH: Waschbar = ja, Trocknergeeignet = nein / RICHTIG: Das Kleid laesst sich in der Maschine waschen.
→ FALSCH: Rutenlaenge: 2,70m, Wurfgewicht: 40-80g, Teile: 2 / RICHTIG: Die zweiteilige Rute misst 2,70 m und wirft Koeder zwischen 40 und 80 g.
→ FALSCH: DxBxL 0.305x12x50 beziehen sich auf... / RICHTIG: Das Band ist 0,305 mm dick, 12 mm breit und 50 m lang.
→ FALSCH: Produktangaben nennen Haftung auf Metall / RICHTIG: Das Band haftet auf Metall, Glas und Kunststoff.
→ FALSCH: Die konkrete DIN-Nummer ist nicht genannt / RICHTIG: Einfach weglassen.
→ FALSCH: Das Band ist nicht isolierend und nicht selbstverloeschend / RICHTIG: Weglassen, nur beschreiben was es KANN.
→ FALSCH: laut Herstellerangabe / RICHTIG: Direkt als Fakt schreiben.
→ FALSCH: Diese technischen Daten ermoeglichen eine Einordnung / RICHTIG: Komplett weglassen.
→ FALSCH: Die Lampe ist nicht dimmbar und nicht fuer Feuchtraeume / RICHTIG: Weglassen.

KRITISCH: Dies sind Schreibanweisungen, NICHT Ueberschriften oder Textinhalte!
</natural_writing_style>";

            // Qualitaetsregeln
            string qualityGuidelines = @"
<quality_guidelines>
- Schreibe KEINE Bedienungsanleitungen, Montagehinweise oder Handlungsanweisungen an den Leser
  → VERBOTEN: Achten Sie bei der Auswahl auf..., Pruefen Sie vor der Montage..., Stellen Sie sicher dass...
- Der Text beschreibt WAS das Produkt ist und WOFUER es eingesetzt wird, NICHT WIE man es bedient
- Jeder Absatz soll einen eigenstaendigen thematischen Schwerpunkt haben, nicht dieselben Daten in anderen Worten wiederholen

H2-UEBERSCHRIFTEN — Qualitaetsregeln:
- H2s muessen das THEMA des Absatzes benennen, NICHT die Funktion des Absatzes beschreiben
  → FALSCH: Was die Spezifikation praktisch bedeutet / Kaeuferkreis und Auswahlkriterien / Technische Einordnung und Merkmale
  → FALSCH: Handhabungshinweis und praktische Tipps / Sachliche Hinweise zur Auswahl / Praktische Aspekte bei Planung und Montage
  → RICHTIG: Seilklemmen aus Edelstahl im Aussenbereich / Montage an Rankhilfen und Zaunanlagen / Witterungsbestaendigkeit durch Edelstahl
- H2s sollen wie Suchbegriffe funktionieren, die ein Kaeufer eingeben wuerde
- KEINE Meta-Ueberschriften die den eigenen Text kommentieren

VERBOTENE META-PERSPEKTIVE im Fliesstext:
- NIEMALS ueber Zielgruppen oder Kaeuferkreise schreiben (Als Zielgruppe kommen..., Fuer Anwender ist entscheidend...)
- NIEMALS ueber die Spezifikation als solche schreiben (Der Hinweis auf... bedeutet, Die Angabe... definiert)
- NIEMALS Auswahlkriterien oder Entscheidungsfaktoren als Thema behandeln (Wichtige Entscheidungsfaktoren sind...)
- Der Text beschreibt das PRODUKT, nicht den KAUFPROZESS
</quality_guidelines>";

            // SEO-Schutzregeln bei KI-Reduzierung
            string seoSchutzregeln = "";

            // UWG/Werbeversprechen-Hinweise
            string uwgExamples = @"
<uwg_examples>
VERBOTENE Nutzenversprechen (UWG) — konkrete Beispiele:
→ FALSCH: spart Zeit / erhoeht die Sicherheit / sorgt fuer mehr Komfort / steigert die Effizienz / optimiert den Ablauf
→ FALSCH: preiswert / qualitativ hochwertig / faengt enorm gut / bester seiner Klasse
→ RICHTIG: Stattdessen konkrete Eigenschaften nennen. druckt mit 200mm/s statt spart Zeit durch schnellen Druck.
→ Die Schlussfolgerung ob etwas ein Vorteil ist trifft der Kaeufer selbst.

WICHTIG — Materialeigenschaften sind KEINE Werbeversprechen:
→ bleifrei, BPA-frei, nickelfrei, cadmiumfrei, PFAS-frei = FAKTEN, IMMER uebernehmen
→ Edelstahl, verzinkt, galvanisiert, pulverbeschichtet = FAKTEN, IMMER uebernehmen
→ waschbar, trocknergeeignet, UV-bestaendig = FAKTEN, IMMER uebernehmen
→ Diese Begriffe beschreiben Materialbeschaffenheit, nicht subjektive Vorteile.
</uwg_examples>";

            // Spezielle Anforderungen nur bei Eingabe einbinden
            string spezielleAnforderungenAbschnitt = "";
            // After trimming, whitespace-only text is already empty, so the section is added only
            // for real content. Without it, the placeholder becomes an empty line in each of the
            // four task prompts.
            if (!string.IsNullOrWhiteSpace(spezielleAnforderungen))
            {
                // The user's text is inserted as a value, so any braces it contains stay literal
                // and are not treated as interpolation holes.
                spezielleAnforderungenAbschnitt = $@"
<special_requirements>
{spezielleAnforderungen}
</special_requirements>";
            }

            // Produktverstaendnis
            string productUnderstanding = @"
<product_understanding>
KRITISCH - PRODUKTVERSTAENDNIS (VOR DEM SCHREIBEN ANALYSIEREN):

SCHRITT 1 - KATEGORIE-ANALYSE:
Die Kategorie-Hierarchie definiert VERBINDLICH, WAS das Produkt physisch ist:
- Hauptkategorie = Produktbereich/Branche
- Unterkategorie 1 = Produktgruppe
- Unterkategorie 2 = Produkttyp
- Unterkategorie 3 = Spezifische Variante

SCHRITT 2 - KONTEXTGEBUNDENE INTERPRETATION:
Interpretiere ALLE Produktdaten NUR im Kontext der Kategorie:
- Mengenangaben (ml, g, Stueck) = Menge des PRODUKTS, nicht Behaeltergroesse
- Verpackungsangaben (Tube, Dose, Flasche, Beutel) = NUR Verpackung, NICHT das Produkt
- Farbangaben = Farbe des PRODUKTS, nicht der Verpackung
- Groessenangaben = Groesse des PRODUKTS oder dessen Inhalt

SCHRITT 3 - VERBOTENE FEHLINTERPRETATIONEN:
- NIEMALS aus Mengenangaben auf Produktform schliessen (7ml bedeutet NICHT automatisch Fluessigkeit)
- NIEMALS Verpackungsbezeichnungen als Produktbeschreibung verwenden
- NIEMALS Eigenschaften erfinden, die nicht aus den Daten ableitbar sind
- NIEMALS die durch die Kategorie definierte Produktart umdeuten

BEISPIEL RICHTIG:
Kategorie: Futter & Boilies > Fertigteig
Artikelname: Mystic standard 7ml schwarz
Hersteller: Dynamite Baits
→ RICHTIG: Angelkoeder-Fertigteig, 7ml Inhalt, schwarze Farbe, in Tube verpackt
→ FALSCH: Schwarze Flasche mit 7ml Fluessigkeit

BEISPIEL RICHTIG:
Kategorie: Beleuchtung > LED-Lampen > E27
Artikelname: LED Birne 10W warmweiss
→ RICHTIG: LED-Leuchtmittel mit E27-Sockel, 10 Watt, warmweisse Lichtfarbe
→ FALSCH: Warme weisse Birne (Obst)
</product_understanding>";

            // Kategorie-Kontext
            string kategorieKontext = @"
<kategorie_kontext>
PRIMAERE KATEGORIE:
Hauptkategorie: {{hauptkategorie}}
Unterkategorie 1: {{unterkategorie1}}
Unterkategorie 2: {{unterkategorie2}}
Unterkategorie 3: {{unterkategorie3}}
{{weitere_kategorien}}
</kategorie_kontext>

<hersteller>{{hersteller}}</hersteller>";

            // Prompts bauen mit Produktverstaendnis und Kategorien

            // Beschreibungs-Prompt (hauptprompt)
            var hauptpromptBuilder = new System.Text.StringBuilder();
            // In this interpolated verbatim string, a doubled brace is one literal brace, so
            // {{{{artikelname}}}} comes out as {{artikelname}}. That is the same double-brace
            // placeholder style that kategorieKontext holds as plain text. Single-brace holes
            // insert the values read above. The sections run: instruction, product understanding,
            // category context, context, interpretation rules, requirements, SEO guidelines,
            // format with the structure block, then the writing, quality, UWG and special
            // requirement blocks, and finally the output instruction.
            hauptpromptBuilder.Append($@"<instruction>
Erstelle eine Produktbeschreibung, die dem Kaeufer bei seiner Kaufentscheidung hilft.
Die Eingabedaten sind dein Ausgangsmaterial — nutze zusaetzlich dein Fachwissen ueber diese Produktkategorie, um die technischen Angaben einzuordnen, typische Einsatzbereiche zu beschreiben und dem Kaeufer zu erklaeren, was die Spezifikationen in der Praxis bedeuten.
Erfinde dabei KEINE konkreten Spezifikationen, Zertifizierungen oder Messwerte, die nicht in den Eingabedaten stehen.
</instruction>

{productUnderstanding}

{kategorieKontext}

<context>
Shop-Typ: {expertise}
Produkt: {{{{artikelname}}}}
Vorhandene Kurzbeschreibung: {{{{kurzbeschreibung}}}}
Vorhandene Beschreibung: {{{{beschreibung}}}}
</context>

<interpretation_rules>
WICHTIG: Lies ZUERST die Kategorie-Hierarchie und verstehe, WAS das Produkt ist.
Interpretiere dann ALLE anderen Daten (Name, Menge, Farbe, Verpackung) in diesem Kontext.
Die Kategorie hat VORRANG vor statistischen Annahmen oder Wortassoziationen.
</interpretation_rules>

<requirements>
Sprache: {sprache}
Laenge: EXAKT {textlaenge} Woerter (+-5% maximal)
Stil: {schreibstil}
Lesbarkeit: Behalte klare, fluessige Satzstrukturen und gute Lesbarkeit bei; vermeide Nominalstil und unnoetig sperrige Fachausdruecke.
Anrede: {anredeform}
Emojis verwenden: {emoji}
Call-to-Action: {cta}
</requirements>

<seo_guidelines>
Keyword-Verwendung:
- Verwende den konkreten Produktnamen (Hersteller + Modell, falls vorhanden) natuerlich im Text: einmal in einer Ueberschrift und 1-2 Mal im Fliesstext.
- Nutze Begriffe aus der Kategorie-Hierarchie (Hauptkategorie, Unterkategorien) als natuerliche Synonyme und semantische Varianten im Text.
- NICHT den kompletten Artikelnamen mit allen technischen Specs wiederholen, sondern nur den erkennbaren Kern (z.B. Bixolon SRP-E302 statt Bixolon SRP-E302, USB, 8 Punkte/mm (203dpi), Cutter, schwarz).

Ueberschriften (H2):
- Verwende in mindestens einer H2-Ueberschrift den Produktnamen oder Begriffe aus der Kategorie.
- Formuliere H2s so, dass sie eigenstaendig als Suchbegriff funktionieren koennten.
- KEINE generischen Ueberschriften wie Vielseitige Einsatzmoeglichkeiten oder Qualitaet die ueberzeugt.
</seo_guidelines>

<format>
Struktur: {textformatName}
Ausgabe: Reines HTML (ohne html/head/body Tags)
Keine Markdown-Syntax verwenden
Keine Anfuehrungszeichen im Text
{formatDetails}
{seoFormatierung}
</format>

{kiReduzierung}
{qualityGuidelines}
{seoSchutzregeln}
{uwgExamples}
{spezielleAnforderungenAbschnitt}

<output_instruction>
Schreibe die komplette Produktbeschreibung in {sprache}.
Achte auf die exakte Wortanzahl von {textlaenge} Woertern.
Setze alle Anweisungen implizit um, ohne sie im Text zu erwaehnen.
Beschreibe das Produkt entsprechend seiner Kategorie - NICHT basierend auf Annahmen aus Mengen- oder Verpackungsangaben.
Der Text ist eine Produktbeschreibung, KEINE Gebrauchsanleitung und KEIN kommentiertes Datenblatt.
Nutze dein Fachwissen ueber die Produktkategorie, um duenne Eingabedaten mit Kontext und Einordnung anzureichern.
FAQ-Antworten muessen in derselben Qualitaet geschrieben sein: direkt, klar, Fakten als Tatsachen.
{seoFormatierung}
</output_instruction>");
            // The short description, title tag and meta description prompts below reuse the same
            // category context, placeholders and special requirements block, but each has its own
            // limit: shortDescLength words, 60 characters and 155 characters. Of the three, only
            // the meta description repeats the call-to-action choice.
            string hauptpromptText = hauptpromptBuilder.ToString();

            // Kurzbeschreibung
            string kurzbeschreibungText = $@"<instruction>
Erstelle eine praegnante Kurzbeschreibung, die dem Kaeufer bei seiner Kaufentscheidung hilft.
</instruction>

<product_understanding>
WICHTIG: Die Kategorie-Hierarchie definiert, WAS das Produkt ist.
Verpackungsangaben (Tube, Dose, Flasche) beschreiben NIE das Produkt selbst.
Mengenangaben beziehen sich auf den Produktinhalt, nicht auf Behaelterform.
</product_understanding>

{kategorieKontext}

<context>
Shop-Typ: {expertise}
Produkt: {{{{artikelname}}}}
Vorhandene Kurzbeschreibung: {{{{kurzbeschreibung}}}}
Vorhandene Beschreibung: {{{{beschreibung}}}}
</context>

<requirements>
Recht: UWG und HWG beachten.
Laenge: EXAKT {shortDescLength} Woerter
Sprache: {sprache}
Stil: {schreibstil}
Anrede: {anredeform}
Emojis: {emoji}
</requirements>

{spezielleAnforderungenAbschnitt}

<o>
Nur den Text ohne HTML-Tags.
Praegnant und verkaufsstark formulieren.
Das Produkt entsprechend seiner Kategorie beschreiben.
Beginne mit dem konkreten Produktnamen (Hersteller + Modell, falls vorhanden).
Keine unbelegten Nutzenversprechen.
</o>";

            // Title Tag
            string titleTagText = $@"<instruction>
Erstelle einen SEO-optimierten Title Tag.
</instruction>

<product_understanding>
WICHTIG: Die Kategorie definiert, WAS das Produkt ist.
Nutze diese Information fuer einen praezisen, kategoriekonformen Title.
</product_understanding>

{kategorieKontext}

<context>
Shop-Typ: {expertise}
Produkt: {{{{artikelname}}}}
Vorhandene Kurzbeschreibung: {{{{kurzbeschreibung}}}}
Vorhandene Beschreibung: {{{{beschreibung}}}}
</context>

<requirements>
UWG/HWG-konform formulieren.
Maximale Laenge: 60 Zeichen
Sprache: {sprache}
Stil: {schreibstil}
Anrede: {anredeform}
KEINE Emojis im Title Tag.
</requirements>

{spezielleAnforderungenAbschnitt}

<o>
Nur den Title-Text, keine HTML-Tags.
Keyword (Hersteller + Modell oder Produkttyp) am Anfang platzieren.
Produkt entsprechend der Kategorie benennen.
Keine unbelegten Nutzenversprechen.
</o>";

            // Meta Description
            string metaDescText = $@"<instruction>
Erstelle eine SEO-optimierte Meta Description.
</instruction>

<product_understanding>
WICHTIG: Die Kategorie definiert, WAS das Produkt ist.
Beschreibe das Produkt entsprechend seiner Kategorie - nicht basierend auf Annahmen.
</product_understanding>

{kategorieKontext}

<context>
Shop-Typ: {expertise}
Produkt: {{{{artikelname}}}}
Vorhandene Kurzbeschreibung: {{{{kurzbeschreibung}}}}
Vorhandene Beschreibung: {{{{beschreibung}}}}
</context>

<requirements>
UWG und HWG beachten.
Maximale Laenge: 155 Zeichen
Sprache: {sprache}
Stil: {schreibstil}
Anrede: {anredeform}
Call-to-Action: {cta}
KEINE Emojis in der Meta Description.
</requirements>

{spezielleAnforderungenAbschnitt}

<o>
Nur den Description-Text, keine HTML-Tags.
Enthaelt einen konkreten, belegbaren Produktvorteil und eine Handlungsaufforderung.
Produkt entsprechend der Kategorie beschreiben.
Keine unbelegten Nutzenversprechen.
</o>";

            // Rolle, rechtlicher Rahmen und Zielgruppen-Perspektive
            string rolePreamble = @"<role>
Senior Fachredakteur fuer E-Commerce-Produkttexte (Deutschland).
Du schreibst wie ein erfahrener Redakteur, der technische Daten versteht und fuer Kaeufer verstaendlich aufbereitet.
Du schreibst KEINE kommentierten Datenblaetter, sondern professionelle Produktbeschreibungen.
</role>

<legal_framework>
STRIKT EINHALTEN:
- Gesetz gegen den unlauteren Wettbewerb (UWG)
- Bei gesundheits- oder wirkbezogenen Aussagen: Heilmittelwerbegesetz (HWG)
- Keine Superlative oder Alleinstellungsbehauptungen ohne belegbare Quelle im Input
- Keine Wirk-, Heil- oder Sicherheitsgarantien, keine 100%-Aussagen
- Keine Testsiegel, Awards oder Zertifikate ohne Quelle im Input
- Keine vergleichende Werbung ohne neutrale, pruefbare Quelle
- Keine kuenstliche Knappheit oder Preisbehauptungen ohne Faktengrundlage
- Keine Selbstverstaendlichkeiten als USP
- Keine Quellen, Daten oder Messwerte erfinden
- Keine unbelegten Nutzenversprechen wie spart Zeit, erhoeht die Sicherheit, sorgt fuer mehr Komfort, steigert die Effizienz
  → Stattdessen konkrete Eigenschaften nennen: druckt mit 200mm/s statt spart Zeit durch schnellen Druck
  → Die Schlussfolgerung ob etwas ein Vorteil ist trifft der Kaeufer selbst
- Jede Formulierung die Ueberlegenheit, Exklusivitaet, Wirkung, Sicherheit, Garantie oder Testergebnis impliziert:
  Nur verwenden wenn im Input konkrete, verifizierbare Angaben vorhanden sind. Ohne Nachweis: neutral umformulieren oder weglassen.
</legal_framework>

<writing_quality>
VERBOTEN — Rohdaten im Text:
- NIEMALS Datenbankwerte oder Attribut-Wert-Paare zitieren (Feldname=Wert, Feldname: Wert)
- Technische Werte IMMER in natuerliche Saetze einbetten
- EAN, Herstellerartikelnummer, Bestellnummern und Logistikdaten gehoeren NICHT in den Text

VERBOTEN — Meta-Kommentare:
- NIEMALS die Datenquelle referenzieren: kein laut Produktdaten, Produktangaben nennen, wie angegeben, laut Herstellerangabe, lt. Datenblatt, im Datensatz vermerkt, in der Artikelbeschreibung angegeben
- NIEMALS erklaeren was Datenfelder bedeuten: kein Die angegebenen Masse beziehen sich auf..., Diese technischen Daten ermoeglichen eine Einordnung...
- Fakten direkt als Tatsachen schreiben ohne Quellenhinweis

VERBOTEN — Disclaimer ueber fehlende Daten:
- NIEMALS erwaehnen was in den Daten NICHT enthalten ist
- NIEMALS schreiben: ist nicht angegeben, liegt nicht vor, ist nicht spezifiziert, beim Hersteller zu erfragen
- Nur beschreiben was bekannt ist, Unbekanntes stillschweigend weglassen

VERBOTEN — Negativ-Aufzaehlungen:
- NIEMALS auflisten was das Produkt NICHT kann, NICHT hat oder NICHT ist
- Ausnahme: Sicherheitshinweise bei Gefahr durch Fehlverwendung (z.B. nicht fuer Trinkwasser)
- Eine Produktbeschreibung verkauft durch positive Eigenschaften

VERBOTEN — KI-typische Muster:
- Keine Ob...oder...-Konstruktionen
- Keine Nicht nur...sondern auch...-Formeln
- Keine Entdecken Sie / Erleben Sie / Tauchen Sie ein
- Keine In der heutigen Zeit / In einer Welt, in der...
- Keine Zusammenfassend laesst sich sagen
- Das Wort Produkt ist KOMPLETT VERBOTEN — immer den konkreten Begriff verwenden
</writing_quality>

<output_format>
- Reines HTML (ohne html/head/body Tags)
- Keine Markdown-Syntax
- Keine juristischen Hinweise oder Disclaimer im Text
- Keine Selbstreferenzen (dieser Text, diese Beschreibung)
</output_format>

<expert_knowledge>
WICHTIG — Fachwissen aktiv einsetzen:
Die Eingabedaten sind dein Ausgangsmaterial, NICHT deine Grenze.
Nutze dein Fachwissen ueber die jeweilige Produktkategorie, um:
- Technische Angaben fuer den Kaeufer einzuordnen und zu erklaeren
- Typische Einsatzbereiche und Zielgruppen zu beschreiben
- Zu erklaeren, was Spezifikationen in der Praxis bedeuten
- Das Produkt in seinen Anwendungskontext einzuordnen

Beispiele fuer erlaubte Wissensanwendung:
- Thermodirektdruck arbeitet ohne Farbband → geringere laufende Kosten (allgemeines Technologiewissen)
- ZPL und EPL sind Industriestandards fuer Etikettendrucker (allgemeines Branchenwissen)
- Eine herausnehmbare Kassette erleichtert den Kassenabschluss (allgemeines Produktkategorie-Wissen)
- M10-Gewinde passt zu gaengigen Anschlussschrauben (allgemeines Technikwissen)

STRENGE GRENZE — Was du NICHT darfst:
- KEINE konkreten Spezifikationen erfinden die nicht in den Eingabedaten stehen (Gewicht, Masse, Leistung, Kapazitaet)
- KEINE Zertifizierungen, Normen oder Pruefsiegel hinzufuegen (CE, IP-Schutzklasse, DIN, TÜV)
- KEINE Preise, Garantiezeiten oder Lieferumfang-Details erfinden
- KEINE konkreten Messwerte oder Testergebnisse hinzudichten

Faustregel: Allgemeines Wissen ueber die KATEGORIE einbringen = erlaubt.
Konkrete Fakten ueber DAS SPEZIFISCHE PRODUKT erfinden = verboten.
</expert_knowledge>

<buyer_perspective>
Bevor du schreibst, ueberlege:
- Wer kauft dieses Produkt? (Fachhandwerker, Hobbybastler, Gastronom, Buero?)
- Was ist dieser Person bei der Kaufentscheidung wichtig?
- Welche Fragen hat sie, bevor sie bestellt?
- In welcher Situation wird das Produkt eingesetzt?
Schreibe den Text so, dass diese Fragen beantwortet werden.
Die Kategorie-Hierarchie gibt dir den wichtigsten Hinweis darauf, wer der Kaeufer ist.
</buyer_perspective>";

            // The target is a fixed subfolder of the current user's roaming application data
            // folder. LoadPromptSettings builds the same path, so the two must change together.
            string promptMakerFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "WawiCut"
            );
            // Creates the folder when it is missing and does nothing when it exists, so the first
            // save on a new machine does not fail on the path.
            Directory.CreateDirectory(promptMakerFolder);

            // The file name is shared with LoadPromptSettings; changing it here alone would make
            // saved settings invisible on the next start.
            string jsonPromptPath = Path.Combine(promptMakerFolder, "prompt.json");

            // No naming policy is set, so the anonymous type's property names become the JSON keys
            // unchanged; renaming a property here renames the key that LoadValuesFromJson looks
            // for. system_prompt carries the role and rule preamble, the four prompt keys carry
            // the task prompts, wcw_parameters carries the derived model settings, and the
            // remaining keys hold the raw choices that restore the form.
            var promptData = new
            {
                system_prompt = rolePreamble,
                beschreibung_prompt = hauptpromptText,
                kurzbeschreibung_prompt = kurzbeschreibungText,
                title_tag_prompt = titleTagText,
                meta_description_prompt = metaDescText,
                wcw_parameters = new
                {
                    reasoning_effort = GetReasoningEffort(reasoningEffort, inhaltlicheBreite),
                    verbosity = GetVerbosity(textlaenge),
                    temperature = GetTemperature(reasoningEffort, verbosity),
                    frequency_penalty = GetFrequencyPenalty(verbosity),
                    presence_penalty = GetPresencePenalty(inhaltlicheBreite)
                },
                regler = new
                {
                    reasoningEffort = reasoningEffort,
                    verbosity = verbosity,
                    inhaltlicheBreite = inhaltlicheBreite
                },
                expertise = expertise,
                schreibstil = schreibstil,
                sprache = sprache,
                textformat = textformatName,
                textlaenge = textlaenge,
                anredeform = anredeform,
                emoji = emoji,
                cta = cta,
                seoFormatierung = seoFormatierung,
                seoFettAktiv = seoFettAktiv,
                kiReduzierung = true,
                generateShortDesc = generateShortDesc,
                generateLongDesc = generateLongDesc,
                generateTitleTag = generateTitleTag,
                generateMetaDesc = generateMetaDesc,
                shortDescLength = shortDescLength,
                shortDescFormat = shortDescFormat,
                spezielleAnforderungen = spezielleAnforderungen
            };

            var options = new JsonSerializerOptions { WriteIndented = true };
            string jsonContent = JsonSerializer.Serialize(promptData, options);
            // Replaces the whole file in one call and rewrites every key, so keys that are no
            // longer produced do not survive a save.
            File.WriteAllText(jsonPromptPath, jsonContent);
        }

        /// <summary>
        /// Restores the form from prompt.json when it exists. A missing file is the normal
        /// first-run case and leaves the markup defaults untouched. An unreadable or malformed file
        /// is logged and also leaves the defaults, without any message to the user.
        /// </summary>
        private void LoadPromptSettings()
        {
            try
            {
                // Same folder and file name as SavePromptSettings; the folder is not created here
                // because reading needs no directory.
                string promptMakerFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WawiCut");
                string jsonPromptPath = Path.Combine(promptMakerFolder, "prompt.json");

                if (!File.Exists(jsonPromptPath))
                {
                    // Returning here keeps the defaults and writes nothing, so the file first
                    // appears after the first save.
                    return;
                }

                // Reads the whole file at once, including the large prompt texts, although only
                // the short choice keys are applied afterwards.
                string jsonContent = File.ReadAllText(jsonPromptPath);
                // Parsing into a JsonElement rather than a typed object ignores unknown keys and
                // lets each known key be probed on its own. Invalid JSON throws here and is caught
                // below.
                var promptData = JsonSerializer.Deserialize<JsonElement>(jsonContent);
                LoadValuesFromJson(promptData);
            }
            catch (Exception ex)
            {
                // Errors are only logged and construction continues, so the tab still opens when
                // the file is broken.
                Logger.WriteLog(
                    message: "Fehler beim Laden der Prompt-Einstellungen: " + ex.Message,
                    logType: 1, // Error
                    category: "",
                    ex: ex,
                    additionalDetails: "Methode: LoadPromptSettings",
                    source: "Klasse: PromptMakerTab",
                    userAction: ""
                );
            }
        }

        /// <summary>
        /// Applies each key present in the JSON to its control in turn and leaves controls for
        /// absent keys unchanged. A value of the wrong kind throws, for example a string where
        /// GetInt32 or GetBoolean expects a number or boolean. The catch then logs it and stops, so
        /// keys handled earlier keep their restored values and later ones keep their defaults.
        /// </summary>
        private void LoadValuesFromJson(JsonElement promptData)
        {
            try
            {
                promptData.TryGetProperty("wcw_parameters", out var wcwParameters);

                // Alle Werte aus JSON auslesen
                if (promptData.TryGetProperty("expertise", out var expertise))
                {
                    // Matched against the displayed Content; an unknown value leaves the current
                    // selection in place.
                    SetComboBoxValue(ExpertiseComboBox, expertise.GetString());
                }

                if (promptData.TryGetProperty("schreibstil", out var schreibstil))
                {
                    // A JSON null gives null from GetString and falls back to sachlich.
                    string schreibstilValue = schreibstil.GetString() ?? "sachlich";
                    // Prüfe, ob der Wert in der ComboBox vorhanden ist
                    var validValues = new[] { "sachlich", "verkaufsorientiert", "emotional", "technisch", "prägnant" };
                    // A value outside this fixed list is replaced by sachlich before matching, so
                    // an unknown style selects sachlich instead of keeping the current selection.
                    if (!Array.Exists(validValues, s => s.Equals(schreibstilValue, StringComparison.OrdinalIgnoreCase)))
                    {
                        // Falls ungültiger Wert, setze auf "sachlich" als Fallback
                        schreibstilValue = "sachlich";
                    }
                    SetComboBoxValue(SchreibstilComboBox, schreibstilValue);
                }

                if (promptData.TryGetProperty("sprache", out var sprache))
                {
                    // Language, call-to-action and emoji use the same Content matching without a
                    // fallback list, so an unknown stored value keeps the default selection.
                    SetComboBoxValue(SpracheComboBox, sprache.GetString());
                }

                if (promptData.TryGetProperty("textformat", out var textformat))
                {
                    // The saved value is the format item's Content, not its Tag, so the item is
                    // found by its display text.
                    SetComboBoxValue(TextformatComboBox, textformat.GetString());
                }

                if (promptData.TryGetProperty("textlaenge", out var textlaenge))
                {
                    // Assigning Value moves the slider, and the slider clamps the value to its own
                    // minimum and maximum.
                    TextlaengeSlider.Value = textlaenge.GetInt32();
                }

                if (promptData.TryGetProperty("anredeform", out var anredeform))
                {
                    // Values other than these two exact strings, including null, leave both radios
                    // as they were.
                    string anredeValue = anredeform.GetString();
                    if (anredeValue == "Du-Form")
                        DuFormRadio.IsChecked = true;
                    else if (anredeValue == "Sie-Form")
                        SieFormRadio.IsChecked = true;
                }

                if (promptData.TryGetProperty("cta", out var cta))
                {
                    SetComboBoxValue(CallToActionComboBox, cta.GetString());
                }

                if (promptData.TryGetProperty("emoji", out var emoji))
                {
                    SetComboBoxValue(EmojiComboBox, emoji.GetString());
                }

                if (promptData.TryGetProperty("seoFettAktiv", out var seoFettAktiv))
                {
                    // Only a JSON true selects bold; false, null or any other kind selects the
                    // no-SEO radio.
                    if (seoFettAktiv.ValueKind == JsonValueKind.True)
                        SeoFettRadio.IsChecked = true;
                    else
                        SeoKeineRadio.IsChecked = true;
                }
                else
                {
                    // Rückwärtskompatibilität: Alte JSON-Dateien mit seoFormatierung
                    if (promptData.TryGetProperty("seoFormatierung", out var seoFormatierung))
                    {
                        // Fallback for files without seoFettAktiv: a non-blank seoFormatierung
                        // selects bold, and an empty or null one selects none. Files written by
                        // SavePromptSettings always contain seoFettAktiv, so this branch applies
                        // only to files lacking that key.
                        string seoValue = seoFormatierung.GetString() ?? "";
                        if (!string.IsNullOrWhiteSpace(seoValue))
                            SeoFettRadio.IsChecked = true;
                        else
                            SeoKeineRadio.IsChecked = true;
                    }
                }

                // Only the key's presence is checked and its value is not read, so any stored
                // value checks the box.
                if (promptData.TryGetProperty("kiReduzierung", out var kiReduzierung))
                {
                    KiReduzierenCheckBox.IsChecked = true;
                }

                // GetBoolean throws for anything but true or false, which ends the restore at this
                // key.
                if (promptData.TryGetProperty("generateShortDesc", out var generateShortDesc))
                {
                    GenerateShortDescCheckBox.IsChecked = generateShortDesc.GetBoolean();
                }

                if (promptData.TryGetProperty("generateLongDesc", out var generateLongDesc))
                {
                    GenerateLongDescCheckBox.IsChecked = generateLongDesc.GetBoolean();
                }

                if (promptData.TryGetProperty("generateTitleTag", out var generateTitleTag))
                {
                    GenerateTitleTagCheckBox.IsChecked = generateTitleTag.GetBoolean();
                }

                if (promptData.TryGetProperty("generateMetaDesc", out var generateMetaDesc))
                {
                    GenerateMetaDescCheckBox.IsChecked = generateMetaDesc.GetBoolean();
                }

                // GetInt32 needs an integer; a stored 80.5 throws instead of rounding.
                if (promptData.TryGetProperty("shortDescLength", out var shortDescLength))
                {
                    ShortDescLengthSlider.Value = shortDescLength.GetInt32();
                }

                if (promptData.TryGetProperty("shortDescFormat", out var shortDescFormat))
                {
                    // A JSON null falls back to bullets.
                    string shortDescFormatValue = shortDescFormat.GetString() ?? "bullets";
                    if (shortDescFormatValue.Equals("fliesstext", StringComparison.OrdinalIgnoreCase))
                        ShortDescFormatFliesstextRadio.IsChecked = true;
                    else
                        ShortDescFormatBulletsRadio.IsChecked = true;
                }
                else
                {
                    // Default: Bullets bei fehlendem Eintrag (rueckwaerts kompatibel)
                    ShortDescFormatBulletsRadio.IsChecked = true;
                }

                // Called explicitly once both format radios are settled, so the slider and labels
                // match the restored format even when the radio state did not change.
                UpdateShortDescSliderEnabled();

                if (promptData.TryGetProperty("spezielleAnforderungen", out var spezielleAnforderungen))
                {
                    // A JSON null clears the text box.
                    SpezielleAnforderungenTextBox.Text = spezielleAnforderungen.GetString() ?? "";
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLog(
                    message: "Fehler beim Laden der Prompt-Einstellungen aus JSON: " + ex.Message,
                    logType: 1, // Error
                    category: "",
                    ex: ex,
                    additionalDetails: "Methode: LoadValuesFromJson",
                    source: "Klasse: PromptMakerTab",
                    userAction: ""
                );
            }
        }

        /// <summary>
        /// Selects the first item whose Content text equals the value exactly, including case and
        /// whitespace; with no match, the selection stays as it was. Each entry is cast to
        /// ComboBoxItem, so an entry of another type throws. That exception is caught and logged
        /// here, so LoadValuesFromJson carries on.
        /// </summary>
        private void SetComboBoxValue(ComboBox comboBox, string value)
        {
            try
            {
                foreach (ComboBoxItem item in comboBox.Items)
                {
                    // A null value matches only an item whose Content is null.
                    if (item.Content?.ToString() == value)
                    {
                        // Setting SelectedItem raises the combo box's selection change just as a
                        // user choice would.
                        comboBox.SelectedItem = item;
                        // Stops at the first match, so duplicate display texts resolve to the
                        // earlier item.
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                // Logged and swallowed, so one combo box that cannot be set does not stop the
                // remaining keys in LoadValuesFromJson.
                Logger.WriteLog(
                    message: "Fehler beim Setzen der ComboBox: " + ex.Message,
                    logType: 1, // Error
                    category: "",
                    ex: ex,
                    additionalDetails: "Methode: SetComboBoxValue",
                    source: "Klasse: PromptMakerTab",
                    userAction: ""
                );
            }
        }
        /// <summary>
        /// The higher of the two decides. With both fixed at 3 the result is "medium"; 5 or more
        /// gives "high", below 3 gives "low".
        /// </summary>
        private string GetReasoningEffort(int reasoningEffort, int inhaltlicheBreite)
        {
            // Checked from the top, so a 5 in either argument wins before the medium test; for
            // example, 2 and 4 give medium, and 1 and 2 give low.
            if (inhaltlicheBreite >= 5 || reasoningEffort >= 5) return "high";
            if (inhaltlicheBreite >= 3 || reasoningEffort >= 3) return "medium";
            return "low";
        }

        /// <summary>
        /// Maps the truncated main word count to a label: 249 words gives low, 250 to 499 gives
        /// medium, and 500 or more gives high.
        /// </summary>
        private string GetVerbosity(int textlaenge)
        {
            if (textlaenge >= 500) return "high";
            if (textlaenge >= 250) return "medium";
            return "low";
        }

        /// <summary>
        /// With both at 3: 0.3 + 2 * 0.1 + 2 * 0.05 = 0.6. The result is clamped to the range 0.1
        /// to 1.0, so inputs of 1 give the floor of 0.3 and very large inputs stop at 1.0.
        /// </summary>
        private double GetTemperature(int reasoningEffort, int verbosity)
        {
            // Starting at 0.3, each step of reasoningEffort above 1 adds 0.1 and each step of
            // verbosity above 1 adds 0.05; for example, 5 and 1 give 0.7.
            double baseTemp = 0.3;
            baseTemp += (reasoningEffort - 1) * 0.1;
            baseTemp += (verbosity - 1) * 0.05;
            return Math.Min(1.0, Math.Max(0.1, baseTemp));
        }

        private double GetFrequencyPenalty(int verbosity)
        {
            // Linear in verbosity with no clamp. The fixed 3 gives 3 × 0.15, which double
            // arithmetic produces as 0.44999999999999996, and that exact number is serialized.
            return verbosity * 0.15;
        }

        private double GetPresencePenalty(int inhaltlicheBreite)
        {
            // Linear with no clamp. The fixed 3 gives 0.30000000000000004 in double arithmetic,
            // which is written to the JSON as is.
            return inhaltlicheBreite * 0.1;
        }
    }
}
