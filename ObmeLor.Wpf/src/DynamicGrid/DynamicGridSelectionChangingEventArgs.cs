/*
 * Event data for a cancelable selection change, listing the added and removed cells as row and
 * column pairs; both lists start empty.
 */
using System.Collections.Generic;
using System.ComponentModel;
using ObmeLor.Core;

namespace ObmeLor.DynamicGrid
{
    public class DynamicGridSelectionChangingEventArgs : CancelEventArgs
    {
        public List<(CoreRow, DynamicColumnBase)> AddedCells { get; } = new();
        public List<(CoreRow, DynamicColumnBase)> RemovedCells { get; } = new();
    }
}
