/*
 * Runs a caller-supplied conversion over every stored instance of each digital form that matches
 * the optional filter. For each form it loads the form's variables and lets the skip callback veto
 * the form. It then resolves the instance type from AppliesTo and fetches only the IDs of that
 * form's instances. Those IDs are processed in slices of step: the full rows are loaded, each
 * instance goes through convert, and only the instances convert accepted are saved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObmeLor.Core;
using ObmeLor.Database;

namespace PRS.Shared;

public static class FormUpdater
{
    public static void UpdateAllForms(Func<DigitalForm, IList<DigitalFormVariable>, bool> skip,
        Func<Type, IDigitalFormInstance, DigitalForm, IList<DigitalFormVariable>, bool> convert, int step = 100,
        Filter<DigitalForm>? filter = null)
    {
        // Only ID, Code, Description and AppliesTo are loaded, so both callbacks receive a form
        // with just those properties filled.
        foreach (var form in DbFactory.NewProvider(Logger.Main).Query<DigitalForm>(
                     filter,
                     Columns.None<DigitalForm>().Add(x => x.ID).Add(x => x.Code)
                         .Add(x => x.Description).Add(x => x.AppliesTo)).ToObjects<DigitalForm>())
        {
            Logger.Send(LogType.Information, "", $"Working on '{form.Code} - {form.Description}'");
            // Variables are loaded before the skip check so skip can judge the form by them; the
            // same array is then passed to convert for every instance of the form.
            var variables = DbFactory.NewProvider(Logger.Main).Query<DigitalFormVariable>(Filter<DigitalFormVariable>.Where(x => x.Form.ID).IsEqualTo(form.ID), null)
                .ToObjects<DigitalFormVariable>().ToArray();
            if (skip(form, variables))
                continue;
            var instancetype = DFUtils.GetFormInstanceType(form.AppliesTo);
            if (instancetype == null)
            {
                Logger.Send(LogType.Error, "",
                    form.AppliesTo + " does not refer to a digital form instance class.");
                continue;
            }

            // Fetching only IDs first keeps each later row query limited to at most step
            // instances, including their FormData and BlobData.
            var ids = DbFactory.NewProvider(Logger.Main).Query(instancetype, Filter.Create<IDigitalFormInstance>(instancetype, x => x.Form.ID)
                    .IsEqualTo(form.ID), Columns.Create<IDigitalFormInstance>(instancetype).Add<IDigitalFormInstance>(x => x.ID), null)
                .Rows.Select(x => x.Get<Guid>("ID")).ToArray();

            // step must be positive for i to advance; with 250 IDs and step 100, the slices are
            // 0–100, 100–200 and 200–250, and the last logs "Converting 50 items; 0 left."
            for (var i = 0; i < ids.Length; i += step)
            {
                var max = Math.Min(i + step, ids.Length);
                var part = ids[i..max];
                Logger.Send(LogType.Information, "",
                    $"Converting {max - i} items; {ids.Length - max} left.");
                var table = DbFactory.NewProvider(Logger.Main).Query(instancetype, Filter.Create<IDigitalFormInstance>(instancetype, x => x.ID).InList(part),
                    Columns.Create<IDigitalFormInstance>(instancetype).Add<IDigitalFormInstance>(x => x.ID).Add<IDigitalFormInstance>(x => x.FormData)
                        .Add<IDigitalFormInstance>(x => x.BlobData));
                var lst = new List<Entity>();
                foreach (var row in table.Rows)
                {
                    var item = row.ToObject(instancetype) as IDigitalFormInstance;
                    // convert returning true marks the instance as changed; instances it rejects
                    // are never written back.
                    if (convert(instancetype, item!, form, variables))
                        lst.Add((item as Entity)!);
                }

                // A slice with no accepted items causes no save call.
                if (lst.Count > 0)
                    DbFactory.NewProvider(Logger.Main).Save(instancetype, lst);
            }
        }
    }
}
