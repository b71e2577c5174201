/*
 * A WPF dashboard widget that charts database read or write counts from UserTracking records as
 * scatter series, with one series per entity type or, once a type is chosen, one per employee's
 * user. The nested HistoryViewModel holds the filter state: the span, the end date, the user, the
 * type, the action and the search text. Each of its setters runs a new query and rebuilds Summary,
 * which maps each category key to a list of History buckets. The control's Refresh then draws from
 * Summary and Categories. Setup must run first, and Categories must be filled before the model
 * refreshes, because buckets are only built for keys that already exist.
 */
using ObmeLor.Clients;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.Wpf;
using PRS.Shared;
using Syncfusion.UI.Xaml.Charts;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Selnoto.Classes;

namespace PrivaTor
{
    public partial class DatabaseActivityDashboard : UserControl, IPanel<UserTracking>, IDashboardWidget<WidgetGroups.System, DatabaseActivityDashboardProperties>
    {
      private ImageSource back = Lucide.chevron_left;
      private ImageSource next = Lucide.chevron_right;

      /// <summary>
      /// Employee rows holding ID, user ID and name, queried once in Setup and reused by
      /// LoadCategories to key categories by user ID when a type filter is set.
      /// </summary>
      private CoreTable _employees;
      private HistoryViewModel history;

      public DatabaseActivityDashboard()
      {
        InitializeComponent();

        PrevDay.Content = new Image() { Source = back };
        NextDay.Content = new Image() { Source = next };
      }

      public enum HistoryView { Day, Week, Month, Year }
      public enum DatabaseAction { Read, Update }
      
      /// <summary>An observable history record.</summary>
      public class History : BaseObject
      {
        public string Key;
        public string Name { get; set; }
        public double Reads { get; set; }
        public double Writes { get; set; }

        /// <summary>
        /// NaN marks a bucket with no activity; UpdateHistory turns it into 0 before adding, and
        /// the series hide empty points, so hours or days with no activity get no marker.
        /// </summary>
        public History() 
        {
          Reads = double.NaN;
          Writes = double.NaN;
        }
      }

      /// <summary>
      /// Every setter stores its value and calls Refresh, which queries the server at once, so
      /// setting several properties in a row runs one query per property.
      /// </summary>
      public class HistoryViewModel
      {
        private HistoryView _view;
        private DatabaseAction _action = DatabaseAction.Update;
        private string _search = "";
        private DateTime _to = DateTime.MinValue;
        private string _type = "";
        private Guid _userid = Guid.Empty;

        public HistoryViewModel()
        {
          Categories = new Dictionary<string, string>();
          Summary = new Dictionary<string, List<History>>();

          // Assigning through the property already runs a query, but Categories is empty at this
          // point, so Summary is left empty.
          To = DateTime.Today;
        }

        /// <summary>Details the represented dates.</summary>
        public HistoryView View
        {
          get { return _view; }
          set { _view = value; Refresh(); }
        }

        public Guid UserID
        {
          get { return _userid; }
          set { _userid = value; Refresh(); }
        }

        public string Type
        {
          get { return _type; }
          set { _type = value; Refresh(); }
        }

        /// <summary>Database action to be reported.</summary>
        public DatabaseAction Action
        {
          get { return _action; }
          set { _action = value; Refresh(); }
        }

        /// <summary>Last displayed day.</summary>
        public DateTime To
        {
          // The getter strips the time of day, but From, Forward, Back and the query all use the
          // raw _to.
          get { return _to.Date; }
          set { _to = value; Refresh(); }
        }

        /// <summary>First displayed day.</summary>
        public DateTime From
        {
          // Gives the first day shown in the date label, with To included: Week with To 10 Jan
          // gives 4 Jan, Month with To 15 Mar gives 16 Feb, Year with To 15 Mar 2024 gives 16 Mar
          // 2023, and Day gives To itself.
          get { return _view.Equals(HistoryView.Day) ? _to : _view.Equals(HistoryView.Week) ? _to.AddDays(-6) : _view.Equals(HistoryView.Month) ? _to.AddMonths(-1).AddDays(1) : _to.AddYears(-1).AddDays(1); }
        }

        public Dictionary<string, string> Categories { get; }
        public Dictionary<string, List<History>> Summary {get;set;} 
        public string Search
        {
          get { return _search; }
          set { _search = value; Refresh(); }
        }

