/*
 * A dock panel whose whole content becomes a ProblemsDockGrid once Setup runs.
 */
using System.Windows.Controls;

using ObmeLor.Core;
using ObmeLor.WPF;

namespace PrivaTor
{
    /// <summary>
    /// Interaction logic for ProblemsDock.xaml
    /// </summary>
    public partial class ProblemsDock : UserControl, IDockPanel
    {
        private ProblemsDockGrid _problems;

        public ProblemsDock()
        {
            InitializeComponent();
        }

        #region IDockPanel

        public void Setup()
        {
            _problems = new ProblemsDockGrid();
            // Setting Content replaces whatever the XAML put in the control.
            Content   = _problems;
            _problems.Refresh(true, false);
        }

        public void Refresh()
        {
            // The null-conditional call turns Refresh before Setup into a no-op.
            _problems?.Refresh(false, true);
        }

        #endregion
    }
}
