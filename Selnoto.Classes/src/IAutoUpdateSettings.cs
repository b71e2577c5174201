using System;

using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

using ObmeLor.Core;

namespace Selnoto.Classes
{
    /// <summary>
    /// Automatic update channels. Updates are published to one or more channels.
    /// Released updates are published to the stable channel.
    /// Beta updates are published to the stable and prerelease channels.
    /// Alpha updates (devops experimental updates) are published to the stable, prerelease, and unstable channels.
    /// </summary>
    public enum AutoUpdateChannel
    {
        /// <summary>
        /// The Stable versions of the Application
        /// </summary>
        Stable,
        /// <summary>
        /// The PreRelease (Beta) versions of the Application
        /// </summary>
        PreRelease,
        /// <summary>
        /// The Unstable (Alpha) versions of the Application
        /// </summary>
        Unstable,
        PreReleaseUpdates = PreRelease, AlphaUpdates = Unstable
    }

    /// <summary>
    /// NotSet is the default (0), so new settings start with no update location.
    /// </summary>
    public enum AutoUpdateType
    {
        NotSet,
        Url,
        File
    }
    
    /// <summary>
    /// Location is read according to Type, so change the two together.
    /// </summary>
    public interface IAutoUpdateSettings
    {
        /// <summary>
        /// The Type of Autoupdate location
        /// </summary>
        AutoUpdateType Type { get; set; }
        
        /// <summary>
        /// Location of the Autoupdate program - for Url type, this is an url, for File type, this is a file.
        /// </summary>
        String Location { get; set; }
        
        /// <summary>
        /// Which update channel to pull from.
        /// </summary>
        AutoUpdateChannel Channel { get; set; } 
        
        /// <summary>
        /// Indicates if application should be run elevated.
        /// Only applies to running with a File autoupdate type.
        /// </summary>
        bool Elevated { get; set; }   
    }
}
