/*
 * Lists integration source rows, each an external code and description, and lets the user link
 * each row to a local entity of type TEntity. The link is either an entity whose code equals the
 * source code (a direct match) or any other entity chosen in the popup editor. The action column
 * and the Create All button both go through CreateItem, which links an existing entity by code or
 * builds, saves and links a new one through the CreateEntity and AfterCreateEntity commands.
 * DeleteItem removes stored mapping records and falls back to the direct match if there is one.
 * SaveItem keeps a stored mapping record only when the linked entity's code differs from the
 * source code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.Wpf;
using ObmeLor.DynamicGrid;
using PRS.Shared;

namespace PrivaTor.Integrations.Common;

public abstract class BaseIntegrationGrid<TType, TEntity, TLink> : DynamicItemsListGrid<TType>
    where TType : BaseIntegrationSource<TEntity, TLink>, new()
    where TEntity : Entity, IRemotable, IPersistent, new()
    where TLink: EntityLink<TEntity>
{
    /// <summary>
    /// Written to a source row's Source whenever CreateItem links the row to an entity.
    /// </summary>
    private static readonly DependencyProperty SourceTypeProperty = DependencyProperty.Register("SourceType", typeof(IntegrationSourceType), typeof(BaseIntegrationGrid<TType, TEntity, TLink>));

    public IntegrationSourceType SourceType
    {
        get { return (IntegrationSourceType)GetValue(SourceTypeProperty); }
        set { SetValue(SourceTypeProperty, value); }
    }

    /// <summary>
    /// Runs with the new, unsaved entity and its source row before the save, so a host can fill in
    /// the entity's fields; an exception here stops both the save and the link.
    /// </summary>
    private static readonly DependencyProperty CreateEntityProperty = DependencyProperty.Register("CreateEntity", typeof(ICommand), typeof(BaseIntegrationGrid<TType, TEntity, TLink>));

    public ICommand CreateEntity
    {
        get { return GetValue(CreateEntityProperty) as ICommand; }
        set { SetValue(CreateEntityProperty, value); }
    }

    /// <summary>
    /// Runs after the new entity is saved and linked; an exception here is reported, but the save
    /// and the link stand.
    /// </summary>
    private static readonly DependencyProperty AfterCreateEntityProperty = DependencyProperty.Register("AfterCreateEntity", typeof(ICommand), typeof(BaseIntegrationGrid<TType, TEntity, TLink>));

    public ICommand AfterCreateEntity
    {
        get { return GetValue(AfterCreateEntityProperty) as ICommand; }
        set { SetValue(AfterCreateEntityProperty, value); }
    }

    /// <summary>
    /// Path to the entity's code property; used to filter entities by a source code and, in
    /// SaveItem, to read the linked entity's code.
    /// </summary>
    protected abstract Expression<Func<TEntity, string>> EntityCode { get; }

    protected override void Init()
    {
        base.Init();
        // Required columns are still loaded but hidden, along with DirectMatch, which only drives
        // the action image.
        foreach (var column in Columns.Required<TType>())
        {
            HiddenColumns.Add(column.Property);
        }

        HiddenColumns.Add(x => x.DirectMatch);
        AddButton("Create All", Lucide.circle_plus, CreateAll);

        _createordelete = new DynamicImageColumn(CreateImage, CreateOrDeleteOne);
        ActionColumns.Add(_createordelete);
    }

    private DynamicImageColumn _createordelete;

    /// <summary>
    /// Picks the action icon: a lock for a direct match, a minus for a linked row that can be
    /// unlinked, and a plus for an unlinked or null row.
    /// </summary>
    private ImageSource CreateImage(CoreRow row)
    {
        if (row is not null)
        {
            if (row.Get<TType, Guid>(x => x.Entity.ID) != Guid.Empty)
            {
                if (row.Get<TType, bool>(x => x.DirectMatch))
                {
                    return Lucide.lock_;
                }
                else
                {
                    return Lucide.minus;
                }
            }
            else
            {
                return Lucide.circle_plus;
            }
        }
        return Lucide.circle_plus;
    }

    private bool CreateOrDeleteOne(CoreRow row)
    {
        if (row is null)
        {
            return false;
        }

        // Directly matched rows are locked, so clicking their lock does nothing and reports no
        // change.
        if (row.Get<TType, bool>(x => x.DirectMatch) &&
            row.Get<TType, Guid>(x => x.Entity.ID) != Guid.Empty)
        {
            return false;
        }
        
        // Relies on the row's Index lining up with the position of its item in Items.
        var item = Items[row.Index];
        if (item.Entity.ID == Guid.Empty)
        {
            CreateItem(item);
        }
        else
        {
            DeleteItem(item);
        }
        Refresh(false, true);
        DoChanged();
        return true;
    }
    
    private bool CreateAll(Button button, CoreRow[] rows)
    {
        // Rows with a blank code or an existing link are skipped, so running this again only
        // touches rows that are still unlinked.
        foreach (var item in Items.Where(x => !string.IsNullOrWhiteSpace(x.Code) && x.Entity.ID == Guid.Empty))
        {
            CreateItem(item);
        }
        DoChanged();
        return true;
    }

    private void CreateItem(TType item)
    {
        // Fetches only the required columns plus the code; if several entities share the code, the
        // first one returned is linked.
        var entities = Client
            .Query<TEntity>(Filter<TEntity>.Where(EntityCode).IsEqualTo(item.Code), Columns.Required<TEntity>().Add(EntityCode))
            .ToArray<TEntity>();
        if (entities.Any())
        {
            item.Source = SourceType;
            item.Entity.CopyFrom(entities.First());
            item.DirectMatch = true;
        }
        else
        {
            // No entity has this code yet, so a blank one is created and the CreateEntity command
            // can fill it before the save.
            var Entity = new TEntity();
            var args = new IntegrationGridCreateEntityArgs<TEntity, TType>(Entity, item);
            try
            {
                CreateEntity?.Execute(args);
                new Client<TEntity>().Save(Entity, "Created by Integration Window");
                item.Source = SourceType;
                item.Entity.CopyFrom(Entity);
                item.DirectMatch = true;
                // The nested try keeps an AfterCreateEntity failure from being reported as a
                // creation failure, since by then the entity is already saved and linked.
                try
                {
                    var args2 = new IntegrationGridCreateEntityArgs<TEntity, TType>(Entity, item);
                    AfterCreateEntity?.Execute(args2);
                }
                catch (Exception ex)
                {
                    MessageWindow.ShowError(ex.Message, ex, "AfterCreate Error");
                    Logger.Send(LogType.Error, "", "Exception in AfterCreateEntity: " + ex.Message + "\n" + ex.StackTrace);
                }
            }
            catch (Exception ex)
            {
                MessageWindow.ShowError(ex.Message, ex, "CreateItem Error");
                Logger.Send(LogType.Error, "", "Exception in CreateEntity: " + ex.Message + "\n" + ex.StackTrace);
            }
        }
    }

    private void DeleteItem(TType item)
    {
        // One round trip fetches both the entities that carry the source code and the stored
        // mapping records for this code and its linked entity.
        var query = new MultiQuery();
        query.Add(Filter<TEntity>.Where(EntityCode).IsEqualTo(item.Code), Columns.Required<TEntity>().Add(x => x.ID).Add(EntityCode));
        query.Add(Filter<TType>.Where(x => x.Entity.ID).IsEqualTo(item.Entity.ID).And(x => x.Code).IsEqualTo(item.Code), Columns.Required<TType>().Add(x => x.ID));
        query.Query();
        var maps = query.Get<TType>().ToArray<TType>();
        if (maps.Any())
        {
            // Clearing ID here means the SaveItem call below skips its own delete branch for
            // records already deleted in this method.
            item.ID = Guid.Empty;
            Client.Delete<TType>(maps, $"Removed By QUARAVEL Mapping Window");
        }
        var entities = query.Get<TEntity>().ToArray<TEntity>();
        // Example: source ABC mapped to entity XYZ is unlinked; if an entity coded ABC exists, it
        // becomes the direct match, otherwise the row is left with no link.
        if (entities.Any())
        {
            item.Entity.CopyFrom(entities.First());
            item.DirectMatch = true;
        }
        else
        {
            item.Entity.CopyFrom(new TEntity());
            item.DirectMatch = false;
        }
        item.CommitChanges();
        SaveItem(item);
        
        DoChanged();
    }
    
    protected override void DoReconfigure(DynamicGridOptions options)
    {
        base.DoReconfigure(options);
        // Rows come from the integration source, so they can't be added, opened or deleted here;
        // editing happens inline in the grid.
        options.AddRows = false;
        options.EditRows = false;
        options.DeleteRows = false;
        options.FilterRows = true;
        options.HideDatabaseFilters = true;
        options.DirectEdit = true;
        options.HideDirectEditButton = true;
        options.SelectColumns = true;
        options.MultiSelect = true;
        options.RecordCount = true;
    }

    protected override DynamicGridColumns LoadColumns()
    {
        return new DynamicGridColumns<TType>()
            .AddFluent(x => x.Code, 250, "Code")
            .AddFluent(x => x.Description, 0, "Description")
            .AddFluent(x => x.Entity.ID, 200, CoreUtils.GetCaption(typeof(TEntity), true));
    }

    protected override BaseEditor CustomiseEditor(DynamicGridColumn column, BaseEditor editor)
    {
        editor = base.CustomiseEditor(column, editor);
        // Code and Description come from the external source and are read-only; only the entity
        // link column gets a picker.
        if (string.Equals(CoreUtils.GetFullPropertyName<TType, string>(x => x.Code, "."), column.ColumnName))
        {
            editor.Editable = Editable.Disabled;
        }
        else if (string.Equals(CoreUtils.GetFullPropertyName<TType, string>(x => x.Description, "."), column.ColumnName))
        {
            editor.Editable = Editable.Disabled;
        }
        else if (string.Equals(CoreUtils.GetFullPropertyName<TType, Guid>(x => x.Entity.ID, "."), column.ColumnName))
        {
            // Lets the user search entities by Code and, if they may edit this entity type, add a
            // new one.
            var entityEditor = new CodePopupEditor(typeof(TEntity))
            {
                CodeColumn = "Code",
                CanAdd = Security.CanEdit<TEntity>()
            };
            // Maps each required entity property to the matching Entity.* column of the row, so
            // picking an entity fills those columns.
            foreach (var entityColumn in Columns.Required<TEntity>())
            {
                entityEditor.OtherColumns[$"Entity.{entityColumn.Property}"] = entityColumn.Property;
            }
            entityEditor.OnCreateItem += x =>
            {
            };
            editor = entityEditor;
        }

        return editor;
    }

    protected override void OnAfterEditorValueChanged(DynamicEditorGrid grid, TType[] items,
        AfterEditorValueChangedArgs args, Dictionary<string, Object> changes)
    {
        base.OnAfterEditorValueChanged(grid, items, args, changes);
    }

    public override void SaveItem(TType item)
    {
        // Reads the linked entity's code through EntityCode and uses an empty string if the value
        // is null.
        var code = CoreUtils.GetPropertyValue(item.Entity, CoreUtils.GetFullPropertyName(EntityCode, "."))?.ToString() ?? "";
        item.DirectMatch = Equals(code, item.Code);
        if (!Equals(item.ID, System.Guid.Empty))
        {
            // Example: a source ABC with a stored mapping that is now linked to an entity coded
            // ABC, or to nothing, has its mapping record deleted and is not passed to the base
            // save.
            if (Equals(code, item.Code) || string.IsNullOrWhiteSpace(code))
            {
                Client.Delete(item, $"Removed By QUARAVEL Mapping Window");
                item.ID = Guid.Empty;
                item.CommitChanges();
                return;
            }
        }

        // A mapping record is saved only when the link differs from the code match, for example
        // source ABC linked to entity XYZ.
        if (!string.IsNullOrWhiteSpace(code) && !Equals(code, item.Code))
        {
            Client.Save(item, $"Updated by Integration Window ");
        }
        base.SaveItem(item);
    }
}
