/*
 * Builds lookup columns, a filter from selected items, filter columns and a sort, formats a row
 * for display, and handles creation of a lookup item.
 */
using System.Linq.Expressions;

namespace ObmeLor.Core;

public interface ILookupDefinitionGenerator
{
    IColumns DefineColumns();

    string FormatDisplay(CoreRow row);

    IFilter DefineFilter(BaseObject[] items);

    IColumns DefineFilterColumns();

    ISortOrder DefineSortOrder();
    void OnCreateItem(BaseObject[] parent, BaseObject lookup);
}
