/*
 * Extends the elevation summary with the full bill-of-materials content of one elevation. It has
 * the same nine typed collections as LogikalBOM, the raw Excel and SQLite bytes, and drawings
 * stored as byte arrays under string keys. Every property declared here carries the NullEditor
 * attribute.
 */
using System.Collections.Generic;
using ObmeLor.Core;
using ObmeLor.Integration.Quaravel;
using ObmeLor.Integration.Logikal;

namespace PrivaTor.Integrations.Logikal
{
    public class LogikalElevationDetail : LogikalElevationSummary, ILogikalElevationDetail<LogikalDiscount, LogikalGroup, LogikalStyle, LogikalSupplier, LogikalProfile, LogikalGasket, LogikalComponent, LogikalGlass, LogikalLabour>
    {
        /// <summary>
        /// Maps a string key to a drawing's bytes; the dictionary stays null until something
        /// assigns it.
        /// </summary>
        [NullEditor]
        public Dictionary<string, byte[]> Drawings { get; set; }
        
        [NullEditor]
        public IEnumerable<LogikalDiscount> Discounts { get; set; }
        [NullEditor]
        public IEnumerable<LogikalGroup> Groups { get; set; }
        [NullEditor]
        public IEnumerable<LogikalStyle> Styles { get; set; }
        [NullEditor]
        public IEnumerable<LogikalSupplier> Suppliers { get; set; }
        [NullEditor]
        public IEnumerable<LogikalProfile> Profiles { get; set; }
        [NullEditor]
        public IEnumerable<LogikalGasket> Gaskets { get; set; }
        [NullEditor]
        public IEnumerable<LogikalComponent> Components { get; set; }
        [NullEditor]
        public IEnumerable<LogikalGlass> Glass { get; set; }
        [NullEditor]
        public IEnumerable<LogikalLabour> Labour { get; set; }
        [NullEditor]
        public byte[] ExcelData { get; set; }
        [NullEditor]
        public byte[] SQLiteData { get; set; }
    }
}
