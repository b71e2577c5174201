/*
 * Keeps a qualification's period editor consistent with its renewal choice each time the editors
 * are reconfigured.
 */
using System;
using Selnoto.Classes;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;

namespace PrivaTor
{
    public class QualificationGrid: DynamicDataGrid<Qualification>
    {
        protected override void DoReconfigureEditors(DynamicEditorGrid grid, Qualification[] items)
        {
            base.DoReconfigureEditors(grid, items);

            // Both editors must be present, because a missing Period or Renewal editor would throw
            // here.
            var PeriodEditor = grid.FindEditor("Period");
            var currentPeriod = PeriodEditor.GetValue("Period");
            var currentRenewal = grid.FindEditor("Renewal").GetValue("Renewal");

            // With no renewal, or with None or Permanent, the period is forced to Months and
            // locked; any other renewal unlocks it and turns an unset period of None into Years.
            if (currentRenewal == null ||
                Equals(currentRenewal, QualificationRenewal.None) ||
                Equals(currentRenewal, QualificationRenewal.Permanent))
            {
                PeriodEditor.SetValue("Period", QualificationPeriod.Months);
                PeriodEditor.SetEnabled(false);
            }
            else
            {
                if (currentPeriod.Equals(QualificationPeriod.None))
                {
                    PeriodEditor.SetValue("Period", QualificationPeriod.Years);
                }
                PeriodEditor.SetEnabled(true);
            }
        }
    }
}
