/*
 * Column<T> names a property of T by a dotted path string. It looks up that property's schema
 * definition through DatabaseSchema.PropertyStrict only when first needed, and keeps the result
 * until Property is reassigned. The static Column helpers build a column either for a runtime
 * Type, through reflection on the single-string constructor, or from a property expression.
 * Sub-column and cast methods make new columns by joining or reusing the path string.
 */
using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;

namespace ObmeLor.Core;

public static class Column
{
    public static IColumn? Create(Type concrete, string property)
    {
        // Activator invokes the Column(string) constructor of Column<concrete>, so the property's
        // definition is not looked up here.
        return Activator.CreateInstance(typeof(Column<>).MakeGenericType(concrete), new object[] { property }) as IColumn;
    }
    
    public static Column<T> Create<T, TProp>(Expression<Func<T, TProp>> expression)
    {
        return new Column<T>(expression.GetFullPropertyName("."));
    }
}

public class Column<T> : IColumn
{
    
    public Type Type => PropertyDefinition.PropertyType;

    private string _property;

    public string Property
    {
        get => _property;
        set
        {
            _property = value;
            // Clearing the cached definition makes the next PropertyDefinition read look it up
            // again for the new name.
            _propertyDefinition = null;
        }
    }

    private IProperty? _propertyDefinition;

    public IProperty PropertyDefinition
    {
        get
        {
            if (_propertyDefinition == null)
            {
                // The lookup runs on first access, and the result is cached in the field.
                _propertyDefinition = DatabaseSchema.PropertyStrict(typeof(T), Property);
                
            }
            return _propertyDefinition;
        }
        set
        {
            // Setting the definition also replaces the name, so Property and PropertyDefinition
            // stay in step.
            _property = value.Name;
            _propertyDefinition = value;
        }
    }

    public bool IsEqualTo(string name)
    {
        // The comparison is exact and case-sensitive, and null or blank names never match.
        return !CoreUtils.IsNullOrWhiteSpace(name) && Property.Equals(name);
    }
    
    public bool IsEqualTo(Column<T> column)
    {
        return string.Equals(Property, column.Property);
    }

    public bool IsParentOf(string name)
    {
        // The trailing dot matters: "Customer" is a parent of "Customer.Name" but not of
        // "CustomerCode".
        return !CoreUtils.IsNullOrWhiteSpace(name) && name.StartsWith(Property + ".");
    }

    public Column(IProperty property)
    {
        _property = property.Name;
        _propertyDefinition = property;
    }
    
    public Column(Expression<Func<T, object>> expression)
    {
        _property = expression.GetFullPropertyName(".");
    }
    
    public Column(string property)
    {
        _property = property;
    }

    public Column<TNew> Cast<TNew>() where TNew: T
    {
        // Only the path string is carried over; its definition is looked up against TNew when
        // first needed.
        return new Column<TNew>(Property);
    }
    
    public Column<T> SubColumn<TSub>(Column<TSub> subColumn)
    {
        // For example, this column "Customer" with sub "Name" gives "Customer.Name", still rooted
        // at T.
        return new Column<T>(Property + "." + subColumn.Property);
    }

    public static Column<T> SubColumn<TSub>(Expression<Func<T, TSub>> super, Column<TSub> sub)
    {
        return new Column<T>(super.GetFullPropertyName(".")+"."+sub.Property);
    }

    public bool TryCast<TNew>([NotNullWhen(true)] out Column<TNew>? newColumn)
    {
        // Unlike the PropertyDefinition getter, this uses DatabaseSchema.Property, and a null
        // result makes the method return false.
        var newProperty = DatabaseSchema.Property(typeof(TNew), Property);
        if (newProperty != null)
        {
            newColumn = new Column<TNew>(newProperty);
            return true;

        }

        newColumn = null;
        return false;
    }

    public override string ToString()
    {
        return Property;
    }
}
