/*
 * Per-user configuration holding one integer, MaximumGenerate, which starts at zero.
 */
using ObmeLor.Configuration;

namespace PRSClasses
{
    public class WebStickerSettings : IUserConfigurationSettings
    {
        public int MaximumGenerate { get; set; }
    }
}
