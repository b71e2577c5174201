using System;
using System.Linq;
using Selnoto.Classes;
using ObmeLor.Core;
using ObmeLor.Database;

namespace PRS.Shared;

public class Update_7_37 : DatabaseUpdateScript
{
    public override VersionNumber Version => new VersionNumber(7,37);

    public override bool Update()
    {
        UpdateDigitalFormFlags();
        UpdateJobLeads();
        return true;
    }

    /// <summary>
    /// Resets Processed and copies LastUpdate into FormProcessed for every form entity type that is
    /// marked processed but has no FormProcessed date.
    /// </summary>
    private void UpdateDigitalFormFlags()
    {
        // This update fixes a problem where digital forms that have 
        // been loaded into an observation / non-detection / defect
        // are not being updated (and uploaded to client sites) as
        // form exports. Essentially, the FormProcessed flag is
        // being set prematurely (due to bad code in the
        // observation/nondetection/defect processing) and the form
        // is not being exported correctly as a result.
        // As we aren't sure how many forms are affected by this, we need
        // to update all forms.

        var formTypes = CoreUtils.TypeList(
            typeof(Selnoto.Classes.Setout).Assembly,
            myType =>
                myType != null && myType.IsClass && myType.IsAbstract == false && myType.IsGenericType == false &&
                myType.IsSubclassOf(typeof(Entity)) &&
                CoreUtils.Contains(myType.GetInterfaces(), typeof(IEntityForm))
        ).ToArray();

        for (var i = 0; i < formTypes.Length; i++)
        {
            var formtype = formTypes[i];
            // Setout property names are used for every form type, so each type is assumed to have
            // same-named properties.
            var filter = Filter.Create(formtype, "Processed").IsEqualTo(true)
                .And(nameof(SetoutForm.FormProcessed)).IsEqualTo(DateTime.MinValue);
            var columns = Columns
                .None(formtype)
                .Add(nameof(SetoutForm.ID))
                .Add("Processed")
                .Add(nameof(SetoutForm.FormProcessed))
                .Add(nameof(SetoutForm.LastUpdate));
            var data = DbFactory.NewProvider(Logger.Main)
                .Query(formtype, filter, columns)
                .Rows.Select(r => r.ToObject(formtype))
                .OfType<Entity>()
                .ToArray();

            if (!data.Any()) continue;

            foreach (var item in data)
            {
                var lastUpdateValue = CoreUtils.GetPropertyValue(item, nameof(SetoutForm.LastUpdate));
                CoreUtils.SetPropertyValue(item, nameof(SetoutForm.FormProcessed), lastUpdateValue);
                CoreUtils.SetPropertyValue(item, "Processed", false);
            }

            DbFactory.NewProvider(Logger.Main).Save(formtype, data);
            Logger.Send(LogType.Information, "", $"{data.Length} {formtype.Name}s processed");
        }
    }
    
    /// <summary>
    /// Moves the old ManagerLink and EmployeeLink IDs into ProjectLead and SiteLead, then clears
    /// the old links.
    /// </summary>
    private static void UpdateJobLeads()
    {
        var columns = Columns
            .None<Job>()
            .Add<Guid>(x => x.ID)
            .Add<Guid>(x => x.ProjectLead.ID)
            .Add<Guid>(x => x.SiteLead.ID)
            .Add("ManagerLink.ID")
            .Add("EmployeeLink.ID");
        var data = DbFactory.NewProvider(Logger.Main).Query(typeof(Job), null, columns).ToObjects<Job>().ToList();
        foreach (var item in data)
        {
            // A non-Guid or missing old value becomes Guid.Empty, which also clears ProjectLead.
            item.ProjectLead.ID = CoreUtils.GetPropertyValue(item, "ManagerLink.ID") is Guid g ? g : Guid.Empty;
            CoreUtils.SetPropertyValue(item, "ManagerLink.ID", Guid.Empty);

            item.SiteLead.ID = CoreUtils.GetPropertyValue(item, "EmployeeLink.ID") is Guid g1 ? g1 : Guid.Empty;
            CoreUtils.SetPropertyValue(item, "EmployeeLink.ID", Guid.Empty);
        }

        // Only jobs whose values actually moved are saved.
        var changed = data.Where(x => x.IsChanged()).ToArray();
        if (changed.Any())
        {
            DbFactory.NewProvider(Logger.Main).Save(changed);
        }
        
        Logger.Send(LogType.Information, "", $"{data.Count} {typeof(Job).Name}s processed");
    }
}
