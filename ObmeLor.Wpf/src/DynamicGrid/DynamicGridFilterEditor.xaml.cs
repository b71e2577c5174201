/*
 * Shows a modal window that lets the user edit a list of filter definitions for one object type in
 * a filter grid. The caller passes the definitions in, calls ShowDialog, and reads Filters back
 * when OK returned true.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using ObmeLor.Core;
using ObmeLor.Wpf;

namespace ObmeLor.DynamicGrid
{
	/// <summary>
	/// Interaction logic for DynamicGridFilterEditor.xaml
	/// </summary>
	public partial class DynamicGridFilterEditor : ThemableWindow
	{
		private DynamicGridFilterGrid FilterGrid;

		public DynamicGridFilterEditor(CoreFilterDefinitions Filters, Type filterType)
		{
			InitializeComponent();
			
			FilterGrid = new DynamicGridFilterGrid(filterType)
				{ Margin = new Thickness(5)};
			
			FilterGrid.Filters = Filters;
			FilterGrid.Refresh(true, true);

			// The filter grid is placed in row 0 and spans all three columns of the XAML grid
			// named Grid, so it takes the space above the buttons' row.
			FilterGrid.SetValue(Grid.RowProperty, 0);
			FilterGrid.SetValue(Grid.ColumnProperty, 0);
			FilterGrid.SetValue(Grid.ColumnSpanProperty, 3);
			
			Grid.Children.Add(FilterGrid);
		}
				
		/// <summary>
		/// Returns the grid's collection, so it reflects whatever the grid holds after editing.
		/// </summary>
		public CoreFilterDefinitions Filters => FilterGrid.Filters;

		private void OKButton_Click(object sender, RoutedEventArgs e)
		{
			DialogResult = true;
		}

		private void CancelButton_Click(object sender, RoutedEventArgs e)
		{
			DialogResult = false;
		}
	}
}
