/*
 * Per-user settings holding a current job and job status as IDs, a screen view type and a split
 * anchor width.
 */
using System;

using Selnoto.Classes;

using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;

namespace PrivaTor
{
    public class ServiceScreenSettings : IUserConfigurationSettings
    {
        public Guid CurrentJob { get; set; }
        
        public Guid JobStatus { get; set; }
        
        public ScreenViewType ViewType { get; set; }
        
        public double AnchorWidth { get; set; }
    }
}
