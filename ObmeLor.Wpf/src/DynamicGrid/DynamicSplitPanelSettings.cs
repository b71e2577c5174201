/*
 * Event data carrying a split panel view and its anchor width and detail height.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Syncfusion.Data.Extensions;

namespace ObmeLor.DynamicGrid;

public class DynamicSplitPanelSettings : EventArgs
{
    public DynamicSplitPanelView? View { get; set; }
    public double AnchorWidth { get; set; }
    public double DetailHeight { get; set; }
}
