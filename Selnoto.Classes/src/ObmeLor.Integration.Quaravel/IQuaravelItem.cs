using System.Collections.Generic;

namespace ObmeLor.Integration.Quaravel;

/// <summary>
/// The kind of finish a style stands for; Paint, Anodize, Varnish and Tape select the treatment
/// type from the settings. Polyester and powder coating are paints.
/// </summary>
public enum QuaravelStyleType
{
    None,
    Paint,
    Anodize,
    Varnish,
    Tape,
    PVC,
    Coats,
    Supplier,
    Polyester = Paint,
    PowderCoating = Paint
}

public interface IQuaravelItem : IIntegrationItem
{
}

public interface IQuaravelStyle : IQuaravelItem
{
    double Cost { get; }
    QuaravelStyleType StyleType { get; }
}

public interface IQuaravelGroup : IQuaravelItem
{
    string Parent { get; }
}

public interface IQuaravelSupplier : IQuaravelItem
{
}

public interface IQuaravelDiscount : IQuaravelItem
{
    string SupplierCode { get; }
    double Discount { get; }
}

public interface IQuaravelBOMItem : IQuaravelItem, IIntegrationBOMItem
{
    double Quantity { get; }
    double Cost { get; }
}

public interface IQuaravelProfile : IQuaravelBOMItem
{
    string Group { get; }
    string Supplier { get; }
    string Finish { get; }
    double Length { get; }
    double PaintPerimeter { get; }
    double AnodizePerimeter { get; }
    double MillCost { get; }
}

public interface IQuaravelGasket : IQuaravelBOMItem
{
    string Group { get; }
    string Supplier { get; }
    string Finish { get; }
    double Length { get; }
}

public interface IQuaravelComponent : IQuaravelBOMItem
{
    string Group { get; }
    string Supplier { get; }
    string Finish { get; }
    double PackSize { get; }
}

public interface IQuaravelGlass : IQuaravelBOMItem
{
    string Group { get; }
    string Supplier { get; }
    string Treatment { get; }
    double Height { get; }
    double Width { get; }
}

public interface IQuaravelLabour : IQuaravelBOMItem
{
}

public interface IQuaravelBOM<TDiscount, TGroup, TStyle, TSupplier, TProfile, TGasket, TComponent, TGlass, TLabour>
{
    IEnumerable<TDiscount> Discounts { get; set; }
    IEnumerable<TGroup> Groups { get; set; }
    IEnumerable<TStyle> Styles { get; set; }
    IEnumerable<TSupplier> Suppliers { get; set; }
    IEnumerable<TProfile> Profiles { get; set; }
    IEnumerable<TGasket> Gaskets { get; set; }
    IEnumerable<TComponent> Components { get; set; }
    IEnumerable<TGlass> Glass { get; set; }
    IEnumerable<TLabour> Labour { get; set; }
}

public interface IQuaravelProject
{
    string Title { get; set; }
}

public interface IQuaravelElevation
{
    string Name { get; set; }
}
