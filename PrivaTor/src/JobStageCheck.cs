/*
 * Builds the data models behind custom modules for job stage checks, and adds a grid button that
 * opens the module manager for a chosen check type. JobStageBookingsDataModel links each JobStage
 * to its Assignment rows as a child table. JobStageCheckDataModel receives an entity type at
 * runtime and, through a reflected generic method, adds a lookup table joining each check's
 * EntityID to that entity's ID. JobStageCheckTypeGrid reads the selected row's ID and EntityType,
 * builds that model, and hands it to CustomModuleManager with the row's ID as the section key.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows.Controls;
using Selnoto.Classes;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using PRS.Shared;
using PrivaTor.Configuration;

namespace PrivaTor;

internal class JobStageBookingsDataModel : AutoDataModel<JobStage>
{
    public JobStageBookingsDataModel(Filter<JobStage> filter) : base(filter)
    {
        // Assignments whose JobStage.ID equals the stage's ID become the child table named
        // "Bookings".
        AddChildTable<JobStage, Assignment>(
            x => x.ID,
            x => x.JobStage.ID,
            null,
            null,
            null,
            true,
            null,
            "Bookings"
        );
    }
}

public class JobStageCheckDataModel : AutoDataModel<JobStageCheck>
{
    public JobStageCheckDataModel(
        Type entityType,
        Filter<JobStageCheck> filter,
        Columns<JobStageCheck> columns = null,
        SortOrder<JobStageCheck> sort = null
    ) : base(filter, columns, sort)
    {       
        // The entity type is only known at runtime, so the private generic method is closed over
        // it by reflection; if the lookup found no method, the constructor throws instead.
        if (AddEntityTableMethod != null)
        {
            AddEntityTableMethod.MakeGenericMethod(entityType).Invoke(this, Array.Empty<object>());
        }
        else
        {
            throw new Exception("JobStageCheckDataModel => _addEntityTablMethod is NULL");
        }
    }

    /// <summary>
    /// Resolved once for the type; matching on DeclaringType as well as the name keeps a same-named
    /// non-public method from a base class from being picked.
    /// </summary>
    private static readonly MethodInfo AddEntityTableMethod =
        typeof(JobStageCheckDataModel)
        .GetMethods(BindingFlags.Instance | BindingFlags.NonPublic)
        .FirstOrDefault(x =>
            x.Name == nameof(AddEntityTable) && x.DeclaringType == typeof(JobStageCheckDataModel)
        );

    private void AddEntityTable<TEntity>() where TEntity : Entity, IRemotable, IPersistent
    {
        // Joins JobStageCheck.EntityID to the entity's ID; for an entity type named Job the table
        // is named "JobStageCheck_Job".
        AddLookupTable<JobStageCheck, TEntity>(
            jsc => jsc.EntityID,
            e => e.ID,
            null,
            null,
            null,
            true,
            nameof(JobStageCheck),
            $"{nameof(JobStageCheck)}_{typeof(TEntity).Name}"
        );
    }
}

public class JobStageCheckTypeGrid : DynamicDataGrid<JobStageCheckType>
{
    protected override void Init()
    {
        base.Init();

        HiddenColumns.Add(x => x.Code);
        HiddenColumns.Add(x => x.EntityType);

        AddButton("Custom Modules", Lucide.pencil, OpenCustomModules);
    }

    private bool OpenCustomModules(Button button, CoreRow[] rows)
    {
        // An empty selection stops here with a message.
        if (rows.Length == 0)
        {
            MessageWindow.ShowMessage("Please select a row.", "No row selected");
            return false;
        }

        // Only the first selected row is used, and its ID as a string becomes the section key.
        var section = rows[0].Get((JobStageCheckType jsct) => jsct.ID, true).ToString();
        // The stored EntityType must resolve to a Type, because the data model cannot be built
        // without one.
        if (!CoreUtils.TryGetEntity(rows[0].Get((JobStageCheckType jsct) => jsct.EntityType, true), out Type entityType))
        {
            MessageWindow.ShowMessage(
                "Please set the EntityType of this check first",
                "No EntityType"
            );
            return false;
        }

        var dataModel = new JobStageCheckDataModel(entityType, Filter.None<JobStageCheck>());

        var configWindow = new CustomModuleManager
        {
            Section = section,
            DataModel = dataModel,
            SectionDisplay = rows[0].Get((JobStageCheckType jsct) => jsct.Code, true),
        }.ShowDialog();

        // The method returns false on every path, including after the dialog closes.
        return false;
    }
}
