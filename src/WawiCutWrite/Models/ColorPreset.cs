/*
 * Pairs a name with a LayoutColors set; ToString returns only the name.
 */
using BelnoTo.WawiCutWrite.Models;

namespace BelnoTo.WawiCutWrite.Models
{
    public class ColorPreset
    {
        public string Name { get; set; } = "";
        public LayoutColors Colors { get; set; } = new LayoutColors();
        
        public override string ToString() => Name;
    }
}
