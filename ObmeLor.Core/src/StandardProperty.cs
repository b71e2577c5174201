/*
 * Describes one property of an entity class, identified by class type and member name, and answers
 * questions about it by reflection: its type flags and whether it is calculated, stored,
 * serialized or obsolete. Several answers walk the Parent chain, so a nested property inherits its
 * ancestors' attributes. Getter and setter delegates are built lazily and dropped when Class or
 * Name changes. A decimal ordering key is rebuilt from the Sequence values along the Parent chain
 * whenever Sequence or Parent is set.
 */
using System;
using System.Linq.Expressions;
using System.Reflection;

namespace ObmeLor.Core
{
    public class StandardProperty: IProperty
    {
        public Type _class;        
        private bool _checkedExpressions = false;
        private Func<object, object> _getter;
        private Func<object, object> _nullSafeGetter;
        private string _name = "";
        private Action<object, object> _setter;
            
        public StandardProperty()
        {
            Editor = new NullEditor();
            HasEditor = false;
        }

        public string Class
        {
            get => _class.EntityName();
            set
            {
                // Resolving the class by entity name invalidates delegates built for the previous
                // class.
                _class = CoreUtils.GetEntity(value);
                ClearExpressions();
            }
        }

        public Type ClassType
        {
            get => _class;
            // Null falls back to object.
            set => _class = value ?? typeof(object);
        }

        public string Name
        {
            get => _name;
            set
            {
                _name = value;
                ClearExpressions();
            }
        }

        public string Type
        {
            get => _type;
            set
            {
                // A name that resolves to nothing, or whose lookup throws, becomes object;
                // PropertyType then rewrites _type, so reading Type back gives the resolved type's
                // entity name rather than the input.
                Type type;
                try
                {
                    type = CoreUtils.GetEntityOrNull(value) ?? typeof(object);
                }
                catch
                {
                    type = typeof(object);
                }

                PropertyType = type;
            }
        }

        public Type PropertyType
        {
            get => _propertyType;
            set
            {
                _propertyType = value;
                _type = value.EntityName();
                IsEntityLink = _propertyType.HasInterface(typeof(IEntityLink));
                IsEnclosedEntity = _propertyType.HasInterface(typeof(IEnclosedEntity));
                IsParent = IsEnclosedEntity || IsEntityLink;
            }
        }

        public PropertyInfo Property { get; set; }

        public BaseEditor Editor { get; set; }

        public bool HasEditor { get; set; }
        public string _type = "";
        public Type _propertyType = typeof(object);
        
        private long _sequence = 0;
        private decimal _propertySequence;

        public string Caption { get; set; }
        public string Comment { get; set; }

        public long Sequence
        {
            get => _sequence;
            set
            {
                _sequence = value;
                _propertySequence = CalculatePropertySequence();
            }
        }

        [NullEditor] public string Page { get; set; }

        public bool Required { get; set; }

        public LoggablePropertyAttribute Loggable { get; set; }

        public IProperty Parent
        {
            get => _parent;
            set
            {
                _parent = value;
                _propertySequence = CalculatePropertySequence();
            }
        }

        public bool IsEntityLink { get; set; }
        public bool IsEnclosedEntity { get; set; }

        public bool IsParent { get; set; }

        private IProperty _parent;
        private bool? _calculated = null;
        /// <summary>
        /// Evaluated once and cached in _calculated. It is true for an aggregate, formula, complex
        /// formula, condition or child-entity attribute, or when GetParent finds a calculated
        /// parent, so it does not follow later changes to Property or Parent.
        /// </summary>
        public bool IsCalculated => (_calculated ??= (Property.GetCustomAttribute<AggregateAttribute>() != null ||
                                                       Property.GetCustomAttribute<ComplexFormulaAttribute>() !=
                                                       null ||
                                                       Property.GetCustomAttribute<FormulaAttribute>() != null ||
                                                       Property.GetCustomAttribute<ConditionAttribute>() != null ||
                                                       Property.GetCustomAttribute<ChildEntityAttribute>() != null ||
                                                       this.GetParent(prop => prop.IsCalculated) != null));
        
        /// <summary>
        /// Walks upward: a DoNotPersist on this property or any StandardProperty ancestor makes it
        /// false, and reaching a null or non-StandardProperty parent ends the walk with true.
        /// </summary>
        private bool IsPropertyPersistable(StandardProperty prop)
        {
            if (prop == null) return true;
            if (prop.Property.GetCustomAttribute<DoNotPersist>() != null) return false;
            return IsPropertyPersistable(prop.Parent as StandardProperty);
        }

        /// <summary>
        /// Same walk as persistence, keyed on DoNotSerialize.
        /// </summary>
        private bool IsPropertySerializable(StandardProperty prop)
        {
            if (prop == null) return true;
            if (prop.Property.GetCustomAttribute<DoNotSerialize>() != null) return false;
            return IsPropertySerializable(prop.Parent as StandardProperty);
        }

        /// <summary>
        /// Same walk, but the default is false and any ObsoleteAttribute up the chain makes it
        /// true.
        /// </summary>
        private bool IsPropertyObsolete(StandardProperty prop)
        {
            if (prop == null) return false;
            if (prop.Property.GetCustomAttribute<System.ObsoleteAttribute>() != null) return true;
            return IsPropertyObsolete(prop.Parent as StandardProperty);
        }

