using System;
using System.Linq.Expressions;

namespace ObmeLor.Core
{
    /// <summary>
    /// Describes one property of an entity class: how it is displayed and edited, and how it is
    /// read and written at run time.
    /// </summary>
    public interface IProperty
    {
        string Class { get; set; }

        /// <summary>
        ///     Property Name
        /// </summary>
        string Name { get; set; }

        /// <summary>
        ///     Property Type name
        /// </summary>
        string Type { get; set; }

        /// <summary>
        ///     Actual .Net Type
        /// </summary>
        Type PropertyType { get; set; }
        
        /// <summary>
        ///     Which Tab do we display on
        /// </summary>
        string Page { get; set; }

        bool HasEditor { get; set; }

        /// <summary>
        ///     BaseEditor for this control - Can be null.
        /// </summary>
        BaseEditor Editor { get; set; }

        /// <summary>
        ///     Which Sequence Number within the Tab do we display at.
        /// </summary>
        long Sequence { get; set; }

        /// <summary>
        /// Free-text note attached to the property.
        /// </summary>
        string Comment { get; set; }

        string Caption { get; set; }

        /// <summary>
        /// Read-only flags. Unlike most members they cannot be assigned through this interface.
        /// </summary>
        bool IsCalculated { get; }

        bool IsPersistable { get; }
        
        bool IsSerializable { get; }

        bool IsObsolete { get; }

        /// <summary>
        ///     Returns whether or not the property is an actual DB Column.
        /// </summary>
        bool IsDBColumn { get; }

        Type ClassType { get; set; }

        bool Required { get; set; }

        LoggablePropertyAttribute Loggable { get; set; }

        /// <summary>
        ///     Parent to this Property
        /// </summary>
        IProperty Parent { get; set; }

        /// <summary>
        /// Describe how the property relates to other entities. An implementation sets these.
        /// </summary>
        bool IsEntityLink { get; set; }
        bool IsEnclosedEntity { get; set; }
        bool IsParent { get; set; }

        /// <summary>
        /// Expression form of the property access, for callers that build queries from it.
        /// </summary>
        Expression Expression();
        Func<object, object> Getter();

        /// <summary>
        /// Default implementation that simply delegates to Getter(). Being internal, it is callable
        /// only from inside this assembly.
        /// </summary>
        internal Func<object, object> NullSafeGetter() => Getter();

        /// <summary>
        /// Check this before calling Setter().
        /// </summary>
        bool HasSetter { get; }
        Action<object, object> Setter();

        /// <summary>
        /// Returns the attribute of the given type on this property. Callers should allow for it
        /// being absent.
        /// </summary>
        TAttribute GetAttribute<TAttribute>() where TAttribute: Attribute;

        /// <summary>
        /// Ordering key as a decimal, alongside the whole-number Sequence.
        /// </summary>
        decimal PropertySequence();
    }
}