        /// <summary>
        /// Moves the end date by one whole span of the current view, and the To setter re-queries.
        /// </summary>
        public void Forward()
        {
          To = _view.Equals(HistoryView.Day) ? _to.AddDays(1) : _view.Equals(HistoryView.Week) ? _to.AddDays(7) : _view.Equals(HistoryView.Month) ? _to.AddMonths(1) : _to.AddYears(1);
        }

        public void Back()
        {
          To = _view.Equals(HistoryView.Day) ? _to.AddDays(-1) : _view.Equals(HistoryView.Week) ? _to.AddDays(-7) : _view.Equals(HistoryView.Month) ? _to.AddMonths(-1) : _to.AddYears(-1);
        }

        /// <summary>
        /// Splits the search on spaces and requires every word to match. A word matches when at
        /// least one of the given string expressions contains it, so "smith read" with UserID and
        /// Type becomes (UserID or Type contains smith) and (UserID or Type contains read).
        /// </summary>
        private void AddSearchCriteria(Filter<UserTracking> filter, string search, params Expression<Func<UserTracking, string>>[] expressions)
        {
          string[] criteria = search.Trim().Split(' ');
          foreach (string criterion in criteria)
          {
            Filter<UserTracking> mandatory = null;
            foreach (Expression<Func<UserTracking, string>> expression in expressions)
            {
              if (mandatory is null)
                mandatory = Filter<UserTracking>.Where(expression).Contains(criterion);
              else
                mandatory = mandatory.Or(expression).Contains(criterion);
            }
            filter.Ands.Add(mandatory);
          }
        }

        /// <summary>
        /// Builds empty buckets whose list position matches the index UpdateHistory computes. Day
        /// gets 24 hourly buckets labelled by the "hhtt" format, so index 0 is "12AM" and index 13
        /// is "01PM". The other views get one "dd/MM" bucket per day from `from` through _to
        /// inclusive, so Week with _to 10 Jan and from 3 Jan gives 8 buckets.
        /// </summary>
        private List<History> CreateHistory(DateTime from)
        {
          List<History> list = new List<History>();
          if (View == HistoryView.Day)
          {
            for (int index = 0; index < 24; index++)
            {
              var history = new History();
              history.Key = string.Format("{0:hhtt}", DateTime.MinValue.AddHours(index));
              history.Name = history.Key;
              list.Add(history);
            }
          }
          else
          {
            for (var date = from; date <= _to; date = date.AddDays(1))
            {
              var history = new History();
              history.Key = string.Format("{0:dd/MM}", date);
              history.Name = history.Key;
              list.Add(history);
            }
          }
          return list;
        }

      /// <summary>
      /// Adds one row's counts into its category's buckets. Day view reads the per-hour columns
      /// Hour00Read through Hour23Write into the matching hour bucket. Other views put TotalRead
      /// and TotalWrite into the bucket whose index is the row's day offset from `from`, the same
      /// order CreateHistory uses. Counts of zero or less are skipped, so a bucket stays NaN unless
      /// some row adds a positive value.
      /// </summary>
      private void UpdateHistory(List<History> list, CoreRow row, DateTime from)
        {
          if(View == HistoryView.Day)
          {
            for (int index = 0; index < 24; index++)
            {
              int value_read = row.Get<int>($"Hour{index:D2}Read", true);
              if (value_read > 0)
                list[index].Reads = (double.IsNaN(list[index].Reads) ? 0 : list[index].Reads) + value_read;
              int value_write = row.Get<int>($"Hour{index:D2}Write", true);
              if (value_write > 0)
                list[index].Writes = (double.IsNaN(list[index].Writes) ? 0 : list[index].Writes) + value_write;
            }
          }
          else
          {
            DateTime date = row.Get<UserTracking, DateTime>(x => x.Date, true);
            date = date.Date;
            int index = date.Subtract(from.Date).Days;
            int value_read = row.Get<UserTracking, int>(x => x.TotalRead, true);
            if (value_read > 0)
              list[index].Reads = (double.IsNaN(list[index].Reads) ? 0 : list[index].Reads) + value_read;
            int value_write = row.Get<UserTracking, int>(x => x.TotalWrite, true);
            if (value_write > 0)
              list[index].Writes = (double.IsNaN(list[index].Writes) ? 0 : list[index].Writes) + value_write;
          }
        }

