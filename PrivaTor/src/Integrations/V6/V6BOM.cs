using System.Collections.Generic;
using ObmeLor.Integration.Quaravel;

namespace PrivaTor.Integrations.V6;

/// <summary>
/// A V6 bill of materials, grouped by kind. V6 holds no discounts, groups or suppliers of its own,
/// so those lists stay empty.
/// </summary>
public class V6BOM : IQuaravelBOM<IQuaravelDiscount, V6Group, V6Style, V6Supplier, V6Profile, V6Gasket, V6Component, V6Glass, V6Labour>
{
    public IEnumerable<IQuaravelDiscount> Discounts { get; set; } = new List<IQuaravelDiscount>();
    public IEnumerable<V6Group> Groups { get; set; } = new List<V6Group>();
    public IEnumerable<V6Style> Styles { get; set; } = new List<V6Style>();
    public IEnumerable<V6Supplier> Suppliers { get; set; } = new List<V6Supplier>();
    public IEnumerable<V6Profile> Profiles { get; set; } = new List<V6Profile>();
    public IEnumerable<V6Gasket> Gaskets { get; set; } = new List<V6Gasket>();
    public IEnumerable<V6Component> Components { get; set; } = new List<V6Component>();
    public IEnumerable<V6Glass> Glass { get; set; } = new List<V6Glass>();
    public IEnumerable<V6Labour> Labour { get; set; } = new List<V6Labour>();
}
