/*
 * Shows activity integration sources in the shared mapping grid, matching each source's code
 * against an activity's Code and putting a right-aligned Qty column ahead of the base columns.
 */
using System;
using System.Linq.Expressions;
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.Wpf;
using ObmeLor.DynamicGrid;
using ObmeLor.Client;
using PRS.Shared;

namespace PrivaTor.Integrations.Common;

public class ActivityIntegrationGrid : BaseIntegrationGrid<ActivityIntegrationSource, Selnoto.Classes.Activity, ActivityLink>
{
    protected override DynamicGridColumns LoadColumns()
    {
        var result = base.LoadColumns();
        result.Insert<ActivityIntegrationSource>(0, x => x.Quantity, 60, "Qty", "", Alignment.MiddleRight);
        return result;
    }

    protected override Expression<Func<Selnoto.Classes.Activity, string>> EntityCode => x => x.Code;
}
