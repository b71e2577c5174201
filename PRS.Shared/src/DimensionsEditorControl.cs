/*
 * Edits a dimensions value in one grid row: a unit dropdown, five numeric boxes (quantity, length,
 * width, height, weight) and a read-only unit-size box. CreateEditor loads units through the
 * lookup filter, columns and sort for TUnit, fills the dropdown, and adds a label/box column pair
 * for each dimension at zero width. Choosing a unit widens only the pairs that unit allows and
 * zeroes hidden boxes. On a new unit ID it copies the unit's schema properties into OtherValues
 * and reports "Unit.ID" through CheckChanged. The base class reads and writes the parts through
 * the child-value methods, keyed by the same property strings that the boxes carry in Tag.
 */
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using Syncfusion.Windows.Shared;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace PRS.Shared
{
    public class DimensionsEditorControl<TDimensions, TLink, TUnit> : DynamicEnclosedEditorControl<TDimensions, DimensionsEditor>
        where TDimensions : Dimensions<TLink, TUnit>, new()
        where TLink : DimensionUnitLink<TUnit>, new()
        where TUnit : DimensionUnit, new()
    {

        /// <summary>
        /// ID of the unit whose properties were last copied into OtherValues. SetChildValue sets it
        /// before selecting the unit, so the SelectionChanged this causes finds equal IDs and skips
        /// the copy and the "Unit.ID" change report.
        /// </summary>
        private Guid _currentUnitID = Guid.Empty;

        private Grid Grid;
        private ComboBox Combo;
        private DoubleTextBox QuantityBox;
        private DoubleTextBox LengthBox;
        private DoubleTextBox WidthBox;
        private DoubleTextBox HeightBox;
        private DoubleTextBox WeightBox;
        private TextBox UnitSize;

        /// <summary>
        /// Pairs of display text and unit, so the dropdown can bind DisplayMemberPath to Item1 and
        /// SelectedValuePath to Item2.ID.
        /// </summary>
        private List<Tuple<string, TUnit>> Units; // Needed to do binding

        public override int DesiredHeight() => 25;
        public override int DesiredWidth() => int.MaxValue;

        /// <summary>
        /// Only the five dimension boxes take the color, each with its own brush; the dropdown
        /// keeps its look and the unit-size box keeps its WhiteSmoke background.
        /// </summary>
        public override void SetColor(System.Windows.Media.Color color)
        {
            QuantityBox.Background = new System.Windows.Media.SolidColorBrush(color);
            LengthBox.Background = new System.Windows.Media.SolidColorBrush(color);
            WidthBox.Background = new System.Windows.Media.SolidColorBrush(color);
            HeightBox.Background = new System.Windows.Media.SolidColorBrush(color);
            WeightBox.Background = new System.Windows.Media.SolidColorBrush(color);
        }

        public override void SetFocus() => Combo.Focus();

        public override void Configure()
        {
        }

        protected override FrameworkElement CreateEditor()
        {
            Grid = new Grid()
            {
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            };

            // First column - the dropdown box
            Grid.ColumnDefinitions.Add(new ColumnDefinition()
            {
                Width = new GridLength(150)
            });
            // The unit can only be changed when the editor definition allows editing the unit.
            Combo = new ComboBox()
            {
                IsEnabled = EditorDefinition.AllowEditingUnit
            };
            Combo.SetValue(Grid.ColumnProperty, 0);
            Combo.SetValue(Grid.RowProperty, 0);
            Grid.Children.Add(Combo);

            // Retrieve units...
            var units = new Client<TUnit>().Query(LookupFactory.DefineFilter<TUnit>(), LookupFactory.DefineColumns<TUnit>(), LookupFactory.DefineSort<TUnit>(), null);
            // Each queried row gives a display string from FormatLookup with no extra columns,
            // plus a TUnit built from the same row.
            Units = units.Rows.Select(row => 
            {
                var values = row.ToDictionary("Display");
                var display = LookupFactory.FormatLookup(typeof(TUnit), values, Array.Empty<string>());
                return new Tuple<string, TUnit>(display, row.ToObject<TUnit>());
            }).ToList();

            Combo.DisplayMemberPath = "Item1";
            Combo.SelectedValuePath = "Item2.ID";
            Combo.ItemsSource = Units;

            // The handler reads the dimension boxes created below, so no unit may be selected
            // before they exist; setting ItemsSource alone selects nothing.
            Combo.SelectionChanged += Combo_SelectionChanged;

            // Then dimension columns (quantity x length x width x height @ weight)
            QuantityBox = AddDimension("Quantity", "Quantity: ", 1);
            LengthBox = AddDimension("Length", "Length: ", 2);
            WidthBox = AddDimension("Width", "Width: ", 3);
            HeightBox = AddDimension("Height", "Height: ", 4);
            WeightBox = AddDimension("Weight", "Weight: ", 5);

            // Last column - unit size textbox
            Grid.ColumnDefinitions.Add(new ColumnDefinition()
            {
                Width = GridLength.Auto
            });
            UnitSize = new TextBox() {
                VerticalAlignment = VerticalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center, 
                HorizontalContentAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(5, 0, 0, 0),
                Padding = new Thickness(10, 0, 10, 0),
                MinWidth = 100,
                IsReadOnly = true,
                Focusable = false,
                Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.WhiteSmoke),
                BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Silver)
            };
            // After the dropdown column and five column pairs this is column 11, the last one.
            Grid.SetColumn(UnitSize, Grid.ColumnDefinitions.Count - 1);
            Grid.Children.Add(UnitSize);


            return Grid;
        }

        public override void SetEnabled(bool enabled)
        {
            base.SetEnabled(enabled);
        }

        /// <summary>
        /// Shows or hides one dimension pair, given its index (1 to 5) and its box.
        /// </summary>
        private void UpdateColumn(int column, bool visible, DoubleTextBox box)
        {
            // A hidden box is forced to 0 so it adds no stale value. When this runs from a unit
            // change, the new unit is already selected, so IsBoxVisible returns false and
            // Box_ValueChanged does not report the reset.
            if (visible == false && box.Value.HasValue && box.Value != 0) box.Value = 0;

            // Column n*2 holds the box, so when visible it takes a share of the free width with a
            // minimum of 50. Example: Length (n=2) puts its box in column 4.
            var label = Grid.ColumnDefinitions[column*2];
            if (visible)
            {
                label.Width = new GridLength(1, GridUnitType.Star);
                label.MinWidth = 50;
            }
            else
            {
                label.Width = new GridLength(0);
            }

            // Column n*2-1 holds the label, which sizes to its text when visible. For Length that
            // is column 3.
            var textbox = Grid.ColumnDefinitions[column*2-1];
            if (visible)
            {
                textbox.Width = GridLength.Auto;
            }
            else
            {
                textbox.Width = new GridLength(0);
            }
        }

        /// <summary>
        /// The box's Tag keeps the property name, which Box_ValueChanged passes to CheckChanged to
        /// say which part changed.
        /// </summary>
        private DoubleTextBox AddDimension(string property, string name, int column)
        {
            // First colunm - label
            Grid.ColumnDefinitions.Add(new ColumnDefinition()
            {
                Width = new GridLength(0),
            });
            // Second column - textbox
            Grid.ColumnDefinitions.Add(new ColumnDefinition()
            {
                Width = new GridLength(0),
            });

            var label = new Label()
            {
                Content = name,
                VerticalAlignment = VerticalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                Margin = new Thickness(5, 0, 0, 0)
            };
            label.SetValue(Grid.ColumnProperty, column*2-1);

            var box = new DoubleTextBox()
            {
                VerticalAlignment = VerticalAlignment.Stretch,
                VerticalContentAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                MinimumNumberDecimalDigits = 2,
                MaximumNumberDecimalDigits = int.MaxValue,
                Margin = new Thickness(5, 0, 0, 0),
                Tag = property
            };
            box.SetValue(Grid.ColumnProperty, column*2);

            box.ValueChanged += Box_ValueChanged;

            Grid.Children.Add(label);
            Grid.Children.Add(box);

            return box;
        }

        /// <summary>
        /// Returns null when nothing with a Guid value is selected or the selected item is not a
        /// unit tuple.
        /// </summary>
        private TUnit? GetSelectedUnit()
        {
            if (Combo.SelectedValue is not Guid unitID) return null;
            if (Combo.SelectedItem is not Tuple<string, TUnit> item) return null;
            var unit = item.Item2;
            return unit;
        }

        /// <summary>
        /// Matches the box by reference against the five fields. With no unit selected, every box
        /// counts as hidden.
        /// </summary>
        private bool IsBoxVisible(DoubleTextBox box)
        {
            var unit = GetSelectedUnit();
            if (unit == null) return false;

            if (box == QuantityBox) return unit.HasQuantity;
            if (box == LengthBox) return unit.HasLength;
            if (box == WidthBox) return unit.HasWidth;
            if (box == HeightBox) return unit.HasHeight;
            if (box == WeightBox) return unit.HasWeight;

            return false;
        }

        /// <summary>
        /// Reports an edit only for a box the current unit shows, and only when the value really
        /// changed.
        /// </summary>
        private void Box_ValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if ((d is not DoubleTextBox box)) return;

            if (IsBoxVisible(box) == false) return;

            // Null counts as 0 on both sides, so clearing a box that held 0, or filling an empty
            // box with 0, reports nothing, while a change from 0 to 2.5 does.
            if (((double?)e.OldValue).GetValueOrDefault() == ((double?)e.NewValue).GetValueOrDefault()) return;

            CheckChanged(box.Tag as string);
        }

        private void Combo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // With no selection the column widths and OtherValues are left as they were.
            if (Combo.SelectedValue is not Guid unitID) return;
            if (Combo.SelectedItem is not Tuple<string, TUnit> item) return;

            var unit = item.Item2;

            UpdateColumn(1, unit.HasQuantity, QuantityBox);
            UpdateColumn(2, unit.HasLength, LengthBox);
            UpdateColumn(3, unit.HasWidth, WidthBox);
            UpdateColumn(4, unit.HasHeight, HeightBox);
            UpdateColumn(5, unit.HasWeight, WeightBox);

            // Copy the Unit values into OtherValues
            if (unit.ID != _currentUnitID)
            {
                _currentUnitID = unit.ID;
                foreach (var prop in DatabaseSchema.Properties(typeof(TUnit)))
                {
                    var value = prop.Getter()(unit);
                    // Keys take the form "{ColumnName}.Unit.{property name}", one per schema
                    // property of TUnit.
                    OtherValues[$"{ColumnName}.Unit.{prop.Name}"] = value;
                }

                CheckChanged("Unit.ID");
            }
        }

        /// <summary>
        /// Empty boxes read as 0 and no selection reads as Guid.Empty. Any other property name
        /// returns null.
        /// </summary>
        protected override object? GetChildValue(string property)
        {
            if (property == "Quantity") return QuantityBox.Value ?? 0;
            if (property == "Length") return LengthBox.Value ?? 0;
            if (property == "Width") return WidthBox.Value ?? 0;
            if (property == "Height") return HeightBox.Value ?? 0;
            if (property == "Weight") return WeightBox.Value ?? 0;

            if (property == "Unit.ID") return Combo.SelectedValue is Guid guid ? guid : Guid.Empty;

            if (property == "UnitSize") return UnitSize.Text;

            return null;
        }

        /// <summary>
        /// Yields the same seven values, with the same empty-value rules, as GetChildValue, in a
        /// fixed order.
        /// </summary>
        protected override IEnumerable<KeyValuePair<string, object>> GetChildValues()
        {
            yield return new KeyValuePair<string, object>("Quantity", QuantityBox.Value ?? 0);
            yield return new KeyValuePair<string, object>("Length", LengthBox.Value ?? 0);
            yield return new KeyValuePair<string, object>("Width", WidthBox.Value ?? 0);
            yield return new KeyValuePair<string, object>("Height", HeightBox.Value ?? 0);
            yield return new KeyValuePair<string, object>("Weight", WeightBox.Value ?? 0);
            yield return new KeyValuePair<string, object>("Unit.ID", Combo.SelectedValue is Guid guid ? guid : Guid.Empty);
            yield return new KeyValuePair<string, object>("UnitSize", UnitSize.Text);
        }

        /// <summary>
        /// Dimension values must be a boxed double or null, because unboxing any other numeric type
        /// to double? throws InvalidCastException. An unknown property name is ignored.
        /// </summary>
        protected override void SetChildValue(string property, object? value)
        {
            if (property == "Unit.ID")
            {
                _currentUnitID = value is Guid guid ? guid : Guid.Empty;
                // This selection raises Combo_SelectionChanged, which resizes the columns but
                // copies nothing, because the IDs now match.
                Combo.SelectedValue = _currentUnitID;
                return;
            }

            if (property == "UnitSize")
            {
                UnitSize.Text = value?.ToString();
                return;
            }

            if (property == "Quantity")
            {
                // Setting a box raises Box_ValueChanged, so CheckChanged follows only if the
                // current unit shows the box and the value differs by the null-as-0 rule.
                QuantityBox.Value = ((double?)value ?? 0);
                return;
            }

            if (property == "Length")
            {
                LengthBox.Value = ((double?)value ?? 0);
                return;
            }

            if (property == "Width")
            {
                WidthBox.Value = ((double?)value ?? 0);
                return;
            }

            if (property == "Height")
            {
                HeightBox.Value = ((double?)value ?? 0);
                return;
            }

            if (property == "Weight")
            {
                WeightBox.Value = ((double?)value ?? 0);
                return;
            }
        }
    }

    /// <summary>
    /// Binds the editor to product dimensions and their unit types.
    /// </summary>
    public class ProductDimensionsEditorControl : DimensionsEditorControl<ProductDimensions, ProductDimensionUnitLink, ProductDimensionUnit>
    {

    }

    /// <summary>
    /// Stock dimensions reuse the product unit link and unit types, so both editors offer the same
    /// unit list.
    /// </summary>
    public class StockDimensionsEditorControl : DimensionsEditorControl<StockDimensions, ProductDimensionUnitLink, ProductDimensionUnit>
    {
    }

    /// <summary>
    /// Binds the editor to quote take-off dimensions, which have their own unit link and unit
    /// types.
    /// </summary>
    public class QuoteTakeOffDimensionsEditorControl : DimensionsEditorControl<QuoteTakeOffDimensions, QuoteTakeOffUnitLink, QuoteTakeOffUnit>
    {
    }
}
