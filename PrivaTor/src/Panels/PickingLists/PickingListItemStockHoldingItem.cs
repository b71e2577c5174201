/*
 * Bindable entry holding display text, a quantity, a taken amount and an ID.
 */
using Selnoto.Classes;

using ObmeLor.Core;
using ObmeLor.DynamicGrid;

using System;

namespace PrivaTor.Panels.PickingLists
{
    public class PickingListItemStockHoldingItem: System.ComponentModel.INotifyPropertyChanged
    {
        public string Text { get; set; }
        public double Quantity { get; set; }
        private double _taken = 0;
        /// <summary>
        /// Only Taken raises PropertyChanged, and it does so on every set even if the value is
        /// unchanged; edits to Text, Quantity or ID do not notify bound views.
        /// </summary>
        public double Taken { get => _taken; 
            set { 
                _taken = value;
                OnPropertyChanged(nameof(Taken));
            }
        }

        public Guid ID { get; set; }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
    }
}