        /// <summary>
        /// Finds the nearest ObsoletePropertyAttribute up the chain and rebuilds the path below it:
        /// if parent A, which has no parent, is marked with replacement New, its child B yields
        /// New.B. A marked property that has a parent prefixes the replacement with the parent's
        /// ToString, Class.Name. The result is null when no ancestor is marked.
        /// </summary>
        private string GetObsoleteReplacementProperty(StandardProperty prop)
        {
            if (prop == null) return null;
            var obsolete = prop.Property.GetCustomAttribute<ObsoletePropertyAttribute>();
            if (obsolete != null) return prop.Parent != null? $"{prop.Parent}.{obsolete.ReplacementProperty}" : obsolete.ReplacementProperty;
            var parent = GetObsoleteReplacementProperty(prop.Parent as StandardProperty);
            return parent != null? parent + "." + prop.Property.Name : null;
        }


        public bool IsPersistable => IsPropertyPersistable(this);
            
        public bool IsSerializable => IsPropertySerializable(this);
            
        public bool IsObsolete => IsPropertyObsolete(this);
        
        public string ObsoleteReplacementProperty => GetObsoleteReplacementProperty(this);
            
            
        /// <summary>
        /// Cache for IsDBColumn, filled on first read and never reset.
        /// </summary>
        private bool? _dbColumn;

        /// <summary>
        /// A stored column must be writable (here or where a getter-only override's base declares it),
        /// persistable and not calculated; under an entity link only the link's own ID is stored, and
        /// only when the link itself is not nested inside another link.
        /// </summary>
        public bool IsDBColumn => _dbColumn ??= !IsCalculated && IsPersistable &&
                                           (Property.CanWrite || Property.GetMethod?.GetBaseDefinition().DeclaringType?.GetProperty(Property.Name)?.CanWrite == true) && 
                                           (!this.HasParentEntityLink() || (Parent?.HasParentEntityLink() != true &&
                                                                     Property.Name == nameof(Entity.ID)));

        public TAttribute GetAttribute<TAttribute>() where TAttribute : Attribute
        {
            return Property.GetCustomAttribute<TAttribute>();
        }

        public Expression Expression()
        {
            return CoreUtils.CreateMemberExpression(_class, Name);
        }

        /// <summary>
        ///     Gets the <see cref="Func{T,TResult}" /> used to retrieve the value.
        /// </summary>
        public Func<object, object> Getter()
        {
            // CheckExpressions builds the getter and setter together, once per Class or Name
            // change. If building fails, the delegate stays null and is not retried, while a
            // missing class or name leaves the check undone, so the next call tries again.
            if (_getter == null) CheckExpressions();
            return _getter;
        }
        
        Func<object, object> IProperty.NullSafeGetter()
        {
            if (_nullSafeGetter == null)
            {
                // Built with the null-safe flag and cached apart from the plain getter; Class or
                // Name changes do not clear it.
                _nullSafeGetter = Expressions.Getter(_class, _name, true);
            }
            return _nullSafeGetter;
        }

        /// <summary>
        ///     True if this property can actually be set
        /// </summary>
        public bool HasSetter => _setter != null || Property.CanWrite;

        /// <summary>
        ///     Gets the <see cref="Action{TEntity,TValue}" /> used to set the value
        /// </summary>
        public Action<object,object> Setter()
        {
            if (_setter == null) CheckExpressions();
            return _setter;
        }

        public decimal PropertySequence()
        {
            return _propertySequence;
        }

        /// <summary>
        /// Folds the chain from this property upward: each step divides the running value by 1000
        /// and adds the current Sequence. A child with Sequence 5 under a root with Sequence 2
        /// gives 5, then 2 + 5/1000 = 2.005, so siblings sort within their parent; a grandchild
        /// with Sequence 7 under those gives 2.005007.
        /// </summary>
        private decimal CalculatePropertySequence()
        {
            decimal result = 0.0M;
            IProperty current = this;
            while (current != null)
            {
                result = current.Sequence + result / 1000.0M;
                current = current.Parent;
            }
            return result;
        }

        public override string ToString()
        {
            return $"{Class}.{Name}";
        }

        private void ClearExpressions()
        {
            // Resetting the flag makes the next Getter or Setter call rebuild both delegates.
            _checkedExpressions = false;
            _getter = null;
            _setter = null;
        }
        
        private void CheckExpressions()
        {
            if (_checkedExpressions)
                return;
            if (_class == null)
                return;
            if (string.IsNullOrEmpty(_name))
                return;
            try
            {
                _getter = Expressions.Getter(_class, _name, false);
            }
            catch (Exception ex)
            {
                // A failed getter is logged and left null, and the setter is still attempted.
                Logger.Send(LogType.Error, "", $"*** Unknown Error: {ex.Message}\n{ex.StackTrace}");
            }

            try
            {
                _setter = Expressions.Setter(_class, _name, (Type)null);
            }
            catch (Exception ex)
            {
                Logger.Send(LogType.Error, "", $"*** Unknown Error: {ex.Message}\n{ex.StackTrace}");
            }

            _checkedExpressions = true;
        }
    }
}
