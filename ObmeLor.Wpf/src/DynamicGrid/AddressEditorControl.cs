/*
 * Edits an address inside a dynamic grid as four text boxes plus a map button. The street box
 * spans the top row, and city, state and postcode sit below it. Latitude, longitude and geofence
 * have no box, so they are kept in fields. The base class reads and writes all seven values
 * through GetChildValue, GetChildValues and SetChildValue, keyed by property paths such as
 * "Street" and "Location.Latitude". Typing in a focused box marks the address dirty; when that box
 * loses focus, its field is reported and, if dirty, the stored location and geofence are cleared
 * and reported too. ShowMap hands the current values to a geofence dialog and copies its location
 * and geofence back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using ObmeLor.Core;
using ObmeLor.Wpf;
using ObmeLor.Wpf.DynamicGrid;
using ObmeLor.WPF;


namespace ObmeLor.DynamicGrid
{
    public class AddressEditorControl : DynamicEnclosedEditorControl<Address, AddressEditor>
    {
        
        private Grid Grid;

        private TextBox StreetBox;
        private TextBox CityBox;
        private TextBox StateBox;
        private TextBox PostcodeBox;

        private Button MapButton;

        /// <summary>
        /// Set only by typing in a focused box (see AddressChanged) and reset once CheckChanged has
        /// cleared the location, so a lost focus can tell a user edit from text set by code.
        /// </summary>
        private bool _dirty = false;

        /// <summary>
        /// These fields hold values that no text box shows; 0 and "" are what they are reset to
        /// when the address text is edited.
        /// </summary>
        private double _latitude = 0;
        private double _longitude = 0;

        private string _geofence = "";

        /// <summary>
        /// Both sizes report int.MaxValue, the largest int, rather than the fixed sizes the
        /// single-control editors return.
        /// </summary>
        public override int DesiredHeight()
        {
            return int.MaxValue;
        }

        public override int DesiredWidth()
        {
            return int.MaxValue;
        }

        /// <summary>
        /// Only the four text boxes take the colour; the map button keeps its red or light green
        /// geofence background.
        /// </summary>
        public override void SetColor( Color color )
        {
            StreetBox.Background = new SolidColorBrush( color );
            CityBox.Background = new SolidColorBrush( color );
            StateBox.Background = new SolidColorBrush( color );
            PostcodeBox.Background = new SolidColorBrush( color );
        }

        public override void SetFocus()
        {
            StreetBox.Focus();
        }

        public override void Configure()
        {
           
        }

        /// <summary>
        /// Builds four columns (star-sized for the city, auto-sized for state, postcode and the map
        /// button) and two rows (the star-sized street row and an auto row below). EditorDefinition
        /// is read for ShowMapButton, so it must be assigned before this runs.
        /// </summary>
        protected override FrameworkElement CreateEditor()
        {

            Grid = new Grid()
            {
                VerticalAlignment = VerticalAlignment.Stretch,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };

            Grid.ColumnDefinitions.Add( new ColumnDefinition()
            {
                Width = new GridLength( 1, GridUnitType.Star )
            } );

            Grid.ColumnDefinitions.Add( new ColumnDefinition()
            {
                Width = new GridLength( 1, GridUnitType.Auto )
            } );

            Grid.ColumnDefinitions.Add( new ColumnDefinition()
            {
                Width = new GridLength( 1, GridUnitType.Auto )
            } );

            Grid.ColumnDefinitions.Add( new ColumnDefinition()
            {
                Width = new GridLength( 1, GridUnitType.Auto )
            } );

            Grid.RowDefinitions.Add( new RowDefinition()
            {
                Height = new GridLength( 1, GridUnitType.Star )
            } );

            Grid.RowDefinitions.Add( new RowDefinition()
            {
                Height = new GridLength( 1, GridUnitType.Auto )
            } );

            // Arguments are row, column, column span, minimum width, left and top margin, the
            // property path kept in Tag, and placeholder text; e.g. the state box sits at row 1,
            // column 1, at least 150 wide with 5 of left and top margin.
            StreetBox = CreateBox( 0, 0, 4, 0, 0, 0, nameof( Address.Street ), "Street" );
            CityBox = CreateBox( 1, 0, 1, 0, 0, 5, nameof( Address.City ), "City" );
            StateBox = CreateBox( 1, 1, 1, 150, 5, 5, nameof( Address.State ), "State" );
            PostcodeBox = CreateBox( 1, 2, 1, 80, 5, 5, nameof( Address.PostCode ), "Postcode" );

            MapButton = new Button();
            MapButton.SetValue( Grid.RowProperty, 1 );
            MapButton.SetValue( Grid.ColumnProperty, 3 );
            MapButton.Width = 25;
            MapButton.Margin = new Thickness( 5, 5, 0, 0 );
            MapButton.BorderThickness = new Thickness( 0.75 );
            MapButton.Background = Brushes.Transparent;
            MapButton.Content = new Image()
            {
                Source = Lucide.map
            };
            MapButton.Click += ( sender, args ) =>
            {
                ShowMap();
            };

            // Collapsed rather than Hidden, so the auto-sized last column shrinks to zero width
            // when the map button is off.
            MapButton.Visibility = EditorDefinition!.ShowMapButton ? Visibility.Visible : Visibility.Collapsed;

            Grid.Children.Add( MapButton );

            return Grid;

        }

        /// <summary>
        /// Builds a temporary Address from the current child values and lets the user edit its
        /// location and geofence in a modal GeofenceEditor. It then stores whatever the address
        /// holds afterwards, whatever result the dialog returns, and passes the three paths to
        /// CheckChanged.
        /// </summary>
        private void ShowMap()
        {
            // Extract the values out of the child editors.
            Dictionary<string, object?> values = new(GetChildValues());

            Address address = new Address();
            // The keys match the paths GetChildValues yields, so each lookup finds its entry; the
            // null checks cover values that are themselves null.
            if( values.TryGetValue( "Street", out object? street ) )
                address.Street = street?.ToString() ?? "";
            if( values.TryGetValue( "City", out object? city ) )
                address.City = city?.ToString() ?? "";
            if( values.TryGetValue( "State", out object? state ) )
                address.State = state?.ToString() ?? "";
            if( values.TryGetValue( "PostCode", out object? postcode ) )
                address.PostCode = postcode?.ToString() ?? "";
            
            if( values.TryGetValue( "Geofence", out object? geofence ) )
                address.Geofence = geofence?.ToString() ?? "";
            // GetChildValues yields latitude and longitude as boxed doubles, which is what lets
            // this unboxing cast succeed; a value of another type would throw
            // InvalidCastException.
            if( values.TryGetValue( "Location.Latitude", out object? latitude ) )
                address.Location.Latitude = (latitude != null) ? (double)latitude : 0;
            if( values.TryGetValue( "Location.Longitude", out object? longitude ) )
                address.Location.Longitude = (longitude != null) ? (double)longitude : 0;

            GeofenceEditor geofenceEditor = new GeofenceEditor(address, true);
            geofenceEditor.ShowDialog();
            

            // Read after ShowDialog returns, because the dialog was given this same address object
            // to change.
            _latitude = address.Location.Latitude;
            _longitude = address.Location.Longitude;
            _geofence = address.Geofence;

            CheckChanged(nameof(Address.Location) + "." + nameof(Address.Location.Latitude));
            CheckChanged(nameof(Address.Location) + "." + nameof(Address.Location.Longitude));
            CheckChanged(nameof(Address.Geofence));

            
        }

        /// <summary>
        /// Creates a text box at the given grid cell, wires it to AddressChanged and CheckChanged,
        /// adds it to Grid and returns it; Grid must already exist. A column span below 1 is raised
        /// to 1.
        /// </summary>
        private TextBox CreateBox( int row, int col, int colspan, double minWidth, double leftpad, double toppad, string property, string watermark)
        {

            TextBox box = new TextBox();
            box.SetValue( Grid.RowProperty, row );
            box.SetValue( Grid.ColumnProperty, col );
            box.SetValue( Grid.ColumnSpanProperty, Math.Max( 1, colspan) );
            
            box.MinWidth = minWidth;
            box.Margin = new Thickness( leftpad, toppad, 0, 0 );
            box.TextChanged += AddressChanged;
            // Reporting waits for LostFocus rather than TextChanged, so a field is reported once
            // per edit instead of on every keystroke.
            box.LostFocus += CheckChanged;
            // The Tag holds the property path that CheckChanged(TextBox) reports for this box.
            box.Tag = property;
            
            TextBoxUtils.SetPlaceholder( box, watermark );

            Grid.Children.Add( box );

            return box;

        }

        /// <summary>
        /// Reports the box's own property. If the user typed since the last check, it clears
        /// latitude, longitude and geofence and reports them, so a location picked for the old text
        /// is not kept with the new text. Finally the map button turns red when no geofence is
        /// stored and light green otherwise.
        /// </summary>
        private void CheckChanged(TextBox box )
        {
            CheckChanged( box.Tag as string );
            if( _dirty )
            {
                _latitude = 0;
                _longitude = 0;
                _geofence = "";
                CheckChanged( nameof( Address.Location ) + "." + nameof( Address.Location.Latitude ) );
                CheckChanged( nameof( Address.Location ) + "." + nameof( Address.Location.Longitude ) );
                CheckChanged( nameof( Address.Geofence ) );
                // Reset after the clear, so a later focus loss without typing keeps a location set
                // from the map.
                _dirty = false;
            }

            MapButton.Background = string.IsNullOrWhiteSpace(_geofence) ? Brushes.Red : Brushes.LightGreen;
        }

        private void CheckChanged(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox box)
            {
                CheckChanged(box);
            }
        }

        private void AddressChanged(object sender, TextChangedEventArgs e)
        {
            // IsKeyboardFocusWithin filters out Text assigned from code while the box is
            // unfocused, e.g. by SetChildValue, so such loads do not clear the location.
            if (sender is TextBox box && box.IsKeyboardFocusWithin)
                _dirty = true;
        }

        /// <summary>
        /// Switches the four text boxes, then passes the same flag to the base implementation.
        /// </summary>
        public override void SetEnabled(bool enabled)
        {
            StreetBox.IsEnabled = enabled;
            CityBox.IsEnabled = enabled;
            StateBox.IsEnabled = enabled;
            PostcodeBox.IsEnabled = enabled;
            base.SetEnabled(enabled);
        }

        /// <summary>
        /// Maps a property path to its current value: box text for the four text fields, the stored
        /// fields for location and geofence, and null for any other path.
        /// </summary>
        protected override object? GetChildValue(string property)
        {
            if (string.Equals(property, nameof(Address.Street)))
            {
                return StreetBox.Text;
            }

            if (string.Equals(property, nameof(Address.City)))
            {
                return CityBox.Text;
            }

            if (string.Equals(property, nameof(Address.State)))
            {
                return StateBox.Text;
            }

            if (string.Equals(property, nameof(Address.PostCode)))
            {
                return PostcodeBox.Text;
            }

            if (string.Equals(property, nameof(Address.Location) + "." + nameof(Address.Location.Latitude)))
            {
                return _latitude;
            }

            if (string.Equals(property, nameof(Address.Location) + "." + nameof(Address.Location.Longitude)))
            {
                return _longitude;
            }
            
            if (string.Equals(property, nameof(Address.Geofence)))
            {
                return _geofence;
            }

            return null;
        }

        /// <summary>
        /// Yields all seven values in a fixed order; ShowMap turns them into a dictionary, so the
        /// paths must stay distinct.
        /// </summary>
        protected override IEnumerable<KeyValuePair<string, object?>> GetChildValues()
        {
            yield return new KeyValuePair<string, object?>(nameof(Address.Street), StreetBox.Text);
            yield return new KeyValuePair<string, object?>(nameof(Address.City), CityBox.Text);
            yield return new KeyValuePair<string, object?>(nameof(Address.State), StateBox.Text);
            yield return new KeyValuePair<string, object?>(nameof(Address.PostCode), PostcodeBox.Text);
            yield return new KeyValuePair<string, object?>(nameof(Address.Location) + "." + nameof(Address.Location.Latitude), _latitude);
            yield return new KeyValuePair<string, object?>(nameof(Address.Location) + "." + nameof(Address.Location.Longitude), _longitude);
            yield return new KeyValuePair<string, object?>(nameof(Address.Geofence), _geofence);
        }

        /// <summary>
        /// Writes one value by path. The ifs are independent, but each path matches at most one,
        /// and unknown paths are ignored. Null text becomes "", and a null latitude or longitude
        /// becomes 0.0; a non-null value must be a boxed double for that cast to succeed.
        /// </summary>
        protected override void SetChildValue(string property, object? value)
        {
            if (string.Equals(property, nameof(Address.Street)))
            {
                StreetBox.Text = value?.ToString() ?? "";
            }

            if (string.Equals(property, nameof(Address.City)))
            {
                CityBox.Text = value?.ToString() ?? "";
            }

            if (string.Equals(property, nameof(Address.State)))
            {
                StateBox.Text = value?.ToString() ?? "";
            }

            if (string.Equals(property, nameof(Address.PostCode)))
            {
                PostcodeBox.Text = value?.ToString() ?? "";
            }

            if (string.Equals(property, nameof(Address.Location) + "." + nameof(Address.Location.Latitude)))
            {
                _latitude = (double?)value ?? 0.0;
            }

            if (string.Equals(property, nameof(Address.Location) + "." + nameof(Address.Location.Longitude)))
            {
                _longitude = (double?)value ?? 0.0;
            }

            if (string.Equals(property, nameof(Address.Geofence)))
            {
                _geofence = value?.ToString() ?? "";
                // Setting the geofence from outside also refreshes the map button colour, e.g. red
                // for "" or whitespace.
                MapButton.Background = string.IsNullOrWhiteSpace(_geofence) ? Brushes.Red : Brushes.LightGreen;
            }
        }
    }
}
