/*
 * Dashboard widget that charts active and idle hours from module tracking records over a chosen
 * period, per staff member or, once a single user is picked, per module. The nested view model
 * owns the period, user and search state; each setter reruns a server query and rebuilds the
 * summary rows from its category dictionary. The control fills the group and staff pickers from
 * one employee query in Setup, loads categories before changing the user, and redraws the header
 * and two stacked column series after each change. Setup must run first, since Refresh reads the
 * view model without a null check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls;
using System.ComponentModel;
using ObmeLor.Clients;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.Wpf;
using ObmeLor.WPF;
using Syncfusion.UI.Xaml.Charts;
using Selnoto.Classes;

namespace PrivaTor
{
	public partial class UserActivity : UserControl, IPanel<ModuleTracking>, IDashboardWidget<WidgetGroups.System, UserActivityDashboardProperties>
	{
		ImageSource back = Lucide.chevron_left;
		ImageSource next = Lucide.chevron_right;

		public bool IsReady { get; set; }

		public UserActivity()
		{
			InitializeComponent();
			PrevDay.Content = new Image { Source = back };
			NextDay.Content = new Image { Source = next };
		}
		public void CreateToolbarButtons(IPanelHost host)
		{
		}

		public string SectionName => "User Activity";

		public UserActivityDashboardProperties Properties { get; set; }

		public event LoadSettings<UserActivityDashboardProperties> LoadSettings;
		public event SaveSettings<UserActivityDashboardProperties> SaveSettings;
		/// <summary>
		/// Employee rows loaded once in Setup; the group list, the staff list and the per-staff
		/// categories are all derived from them.
		/// </summary>
		private CoreTable _employees = null;

		/// <summary>
		/// One chart column: Key matches a Categories key (a user ID string or a module name), Name
		/// is the axis label, and Active and Idle are accumulated hours.
		/// </summary>
		public class History
		{
			public string Key { get; set; }
			public string Name { get; set; }

			public double Active { get; set; }
			public double Idle { get; set; }
		}
		public enum HistoryView
		{
			Day,
			Week,
			Month,
			Year
		}

		public class HistoryViewModel
		{
			/// <summary>
			/// The collections are created before To is assigned because the To setter runs
			/// Refresh, which clears Summary and reads Categories; the first query runs here with
			/// no categories and leaves Summary empty.
			/// </summary>
			public HistoryViewModel()
			{
				Categories = new Dictionary<string, string>();
				Summary = new List<History>();
				To = DateTime.Today;
			}

			private Guid _userid = Guid.Empty;

			public Guid UserID
			{
				get => _userid;
				set 
				{ 
					_userid = value; 
					Refresh(); 
				}
			}


			private HistoryView _view;
			public HistoryView View
			{
				get => _view;
				set
				{
					_view = value;
					Refresh();
				}
			}
			private DateTime _to = DateTime.MinValue;
			public DateTime To
			{
				get => _to.Date;
				set
				{
					_to = value;
					Refresh();
				}
			}

			/// <summary>
			/// Inclusive start of the period in the header: with To on 15 March, Week gives 9 March
			/// and Month gives 16 February, so each range covers one period ending on To.
			/// </summary>
			public DateTime From
			{
				get
				{
					if (_view.Equals(HistoryView.Day)) return _to;
					if (_view.Equals(HistoryView.Week)) return _to.AddDays(-6);
					if (_view.Equals(HistoryView.Month)) return _to.AddMonths(-1).AddDays(1);
					return _to.AddYears(-1).AddDays(1);
				}
			}
			public Dictionary<string,string> Categories { get; }

			public List<History> Summary { get; set; }

			/// <summary>
			/// Each space-separated word becomes an AND term, and a term matches if any given
			/// expression contains it; for "ann sales" both words must appear, each in any of the
			/// fields.
			/// </summary>
			private void AddSearchCriteria(Filter<ModuleTracking> filter, string search, params Expression<Func<ModuleTracking, string>>[] expressions)
			{
				string[] searches = search.Trim().Split(' ');
				foreach (string criteria in searches)
				{
					Filter<ModuleTracking> orfilter = null;
					foreach (var expr in expressions)
					{
						orfilter = orfilter == null ? Filter<ModuleTracking>.Where(expr).Contains(criteria) : orfilter.Or(expr).Contains(criteria);
					}
					filter.Ands.Add(orfilter);
				}
			}

			/// <summary>
			/// Adds the row's hours to the summary entry keyed by its user ID (no user selected) or
			/// its module (one user selected); rows with no matching entry, such as staff outside
			/// the chosen group, are dropped.
			/// </summary>
			private void UpdateHistory(CoreRow row)
			{
				string category = "";
				if (_userid.Equals(Guid.Empty)) category = row.Get<ModuleTracking, Guid>(x => x.User.ID).ToString();
				else category = row.Get<ModuleTracking, string>(x => x.Module);
				var history = Summary.FirstOrDefault(x => x.Key.Equals(category));
				if (history != null)
				{
					history.Active += row.Get<ModuleTracking, TimeSpan>(x => x.ActiveTime).TotalHours;
					history.Idle += row.Get<ModuleTracking, TimeSpan>(x => x.IdleTime).TotalHours;
				}
			}

			public Filter<ModuleTracking> GetFilter()
			{
				// The lower bound is exclusive and one full period before To, so with dates held
				// at midnight Day selects only To and Week the seven days ending on To, matching
				// From.
				DateTime fromdatetime = _view.Equals(HistoryView.Day) ? _to.AddDays(-1) : _view.Equals(HistoryView.Week) ? _to.AddDays(-7) : _view.Equals(HistoryView.Month) ? _to.AddMonths(-1) : _to.AddYears(-1);

				var filter = Filter<ModuleTracking>.Where(x => x.Date).IsGreaterThan(fromdatetime).And(x => x.Date).IsLessThanOrEqualTo(_to);
				if (!_userid.Equals(Guid.Empty))
				{
					filter = filter.And(x => x.User.ID).IsEqualTo(_userid);
				}

				if (!string.IsNullOrWhiteSpace(_search))
				{
					filter = filter.TextSearch(Search, x => x.User.UserID, x => x.Module);
				}
				return filter;
			}

			/// <summary>
			/// Summary is rebuilt in Categories order with zero hours before rows are added, so
			/// categories without tracking still appear as empty columns.
			/// </summary>
			private void Refresh()
			{
				var filter = GetFilter();
				var res = new Client<ModuleTracking>().Query(filter, null, new SortOrder<ModuleTracking>(x => x.User.UserID));

				Summary.Clear();
				foreach (string key in Categories.Keys)
				{
					Summary.Add(new History() { Key = key, Name = Categories[key] });
				}

				foreach (var row in res.Rows)
					UpdateHistory(row);
			}

			/// <summary>
			/// Returns the tallest stacked column (Active plus Idle), at least min, then truncates
			/// one more: 7.4 gives 8, 7.0 gives 8, and small totals with min 5 give 6.
			/// </summary>
			public double MaxMalue(double min)
			{
				double result = min;
				foreach (var s in Summary)
				{
					if (s.Active + s.Idle > result)
						result = s.Active + s.Idle;
				}
				return Math.Truncate(result + 1);
			}

			/// <summary>
			/// Forward and Back move To by one period of the current view; the To setter requeries,
			/// but the control still has to redraw the header and chart.
			/// </summary>
			public void Forward()
			{
				To = View.Equals(HistoryView.Day) ? _to.AddDays(1) : View.Equals(HistoryView.Week) ? _to.AddDays(7) : View.Equals(HistoryView.Month) ? _to.AddMonths(1) : _to.AddYears(1);
			}

			public void Back()
			{
				To = View.Equals(HistoryView.Day) ? _to.AddDays(-1) : View.Equals(HistoryView.Week) ? _to.AddDays(-7) : View.Equals(HistoryView.Month) ? _to.AddMonths(-1) : _to.AddYears(-1);
			}

			private string _search = "";
			public string Search
			{
				get => _search;
				set
				{
					_search = value;
					Refresh();
				}
			}
		}

		HistoryViewModel history;


		public DataModel DataModel(Selection selection)
		{
			// Falls back to an empty list when Setup has not yet created the view model.
			return new UserActivityDataModel(history?.Summary ?? new List<History>());
		}

		/// <summary>
		/// Redraws the header, both stacked series and the axis ceiling from the rows the view
		/// model has already queried.
		/// </summary>
		public void Refresh()
		{
			if (history.To == DateTime.MinValue) history.To = DateTime.Today;

			// Day view shows a single date; the other views show the From to To range.
			if (history.View == HistoryView.Day)
				CurrentDate.Text = String.Format("{0:ddd, dd MMMM yyyy}", history.To);
			else
				CurrentDate.Text = String.Format("{0:dd MMM yy} - {1:dd MMM yy}", history.From, history.To);

			var bb = typeof(Colors).GetProperties(BindingFlags.Static | BindingFlags.Public)
				.Where(x => x.PropertyType == typeof(Color)).ToArray();

			Hours.Series.Clear();
			// Two stacking series over the same Summary rows stack Active and Idle into one column
			// per History.Name.
			StackingColumnSeries ser = new StackingColumnSeries();
			ser.ItemsSource = history.Summary;
			ser.XBindingPath = "Name";
			ser.YBindingPath = "Active";
			ser.Label = "Active";
			ser.Interior = new SolidColorBrush(Colors.LightSalmon);
			ser.SeriesSelectionBrush = new SolidColorBrush(Colors.Salmon);
			Hours.Series.Add(ser);

			ser = new StackingColumnSeries();
			ser.ItemsSource = history.Summary;
			ser.XBindingPath = "Name";
			ser.YBindingPath = "Idle";
			ser.Label = "Idle";
			ser.Interior = new SolidColorBrush(Colors.LightSteelBlue);
			ser.SeriesSelectionBrush = new SolidColorBrush(Colors.SteelBlue);
			Hours.Series.Add(ser);


			(Hours.SecondaryAxis as NumericalAxis).Maximum = history.MaxMalue(5);
		}

		public Dictionary<string, object[]> Selected()
		{
			return new Dictionary<string, object[]>();
		}

		/// <summary>
		/// Creates the view model and binds it as DataContext, then loads employees once and builds
		/// the group picker from them.
		/// </summary>
		public void Setup()
		{ 
			history = new HistoryViewModel();
			DataContext = history;

			Dictionary<Guid,string> groups = new Dictionary<Guid, string>();
			_employees = new Client<Employee>().Query(
				LookupFactory.DefineFilter<Employee>(),
				Columns.None<Employee>()
					.Add(x => x.ID, x => x.User.ID, x => x.Name, x=> x.Group.ID, x=> x.Group.Description),
				new SortOrder<Employee>(x => x.Name));

			foreach (var row in _employees.Rows)
			{
				// Employees sharing a group ID collapse to one entry under the first name seen; a
				// blank description is shown as the no-group label.
				Guid groupid = row.Get<Employee, Guid>(x => x.Group.ID, true);
				string groupname = row.Get<Employee, string>(x => x.Group.Description, true);
				if (String.IsNullOrEmpty(groupname)) groupname = "(No Group Assigned)";
				if (!groups.ContainsKey(groupid))
				{
					groups[groupid] = groupname;
				}
			}

			var sortedGroups = groups.ToList();
			sortedGroups.Sort((pair1, pair2) => pair1.Value.CompareTo(pair2.Value));
			// CoreUtils.FullGuid marks the All Groups entry, put first after the real groups are
			// sorted by name; the selection handlers treat it as no group filter.
			sortedGroups.Insert(0, new KeyValuePair<Guid, string>(CoreUtils.FullGuid, "All Groups"));
			GroupView.ItemsSource = sortedGroups;


			Hours.Legend = new ChartLegend()
			{
				LegendPosition = LegendPosition.Outside,
				DockPosition = ChartDock.Right,
				FontSize = 11,
				Width = 100
			};
		}

		public void Shutdown(CancelEventArgs cancel)
		{
		}

		public event DataModelUpdateEvent OnUpdateDataModel;

		public void Heartbeat(TimeSpan time)
		{
		}

		/// <summary>
		/// True when any row has a positive total; an empty list or all-zero rows give false.
		/// </summary>
		private bool HasData(List<History> history)
		{
			foreach (var h in history)
				if (h.Active + h.Idle > 0)
					return true;
			return false;
		}

		/// <summary>
		/// Empty userid means all staff: categories become the selected group's employees keyed by
		/// user ID string, matching UpdateHistory's keys. A specific user gets one category per
		/// module name, sorted. This must run before the view model refreshes, since Refresh builds
		/// Summary from these keys.
		/// </summary>
		private void LoadCategories(Guid userid)
		{
			history.Categories.Clear();
			if (userid.Equals(Guid.Empty))
			{
				foreach (var row in _employees.Rows)
				{
					if (!GroupView.SelectedValue.Equals(ObmeLor.Core.CoreUtils.FullGuid))
						if (!row.Get<Employee, Guid>(x => x.Group.ID, true).Equals(GroupView.SelectedValue)) continue;
					// Keyed by user ID string to match UpdateHistory's category keys. An employee
					// without a user is skipped, as in StaffView.
					if (row.Get<Employee, Guid>(x => x.User.ID, true).Equals(Guid.Empty)) continue;
					history.Categories[row.Get<Employee, Guid>(x => x.User.ID, true).ToString()] = row.Get<Employee, string>(x => x.Name, true);
				}
			}
			else
			{
				foreach (var module in (Modules.All.OrderBy(x => x)))
					history.Categories[module] = module;

			}
		}

		private void GroupView_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (history == null) return;

			if (e.AddedItems.Count > 0)
			{
				Guid groupid = ((KeyValuePair<Guid, string>)e.AddedItems[0]).Key;
				// history is nulled while the staff list is rebuilt, so selection changes raised
				// by clearing StaffView.ItemsSource return early in StaffView_SelectionChanged; it
				// is restored before the new list is assigned.
				var h = history;
				history = null;

				// Guid.Empty is the All Staff entry and stays first, which Hours_SelectionChanged
				// relies on when it offsets the chart index by one.
				Dictionary<Guid, string> staff = new Dictionary<Guid, string>() { {Guid.Empty,"All Staff"} };

				foreach (var row in _employees.Rows)
				{
					Guid group = row.Get<Employee, Guid>(x => x.Group.ID, true);
					if (!groupid.Equals(ObmeLor.Core.CoreUtils.FullGuid))
						if (!group.Equals(groupid)) continue;
					if (row.Get<Employee, Guid>(x => x.User.ID, true).Equals(Guid.Empty)) continue;
					staff[row.Get<Employee, Guid>(x => x.User.ID, true)] = row.Get<Employee, string>(x => x.Name, true);
				}

				StaffView.ItemsSource = null;
				history = h;
				StaffView.ItemsSource = staff;
				// Moving the selection to All Staff raises StaffView_SelectionChanged, which
				// reloads categories for the new group and requeries.
				if (!Guid.Empty.Equals(StaffView.SelectedValue))
				{
					StaffView.SelectedValue = Guid.Empty;
				}
			}
		}

		private void StaffView_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (history == null) return;
			
			if (e.AddedItems.Count > 0)
			{
				Guid userid = ((KeyValuePair<Guid, string>)e.AddedItems[0]).Key;

				// Categories are loaded before UserID is set because the UserID setter refreshes
				// at once and builds Summary from them.
				LoadCategories(userid);
				history.UserID = userid;
				Refresh();

				// The Show All column is 70 wide while a single user is shown and collapsed to
				// zero otherwise.
				ShowAll.Width = userid != Guid.Empty ? new GridLength(70) : new GridLength(0);
			}
		}

		private void ViewStyle_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (history == null) return;

			// Combo index 0 to 3 maps to Day, Week, Month and Year; any other index falls through
			// to Year.
			history.View = ViewStyle.SelectedIndex == 0 ? HistoryView.Day : ViewStyle.SelectedIndex == 1 ? HistoryView.Week : ViewStyle.SelectedIndex == 2 ? HistoryView.Month : HistoryView.Year;
			Refresh();
		}

		private void Search_KeyUp(object sender, KeyEventArgs e)
		{
			// The search is applied on Enter, or at once when the box is emptied, so clearing it
			// restores the unfiltered view.
			if (String.IsNullOrWhiteSpace(Search.Text) || e.Key == Key.Enter)
			{
				history.Search = Search.Text;
				Refresh();
			}
		}

		private void PrevDay_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			history.Back();
			Refresh();
		}

		private void CurrentDate_MouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			// Double-clicking the date jumps back to the period ending today.
			history.To = DateTime.Today;
			Refresh();
		}

		private void NextDay_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			history.Forward();
			Refresh();
		}

		private void Export_Click(object sender, System.Windows.RoutedEventArgs e)
		{
		}

		/// <summary>
		/// Index of the chart point selected before the latest selection change, or -1 when none.
		/// </summary>
		int selected = -1;

		private void Hours_SelectionChanged(object sender, Syncfusion.UI.Xaml.Charts.ChartSelectionChangedEventArgs e)
		{
			if (e.IsDataPointSelection)
			{
				// In all-staff mode, a change to no point after a point was selected drills into
				// that point's staff member. Chart index n maps to staff key n+1 because key 0 is
				// All Staff, and both lists come from the same employee rows and filters. Setting
				// StaffView.SelectedValue raises its handler, which sets the user and requeries.
				if (history.UserID == Guid.Empty && e.SelectedIndex == -1 && selected > -1)
				{	
					Guid curr = (StaffView.ItemsSource as Dictionary<Guid, string>).Keys.ElementAt(selected+1);
					LoadCategories(curr); ;
					StaffView.SelectedValue = curr;
				}
				selected = e.SelectedIndex;
			}
		}

		private void ShowAll_Click(object sender, RoutedEventArgs e)
		{
			// Selecting All Staff goes through StaffView_SelectionChanged, which reloads per-staff
			// categories and hides this button.
			StaffView.SelectedValue = Guid.Empty;
		}
	}

	/// <summary>
	/// Holds the Summary list passed at creation and loads its rows as a single History table after
	/// the base load.
	/// </summary>
	public class UserActivityDataModel : DataModel
	{
		private readonly List<UserActivity.History> summary;

		public UserActivityDataModel(List<UserActivity.History> summary)
		{
			this.summary = summary;
			AddTable<UserActivity.History>(null, null, null);
		}

		public override string Name => "User Activity";

		protected override void AfterLoad(IEnumerable<string> requiredtables)
		{
			base.AfterLoad(requiredtables);
			Load(summary, requiredtables);
		}
	}

}
