/*
 * Editor page holding a mutable list of TMany items that can be bulk loaded from an array.
 */
using System.Collections.Generic;


namespace ObmeLor.DynamicGrid;

public partial interface IDynamicOneToManyGrid<TOne, TMany> : IDynamicEditorPage
{
    List<TMany> Items { get; }

    void LoadItems(TMany[] items);
}
