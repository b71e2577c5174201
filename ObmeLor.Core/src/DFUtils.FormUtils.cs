using System;
using System.Collections.Generic;
using System.Linq;

namespace ObmeLor.Core;

public static partial class DFUtils
{
    
    /// <summary>
    /// One entry per form type. Registering the same form type twice throws from Dictionary.Add.
    /// </summary>
    private static Dictionary<Type, IEntityFormUtils> _formUtils = new();

    /// <summary>
    /// Adds an IEntityFormUtils instance for a form.
    /// </summary>
    /// <param name="editFormFunc">True if the specified Entity can be edited in the form.</param>
    /// <param name="newEntityFunc">Called when a new entity needs to be created for a form.</param>
    /// <param name="beforeSaveFunc">Called before an entity is saved from a form.</param>
    /// <param name="requiredColumnsFunc">Called when a column set needs to be returned for the form.</param>
    /// <typeparam name="TForm">The Form.</typeparam>
    /// <typeparam name="TEntity">The Entity connected to the form.</typeparam>
    public static void AddFormUtils<TForm, TEntity, TEntityLink>(
        DelegateEntityFormUtils<TForm, TEntity, TEntityLink>.CanEditEvent editFormFunc,
        DelegateEntityFormUtils<TForm, TEntity, TEntityLink>.NewEntityEvent? newEntityFunc = null,
        DelegateEntityFormUtils<TForm, TEntity, TEntityLink>.OnSaveEvent? beforeSaveFunc = null,
        DelegateEntityFormUtils<TForm, TEntity, TEntityLink>.RequiredColumnsEvent? requiredColumnsFunc = null
    )
        where TForm : BaseEntityForm<TEntity, TEntityLink, TForm>
        where TEntity : Entity, new()
        where TEntityLink: EntityLink<TEntity>, new()
    {
        _formUtils.Add(typeof(TForm), new DelegateEntityFormUtils<TForm, TEntity, TEntityLink>(editFormFunc, newEntityFunc, beforeSaveFunc, requiredColumnsFunc));
    }

    public static void AddFormUtils<TForm, TEntity, TEntityLink>(EntityFormUtils<TForm, TEntity, TEntityLink> formUtils)
        where TForm : BaseEntityForm<TEntity, TEntityLink, TForm>
        where TEntity : Entity, new()
        where TEntityLink: EntityLink<TEntity>, new()
    {
        _formUtils.Add(typeof(TForm), formUtils);
    }
    
    /// <summary>
    /// A form type with nothing registered cannot be edited.
    /// </summary>
    public static bool CanEditForm(Type TForm, IDigitalFormInstance Form, Entity Entity)
    {
        if (_formUtils.TryGetValue(TForm, out var baseFormUtils))
        {
            return baseFormUtils.CanEditForm(Form, Entity);
        }

        return false;
    }
    
    public static bool CanEditForm<TForm, TEntity, TEntityLink>(TForm Form, TEntity Entity)
        where TForm : BaseEntityForm<TEntity, TEntityLink, TForm>
        where TEntity : Entity, new()
        where TEntityLink: EntityLink<TEntity>, new()
    {
        return CanEditForm(typeof(TForm), Form, Entity);
    }
    
    /// <summary>
    /// Without registered utils, a bare instance is made with Activator. This throws if TEntity has
    /// no parameterless constructor.
    /// </summary>
    public static Entity? NewEntity(Type TForm, Type TEntity, DigitalForm form)
    {
        if (_formUtils.TryGetValue(TForm, out var baseFormUtils))
        {
            return baseFormUtils.NewEntity(form);
        }

        return Activator.CreateInstance(TEntity) as Entity;
    }

    public static TEntity? NewEntity<TForm, TEntity, TEntityLink>(DigitalForm form)
        where TForm : BaseEntityForm<TEntity, TEntityLink, TForm>
        where TEntity : Entity, new()
        where TEntityLink: EntityLink<TEntity>, new()
    {
        return (TEntity?) NewEntity(typeof(TForm), typeof(TEntity), form);
    }
    
