/*
 * Exposes two app-wide preferences through the Plugin.Settings store, each saved under its own
 * property name; FileNameOpened reads as an empty string and IsFirstRun as true until a value is
 * written.
 */
using Plugin.Settings;
using Plugin.Settings.Abstractions;

namespace Core.Helpers
{
    public static class Settings
    {
        private static ISettings AppSettings => CrossSettings.Current;

        public static string FileNameOpened
        {
            get => AppSettings.GetValueOrDefault(nameof(FileNameOpened), string.Empty);
            set => AppSettings.AddOrUpdateValue(nameof(FileNameOpened), value);
        }

        public static bool IsFirstRun
        {
            get => AppSettings.GetValueOrDefault(nameof(IsFirstRun), true);
            set => AppSettings.AddOrUpdateValue(nameof(IsFirstRun), value);
        }
    }
}
