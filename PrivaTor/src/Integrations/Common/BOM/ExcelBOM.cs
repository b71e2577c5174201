/*
 * Plain data classes that implement the Quaravel style, profile, component and gasket interfaces.
 * They hold bill-of-materials rows read from a spreadsheet. They contain only auto-properties with
 * no logic, so any parsing or validation belongs to whatever fills them. Codes, descriptions and
 * the text fields for group, supplier and finish all start out empty.
 */
using Selnoto.Classes;

using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.Integration.Quaravel;
using ObmeLor.WPF;

using Syncfusion.XlsIO;

namespace PrivaTor.Integrations.Common.BOM
{
    /// <summary>
    /// Plain holders for bill-of-materials rows read into the Quaravel item interfaces; strings default
    /// to empty rather than null.
    /// </summary>
    internal class ExcelBOMStyle : IQuaravelStyle
    {
        public string Code { get; set; } = "";
        public string Description { get; set; } = "";
        public double Cost { get; set; }
        public QuaravelStyleType StyleType { get; set; }

    }

    /// <summary>
    /// A profile row adds length, paint and anodize perimeters and a mill cost to the shared code,
    /// quantity, group, supplier, finish and cost fields.
    /// </summary>
    internal class ExcelBOMProfile : IQuaravelProfile
    {
        public string Code { get; set; } = "";
        public string Description { get; set; } = "";
        public double Quantity { get; set; }
        public string Group { get; set; } = "";
        public string Supplier { get; set; } = "";
        public string Finish { get; set; } = "";
        public double Cost { get; set; }
        public double Length { get; set; }
        public double PaintPerimeter { get; set; }
        public double AnodizePerimeter { get; set; }
        public double MillCost { get; set; }

    }
    /// <summary>
    /// A component row has no length. It is counted by quantity and a pack size instead.
    /// </summary>
    internal class ExcelBOMComponent : IQuaravelComponent
    {
        public string Code { get; set; } = "";
        public string Description { get; set; } = "";
        public double Quantity { get; set; }
        public string Group { get; set; } = "";
        public string Supplier { get; set; } = "";
        public string Finish { get; set; } = "";
        /// <summary>
        /// Starts at 1 rather than 0, so a component whose pack size is never set reads as a pack
        /// of one.
        /// </summary>
        public double PackSize { get; set; } = 1;
        public double Cost { get; set; }
    }


    /// <summary>
    /// A gasket row carries the shared fields plus one length, with none of the profile's perimeter
    /// or mill cost values.
    /// </summary>
    internal class ExcelBOMGasket : IQuaravelGasket
    {
        public string Code { get; set; } = "";
        public string Description { get; set; } = "";
        public double Quantity { get; set; }
        public string Group { get; set; } = "";
        public string Supplier { get; set; } = "";
        public string Finish { get; set; } = "";
        public double Cost { get; set; }
        public double Length { get; set; }
    }
}
