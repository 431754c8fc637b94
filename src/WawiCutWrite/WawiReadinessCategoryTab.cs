namespace BelnoTo.WawiCutWrite
{
    /// <summary>
    /// Category readiness tab: MainWindow declares a field of this type but creates none and uses
    /// no member, so the class has none.
    /// </summary>
    public class WawiReadinessCategoryTab
    {
    }
}
