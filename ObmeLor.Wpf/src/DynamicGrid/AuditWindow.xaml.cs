/*
 * Builds a window whose whole content is an audit grid for the given entity, with a margin of 5,
 * and calls Refresh on the grid once during construction.
 */
using System;
using System.Windows;

namespace ObmeLor.DynamicGrid
{
    /// <summary>
    /// Interaction logic for AuditWindow.xaml
    /// </summary>
    public partial class AuditWindow : ObmeLor.Wpf.ThemableWindow
    {
        private readonly AuditGrid auditgrid;
        public AuditWindow(Guid entityid)
        {
            InitializeComponent();
            auditgrid = new AuditGrid(entityid);
            auditgrid.Margin = new System.Windows.Thickness(5);
            auditgrid.Refresh(true,true);
            Content = auditgrid;
        }
    }
}
