/*
 * Provides the shared WPF shell for a master/detail screen: a split panel whose header is a
 * centred caption label and whose detail side is a tab control. Changes from the split panel and
 * tab selection changes are forwarded to the abstract hooks DoSplitPanelChanged and
 * DoPagesChanged, which subclasses implement.
 */
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.WPF;

namespace ObmeLor.Wpf;

public abstract class
    MasterDetailPanel : UserControl
{
    protected DynamicSplitPanel _splitPanel;
    protected Label _header;
    protected DynamicTabControl _tabControl;
    protected abstract string MasterCaption { get; }
    protected abstract string DetailCaption { get; }
    protected abstract void DoSplitPanelChanged();
    protected abstract void DoPagesChanged();

    protected MasterDetailPanel()
    {
        _splitPanel = new DynamicSplitPanel
        {
            View = DynamicSplitPanelView.Combined,
            AnchorWidth = 300.0,
            MasterCaption = MasterCaption,
            DetailCaption = DetailCaption
        };

        _splitPanel.OnChanged += SplitPanel_OnChanged;

        _header = new Label
        {
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center
        };

        // The header is a fixed 25-unit grey-bordered strip whose only child is _header, so
        // setting _header.Content changes the visible caption.
        _splitPanel.Header = new Border
        {
            BorderBrush = new SolidColorBrush(Colors.Gray),
            BorderThickness = new Thickness(0.75),
            Background = new SolidColorBrush(Colors.WhiteSmoke),
            Height = 25.0,
            Child = _header
        };

        _tabControl = new DynamicTabControl();

        Grid.SetColumn(_tabControl, 2);
        Grid.SetRow(_tabControl, 0);
        Grid.SetRowSpan(_tabControl, 2);

        _tabControl.SelectionChanged += Pages_OnChanged;

        _tabControl.SeparatorMargin = 4.0;
        _splitPanel.Detail = _tabControl;

        Content = _splitPanel;
    }

    private void SplitPanel_OnChanged(object? sender, DynamicSplitPanelSettings e)
    {
        DoSplitPanelChanged();
    }

    private void Pages_OnChanged(object? sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged is a routed event that bubbles, so selectors nested inside tab pages
        // also raise it here; checking Source limits DoPagesChanged to real tab switches.
        if (Equals(e.Source, _tabControl))
        {
            DoPagesChanged();
        }
    }
}
