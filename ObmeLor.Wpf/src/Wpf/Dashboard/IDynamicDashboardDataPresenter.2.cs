using ObmeLor.Core;
using System.ComponentModel;
using System.Text.Json.Serialization;
using System.Windows;

namespace ObmeLor.Wpf.Dashboard;

/// <summary>
/// A dashboard presenter saved through polymorphic serialisation. Members marked DoNotSerialize or
/// JsonIgnore are runtime state and are rebuilt after loading.
/// </summary>
public interface IDynamicDashboardDataPresenter : IPolymorphicallySerialisable
{
    /// <summary>
    /// The height of the preview.  Return 0 to hide the presenter.
    /// </summary>
    [JsonIgnore]
    public int PreviewHeight { get; }
    
    /// <summary>
    /// True when the presenter is shown as a preview. It is hidden from property grids and never
    /// saved.
    /// </summary>
    [DoNotSerialize]
    [Browsable(false)]
    public bool IsPreview { get; set; }

    [DoNotSerialize]
    public object? Properties { get; set; }
    
    /// <summary>
    /// The attached DynamicDashboardDataComponent
    /// </summary>
    [DoNotSerialize]
    public DynamicDashboardDataComponent DataComponent { get; set; }

    /// <summary>
    /// The default returns null, so a presenter with no setup control needs no override.
    /// </summary>
    [Browsable(false)]
    public FrameworkElement? Setup() => null;

    /// <summary>
    /// Refresh the Presenter with the data from the given DynamicDashboardData
    /// </summary>
    public void Refresh(DynamicDashboardData data);

    /// <summary>
    /// Called when the DynamicDashboardPanel is closing.
    /// </summary>
    public void Shutdown(System.ComponentModel.CancelEventArgs cancel);
}
