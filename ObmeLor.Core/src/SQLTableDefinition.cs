/*
 * Turns an entity type into a tree of table definitions. The tree holds flat field lists and child
 * joins built by reflection over persisted properties. Load must be called to fill it and assign
 * TableNumber. Enclosed entities are flattened into the current table with dotted names. Entity
 * links add a foreign key field and may start a child table. tableNumber is passed by ref, so
 * tables are numbered depth-first across the whole tree: root 0, its first join 1, that join's own
 * join 2, and the next root-level join 3.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace ObmeLor.Core;

public class SQLTableDefinition
{
    public Type Type
    {
        get;
        private set;
    }

    public int TableNumber
    {
        get;
        private set;
    }

    public string TableName
    {
        get;
        private set;
    }

    public string LinkName
    {
        get;
        set;
    }

    public SQLTableDefinition Parent
    {
        get;
        private set;
    }

    public List<SQLFieldDefinition> Fields
    {
        get;
        private set;
    }

    public List<SQLTableDefinition> Joins
    {
        get;
        private set;
    }

    public override string ToString()
    {
        return TableName ?? "";
    }

    public SQLTableDefinition(Type type, SQLTableDefinition parent)
    {
        Type = type;
        LinkName = "";
        Parent = parent;
        // Only the last segment of the entity name is kept, such as "Customer" from
        // "A.B.Customer".
        TableName = CoreUtils.EntityName(type).Split('.').Last();
        Fields = new List<SQLFieldDefinition>();
        Joins = new List<SQLTableDefinition>();
    }

    private IEnumerable<PropertyInfo> PropertyList(Type type, Func<PropertyInfo, bool> predicate)
    {
        // Leaves out properties marked DoNotPersist or DoNotSerialize, UserProperties, aggregates,
        // complex formulas and conditions. The caller's predicate is then applied.
        return CoreUtils.PropertyList(type, x => x.GetCustomAttribute<DoNotPersist>() == null 
                                              && x.GetCustomAttribute<DoNotSerialize>() == null 
                                              && x.PropertyType != typeof(UserProperties) 
                                              && x.GetCustomAttribute<AggregateAttribute>() == null
                                              && x.GetCustomAttribute<ComplexFormulaAttribute>() == null
                                              && x.GetCustomAttribute<ConditionAttribute>() == null).Values.Where(x => predicate.Invoke(x));
    }

    private void LoadEnclosedEntity(PropertyInfo enclosedentity, string prefix, ref int tableNumber)
    {
        foreach (PropertyInfo prop in  PropertyList(enclosedentity.PropertyType, x => true))
        {
            if (prop.PropertyType.GetInterfaces().Contains(typeof(IEnclosedEntity)))
            {
                // Nested enclosed entities extend the dotted prefix, such as "Address.Geo.Lat",
                // and all of them land in this same table.
                LoadEnclosedEntity(prop, prefix + "." + prop.Name, ref tableNumber);
            }
            else if (prop.PropertyType.GetInterfaces().Contains(typeof(IEntityLink)))
            {
                LoadEntityLink(prop, prefix + "." + prop.Name, ref tableNumber);
            }
            else
            {
                Fields.Add(new SQLFieldDefinition(this, prefix + "." + prop.Name, prop.GetCustomAttribute<FormulaAttribute>()));
            }
        }
    }

    private void LoadEntityLink(PropertyInfo entitylink, string prefix, ref int tableNumber)
    {
        // g is the type argument of IEntityLink<>. When the link type does not implement that
        // generic interface, nothing at all is added.
        var g = entitylink.PropertyType.GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEntityLink<>))?.GenericTypeArguments[0];
        if (g != null)
        {
            // The foreign key column is named from the full prefix, so the prefix of an
            // enclosing entity is included here.
            Fields.Add(new SQLFieldDefinition(this, prefix + ".ID", null));
            // A child table is created only when the link carries persisted properties other than
            // ID. A link holding just ID yields only the key field.
            if (PropertyList(entitylink.PropertyType, x => !string.Equals(x.Name, @"ID")).Any() )
            {
                // The child is typed and named after g, but its fields are loaded from the link
                // type's own properties.
                SQLTableDefinition table = new(g, this) {LinkName = prefix};
                // The counter is incremented before the child's Load, so the child gets the next
                // number and its own joins continue from there.
                tableNumber++;
                table.Load(entitylink.PropertyType, ref tableNumber);
                Joins.Add(table);
            }
        }
    }

    public void Load(Type type, ref int tableNumber)
    {
        TableNumber = tableNumber;



        foreach (PropertyInfo prop in PropertyList(type, x => true))
        {
            if (prop.PropertyType.GetInterfaces().Contains(typeof(IEnclosedEntity)))
            {
                LoadEnclosedEntity(prop, prop.Name, ref tableNumber);
            }
            else if (prop.PropertyType.GetInterfaces().Contains(typeof(IEntityLink)))
            {
                LoadEntityLink(prop, prop.Name, ref tableNumber);
            }
            else
            {
                LoadField(prop);
            }
        }
    }

    private void LoadField(PropertyInfo prop)
    {
        var formula = prop.GetCustomAttribute<FormulaAttribute>();
        
        Fields.Add(new SQLFieldDefinition(this, prop.Name, formula));
    }


}
