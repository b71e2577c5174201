using System.Windows;

namespace PrivaTor
{
	/// <summary>
	/// Interaction logic for ReservationManagementPurchasingWindow.xaml
	/// </summary>
	public partial class ReservationManagementPurchasingWindow : Window
	{
		public ReservationManagementPurchasingWindow()
		{
			InitializeComponent();
		}
	}
}