    /// <summary>
    /// Does nothing when no utils are registered for the form type.
    /// </summary>
    public static void OnSave(Type TForm, IDigitalFormInstance form, Entity entity)
    {
        if (_formUtils.TryGetValue(TForm, out var utils))
        {
            utils.OnSave(form, entity);
        }
    }
    
    public static void OnSave<TForm, TEntity, TEntityLink>(TForm form, TEntity entity)
        where TForm : BaseEntityForm<TEntity, TEntityLink, TForm>
        where TEntity : Entity, new()
        where TEntityLink: EntityLink<TEntity>, new()
    {
        OnSave(typeof(TForm), form, entity);
    }
    
    public static IColumns? RequiredEntityColumns(Type TForm)
    {
        if (_formUtils.TryGetValue(TForm, out var baseFormUtils))
        {
            return baseFormUtils.RequiredEntityColumns();
        }

        return null;
    }
    
    public static Columns<TEntity>? RequiredEntityColumns<TForm, TEntity, TEntityLink>()
        where TForm : BaseEntityForm<TEntity, TEntityLink, TForm>
        where TEntity : Entity, new()
        where TEntityLink: EntityLink<TEntity>, new()
    {
        // The cast gives null when the registered columns are not Columns<TEntity>, as well as
        // when nothing is registered.
        return RequiredEntityColumns(typeof(TForm)) as Columns<TEntity>;
    }

    /// <summary>
    /// Provides the entity type that the form relates to via the 'AppliesTo' property
    /// </summary>
    public static Type? FormEntityType(DigitalForm form)
    {
        return FormEntityType(form.AppliesTo);
    }
    
    /// <summary>
    /// Provides the entity type that the form relates to via the name of that type
    /// </summary>
    public static Type? FormEntityType(string appliesTo)
    {
        // Matches the short type Name, case-sensitively, and takes the first match, so entities in
        // different namespaces that share a name are ambiguous.
        return CoreUtils.Entities.FirstOrDefault(x => string.Equals(x.Name, appliesTo));
    }

    /// <summary>
    /// Throws, rather than returning null, when the form does not implement
    /// IDigitalFormInstance&lt;&gt;.
    /// </summary>
    public static Type? FormEntityLinkType(Type TForm)
    {
        return CoreUtils.GetInterfaceDefinition(TForm, typeof(IDigitalFormInstance<>))
                             ?.GenericTypeArguments[0] ?? throw new Exception("Form does not implement IDigitalFormInstance<>");
    }

    /// <summary>
    /// Provides the entity type that the form relates to via its IEntityLink interface
    /// </summary>
    public static Type? FormEntityType(Type TForm)
    {
        var linkType = FormEntityLinkType(TForm);
        // Throws if the link type does not implement IEntityLink<>.
        return CoreUtils.GetInterfaceDefinition(linkType!, typeof(IEntityLink<>))!.GenericTypeArguments[0];
    }
    
    /// <summary>
    /// Columns are built in order: the entity's lookup columns, then each variable's bound
    /// property, then the form's extra columns. An empty property name is skipped.
    /// </summary>
    public static IColumns? RequiredEntityColumns(Type TForm, Type TEntity, IEnumerable<DigitalFormVariable> variables)
    {
        // Start off with the required columns for the class
        var columns = LookupFactory.RequiredColumns(TEntity);
        
        // Add in any columns that the form needs
        foreach (var variable in variables)
        {
            var property = variable.GetProperties().Property;
            if (!property.IsNullOrWhiteSpace())
            {
                columns.Add(property);
            }
        }

        // Additional required columns for the form
        var required = RequiredEntityColumns(TForm);
        if (required != null)
        {
            foreach (var column in required)
            {
                columns.Add(column);
            }
        }

        return columns;
    }
    
    public static Columns<TEntity>? EntityColumns<TForm, TEntity, TEntityLink>(IEnumerable<DigitalFormVariable> variables)
        where TForm : IDigitalFormInstance<TEntityLink>
        where TEntity : Entity, new()
        where TEntityLink : EntityLink<TEntity>
    {
        // Null when the built column set is not a Columns<TEntity>.
        return RequiredEntityColumns(typeof(TForm), typeof(TEntity), variables) as Columns<TEntity>;
    }

    
}
