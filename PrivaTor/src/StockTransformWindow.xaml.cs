/*
 * Lets the user change a stock holding's dimensions and shows how many units the stock becomes.
 * The window passes the holding to its view model's Load, exposes the new dimensions and both
 * quantities to the caller, and closes with true or false from its OK and Cancel buttons. The view
 * model keeps old and new dimensions and recomputes the new quantity from the ratio of their
 * values whenever the old quantity or any new dimension changes. It raises change notices so bound
 * controls and CanSave stay current. Unload writes the new dimensions and quantity back onto a
 * holding.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using System.Runtime.CompilerServices;

using Selnoto.Classes;

using ObmeLor.DynamicGrid;

using PropertyChanged;

namespace PrivaTor
{
    public partial class StockTransformWindow : Window
    {
        /// <summary>
        /// These read the view model after the dialog closes, so the caller gets the edited
        /// dimensions and the converted quantity.
        /// </summary>
        public StockDimensions Dimensions => _viewModel.NewDimensions;
        public double NewAvailable => _viewModel.NewAvailable;
        public double OldAvailable => _viewModel.OldAvailable;

        public StockTransformWindow(StockHolding holding)
        {
            InitializeComponent();
            _viewModel.Load(holding);
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes the window and makes ShowDialog return this value.
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }

    public class StockTransformWindowViewModel : INotifyPropertyChanged
    {
        private double _oldAvailable;
        private double _newAvailable;

        private string oldUnitSize;
        private string newUnitSize;

        private double maxAvailable;

        public void Load(StockHolding holding)
        {
            // Both copies start equal to the holding, so CanSave stays false until a new dimension
            // is edited.
            OldDimensions.CopyFrom(holding.Dimensions, true);
            NewDimensions.CopyFrom(holding.Dimensions, true);
            // Dimensions are copied before the quantities are set, so the ratio in the
            // OldAvailable setter uses the loaded values. With equal dimensions that ratio gives
            // back the holding's own Available.
            MaxAvailable = holding.Available;
            OldAvailable = holding.Available;
            NewAvailable = holding.Available;
        }

        public void Unload(StockHolding holding)
        {
            // Units on the holding is taken from NewAvailable, the converted quantity.
            holding.Dimensions.CopyFrom(NewDimensions, true);
            holding.Units = NewAvailable;
        }

        public StockDimensions OldDimensions { get; private set; }
        public StockDimensions NewDimensions { get; private set; }

        public bool CanSave
        {
            get
            {
                // Saving is refused when the new dimension value is zero, because no quantity can
                // be converted, or when the dimensions are unchanged.
                if (NewDimensions.Value == 0.0)
                    return false;

                if (NewDimensions.Equals(OldDimensions))
                    return false;

                return true;
            }
        }

        public string OldUnitSize
        {
            get { return oldUnitSize; }
            set
            {
                oldUnitSize = value;
                OnPropertyChanged();
            }
        }

        public string NewUnitSize
        {
            get { return newUnitSize; }
            set
            {
                newUnitSize = value;
                OnPropertyChanged();
            }
        }

        public double MaxAvailable
        {
            get { return maxAvailable; }
            private set
            {
                maxAvailable = value;
                OnPropertyChanged();
            }
        }

        public double OldAvailable
        {
            get { return _oldAvailable; }
            set
            {
                // An unchanged value returns at once, so no recalculation and no notices happen.
                if (value.Equals(_oldAvailable)) return;
                _oldAvailable = value;
                // Example: 10 units at an old value of 6 and a new value of 3 give NewAvailable =
                // 10 * 6 / 3 = 20. A new value of zero gives 0 instead of dividing by zero.
                if (NewDimensions.Value == 0.0)
                    NewAvailable = 0.0;
                else
                    NewAvailable = value * OldDimensions.Value / NewDimensions.Value;

                OnPropertyChanged();
                OnPropertyChanged(nameof(CanSave));
            }
        }

        public double NewAvailable
        {
            get { return _newAvailable; }
            set
            {
                if (value.Equals(_newAvailable)) return;
                _newAvailable = value;
                OnPropertyChanged();
            }
        }

        public StockTransformWindowViewModel()
        {
            OldDimensions = new StockDimensions();
            NewDimensions = new StockDimensions();
            // Any edit to a new dimension reruns the same conversion from OldAvailable and
            // refreshes both unit size texts. The form therefore shows the converted quantity as
            // the user types.
            NewDimensions.PropertyEdited += (object sender, PropertyChangedEventArgs args) =>
            {
                if (NewDimensions.Value == 0.0)
                    NewAvailable = 0.0;
                else
                    NewAvailable = OldAvailable * OldDimensions.Value / NewDimensions.Value;

                OldUnitSize = OldDimensions.UnitSize;
                NewUnitSize = NewDimensions.UnitSize;

                OnPropertyChanged(nameof(CanSave));
            };
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected bool SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }
    }
}
