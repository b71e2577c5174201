using System.Collections.Generic;
using System.Windows;
using ObmeLor.Clients;


namespace ObmeLor.DynamicGrid;

/// <summary>
/// An editor page holding a list of items that belong to an entity.
/// </summary>
/// <typeparam name="TOne">The entity type</typeparam>
/// <typeparam name="TMany">The type of the items in the list</typeparam>
public interface IDynamicEnclosedListGrid<TOne, TMany> : IDynamicEditorPage
{
   TOne Entity { get; set; }

   /// <summary>
   /// Items has no setter; LoadItems takes the items as any IEnumerable.
   /// </summary>
   List<TMany> Items { get; }

   void LoadItems(IEnumerable<TMany> items);

}
