/*
 * Hosts the holdings control in a window, passing it the requisition item and company default
 * style and forwarding its refresh event. Also defines a selectable row whose issued amount,
 * checked against zero and a maximum, decides whether plus and minus are available, with change
 * notifications for each.
 */
using System.Windows;
using System.Windows.Controls;
using ObmeLor.Wpf;
using ObmeLor.Core;

using Selnoto.Classes;

namespace PrivaTor
{
    /// <summary>
    /// Interaction logic for ReservationManagementHoldingsWindow.xaml
    /// </summary>
    public partial class ReservationManagementHoldingsWindow : Window
    {
        /// <summary>
        /// Subscribers attach directly to the holdings control, so handlers added here are raised
        /// by that control.
        /// </summary>
        public event HoldingsReviewRefresh OnHoldingsReviewRefresh
        {
            add => holdings.OnHoldingsReviewRefresh += value;
            remove => holdings.OnHoldingsReviewRefresh -= value;
        }


        public ReservationManagementHoldingsWindow(JobRequisitionItem item, ProductStyleLink defaultStyle)
        {
            // Must run before the assignments below, since the holdings control is created by the
            // XAML it loads.
            InitializeComponent();
            holdings.Item = item;
            holdings.CompanyDefaultStyle = defaultStyle;
        }
    }

    public class JobRequisitionItemSelectionItem : BaseObject
    {
        public double Quantity { get; set; }

        double _issued = 0;

        public double Issued
        {
            get => _issued;
            set
            {
                // CanMinus and CanPlus are read before the assignment so changes to them can be
                // detected; for example with MaxValue 5, moving Issued from 4 to 5 notifies Issued
                // and CanPlus but not CanMinus.
                var issued = _issued;
                bool canminus = CanMinus;
                bool canplus = CanPlus;
                _issued = value;
                if (issued != value)
                    OnPropertyChanged(nameof(Issued), issued, value);
                if (canminus != CanMinus)
                    OnPropertyChanged(nameof(CanMinus), canminus, CanMinus);
                if (canplus != CanPlus)
                    OnPropertyChanged(nameof(CanPlus), canplus, CanPlus);
            }
        }

        public double MaxValue { get; set; }

        bool _editable = true;
        public bool Editable
        {
            get => _editable;
            set
            {
                bool editable = _editable;
                bool canminus = CanMinus;
                bool canplus = CanPlus;
                _editable = value;
                if (editable != value)
                    OnPropertyChanged(nameof(Editable), editable, value);
                if (canminus != CanMinus)
                    OnPropertyChanged(nameof(CanMinus), canminus, CanMinus);
                if (canplus != CanPlus)
                    OnPropertyChanged(nameof(CanPlus), canplus, CanPlus);

            }
        }

        public bool CanMinus => Editable && Issued > 0;

        public bool CanPlus => Editable && Issued < MaxValue;

        public JobRequisitionItem JRI { get; set; }
    }
}
