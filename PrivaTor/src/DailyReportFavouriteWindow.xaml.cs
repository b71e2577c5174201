using System.Windows;
using ObmeLor.Core;
using ObmeLor.Wpf;


namespace PrivaTor
{
    public partial class DailyReportFavouriteWindow : ThemableWindow
    {
        public DailyReportFavouriteWindow(System.Collections.Generic.List<Selnoto.Classes.AssignmentFavourite> favourites)
        {
            // Items must be set before Refresh, because Reload reads Items.
            InitializeComponent();
            Favourites.Items = favourites;
            Favourites.Refresh(true, true);
        }        
    }
}
