/*
 * Turns a Platform value into display text; for example, Platform.TimeBench gives "Mobile". Any
 * value not listed falls back to the enum member's own name through ToString.
 */
namespace ObmeLor.Core
{
    public static class PlatformUtils
    {
        public static string PlatformToString(Platform platform)
            => platform switch
            {
                Platform.Wpf => "Wpf",
                Platform.TimeBench => "Mobile",
                Platform.DatabaseEngine => "Database",
                Platform.WebEngine => "Web Engine",
                Platform.GPSEngine => "GPS Engine",
                Platform.SchedulerEngine => "Scheduler",
                Platform.Server => "Server",
                _ => platform.ToString()
            };
    }
}
