/*
 * Tracks which filters apply to a grid: named definitions (built-in, global and user) plus at most
 * one ad-hoc custom filter, chosen through a context menu. Every change goes through
 * UpdateFilters, which redraws the button label and icon, raises OnFiltersSelected with the
 * settings so a host can persist them, and optionally raises OnFilterRefresh. In single mode
 * choosing a filter replaces all others and closes the menu; in multiple mode entries toggle on
 * and off. GetFilter merges everything selected into one filter. DynamicGridFilterButtonComponent
 * binds all this to a left-side button on an IDynamicGrid.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.WPF;
using Syncfusion.Windows.Controls;

namespace ObmeLor.DynamicGrid
{
	public abstract class DynamicGridFilterComponent<T>
	{
		public IConfiguration<CoreFilterDefinitions>? GlobalConfiguration { get; set; } = null;
		
		public IConfiguration<CoreFilterDefinitions>? UserConfiguration { get; set; } = null;

		/// <summary>
		/// The ad-hoc filter from FilterEditorWindow; it counts as one filter, shows as "Custom" in
		/// the button text and is saved as a serialized string.
		/// </summary>
		private Filter<T>? TemporaryFilter;

		private bool _multipleFilters = false;
		/// <summary>
		/// Turning the mode off while more than one filter is active clears everything, including
		/// the custom filter. SetSettings writes the backing field directly to skip this.
		/// </summary>
		private bool MultipleFilters
		{
			get => _multipleFilters;
			set
			{
				if (_multipleFilters != value)
				{
					_multipleFilters = value;
					if (!_multipleFilters && NumberOfFilters > 1)
					{
						// We just turned off multiple filters, so if we have multiple filters, clear them...
						
						ClearFilters(true);
					}
				}
			}
		}

		private string _buttonText;
		public string ButtonText
		{
			get => _buttonText;
			set
			{
				if (!string.Equals(_buttonText, value))
				{
					_buttonText = value;
					UpdateButton();
				}
			}
		}
		
		public event FilterSelectedHandler? OnFiltersSelected;

		public event FilterRefreshHandler? OnFilterRefresh;

		/// <summary>
		/// Two named filters plus a custom one gives 3.
		/// </summary>
		private int NumberOfFilters => SelectedFilters.Count + (TemporaryFilter != null ? 1 : 0);

		/// <summary>
		/// Entries are matched by Name throughout, so the name acts as the key.
		/// </summary>
		private List<FilterItem> SelectedFilters = new();

		public List<DynamicGridFilterComponentBuiltInFilter<T>> BuiltInFilters { get; init; } = new ();

		public DynamicGridFilterComponent(
			IConfiguration<CoreFilterDefinitions> globalConfiguration, 
			IConfiguration<CoreFilterDefinitions> userConfiguration)
		{
			GlobalConfiguration = globalConfiguration;
			UserConfiguration = userConfiguration;
		}

		public void SetSettings(DynamicGridSelectedFilterSettings settings, bool refresh)
		{
			_multipleFilters = settings.MultipleFilters;
			// Restored before SelectFilters runs, so it is included when SelectFilters counts
			// filters to decide on multiple mode.
			TemporaryFilter = Serialization.Deserialize<Filter<T>>(settings.TemporaryFilter, false);
			SelectFilters(settings.SelectedFilters, refresh);
		}

		public void PopulateMenu(ContextMenu menu) => RebuildMenu(menu);
		
		public void PopulateMenu(MenuItem menu) => RebuildMenu(menu);

		/// <summary>
		/// Rebuilt from scratch each time, reloading both configurations, so edits made through
		/// Manage Filters appear the next time the menu is built.
		/// </summary>
		private void RebuildMenu(ItemsControl menu)
		{
			
			menu.Items.Clear();

			if (TemporaryFilter == null)
			{
				menu.AddCheckMenuItem("Filter...", TemporaryFilter_Click, false);
			}
			else
			{
				menu.AddCheckMenuItem("<Custom Filter>", TemporaryFilter_Click, true);
			}

			menu.AddMenuItem("Clear Filters", null, ClearFilter_Click, true);
			
			// Stays open so the mode change can be seen; MultipleFilters_Click rebuilds the open
			// menu.
			var xx = menu.AddCheckMenuItem("Use Multiple Filters", MultipleFilters_Click, MultipleFilters);

			xx.StaysOpenOnClick = true;
			
			menu.AddMenuSeparatorIfNeeded();

			// Users without global-edit permission get an empty global list, so global filters are
			// not listed for them.
			var globalFilters = Security.IsAllowed<CanEditGlobalFilters>() 
				? GlobalConfiguration.Load(true) 
				: new CoreFilterDefinitions();
			var userFilters = UserConfiguration.Load(true);

			// Collects only entries that are CoreFilterDefinition, which is the list handed to the
			// editor.
			var filters = new CoreFilterDefinitions(globalFilters.Count + userFilters.Count);
			
			foreach (var filter in BuiltInFilters.Concat<ICoreFilterDefinition>(globalFilters).Concat(userFilters))
			{
				var i = menu.AddCheckMenuItem(filter.Name, filter, Filter_Toggle, false);

				i.StaysOpenOnClick = true;

				// Checked state is matched by name, so entries sharing a selected name all show
				// checked.
				if (SelectedFilters.Any(x => x.Name.Equals(filter.Name)))
				{
					i.IsChecked = true;
				}
				
				if (filter is CoreFilterDefinition cf)
				{
					filters.Add(cf);
				}
			}
			
			if (Security.IsAllowed<CanCustomiseFilters>())
			{
				menu.AddMenuSeparatorIfNeeded();

				menu.AddMenuItem("Manage Filters", null, () =>
				{
					DynamicGridFilterEditor gfe = new DynamicGridFilterEditor(filters, typeof(T));

					if (gfe.ShowDialog() ?? false)
					{
						// The editor's list is split back by the Private flag: non-private entries
						// become shared, private ones personal; without shared-filter permission all stay personal.
						globalFilters.Clear();
						globalFilters.AddRange(filters.Where(x => !x.Private));
						
						userFilters.Clear();
						userFilters.AddRange(filters.Where(x => x.Private || !Security.IsAllowed<CanEditGlobalFilters>()));

						if (Security.IsAllowed<CanEditGlobalFilters>())
						{
							GlobalConfiguration?.Save(globalFilters);
						}
						UserConfiguration?.Save(userFilters);
					}
				});
			}			
		}
		
		/// <summary>
		/// The check state is ignored; the editor is seeded with the current custom filter or an
		/// empty one, and Cancel leaves everything unchanged.
		/// </summary>
		private void TemporaryFilter_Click(bool isChecked)
		{
			var filterEditor = new FilterEditorWindow(null);

			filterEditor.SetFilter(TemporaryFilter ?? new Filter<T>());

			if (filterEditor.ShowDialog() ?? false)
			{
				TemporaryFilter = filterEditor.GetFilter<T>();
				
				// In single mode a new custom filter replaces the named ones. If the editor
				// returns null, the custom filter is dropped and the named ones stay.
				if (TemporaryFilter != null && !MultipleFilters) SelectedFilters.Clear();
				
				UpdateFilters(true);
			}
		}

		/// <summary>
		/// A new menu is built on each call and kept in Menu, so click handlers can rebuild or
		/// close it while it is open.
		/// </summary>
		protected void DoFilter()
		{
			Menu = new ContextMenu();

			RebuildMenu(Menu);

			Menu.IsOpen = true;
			
			Menu.Closed += Menu_Closed;
		}

		private ContextMenu? Menu = null;

		private void Menu_Closed(object sender, RoutedEventArgs e)
		{
			// Only the current menu resets the reference, so a late Closed event from an older
			// menu does not drop a newer one.
			if (Menu == sender)
			{
				Menu = null;
			}
		}

		private void ClearFilter_Click() => ClearFilters(true);
		
		private void MultipleFilters_Click(bool isChecked)
		{
			MultipleFilters = isChecked;

			if (Menu != null)
			{
				RebuildMenu(Menu);
			}
			
			// Raises the settings event even when the mode change cleared nothing, so the mode
			// itself is persisted.
			SaveSettings();
		}
		
		// Whatever we do, if we are in Single Filter Mode, we close the context menu after a selection...
		
		private void Filter_Toggle(ICoreFilterDefinition tag, bool isChecked)
		{
			if (MultipleFilters)
			{
				if (isChecked)
				{
					SelectFilter(tag, true, true);
				}
				else
				{
					DeselectFilter(tag, true);
				}
			}
			else
			{
				// With additional false, clicking an already-checked entry keeps it selected,
				// because the other filters are cleared and it is added again.
				SelectFilter(tag, false, true);

				if (Menu != null)
				{
					Menu.IsOpen = false;
				}
			}
		}
		
		public void ClearFilters(bool refresh)
		{
			// Nothing is raised when there is nothing to clear.
			if (NumberOfFilters > 0)
			{
				SelectedFilters.Clear();
				TemporaryFilter = null;

				UpdateFilters(refresh);
			}
		}

		public void DeselectFilter(ICoreFilterDefinition filter, bool refresh)
		{
			// The de-selection of a filter
			
			if (SelectedFilters.RemoveAll(x => x.Name.Equals(filter.Name)) > 0)
			{
				UpdateFilters(refresh);
			}
		}
		
		public void SelectFilter(ICoreFilterDefinition filter, bool additional,  bool refresh)
		{
			// The selection of a filter
			// if (additional = false) => remove all selected filters, then add the selected filter.
			// if (additional = true) => add the selected filter if not already present
			//
			// ** In short, if additional is false, we're ONLY going to display the new filter

			var count = SelectedFilters.Count;

			// True when the filter is null or already selected. Example: selecting B while only A
			// is selected in single mode gives count 1 and cc false; A is cleared and B added, so
			// the count is 1 again, but the update still runs. Re-selecting A when only A is
			// selected changes nothing and raises no events.
			var cc = filter == null || SelectedFilters.Any(x => x.Name.Equals(filter.Name));
			
			if (!additional) // Only add the new filter
			{
				SelectedFilters.Clear();

				TemporaryFilter = null;
			}

			if (filter != null)
			{
				if (!SelectedFilters.Any(x => x.Name.Equals(filter.Name)))
				{
					SelectedFilters.Add(new FilterItem(filter.Name, filter.AsFilter<T>(), filter));
				}
			}

			if (SelectedFilters.Count != count || !cc)
			{
				UpdateFilters(refresh);
			}
		}

		public void SelectFilters(IEnumerable<ICoreFilterDefinition> filters, bool refresh)
		{
			// Replaces the named filters but keeps any custom filter.
			SelectedFilters.Clear();

			foreach (var filter in filters)
			{
				var BuiltIn = BuiltInFilters.FirstOrDefault(x => x.Name == filter.Name);

				// Built-ins matched by name are replaced by this component's own instance and
				// store no filter, so FilterItem.GetFilter asks the built-in each time.
				if (BuiltIn != null)
				{
					SelectedFilters.Add(new FilterItem(filter.Name, null, BuiltIn));
				}
				else
				{
					SelectedFilters.Add(new FilterItem(filter.Name, filter.AsFilter<T>(), filter));
				}
			}

			// A restored list with more than one filter switches multiple mode on; turning it on
			// never clears anything.
			if (NumberOfFilters > 1 && !MultipleFilters)
			{
				MultipleFilters = true;
			}

			// Always updates, even for an empty list.
			UpdateFilters(refresh);
		}
		
		public delegate void FilterSelectedHandler(DynamicGridSelectedFilterSettings filters);
		
		public delegate void FilterRefreshHandler();

		/// <summary>
		/// Order: the button text first, then the settings event, then the optional refresh.
		/// </summary>
		private void UpdateFilters(bool refresh)
		{
			UpdateButton();
			
			SaveSettings();
			
			if (refresh)
			{
				OnFilterRefresh?.Invoke();
			}
		}

		private void UpdateButton()
		{
			var image = NumberOfFilters > 0 ? Lucide.filter_set : Lucide.filter;

			var queryParts = SelectedFilters.Select(x => x.Name);

			if (TemporaryFilter != null)
			{
				// "Custom" comes first: with ButtonText "Filter", a custom filter and A and B
				// selected, the button reads "Filter: Custom, A, B"; with nothing selected it
				// reads "Filter".
				queryParts = "Custom".One().Concat(queryParts);
			}

			var text = string.Join(", ", queryParts);

			if (!ButtonText.IsNullOrWhiteSpace())
			{
				if (text.IsNullOrWhiteSpace())
				{
					text = ButtonText;
				}
				else
				{
					text = $"{ButtonText}: {text}";
				}
			}

			UpdateButtonText(image, text);
		}

		protected abstract void UpdateButtonText(Bitmap image, string text);

		protected abstract void UpdateButtonText(ImageSource image, string text);
		
		private void SaveSettings()
		{
			// Built-ins are sent as their own definition objects; the custom filter is sent as a
			// string or null.
			OnFiltersSelected?.Invoke(new DynamicGridSelectedFilterSettings(
				SelectedFilters.Select(x => x.Definition).ToList(), 
				MultipleFilters,
				TemporaryFilter != null ? Serialization.Serialize(TemporaryFilter, false) : null));
		}

		public Filter<T>? GetFilter()
		{
			var filters = new Filters<T>();
			filters.AddRange(SelectedFilters.Select(x => x.GetFilter()));
			
			filters.Add(TemporaryFilter);
			
			return filters.Combine();
		}

		private class FilterItem
		{
			public string Name { get; set; }

			public Filter<T> Filter { get; }
			
			public ICoreFilterDefinition Definition { get; set; }
			
			public FilterItem(string name, Filter<T> filter, ICoreFilterDefinition definition)
			{
				Name = name;
				Filter = filter;
				Definition = definition;
			}

			public Filter<T> GetFilter()
			{
				if (Definition is DynamicGridFilterComponentBuiltInFilter<T> builtIn)
				{
					return builtIn.GetFilter();
				}

				return Filter;
			}
		}
	}

	/// <summary>
	/// Adds its filter button at construction, so Grid must be ready for AddButton by then; a click
	/// opens the filter menu.
	/// </summary>
	public class DynamicGridFilterButtonComponent<T> : DynamicGridFilterComponent<T> where T : BaseObject, new()
	{
		private Button? FilterBtn = null;

		private readonly IDynamicGrid Grid;
		
		private bool _showFilterList;
		/// <summary>
		/// Only changes the button's visibility; the selected filters still apply.
		/// </summary>
		public bool ShowFilterList
		{
			get => _showFilterList;
			set
			{
				_showFilterList = value;
			
				if (FilterBtn != null)
				{
					FilterBtn.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
				}
			}
		}

		public DynamicGridFilterButtonComponent(
			IDynamicGrid grid,
			IConfiguration<CoreFilterDefinitions> globalConfiguration,
			IConfiguration<CoreFilterDefinitions> userConfiguration) :
			base(globalConfiguration, userConfiguration)
		{
			Grid = grid;

			CreateButton();
		}

		private void CreateButton()
		{
			FilterBtn = Grid.AddButton("", Lucide.filter, Click, DynamicGridButtonPosition.Left);
			FilterBtn.Margin = new Thickness(0, 2, 7, 0);
			FilterBtn.Padding = new Thickness(0);
		}

		private bool Click(Button _arg1, CoreRow[] _arg2)
		{
			DoFilter();
			return false;
		}

		protected override void UpdateButtonText(Bitmap image, string text)
		{
			// The bitmap is converted with AsBitmapImage before the grid updates the button.
			Grid.UpdateButton(FilterBtn, image.AsBitmapImage(true), text);
		}
		
		protected override void UpdateButtonText(ImageSource image, string text)
		{
			Grid.UpdateButton(FilterBtn, image, text);
		}
	}
}
