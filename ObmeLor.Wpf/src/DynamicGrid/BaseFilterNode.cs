/*
 * Base grid for filter UI nodes; each subclass supplies its filter from GetFilter.
 */
using System.Windows.Controls;
using ObmeLor.Core;
namespace ObmeLor.DynamicGrid;

public abstract class BaseFilterNode : Grid
{
    public abstract IFilter GetFilter();
}
