/*
 * Holds a Logikal bill of materials as nine typed collections, one per item kind, with the raw
 * Excel and SQLite bytes kept beside them. Every member is a plain settable property, so whatever
 * fills this object decides what each list holds.
 */
using System.Collections.Generic;
using ObmeLor.Integration.Quaravel;
using ObmeLor.Integration.Logikal;

namespace PrivaTor.Integrations.Logikal
{
    public class LogikalBOM : ILogikalBOM<LogikalDiscount, LogikalGroup, LogikalStyle, LogikalSupplier, LogikalProfile, LogikalGasket, LogikalComponent, LogikalGlass, LogikalLabour>
    {
        public IEnumerable<LogikalDiscount> Discounts { get; set; }
        public IEnumerable<LogikalGroup> Groups { get; set; }
        public IEnumerable<LogikalStyle> Styles { get; set; }
        public IEnumerable<LogikalSupplier> Suppliers { get; set; }
        public IEnumerable<LogikalProfile> Profiles { get; set; }
        public IEnumerable<LogikalGasket> Gaskets { get; set; }
        public IEnumerable<LogikalComponent> Components { get; set; }
        public IEnumerable<LogikalGlass> Glass { get; set; }
        public IEnumerable<LogikalLabour> Labour { get; set; }

        /// <summary>
        /// Raw file contents carried alongside the typed lists; nothing here links them to the
        /// collections above.
        /// </summary>
        public byte[] ExcelData { get; set; }
        public byte[] SQLiteData { get; set; }
    }
}
