using System;
using System.Collections.Generic;
using ObmeLor.Integration.Logikal;
using ObmeLor.Integration.Quaravel;

namespace PRSLogikal;

// The rows this program sends back to the desktop, which reads them into its own classes.

public class LogikalProject : ILogikalProject
{
    /// <summary>
    /// These classes implement the ObmeLor Logikal interfaces, so member names and types must keep
    /// matching them.
    /// </summary>
    public Guid ID { get; set; }
    public string Title { get; set; }
    public string PersonInCharge { get; set; }
    public string Path { get; set; }
    public DateTime Created { get; set; }
    public DateTime LastUpdated { get; set; }
    public string JobNumber { get; set; }
    public string OfferNumber { get; set; }
}

/// <summary>
/// A centre holds its projects inline and points to its parent centre by ParentID.
/// </summary>
public class LogikalProjectCentre : ILogikalProjectCentre<LogikalProject>
{
    public Guid ParentID { get; set; }
    public Guid ID { get; set; }
    public string Name { get; set; }
    public IEnumerable<LogikalProject> Projects { get; set; }
}

public class LogikalPhase : ILogikalPhase
{
    /// <summary>
    /// Phase IDs are strings, unlike the Guid IDs of projects, centres and elevations.
    /// </summary>
    public string ID { get; set; }
    public string Title { get; set; }
}

public class LogikalElevationSummary : ILogikalElevationSummary
{
    public Guid ID { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }
    public string Model { get; set; }
    public string Size { get; set; }
    public double Quantity { get; set; }
    /// <summary>
    /// Raw image bytes go to the desktop as they are.
    /// </summary>
    public byte[] Thumbnail { get; set; }
}

/// <summary>
/// Every row list carries the same item types as LogikalElevationDetail. SQLiteData and ExcelData
/// hold whole files as bytes.
/// </summary>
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
    public byte[] SQLiteData { get; set; }
    public byte[] ExcelData { get; set; }
}

/// <summary>
/// A detail is a summary plus its own bill of materials and drawings, so one reply carries both.
/// </summary>
public class LogikalElevationDetail : LogikalElevationSummary, ILogikalElevationDetail<LogikalDiscount, LogikalGroup, LogikalStyle, LogikalSupplier, LogikalProfile, LogikalGasket, LogikalComponent, LogikalGlass, LogikalLabour>
{
    /// <summary>
    /// Drawings are keyed by string, each holding raw file bytes.
    /// </summary>
    public Dictionary<string, byte[]> Drawings { get; set; }
    public IEnumerable<LogikalDiscount> Discounts { get; set; }
    public IEnumerable<LogikalGroup> Groups { get; set; }
    public IEnumerable<LogikalStyle> Styles { get; set; }
    public IEnumerable<LogikalSupplier> Suppliers { get; set; }
    public IEnumerable<LogikalProfile> Profiles { get; set; }
    public IEnumerable<LogikalGasket> Gaskets { get; set; }
    public IEnumerable<LogikalComponent> Components { get; set; }
    public IEnumerable<LogikalGlass> Glass { get; set; }
    public IEnumerable<LogikalLabour> Labour { get; set; }
    public byte[] SQLiteData { get; set; }
    public byte[] ExcelData { get; set; }
}

public class LogikalDiscount : ILogikalDiscount
{
    public string Code { get; set; }
    public string Description { get; set; }
    public string SupplierCode { get; set; }
    public double Discount { get; set; }
}

public class LogikalGroup : ILogikalGroup
{
    public string Code { get; set; }
    public string Description { get; set; }
    public string Parent { get; set; }
}

public class LogikalStyle : ILogikalStyle
{
    public string Code { get; set; }
    public string Description { get; set; }
    public double Cost { get; set; }
    public QuaravelStyleType StyleType { get; set; }
}

public class LogikalSupplier : ILogikalSupplier
{
    public string Code { get; set; }
    public string Description { get; set; }
}

/// <summary>
/// The shared columns of every priced row: code, description, quantity and cost.
/// </summary>
public abstract class LogikalBOMItem : ILogikalBOMItem
{
    public string Code { get; set; }
    public string Description { get; set; }
    public double Quantity { get; set; }
    public double Cost { get; set; }
}

public class LogikalProfile : LogikalBOMItem, ILogikalProfile
{
    public string Group { get; set; }
    public string Supplier { get; set; }
    public string Finish { get; set; }
    public double Length { get; set; }
    public double PaintPerimeter { get; set; }
    public double AnodizePerimeter { get; set; }
    public double MillCost { get; set; }
}

public class LogikalGasket : LogikalBOMItem, ILogikalGasket
{
    public string Group { get; set; }
    public string Supplier { get; set; }
    public string Finish { get; set; }
    public double Length { get; set; }
}

public class LogikalComponent : LogikalBOMItem, ILogikalComponent
{
    public string Group { get; set; }
    public string Supplier { get; set; }
    public string Finish { get; set; }
    public double PackSize { get; set; }
}

public class LogikalGlass : LogikalBOMItem, ILogikalGlass
{
    public string Group { get; set; }
    public string Supplier { get; set; }
    public string Treatment { get; set; }
    public double Height { get; set; }
    public double Width { get; set; }
}

/// <summary>
/// Labour rows carry only the shared LogikalBOMItem columns.
/// </summary>
public class LogikalLabour : LogikalBOMItem, ILogikalLabour
{
}
