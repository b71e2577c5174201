/*
 * Contact grid that shows only favourite contacts by default, with a button that switches between
 * favourites and all contacts.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

using Selnoto.Classes;

using ObmeLor.Core;
using ObmeLor.DynamicGrid;

namespace PrivaTor;

public class ContactGrid : DynamicDataGrid<Contact>
{
    /// <summary>
    /// While false, Reload limits the rows to favourites.
    /// </summary>
    private bool bShowAll = false;

    public ContactGrid()
    {
        AddButton("Show All", null, ToggleFavourites);
    }

    protected override void DoReconfigure(DynamicGridOptions options)
    {
        base.DoReconfigure(options);
        options.RecordCount = true;
        options.FilterRows = true;
        options.SelectColumns = true;
    }

    private bool ToggleFavourites(Button sender, CoreRow[] rows)
    {
        bShowAll = !bShowAll;
        // The caption names the mode the next click switches to; for example, while all contacts
        // are shown it reads Favourites.
        UpdateButton(sender, null, bShowAll ? "Favourites" : "Show All", null);
        return true;
    }

    protected override void Reload(Filters<Contact> criteria, Columns<Contact> columns, ref SortOrder<Contact>? sort, CancellationToken token, Action<CoreTable, Exception?> action)
    {
        // The favourite filter is added to the incoming criteria before the base load, so it
        // combines with any other filters.
        if (!bShowAll)
        {
            criteria.Add(FilterBuilder.IsEqualTo<Contact, bool>(x => x.Favourite, true));
        }

        base.Reload(criteria, columns, ref sort, token, action);
    }
}
