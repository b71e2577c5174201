/*
 * A borderless icon button for one column filter. It shows a different icon while the filter
 * reports IsFiltered, and opens a popup holding the filter's own control and a "Clear Filter"
 * button. The button listens to FilterChanged only while it is loaded, so a button outside the
 * visual tree stops reacting to filter changes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using ObmeLor.WPF;

namespace ObmeLor.DynamicGrid;

public class DynamicGridColumnFilterUIButton : Button
{

    private ImageSource _filterImage;
    private ImageSource _filterSetImage;
    
    private readonly IDynamicGridColumnFilter Filter;
    
    public DynamicGridColumnFilterUIButton(IDynamicGridColumnFilter filter)
    {
        _filterImage = Lucide.filter;
        _filterSetImage = Lucide.filter_set;
        Filter = filter;

        Content = new Image()
        {
            Source = filter.IsFiltered() ? _filterSetImage : _filterImage,
            Margin = new Thickness(4)
        };
        Background = Colors.Transparent.ToBrush();
        BorderThickness = new Thickness(0);
        MaxHeight = 23; 
        // As we're setting a new Template below, we need to restore the Property Source
        // and build a binding on the template object.
        var buttonStyle = new Style(typeof(Button));
        buttonStyle.AddSetter(Control.TemplateProperty, TemplateGenerator.CreateControlTemplate(typeof(Button), () =>
        {
            var decorator = new Border();
            // The template has no chrome of its own: the border takes the button's transparent
            // Background and the presenter shows the icon in Content.
            decorator.Bind(Border.BackgroundProperty, this, x => x.Background);
            
            var presenter = new ContentPresenter();
            presenter.Bind(ContentPresenter.ContentProperty, this, x => x.Content);
            decorator.Child = presenter;
            return decorator;
        }));
        
        Style = buttonStyle;

        Click += (o, e) => FilterButton_Click();
        // The subscription is tied to Loaded and Unloaded rather than the constructor, so it is
        // added and removed each time the button enters or leaves the visual tree.
        Loaded += DynamicGridColumnFilterUIButton_Loaded;
        Unloaded += DynamicGridColumnFilterUIButton_Unloaded;
    }

    private void DynamicGridColumnFilterUIButton_Loaded(object sender, RoutedEventArgs e)
    {
        Filter.FilterChanged += Filter_FilterChanged;
    }

    private void DynamicGridColumnFilterUIButton_Unloaded(object sender, RoutedEventArgs e)
    {
        Filter.FilterChanged -= Filter_FilterChanged;
    }

    /// <summary>
    /// Swaps the icon whenever the filter reports a change, including a Clear Filter click made in
    /// the popup.
    /// </summary>
    private void Filter_FilterChanged(IDynamicGridColumnFilter obj)
    {
        Content = new Image() { Source = Filter.IsFiltered() ? _filterSetImage : _filterImage };
    }

    /// <summary>
    /// Each click builds a new popup and calls CreateControl again, so the choices reflect the
    /// current rows and the other columns' filters. Because StaysOpen is false, a click outside the
    /// popup closes it.
    /// </summary>
    private void FilterButton_Click()
    {
        var popup = new Popup()
        {
            AllowsTransparency = true
        };

        var border = new Border()
        {
            Width = 250,
            Height = 400,
            Background = Colors.White.ToBrush(),
            BorderBrush = Colors.Gray.ToBrush(),
            BorderThickness = new Thickness(1),
            Margin = new Thickness(5),
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                BlurRadius = 8,
                ShadowDepth = 0,
                Opacity = 0.5
            },
            Padding = new Thickness(5)
        };

        var grid = new Grid();
        // The filter control fills the star-sized top row, and the Clear button sits in the
        // auto-sized row below it.
        grid.AddRow(GridUnitType.Star, 1);
        grid.AddRow(GridUnitType.Auto, 1);
        grid.AddColumn(GridUnitType.Star, 1);

        var clearButton = new Button()
        {
            Content = "Clear Filter",
            Padding = new Thickness(5),
            Margin = new Thickness(0, 5, 0, 0)
        };
        // Resets the filter without closing the popup.
        clearButton.Click += (o, e) => Filter.ClearFilter();
        
        var control = Filter.CreateControl();
        grid.AddChild(control, 0, 0, 1, 1);
        grid.AddChild(clearButton, 1, 0, 1, 1);
        
        border.Child = grid;

        popup.Child = border;
        popup.StaysOpen = false;
        popup.PlacementTarget = this;
        popup.Placement = System.Windows.Controls.Primitives.PlacementMode.Left;
        popup.IsOpen = true;
    }
}
