using System;
using ObmeLor.Configuration;

namespace Selnoto.Classes
{
    /// <summary>
    /// What the factory floor screen keeps on this machine: the station it runs at, its side panel,
    /// the drawing pen, and today's pack batch.
    /// </summary>
    public class FactoryFloorLocalSettings : ILocalConfigurationSettings
    {
        public Guid Section { get; set; }

        /// <summary>Zero-based index of the station within the section.</summary>
        public int Station { get; set; }

        public FactorySidePanel SidePanel { get; set; }

        /// <summary>The stock location area that packs are put into.</summary>
        public Guid AreaID { get; set; }

        public string LineColor { get; set; } = "";

        public int FontSize { get; set; }

        public DateTime CurrentBatchDate { get; set; }

        public Guid CurrentBatchID { get; set; }

        public void Save()
        {
            new LocalConfiguration<FactoryFloorLocalSettings>().Save(this);
        }
    }
}
