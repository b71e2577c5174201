/*
 * Hosts a ReportGrid in a themed window and passes the caller's settings to it once the window has
 * loaded.
 */
using System.Windows;
using System.Windows.Controls;
using ObmeLor.Core;
using ObmeLor.Wpf;

namespace ObmeLor.Wpf.Reports
{
    public partial class ReportManager : ThemableWindow
    {
        private readonly ReportGrid grid;

        public ReportManager()
        {
            InitializeComponent();
            grid = new ReportGrid
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                Margin = new Thickness(5)
            };
            AddChild(grid);
        }
        
        #region Variables

        public string Section { get; set; }
        
        public DataModel DataModel { get; set; }

        public bool Populate { get; set; }

        #endregion

        /// <summary>
        /// Copies DataModel, Section and Populate to the grid here rather than in the constructor,
        /// so values the caller sets after construction reach the grid before its first refresh;
        /// DataModel must not be null, since its name is read for the title.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Title = "Reports - " + DataModel.Name;
            grid.DataModel = DataModel;
            grid.Section = Section;
            grid.Populate = Populate;
            grid.Refresh(true, true);
        }
    }
}
