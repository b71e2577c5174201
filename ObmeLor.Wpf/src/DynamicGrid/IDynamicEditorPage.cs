/*
 * Defines the pages hosted by a DynamicEditorGrid. Each page has a type, an order and visibility,
 * loads an item along with a Type-to-CoreTable data callback, takes part in save through
 * BeforeSave and AfterSave, and reports edits through OnChanged.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using System.ComponentModel;


using ObmeLor.Core;

namespace ObmeLor.DynamicGrid
{
    /// <summary>
    /// Interface which all grids used by DynamicEditor should implement.
    /// </summary>
    public interface IDynamicEditorPage
    {

        DynamicEditorGrid EditorGrid { get; set; }

        PageType PageType { get; }
        bool Ready { get; set; }

        bool Visible { get; }
        bool ReadOnly { get; set; }

        int Order { get; set; }

        /// <summary>
        /// PageDataHandler maps a Type to a CoreTable and is passed in by the caller.
        /// </summary>
        void Load(object item, Func<Type, CoreTable> PageDataHandler);

        void BeforeSave(object item);
        void AfterSave(object item);

        event EventHandler OnChanged;
        void DoChanged();
        void Cancel();

        /// <summary>
        /// Returns the smallest Size the page needs.
        /// </summary>
        Size MinimumSize();
        string Caption();
        
            
    }
}