        /// <summary>
        /// Queries rows with Date after `from` and up to _to, optionally narrowed by user, by type
        /// and by a text search on the user's UserID and the Type, sorted by UserID. It then
        /// rebuilds Summary with fresh buckets for each category. Each row is keyed by its Type
        /// name when no type is chosen, otherwise by its user ID string, which matches the keys
        /// LoadCategories uses. Rows whose key is not a category are ignored.
        /// </summary>
        private void Refresh()
        {
          // One span before _to, used as the exclusive lower bound of the query and as day zero
          // for the bucket offsets.
          DateTime from = _view.Equals(HistoryView.Day) ? _to.AddDays(-1) : _view.Equals(HistoryView.Week) ? _to.AddDays(-7) : _view.Equals(HistoryView.Month) ? _to.AddMonths(-1) : _to.AddYears(-1);
          var filter = Filter<UserTracking>.Where(x => x.Date).IsGreaterThan(from).And(x => x.Date).IsLessThanOrEqualTo(_to);
          if (!_userid.Equals(Guid.Empty))
            filter = filter.And(x => x.User.ID).IsEqualTo(_userid);
          if (!string.IsNullOrWhiteSpace(_type))
            filter = filter.And(x => x.Type).IsEqualTo(_type);
          if (!String.IsNullOrWhiteSpace(_search))
            filter = filter.TextSearch(Search, x => x.User.UserID, x => x.Type);

          var table = new Client<UserTracking>().Query(filter, null, new SortOrder<UserTracking>(x => x.User.UserID));

          Summary.Clear();
          foreach (string category in Categories.Keys)
          {
            Summary[category] = CreateHistory(from);
          }

          foreach (var row in table.Rows)
          {
            string key = "";
            if (string.IsNullOrEmpty(_type))
              key = row.Get<UserTracking, string>(x => x.Type, true);
            else
              key = row.Get<UserTracking, Guid>(x => x.User.ID, true).ToString();

            if(Summary.ContainsKey(key))
              UpdateHistory(Summary[key], row, from);
          }
        }
      }

      /// <summary>
      /// NaN compares false with 0, so buckets left empty never count as data.
      /// </summary>
      private bool HasData(List<History> history, DatabaseAction action)
      {
        foreach (History item in history)
        {
          var value = (action == DatabaseAction.Read) ? item.Reads : item.Writes;
          if (value > 0)
            return true;
        }
        return false;
      }

      /// <summary>
      /// Compares two colour channel bytes; for example 0x20 and 0x90 with threshold 0x50 differ by
      /// 0x70, so the result is true.
      /// </summary>
      private bool IsContrasted(byte b1, byte b2, int threshold)
      {
        return Math.Abs(b2 - b1) >= threshold;
      }

      /// <summary>
      /// With no type name, it adds one category per entity type that derives from Entity and
      /// implements IRemotable, keyed and labelled by type name. Otherwise it adds one category per
      /// employee, keyed by user ID string and labelled by name, which needs _employees from Setup.
      /// A repeated key overwrites the earlier label.
      /// </summary>
      private void LoadCategories(string typename)
      {
        history.Categories.Clear();
        if(string.IsNullOrWhiteSpace(typename))
        {
          // Add each entity that derives from ObmeLor.Core.Entity and implements IRemotable
          foreach (var type in CoreUtils.Entities.Where(x => x.IsSubclassOf(typeof(Entity)) && (x.GetInterfaces().Contains(typeof(IRemotable)))).OrderBy(x => x.Name))
            history.Categories[type.Name] = type.Name;
        }
        else
        {
          foreach (var row in _employees.Rows)
          {
            history.Categories[row.Get<Employee, Guid>(x => x.User!.ID, true).ToString()] = row.Get<Employee, string>(x => x.Name, true);
          }
        }
      }

      #region IPanel implementation.

      /// <summary>
      /// Refresh draws nothing until this is true.
      /// </summary>
      public bool IsReady { get; set; }

      public void CreateToolbarButtons(IPanelHost host)
      {

      }

      public string SectionName => "Database Activity";

      public DatabaseActivityDashboardProperties Properties { get; set; }

      public event LoadSettings<DatabaseActivityDashboardProperties> LoadSettings;
      public event SaveSettings<DatabaseActivityDashboardProperties> SaveSettings;

      /// <summary>
      /// Wraps the live view model, so the data model reads whatever Summary holds when it loads.
      /// </summary>
      public DataModel DataModel(Selection selection)
      {
        return new DatabaseActivityDataModel(history);
      }

