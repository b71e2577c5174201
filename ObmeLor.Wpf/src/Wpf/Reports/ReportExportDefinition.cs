/*
 * Holds one report export option: a caption, a report type, the action that receives the data
 * model and exported bytes, and either a bitmap or a WPF content control to show for it. Every
 * value is set once through a constructor and exposed read-only.
 */
using System;
using System.Drawing;
using System.Windows.Controls;
using ObmeLor.Core;

namespace ObmeLor.Wpf.Reports
{
    public class ReportExportDefinition
    {
        public ReportExportDefinition(string caption, System.Drawing.Bitmap image, ReportExportType type, Action<DataModel, byte[]> action)
        {
            Caption = caption;
            Image = image;
            Type = type;
            Action = action;
        }
        
        /// <summary>
        /// Image is never assigned here, so it stays null when this constructor is used.
        /// </summary>
        public ReportExportDefinition(string caption, ContentControl control, ReportExportType type, Action<DataModel, byte[]> action)
        {
            Caption = caption;
            Type = type;
            Action = action;
            Control = control;
        }

        public string Caption { get; }

        public Bitmap Image { get; }

        public ContentControl Control { get; }

        public ReportExportType Type { get; }

        public Action<DataModel, byte[]> Action { get; }

        public event ReportExportDefinitionClicked OnReportDefinitionClicked;
    }
}
