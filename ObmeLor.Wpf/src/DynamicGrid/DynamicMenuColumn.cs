/*
 * An image column that shows a menu icon in each row; clicking it rebuilds one shared ContextMenu
 * through the BuildMenu callback and opens it. The row that was clicked is stored in the menu's
 * Tag. Items added through AddItem or AddCalendar later find that row by walking up their parents
 * to the menu. An optional status function can hide the icon, fade it, or block the menu for a
 * row.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using ObmeLor.Clients;
using Syncfusion.UI.Xaml.Grid;
using ObmeLor.Core;
using ObmeLor.WPF;

using Syncfusion.Windows.Shared;

namespace ObmeLor.DynamicGrid;

/// <summary>
/// Callers create the menu's items inside the BuildMenu callback by calling AddItem, AddCalendar
/// and AddSeparator on the column passed to it.
/// </summary>
public class DynamicMenuColumn : DynamicImageColumn
{
    private readonly System.Windows.Media.ImageSource _enabled = Lucide.menu;
    private readonly System.Windows.Media.ImageSource _disabled = Lucide.menu.Fade(0.25f);
 
    public delegate void BuildMenu(DynamicMenuColumn column, CoreRow row);

    private readonly BuildMenu _build;
    /// <summary>
    /// A single menu is reused for all rows; its items are cleared and rebuilt on each click.
    /// </summary>
    private readonly System.Windows.Controls.ContextMenu _menu = new ContextMenu();
    private readonly Func<CoreRow, DynamicMenuStatus> _status;

    public DynamicMenuColumn(BuildMenu build, Func<CoreRow, DynamicMenuStatus> status = null, GetImageDelegate? getImage = null)
        : base(_ => null, null)
    {
        AllowHeaderClick = false;

        _build = build;
        _status = status;

        Image = getImage ?? (row =>
        {
            // A null status function, or a null result from it, counts as Enabled.
            return row is null  ? null : (_status?.Invoke(row) ?? DynamicMenuStatus.Enabled) switch
            {
                DynamicMenuStatus.Hidden => null,
                DynamicMenuStatus.Disabled => _disabled,
                _ => _enabled
            };
        });

        Action = r =>
        {
            // A Hidden or Disabled row never opens the menu, even though the column still receives
            // the click.
            if (_status == null || _status(r!) == DynamicMenuStatus.Enabled)
            {
                // The Tag must be set before BuildMenu runs, because item clicks read the row back
                // from it through GetRow.
                _menu.Tag = r;
                _menu.Items.Clear();
                _build?.Invoke(this, r!);
                // A builder that adds nothing leaves the menu closed.
                if(_menu.HasItems)
                {
                    _menu.IsOpen = true;
                }
            }
            // The handler returns false on every path.
            return false;
        };
    }

    public System.Windows.Controls.ContextMenu GetMenu() => _menu;

    /// <summary>
    /// parent must be null, for a top-level item, or a MenuItem returned by an earlier call,
    /// because it is cast to MenuItem.
    /// </summary>
    public System.Windows.Controls.MenuItem AddItem(string text, System.Windows.Media.ImageSource image, Action<CoreRow>? action = null, object parent = null, bool enabled = true)
    {
        var menuItem = new System.Windows.Controls.MenuItem();
        if (image != null) menuItem.Icon = new System.Windows.Controls.Image { Source = (enabled ? image : image.Fade(0.2f)) };
        menuItem.Header = text;
        menuItem.Tag = action;
        menuItem.IsEnabled = enabled;
        menuItem.IsCheckable = false;
        menuItem.Click += (o, e) =>
        {
            var row = GetRow((System.Windows.Controls.MenuItem)o);
            action?.Invoke(row);
        };

        if(parent == null)
        {
            _menu.Items.Add(menuItem);
        }
        else
        {
            ((System.Windows.Controls.MenuItem)parent).Items.Add(menuItem);
        }

        return menuItem;
    }

    public System.Windows.Controls.MenuItem AddCalendar(string text, DateTime startDate, System.Windows.Media.ImageSource image, Action<CoreRow, DateTime?> action, object parent = null, bool enabled = true)
    {
        var menuItem = new System.Windows.Controls.MenuItem();
        if (image != null) menuItem.Icon = new System.Windows.Controls.Image { Source = (enabled ? image : image.Fade(0.2f)) };
        var calendarItem = new MenuItem();
        var calendar = new Calendar
        {
            DisplayDate = startDate,
            SelectedDate = null            
        };
        calendar.SelectedDatesChanged += (o, e) =>
        {
            var row = GetRow(calendarItem);
            action?.Invoke(row, calendar.SelectedDate);
            // The whole menu is closed once a date is chosen.
            _menu.IsOpen = false;
        };

        calendarItem.Header = calendar;
        calendarItem.Style = DynamicGridUtils.Resources["NonHighlightMenuItem"] as Style;
        menuItem.Header = text;
        menuItem.Items.Add(calendarItem);
        menuItem.IsEnabled = enabled;
        menuItem.IsCheckable = false;

        if (parent == null)
        {
            _menu.Items.Add(menuItem);
        }
        else
        {
            ((System.Windows.Controls.MenuItem)parent).Items.Add(menuItem);
        }

        return menuItem;
    }
    
    public void AddSeparator(object? parent = null)
    {
        var separatorItem = new System.Windows.Controls.Separator();

        if (parent == null)
        {
            _menu.Items.Add(separatorItem);
        }
        else
        {
            ((System.Windows.Controls.MenuItem)parent).Items.Add(separatorItem);
        }
    }

    private CoreRow? GetRow(MenuItem? item)
    {
        if (item is null)
        {
            return null;
        }
        
        // Walks up nested MenuItems until it reaches the ContextMenu, then returns its Tag. It
        // returns null if the chain ends at anything else.
        return (item.Parent is ContextMenu menu) ? (menu)?.Tag as CoreRow : GetRow(item.Parent as MenuItem);
    }
}
