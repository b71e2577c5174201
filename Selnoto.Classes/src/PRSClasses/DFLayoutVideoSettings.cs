/*
 * Global configuration for video form fields, giving a default maximum length of 15 seconds and a
 * default quality from the video-quality enum.
 */
using ObmeLor.Configuration;
using ObmeLor.Core;

namespace PRSClasses;

public class DFLayoutVideoSettings : IGlobalConfigurationSettings
{
    [IntegerEditor]
    [Comment("Maximum video length (sec)")]
    public int DefaultMaximumVideoLength { get; set; } = 15;

    [EnumLookupEditor(typeof(DFLayoutVideoFieldProperties.VideoQuality))]
    public DFLayoutVideoFieldProperties.VideoQuality DefaultQuality { get; set; } = DFLayoutVideoFieldProperties.VideoQuality.Default;
}
