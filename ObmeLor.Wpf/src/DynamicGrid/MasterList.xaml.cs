using System.Windows;
using System;
using System.Collections;
using System.Windows.Media;
using ObmeLor.Wpf;
using System.Collections.Generic;
using System.Linq;
using ObmeLor.Core;
using ObmeLor.WPF;
using System.Windows.Controls;

#nullable disable
namespace ObmeLor.DynamicGrid
{
  public partial class MasterList : ThemableWindow
  {
    /// <summary>
    /// Overwritten in the constructor, so the initializer value of true never takes effect.
    /// </summary>
    private readonly bool AllowAllItems = true;
    private bool AllItems;
    private bool bLoaded;
    private readonly IDynamicGrid grid;

    public MasterList(
      Type type,
      string groupby = null,
      string selectedgroup = null,
      bool allowallitems = false,
      Type dataGrid = null,
      IDynamicGrid dynamicGrid = null)
    {
      this.InitializeComponent();
      this.Type = type;
      this.AllowAllItems = allowallitems;
      this.SelectedGroup = selectedgroup;
      // CurrentGroup is seeded here but reset after the first refresh: to the selected group, or
      // to an empty string when none was given.
      this.CurrentGroup = selectedgroup;
      this.GroupBy = groupby;
      if (dynamicGrid == null)
      {
        if (dataGrid == null)
          dataGrid = DynamicGridUtils.FindDynamicGrid(typeof (DynamicDataGrid<>), type);
        // Throws when the resolved type does not implement IDynamicGrid, or when no grid type
        // could be resolved.
        this.grid = Activator.CreateInstance(dataGrid) as IDynamicGrid ?? throw new Exception(string.Format("Invalid Grid Type {0}", dataGrid));
      }
      else
        this.grid = dynamicGrid;
      this.grid.Margin = new Thickness(5.0, 5.0, 5.0, 5.0);
      ((FrameworkElement) this.grid).SetValue(Grid.ColumnProperty, 1);
      ((FrameworkElement) this.grid).SetValue(Grid.RowProperty, 0);
      this.layoutGrid.Width = this.Width;
      this.layoutGrid.Children.Add((UIElement) this.grid);
      this.DataModelType = typeof (AutoDataModel<>).MakeGenericType(type);
      this.grid.Reconfigure(options =>
      {
        options.SelectColumns = true;
        options.FilterRows = true;
        options.ShowHelp = true;
        if (!(this.DataModelType != null))
          return;
        options.Print = true;
      });
      // The group-by field is added as a hidden column so its value is present in row data even
      // when the user does not display it.
      if (!string.IsNullOrWhiteSpace(this.GroupBy))
        this.grid.AddHiddenColumn(this.GroupBy);
      this.grid.OnPrintData += new OnPrintData(this.PrintData);
      this.grid.AfterRefresh += new AfterRefreshEventHandler(this.Grid_AfterReload);
      this.grid.OnFilterRecord += new OnFilterRecord(this.Grid_OnFilterRecord);
      this.grid.OnCreateItem += new OnCreateItem(this.Grid_OnCreateItem);
      // Triggers Grid_AfterReload, which builds the group list only once because of bLoaded.
      this.grid.Refresh(true, true);
    }

    public Type Type { get; set; }

    private Type DataModelType { get; }

    public object CurrentGroup { get; set; }

    public string GroupBy { get; set; }

    public string SelectedGroup { get; set; }

    public List<Tuple<string, object, ImageSource>> GroupList { get; private set; }

