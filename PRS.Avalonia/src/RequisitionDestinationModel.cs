/*
 * Loads PickingListDestination entities under the RequisitionDestination names and wraps each in a
 * shell exposing only its description, read-only.
 */
using System;
using ObmeLor.Avalonia;
using ObmeLor.Core;

using Selnoto.Classes;

namespace PRS.Avalonia
{
    public class RequisitionDestinationModel : CoreRepository<RequisitionDestinationModel, RequisitionDestinationShell, PickingListDestination>
    {
        public RequisitionDestinationModel(IModelHost host, Func<Filter<PickingListDestination>>? filter) : base(host, filter)
        {

        }
    }

    public class RequisitionDestinationShell : Shell<RequisitionDestinationModel, PickingListDestination>
    {
        public string Description => Get<string>();

        protected override void ConfigureColumns(ShellColumns<RequisitionDestinationModel, PickingListDestination> columns)
        {
            // Description is the only mapped column, so the shell carries nothing else from the
            // destination record.
            columns
            .Map(nameof(Description), x => x.Description);
        }
    }
}
