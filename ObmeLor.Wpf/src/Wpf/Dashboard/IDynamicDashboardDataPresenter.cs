/*
 * Untyped presenter contract: preview height, preview flag, and an object property set.
 */
using ObmeLor.Clients;
using ObmeLor.Core;

namespace ObmeLor.Wpf.Dashboard;

public interface IDynamicDashboardDataPresenter: IPolymorphicallySerialisable
{
    public int PreviewHeight { get; }
    public bool IsPreview { get; set; }
    
    object? Properties { get; set; }
}
