/*
 * Defines the action items that panels offer on their toolbars, as WPF dependency objects whose
 * caption, image, enablement, visibility and menu can be bound and raise change notifications. A
 * PanelAction runs one callback when executed and can call another to produce a list of
 * PanelActionEntry items, each holding a caption, an image and a typed data value and running its
 * own callback. Two image forms are kept on an action, and IconSource merges them into the one the
 * UI shows, while PanelActionSeparator adds nothing but its place in the item list.
 */
using System;
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ObmeLor.Core;
using ObmeLor.WPF;

#nullable enable

namespace ObmeLor.Wpf;

public class PanelActionEntry<T> : DependencyObject, IPanelActionEntry
{
    #region Dependency Properties

    /// <summary>
    /// Registered without metadata, so an unset Data reads back as the default of the property
    /// type.
    /// </summary>
    public static readonly DependencyProperty DataProperty =
        DependencyProperty.Register("Data", typeof(T), typeof(PanelActionEntry<T>));

    public T? Data
    {
        get => (T?)GetValue(DataProperty);
        set => SetValue(DataProperty, value);
    }

    /// <summary>
    /// Lets code that only knows IPanelActionEntry read and write the value as object, while typed
    /// callers use Data directly.
    /// </summary>
    object? IPanelActionEntry.Data
    {
        get => Data;
        // A null value stores default(T). A value of another type throws InvalidCastException.
        set => Data = value != null ? (T)value : default;
    }

    /// <summary>
    /// The empty-string default means an unset caption reads as "" rather than null.
    /// </summary>
    public static readonly DependencyProperty CaptionProperty =
        DependencyProperty.Register("Caption", typeof(string), typeof(PanelActionEntry<T>), new PropertyMetadata(""));

    public string Caption
    {
        get => (string)GetValue(CaptionProperty);
        set => SetValue(CaptionProperty, value);
    }

    public static readonly DependencyProperty ImageProperty =
        DependencyProperty.Register("Image", typeof(ImageSource), typeof(PanelActionEntry<T>));

    /// <summary>
    /// The getter returns only BitmapImage values, so any other ImageSource that was set reads back
    /// as null.
    /// </summary>
    public ImageSource? Image
    {
        // Same behaviour as the Image setter note above: non-BitmapImage sources come back as
        // null.
        get => GetValue(ImageProperty) as System.Windows.Media.Imaging.BitmapImage;
        set => SetValue(ImageProperty, value);
    }

    /// <summary>
    /// A plain CLR property, not a dependency property, so it takes no part in binding or change
    /// notification.
    /// </summary>
    public Action<PanelActionEntry<T>>? OnExecute { get; set; }

    public PanelActionEntry(string caption, ImageSource? image, T? data, Action<PanelActionEntry<T>> onExecute)
    {
        // Each assignment goes through a dependency-property setter, so all four values start as
        // local values on the object.
        Data = data;
        Caption = caption;
        Image = image;
        OnExecute = onExecute;
    }
    
    #endregion

    public void Execute()
    {
        // With no callback set, executing the entry does nothing.
        OnExecute?.Invoke(this);
    }
}

public class PanelAction : DependencyObject, IPanelActionItem
{
    #region Dependency Properties
    
    /// <summary>
    /// Defaults to true, so a new action is enabled until it is switched off.
    /// </summary>
    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.Register("IsEnabled", typeof(bool), typeof(PanelAction), new PropertyMetadata(true));

    /// <summary>
    /// Receives the action itself, so one callback can build entries for several actions; Populate
    /// returns what it produces.
    /// </summary>
    public Func<PanelAction, IPanelActionEntry[]>? OnPopulate { get; set; }

    public Action<PanelAction>? OnExecute { get; set; }

    public bool IsEnabled
    {
        get => (bool)GetValue(IsEnabledProperty);
        set => SetValue(IsEnabledProperty, value);
    }

    /// <summary>
    /// Defaults to Visible, so actions show unless hidden explicitly.
    /// </summary>
    public static readonly DependencyProperty VisibilityProperty =
        DependencyProperty.Register("Visibility", typeof(Visibility), typeof(PanelAction),
            new PropertyMetadata(Visibility.Visible));

    public Visibility Visibility
    {
        get => (Visibility)GetValue(VisibilityProperty);
        set => SetValue(VisibilityProperty, value);
    }

    public static readonly DependencyProperty CaptionProperty =
        DependencyProperty.Register("Caption", typeof(string), typeof(PanelAction), new PropertyMetadata(""));

    public string Caption
    {
        get => (string)GetValue(CaptionProperty);
        set => SetValue(CaptionProperty, value);
    }

    /// <summary>
    /// Holds a System.Drawing Bitmap, which WPF cannot draw directly; IconSource converts it with
    /// AsBitmapImage when it is needed.
    /// </summary>
    public static readonly DependencyProperty ImageProperty =
        DependencyProperty.Register("Image", typeof(Bitmap), typeof(PanelAction));

    public Bitmap? Image
    {
        get => GetValue(ImageProperty) as Bitmap;
        set => SetValue(ImageProperty, value);
    }

    public static readonly DependencyProperty ImageSourceProperty =
        DependencyProperty.Register("ImageSource", typeof(ImageSource), typeof(PanelAction));

    public ImageSource? ImageSource
    {
        get => GetValue(ImageSourceProperty) as ImageSource;
        set => SetValue(ImageSourceProperty, value);
    }

    /// <summary>
    /// An explicit ImageSource wins over the Bitmap, which is converted only when no ImageSource is
    /// set.
    /// </summary>
    public ImageSource? IconSource => ImageSource ?? Image?.AsBitmapImage();

    /// <summary>
    /// Optional context menu kept alongside the action; unset it reads as null.
    /// </summary>
    public static readonly DependencyProperty MenuProperty =
        DependencyProperty.Register("Menu", typeof(ContextMenu), typeof(PanelAction));

    public ContextMenu? Menu
    {
        get => GetValue(MenuProperty) as ContextMenu;
        set => SetValue(MenuProperty, value);
    }

    public PanelAction()
    {
    }

    /// <summary>
    /// Filling the Bitmap-based Image leaves ImageSource unset, so IconSource converts this bitmap.
    /// </summary>
    public PanelAction(string caption, Bitmap? image, Action<PanelAction> onExecute,
        Func<PanelAction, IPanelActionEntry[]>? onPopulate = null)
    {
        Caption = caption;
        Image = image;
        OnPopulate = onPopulate;
        OnExecute = onExecute;
    }

    /// <summary>
    /// Filling ImageSource means IconSource uses it as given, with no conversion.
    /// </summary>
    public PanelAction(string caption, ImageSource? image, Action<PanelAction> onExecute,
        Func<PanelAction, IPanelActionEntry[]>? onPopulate = null)
	{
		Caption = caption;
        ImageSource = image;
		OnPopulate = onPopulate;
		OnExecute = onExecute;
	}	

    #endregion

    public void Execute()
    {
        // Like the entry, a missing callback makes Execute a no-op.
        OnExecute?.Invoke(this);
    }

    /// <summary>
    /// Returns null when there is no populate callback, which is different from an empty array of
    /// entries.
    /// </summary>
    public IPanelActionEntry[]? Populate()
    {
        return OnPopulate?.Invoke(this);
    }
}

/// <summary>
/// Marker item that places a separator between toolbar actions and carries no data.
/// </summary>
public class PanelActionSeparator : IPanelActionItem
{
}
