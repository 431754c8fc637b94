/*
 * Holds one product row as plain properties, with strings defaulting to empty and a nullable
 * creation date that may be absent.
 */
using System;

namespace BelnoTo.WawiCutWrite
{
    public class ProductScanResult
    {
        public int KArtikel { get; set; }
        public string ArtNr { get; set; } = "";
        public string Name { get; set; } = "";
        public string KurzBeschreibung { get; set; } = "";
        public decimal VKNetto { get; set; }
        public string Hersteller { get; set; } = "";
        public string Kategorie { get; set; } = "";
        public decimal Lagerbestand { get; set; }
        public DateTime? Erstellt { get; set; }
    }
}
