/*
 * Defines a parameterless refresh callback and the contract for a grid whose selection is a set of
 * entity Guids.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Selnoto.Classes;
using ObmeLor.Core;
using ObmeLor.Wpf;
using PropertyChanged;
using Syncfusion.Pdf;
using Syncfusion.Pdf.Graphics;
using Syncfusion.SfSkinManager;
using Syncfusion.UI.Xaml.Grid;
using Syncfusion.UI.Xaml.TreeGrid;
using Syncfusion.Windows.Shared;
using Syncfusion.Windows.Tools.Controls;
using Syncfusion.Windows.Tools.Implementation;
using ObmeLor.Clients;

namespace PrivaTor
{
    public delegate void GridRefresh();

    public interface IEntitySelectionGrid
    {
        /// <summary>
        /// A HashSet holds each Guid once, so adding an ID that is already selected changes
        /// nothing; the setter replaces the whole set.
        /// </summary>
        HashSet<Guid> Entities { get; set; }
    }
}