      /// <summary>
      /// Redraws the chart from the model's current Summary without re-querying. The palette is the
      /// named WPF colours except Transparent, keeping only those with at least one channel below
      /// 0x80: White (FF,FF,FF) is dropped and Navy (00,00,80) is kept. Categories with no positive
      /// value for the chosen action get no series.
      /// </summary>
      public void Refresh()
      {
        if(!IsReady)
          return;
        if (history.To == DateTime.MinValue)
          history.To = DateTime.Today;
        if (history.View == HistoryView.Day)
          CurrentDate.Text = $"{history.To:ddd, dd MMMM yyyy}";
        else
          CurrentDate.Text = $"{history.From:dd MMM yy} - {history.To:dd MMM yy}";

        // Setup the color generator.
        var colors = new List<Color>();
        foreach (var property in typeof(Colors).GetProperties(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public).Where(x => x.PropertyType == typeof(Color)))
        {
          var color = (Color)property.GetValue(null);
          if (color != Colors.Transparent)
          {
            if (color.R < 0x80 || color.G < 0x80 || color.B < 0x80)
              colors.Add(color);
          }
        }
        // Update the activity chart.
        Hours.Series.Clear();
        foreach (string category in history.Summary.Keys)
        {
          var summary = history.Summary[category];
          if (!HasData(summary, history.Action))
          {
            continue;
          }
          var series = new ScatterSeries()
          {
            ShowEmptyPoints = false,
            ShowTooltip = true,
            TooltipTemplate = Hours.Resources["tooltipTemplate"] as DataTemplate,
            ItemsSource = summary,
            XBindingPath = "Name",
            YBindingPath = (history.Action == DatabaseAction.Read) ? "Reads" : "Writes",
            Label = history.Categories[category],
            Tag = category
          };
          // Colours cycle by the number of series already added, so with a palette of N colours
          // the (N+1)th series reuses the first colour.
          int colorIndex = Hours.Series.Count % colors.Count;
          Color color = colors[colorIndex];
          series.Stroke = new SolidColorBrush(color);
          series.Interior = new SolidColorBrush(color);
          Hours.Series.Add(series);
        }

        // The reset buttons take up space only while a staff or type filter is active.
        AllStaff.Width = history.UserID.Equals(Guid.Empty) ? new GridLength(0) : new GridLength(70);
        AllTypes.Width = string.IsNullOrWhiteSpace(history.Type) ? new GridLength(0) : new GridLength(70);
      }

      public Dictionary<string, object[]> Selected()
      {
        return new();
      }

      /// <summary>
      /// The order matters. Creating the model runs a query with no categories, then the staff and
      /// type combos are filled, each with a reset entry. Type categories are loaded, and the final
      /// `history.Type = ""` re-runs the model query so that Summary gets buckets for those
      /// categories.
      /// </summary>
      public void Setup()
      {
        history = new HistoryViewModel();
        DataContext = history;

        // Setup staff combo box.
        var employees = new Dictionary<Guid, string>()
        {
          {Guid.Empty, "All Staff" }
        };
        // Only ID, the user ID and name are fetched, sorted by name; user IDs key the combo and
        // the categories.
        _employees = new Client<Employee>().Query(LookupFactory.DefineFilter<Employee>(), Columns.None<Employee>().Add(x=>x.ID, x=>x.User!.ID, x=>x.Name), new SortOrder<Employee>(x=>x.Name));
        foreach(var row in _employees.Rows)
        {
          employees[row.Get<Employee, Guid>(x => x.User!.ID, true)] = row.Get<Employee, string>(x => x.Name!, true);
        }

        StaffView.ItemsSource = employees;

        var types = new Dictionary<string, string>()
        {
          { "", "All Types" }
        };

        foreach (var type in CoreUtils.Entities.Where(x => x.IsSubclassOf(typeof(Entity)) && (x.GetInterfaces().Contains(typeof(IRemotable)))).OrderBy(x => x.Name))
          types[type.Name] = type.Name;

        TypesView.ItemsSource = types;
        LoadCategories("");
        history.Type = "";

        Hours.Legend = new ChartLegend() { LegendPosition = LegendPosition.Outside, DockPosition = ChartDock.Right, FontSize = 11 };
      }

