using System.Windows;
using System.Windows.Controls;

using ObmeLor.Core;

namespace ObmeLor.DynamicGrid;

/// <summary>
/// A control on a digital form's design grid, shown for one layout item.
/// </summary>
public abstract class DynamicFormControl : ContentControl
{
    public DynamicFormDesignGrid FormDesignGrid { get; set; }

    protected abstract FrameworkElement Create();

    public abstract void SetControl(DFLayoutControl control);
}

/// <summary>
/// Setting Control builds the content for the layout item, then runs AfterSetControl.
/// </summary>
public abstract class DynamicFormControl<TControl> : DynamicFormControl
    where TControl : DFLayoutControl
{
    private TControl control;

    public TControl Control
    {
        get => control;
        set
        {
            control = value;
            Content = Create();
            AfterSetControl(control);
        }
    }

    protected virtual void AfterSetControl(TControl control)
    {
    }

    public override void SetControl(DFLayoutControl control)
    {
        Control = (TControl)control;
    }
}