    private void Grid_AfterReload(object sender, AfterRefreshEventArgs args)
    {
      if (this.bLoaded)
        return;
      if (!string.IsNullOrEmpty(this.GroupBy))
      {
        CoreTable table = null;
        // First throws when GroupBy names no master column, so GroupBy must be an existing column
        // name.
        if (this.grid.MasterColumns.First<DynamicGridColumn>(x => x.ColumnName.Equals(this.GroupBy)).Editor is ILookupEditor editor)
          table = editor.Values(this.GroupBy);
        this.GroupList = new List<Tuple<string, object, ImageSource>>();
        if (this.AllowAllItems)
          this.GroupList.Add(new Tuple<string, object, ImageSource>("All Items", null, Lucide.file_type));
        if (this.grid.MasterColumns.Where<DynamicGridColumn>(x => x.ColumnName.Equals(this.GroupBy)).FirstOrDefault<DynamicGridColumn>() != null)
        {
          foreach (CoreRow row in this.grid.Data.Rows)
          {
            object entry = row[this.GroupBy];
            string display = "Unassigned";
            if (entry != null)
            {
              display = entry.ToString();
              if (table != null)
              {
                CoreRow coreRow = table.Rows.FirstOrDefault<CoreRow>(r => r[this.GroupBy] != null && r[this.GroupBy].Equals(entry));
                if (coreRow != null)
                  display = coreRow.Get<string>("Display");
              }
            }
            // Deduplicates by display text. Two different values that share a label collapse into
            // one entry, and the first value seen wins.
            if (!this.GroupList.Any<Tuple<string, object, ImageSource>>(x => x.Item1 == null && display == "" || x.Item1 != null && x.Item1.Equals(display)))
              this.GroupList.Add(new Tuple<string, object, ImageSource>(entry == null ? "Unassigned" : display, entry, Lucide.file_type));
          }
        }
        // A preselected group that matches no row still gets an entry, so it can be selected and
        // new items are still assigned to it.
        if (!string.IsNullOrWhiteSpace(this.SelectedGroup) && !this.GroupList.Any<Tuple<string, object, ImageSource>>(x => Equals(x.Item2, this.SelectedGroup)))
          this.GroupList.Add(new Tuple<string, object, ImageSource>(this.SelectedGroup, this.SelectedGroup, Lucide.file_type));
        // The sort key prefixes "0" for All Items, "1" for Unassigned and "2" for the rest. All
        // Items therefore comes first, then Unassigned, then the rest alphabetically, e.g. "2Blue"
        // before "2Red".
        this.GroupList = this.GroupList.OrderBy<Tuple<string, object, ImageSource>, string>(x => (x.Item1 == "All Items" ? "0" : (x.Item1 == "Unassigned" ? "1" : "2")) + x.Item1).ToList<Tuple<string, object, ImageSource>>();
        this.Groups.ItemsSource = this.GroupList;
        if (string.IsNullOrEmpty(this.SelectedGroup))
        {
          // Groups that were not preselected leave the side list visible. A preselected group
          // hides it and locks the window to that group.
          this.CurrentGroup = "";
          this.Groups.Visibility = Visibility.Visible;
        }
        else
        {
          this.CurrentGroup = this.SelectedGroup;
          this.Groups.Visibility = Visibility.Hidden;
        }
      }
      else
        this.Groups.Visibility = Visibility.Hidden;
      this.bLoaded = true;
      Tuple<string, object, ImageSource> selected = this.GroupList == null ? null : this.GroupList.FirstOrDefault<Tuple<string, object, ImageSource>>(x => this.SelectedGroup == null && x.Item2 == null || x.Item2 != null && x.Item2.Equals(this.SelectedGroup));
      // When All Items is not allowed and nothing matched, the first group in the sorted list is
      // used, so some group is always filtered on.
      if (!this.AllowAllItems && selected == null)
      {
        List<Tuple<string, object, ImageSource>> tupleList = this.GroupList;
        Tuple<string, object, ImageSource> tuple;
        if (tupleList == null)
        {
          tuple = null;
        }
        else
        {
          IEnumerable<Tuple<string, object, ImageSource>> source = tupleList;
          tuple = source != null ? source.FirstOrDefault<Tuple<string, object, ImageSource>>() : null;
        }
        selected = tuple;
      }
      this.AllItems = this.AllowAllItems && selected == null;
      // Setting the index raises Groups_SelectionChanged; bLoaded is already true, so that handler
      // runs and may refresh.
      this.Groups.SelectedIndex = selected == null ? 0 : this.GroupList.IndexOf(selected);
      this.Title = this.Type.Name + " Master List" + (selected == null ? "" : " - " + selected.Item1);
      this.Groups.Focus();
    }

    private void PrintData(object sender)
    {
      IFilter filter = Activator.CreateInstance(typeof (Filter<>).MakeGenericType(this.Type), "ID") as IFilter;
      filter.Property = "ID";
      filter.Operator = Operator.Includes;
      filter.Value = this.grid.SelectedRows.Select<CoreRow, Guid>(r => r.Get<Guid>("ID")).ToArray<Guid>();
      DynamicGridUtils.PrintMenu?.Invoke(sender as FrameworkElement, this.Type.Name + " Master List", (DataModel) Activator.CreateInstance(this.DataModelType, filter), true);
    }

    /// <summary>
    /// New records inherit the current group's value in the group-by field. An empty-string
    /// CurrentGroup is still written.
    /// </summary>
    private void Grid_OnCreateItem(object sender, object item)
    {
      if (string.IsNullOrEmpty(this.GroupBy) || this.CurrentGroup == null)
        return;
      CoreUtils.SetPropertyValue(item, this.GroupBy, this.CurrentGroup);
    }

    /// <summary>
    /// Returns true for every row when All Items is active, when no grouping applies, or on a
    /// first load with no group given, whose rows build the group list. Otherwise it keeps only
    /// rows whose group value equals CurrentGroup, so Unassigned keeps those with none.
    /// </summary>
    private bool Grid_OnFilterRecord(CoreRow row)
    {
      if (this.AllItems)
        return true;
      return string.IsNullOrEmpty(this.GroupBy) || !this.bLoaded && this.CurrentGroup == null || object.Equals(this.CurrentGroup, row[this.GroupBy]);
    }

    private void Groups_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      if (!this.bLoaded)
        return;
      object obj = this.CurrentGroup;
      // Index 0 is always treated as the first entry, whether or not it is All Items, and its
      // value is used as the group.
      if (e.AddedItems.Count == 0 || this.Groups.SelectedIndex == 0)
      {
        this.AllItems = this.AllowAllItems;
        obj = this.GroupList.Any<Tuple<string, object, ImageSource>>() ? this.GroupList.First<Tuple<string, object, ImageSource>>().Item2 : null;
      }
      else
      {
        this.AllItems = false;
        obj = ((Tuple<string, object, ImageSource>) e.AddedItems[0]).Item2;
      }
      // The grid is refreshed only when the group actually changes, which avoids reloading on
      // reselection.
      if (object.Equals(obj, this.CurrentGroup))
        return;
      this.CurrentGroup = obj;
      this.grid.Refresh(false, false);
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
      // The centre point is captured before the grid's minimum width changes the window size, and
      // the window is re-centred on it afterwards.
      Point point = new Point(this.Left + this.Width / 2.0, this.Top + this.Height / 2.0);
      VisualTreeHelper.GetDpi(this);
      WpfScreen.GetScreenFrom(this);
      ((FrameworkElement) this.grid).MinWidth = this.grid.DesiredWidth();
      this.Left = point.X - this.Width / 2.0;
      this.Top = point.Y - this.Height / 2.0;
    }
  }
}
