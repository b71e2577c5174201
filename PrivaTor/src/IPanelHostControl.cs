/*
 * Contract for the control that hosts a panel. It yields setup action items and keeps two lists,
 * panel actions and reports, and each list has a clear call and a per-action create call. The file
 * also enumerates whether a panel opens in place or in a new window.
 */
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.Rpc;
using ObmeLor.Wpf;
using Syncfusion.UI.Xaml.Grid;
using Syncfusion.Windows.Shared;
using Syncfusion.Windows.Tools.Controls;
using Syncfusion.Windows.Tools.Implementation;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Application = System.Windows.Application;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Image = System.Windows.Controls.Image;
using Label = System.Windows.Controls.Label;
using MessageBox = System.Windows.MessageBox;
using Orientation = System.Windows.Controls.Orientation;
using RadioButton = System.Windows.Controls.RadioButton;
using Separator = System.Windows.Controls.Separator;
using VerticalAlignment = System.Windows.VerticalAlignment;
using Selnoto.Classes;

namespace PrivaTor
{
    public interface IPanelHostControl
    {
        IEnumerable<IPanelActionItem> CreateSetupActions();
        void ClearActions();
        void CreatePanelAction(PanelAction action);

        void ClearReports();
        void CreateReport(PanelAction action);        
    }

    public enum PanelType
    {
        /// <summary>
        /// InPlace is value 0, so it is the default.
        /// </summary>
        InPlace,
        NewWindow
    }
}