      public void Shutdown(CancelEventArgs cancel)
      { }

      public event DataModelUpdateEvent OnUpdateDataModel;

      public void Heartbeat(TimeSpan time)
      { }

      #endregion

      #region Event handlers.

      private void ViewStyle_SelectionChanged(object sender, SelectionChangedEventArgs e)
      {
        if (history is null)
          return;
        // Selection index 0 to 2 maps to Day, Week and Month, and any other index maps to Year.
        history.View = (ViewStyle.SelectedIndex == 0) ? HistoryView.Day : ViewStyle.SelectedIndex == 1 ? HistoryView.Week : ViewStyle.SelectedIndex == 2 ? HistoryView.Month : HistoryView.Year;
        Refresh();
      }

      private void StaffView_SelectionChanged(object sender, SelectionChangedEventArgs e)
      {
        if (history is null)
          return;
        if(e.AddedItems.Count > 0)
        {
          // Items are the KeyValuePair entries of the dictionary built in Setup; setting UserID
          // re-queries before the redraw.
          var kvp = ((KeyValuePair<Guid, string>)e.AddedItems[0]!);          
          var userid = kvp.Key;
          history.UserID = userid;
          Refresh();
        }
      }

      /// <summary>
      /// Changes only the combo selection; StaffView_SelectionChanged then applies it to the model.
      /// </summary>
      private void AllStaff_Click(object sender, RoutedEventArgs e)
      {
        StaffView.SelectedValue = Guid.Empty;
      }

      /// <summary>
      /// Categories are reloaded before Type is set, because setting Type re-queries and only
      /// builds buckets for the categories present at that moment.
      /// </summary>
      private void TypesView_SelectionChanged(object sender, SelectionChangedEventArgs e)
      {
        if (e.AddedItems.Count > 0 )
        {
          var kvp = ((KeyValuePair<string, string>)e.AddedItems[0]!);
          string typename = kvp.Key;
          LoadCategories(typename);
          history.Type = typename;
          Refresh();
        }
        Refresh();
      }

      private void AllTypes_Click(object sender, RoutedEventArgs e)
      {
        TypesView.SelectedValue = "";        
      }

      private void ActionsView_SelectionChanged(object sender, SelectionChangedEventArgs e)
      {
        if (history is null)
          return;
        // Index 0 selects reads and any other index selects writes; the setter re-queries before
        // the redraw.
        history.Action = (ActionsView.SelectedIndex == 0) ? DatabaseAction.Read : DatabaseAction.Update;
        Refresh();
      }

      /// <summary>
      /// The search is applied only on Enter or when the box is cleared, so typing does not
      /// re-query on each key.
      /// </summary>
      private void Search_KeyUp(object sender, KeyEventArgs e)
      {
        if (string.IsNullOrWhiteSpace(Search.Text) || e.Key == Key.Enter)
        {
          history.Search = Search.Text;
          Refresh();
        }
      }

      private void PrevDay_Click(object sender, RoutedEventArgs e)
      {
        history.Back();
        Refresh();
      }

      /// <summary>
      /// Double-clicking the date label jumps the view back to end today.
      /// </summary>
      private void CurrentDate_MouseDoubleClick(object sender, MouseButtonEventArgs e)
      {
        history.To = DateTime.Today;
        Refresh();
      }

      private void NextDay_Click(object sender, RoutedEventArgs e)
      {
        history.Forward();
        Refresh();
      }

      private void Export_Click(object sender, RoutedEventArgs e)
      {
        
      }

      #endregion

      /// <summary>
      /// When a series is deselected, it drills into the category that was selected. The previous
      /// index is looked up among visible series and their Tag is read. With no type filter the tag
      /// is a type name, which selects that type; otherwise it is a user ID string, which selects
      /// that staff member. Both selections go through the combos' change handlers.
      /// </summary>
      private void Hours_SelectionChanged(object sender, ChartSelectionChangedEventArgs e)
      {
        if (e.SelectedIndex == -1)
        {
          if (e.PreviousSelectedIndex > -1)
          {
            var series = Hours.Series.Where(x => x.IsSeriesVisible).ToArray()[e.PreviousSelectedIndex];
            string tag = series.Tag as string;
            if (string.IsNullOrWhiteSpace(history.Type))
              TypesView.SelectedValue = tag;
            else
              StaffView.SelectedValue = Guid.Parse(tag);
          }
        }
      }
    }
}
