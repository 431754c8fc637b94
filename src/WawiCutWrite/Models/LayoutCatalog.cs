/*
 * Holds a versioned list of LayoutCatalogEntry items; Version defaults to "1.0" and Layouts starts
 * empty.
 */
using BelnoTo.WawiCutWrite.Models;
using System;
using System.Collections.Generic;

namespace BelnoTo.WawiCutWrite.Models
{
    public class LayoutCatalog
    {
        public string Version { get; set; } = "1.0";
        public List<LayoutCatalogEntry> Layouts { get; set; } = new();
    }
}
