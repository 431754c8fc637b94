/*
 * Keeps a debug-mode flag and its start time as user-scoped settings, defaulting to false and
 * DateTime.MinValue. Both are read and written through ApplicationSettingsBase's indexer by
 * property name. Default is one synchronized instance shared by the whole application.
 */
using System.Configuration;

namespace BelnoTo.WawiCutWrite.Properties
{
    /// <summary>User settings kept between starts (debug mode and when it was switched on).</summary>
    public sealed class Settings : ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool DebugModusStarted
        {
            get => (bool)this[nameof(DebugModusStarted)];
            set => this[nameof(DebugModusStarted)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("0001-01-01")]
        public DateTime DebugModusStartTimeStamp
        {
            get => (DateTime)this[nameof(DebugModusStartTimeStamp)];
            set => this[nameof(DebugModusStartTimeStamp)] = value;
        }
    }
}
