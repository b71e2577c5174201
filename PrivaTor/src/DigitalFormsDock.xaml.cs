/*
 * A dock panel that lists digital forms through the Items grid and filters them by form type and
 * by age. The constructor adds one toggle button per type in DigitalFormDockGrid.Images. Each
 * click adds that type to Items.ExcludedTypes or removes it, then refreshes. The age combo moves
 * Items.StartDate back and refreshes only when the date changes. Setup and Refresh both delegate
 * to Items.Refresh with opposite flag pairs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using Selnoto.Classes;
using ObmeLor.Client;
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.WPF;

namespace PrivaTor;

/// <summary>
/// Interaction logic for DigitalFormsDock.xaml
/// </summary>
public partial class DigitalFormsDock : UserControl, IDockPanel
{
    private static readonly SolidColorBrush EnabledBrush  = new SolidColorBrush(Colors.LightYellow);
    private static readonly SolidColorBrush DisabledBrush = new SolidColorBrush(Colors.LightGray);

    public DigitalFormsDock()
    {
        InitializeComponent();
        // Each (type, image) pair becomes a button, and the buttons are added to TypeStack in the
        // order Images yields them.
        foreach (var (type, image) in DigitalFormDockGrid.Images)
        {
            Button btn = new Button();
            btn.Background = EnabledBrush;
            btn.Content = new Image { Source = image };
            btn.BorderBrush = new SolidColorBrush(Colors.Gray);
            btn.BorderThickness = new Thickness(0.75);
            btn.Margin = new Thickness(2, 0, 0, 0);
            btn.Width = 25;
            btn.Padding = new Thickness(2);
            // The tooltip takes the last dot-separated segment of the entity name and splits it at
            // camel-case boundaries.
            btn.ToolTip = (CoreUtils.EntityName(type).Split('.').Last().SplitCamelCase());
            btn.Click += TypeFilterClick;
            // The click handler reads the type back from Tag, so Tag must hold a Type.
            btn.Tag = type;
            TypeStack.Children.Add(btn);
        }
    }

    private void TypeFilterClick(object sender, RoutedEventArgs e)
    {
        Button btn  = sender as Button;
        Type   type = btn.Tag as Type;

        // Each click toggles membership, so a second click undoes the first.
        if(Items.ExcludedTypes.Contains(type))
            Items.ExcludedTypes.Remove(type);
        else
            Items.ExcludedTypes.Add(type);
        
        // The colour is read from the set after the toggle: gray means excluded and yellow means
        // shown.
        btn.Background = Items.ExcludedTypes.Contains(type) ? DisabledBrush : EnabledBrush;
        Refresh();
    }

    private void RefreshButton_OnClick(object sender, RoutedEventArgs e)
    {
        Refresh();
    }

    #region IDockPanel
    public void Setup()
    {
        Items.Refresh(true, false);
    }

    public void Refresh()
    {
        Items.Refresh(false, true);
    }
    #endregion

    private void AgeCombo_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Index 2 gives 30 days before today, index 1 gives 7 days before, and any other index,
        // including -1 for no selection, gives today.
        DateTime date = AgeCombo.SelectedIndex == 2 ? DateTime.Today.AddDays(-30) : AgeCombo.SelectedIndex == 1 ? DateTime.Today.AddDays(-7) : DateTime.Today;
        // The check skips the change while Items is unset and avoids a reload when the chosen date
        // equals the current StartDate.
        if(Items != null && date != Items.StartDate)
        {
            Items.StartDate = date;
            Refresh();
        }
    }
}
