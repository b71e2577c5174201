/*
 * Holds the settings shared by field properties, such as a code, a description, a bound entity
 * property and several flags and expressions. Each setter compares the new value with the old one
 * and raises a change notification carrying before and after only when they differ. Subclasses
 * supply formatting, storage conversion, default-value access and display columns through the
 * abstract members. The date, double and document properties call these base load and save methods
 * before handling their own Format or FileMask. When Property changes to a blank value,
 * ReadOnlyProperty is cleared.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObmeLor.Core
{
    public abstract class DFLayoutFieldProperties : DFLayoutObject
    {

        /// <summary>
        /// Supplies the choices for the Property combo editor, and only the first item is examined.
        /// When that item is a DigitalForm whose entity type can be found, each property of that
        /// type in DatabaseSchema is added with its name as both value and text. Null or empty
        /// items, a different first item, or no entity type give an empty list.
        /// </summary>
        private class PropertyLookupGenerator : LookupGenerator<object>
        {
            public PropertyLookupGenerator(object[] items) : base(items)
            {
            }

            protected override void DoGenerateLookups()
            {
                if (Items?.FirstOrDefault() is DigitalForm form)
                {
                    var type = DFUtils.FormEntityType(form);
                    if (type != null)
                    {
                        foreach (var property in DatabaseSchema.Properties(type))
                            AddValue(property.Name, property.Name);
                    }
                }
            }
        }

        private string _code;
        /// <summary>
        /// ValidChars allows only ASCII letters, digits and underscore, so a code like Order_Qty2
        /// passes but one containing a space or hyphen does not.
        /// </summary>
        [EditorSequence(-999)]
        [CodeEditor(Editable = Editable.Enabled, ValidChars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz_0123456789")]
        public string Code
        {
            get => _code;
            set
            {
                if (!string.Equals(_code, value, StringComparison.Ordinal))
                {
                    var before = Code;
                    _code = value;
                    var after = Code;
                    OnPropertyChanged(nameof(Code), before, after);
                }
            }
        }

        private string _description;
        [EditorSequence(-998)]
        [TextBoxEditor()]
        public string Description
        {
            get => _description;
            set
            {
                if (!string.Equals(_description, value, StringComparison.Ordinal))
                {
                    var before = Description;
                    _description = value;
                    var after = Description;
                    OnPropertyChanged(nameof(Description), before, after);
                }
            }
        }
        private string _property;
        /// <summary>
        /// Names the entity property this field is bound to; the lookup offers names only when the
        /// editor's first item is a form with a resolvable entity type.
        /// </summary>
        [EditorSequence(-997)]
        [ComboLookupEditor(typeof(PropertyLookupGenerator))]
        public string Property
        {
            get => _property;
            set
            {
                if (!string.Equals(_property, value, StringComparison.Ordinal))
                {
                    var before = Property;
                    _property = value;
                    var after = Property;
                    OnPropertyChanged(nameof(Property), before, after);
                }
            }
        }

        private bool _readOnlyProperty;
        /// <summary>
        /// Meaningful only with a bound Property: DoPropertyChanged sets it back to false whenever
        /// Property is changed to a blank value.
        /// </summary>
        [Caption("Read Only?")]
        [EditorSequence(-997)]
        [CheckBoxEditor()]
        public bool ReadOnlyProperty
        {
            get => _readOnlyProperty;
            set
            {
                if (_readOnlyProperty != value)
                {
                    var before = ReadOnlyProperty;
                    _readOnlyProperty = value;
                    var after = ReadOnlyProperty;
                    OnPropertyChanged(nameof(ReadOnlyProperty), before, after);
                }
            }
        }

        private bool _required;
        [CheckBoxEditor()]
        [EditorSequence(4)]
        public bool Required
        {
            get => _required;
            set
            {
                if (_required != value)
                {
                    var before = Required;
                    _required = value;
                    var after = Required;
                    OnPropertyChanged(nameof(Required), before, after);
                }
            }
        }

        private bool _secure;
        [CheckBoxEditor()]
        [EditorSequence(5)]
        public bool Secure
        {
            get => _secure;
            set
            {
                if (_secure != value)
                {
                    var before = Secure;
                    _secure = value;
                    var after = Secure;
                    OnPropertyChanged(nameof(Secure), before, after);
                }
            }
        }

        private bool _retain;
        [CheckBoxEditor()]
        [EditorSequence(6)]
        public bool Retain
        {
            get => _retain;
            set
            {
                if (_retain != value)
                {
                    var before = Retain;
                    _retain = value;
                    var after = Retain;
                    OnPropertyChanged(nameof(Retain), before, after);
                }
            }
        }

        private bool _hidden;
        [CheckBoxEditor()]
        [EditorSequence(7)]
        public bool Hidden
        {
            get => _hidden;
            set
            {
                if (_hidden != value)
                {
                    var before = Hidden;
                    _hidden = value;
                    var after = Hidden;
                    OnPropertyChanged(nameof(Hidden), before, after);
                }
            }
        }

        private string _expression;
        [ExpressionEditor()]
        [EditorSequence(8)]
        public string Expression
        {
            get => _expression;
            set
            {
                if (!string.Equals(_expression, value, StringComparison.Ordinal))
                {
                    var before = Expression;
                    _expression = value;
                    var after = Expression;
                    OnPropertyChanged(nameof(Expression), before, after);
                }
            }
        }
        
        private string _colourExpression;
        [Comment("Expression for the background colour of editor.")]
        [ExpressionEditor(ToolTip = "Evalutes to either a hex code (#RRGGBB or #AARRGGBB) or a colour name (like 'Red' or 'Yellow'), which sets the background colour for this variable.")]
        [EditorSequence(9)]
        public string ColourExpression
        {
            get => _colourExpression;
            set
            {
                if (!string.Equals(_colourExpression, value, StringComparison.Ordinal))
                {
                    var before = ColourExpression;
                    _colourExpression = value;
                    var after = ColourExpression;
                    OnPropertyChanged(nameof(ColourExpression), before, after);
                }
            }
        }
        

        /// <summary>
        /// The object-typed members below let callers handle a field without knowing its value
        /// type. They cover formatting for display, storage in both directions, resolving a value
        /// against the default, and reading or writing the default.
        /// </summary>
        public abstract string FormatValue(object value);
        public abstract void Serialize(DFSaveStorageEntry entry, object value);
        public abstract object Deserialize(DFLoadStorageEntry entry);

        public abstract object GetValue(object value);

        public abstract IEnumerable<CoreColumn> GetDisplayColumns();

        public abstract IEnumerable<KeyValuePair<string, object>> GetDisplayValues(object value);

        /// <summary>
        /// Unlike the display members, these extra columns and values are optional and yield
        /// nothing unless a subclass overrides them.
        /// </summary>
        public virtual IEnumerable<CoreColumn> GetAdditionalColumns() => Enumerable.Empty<CoreColumn>();
        
        public virtual IEnumerable<KeyValuePair<string, object>> GetAdditionalValues(object value) => Enumerable.Empty<KeyValuePair<string, object>>();
        
        public abstract object GetDefaultValue();
        public abstract void SetDefaultValue(object value);
        

        /// <summary>
        /// Each key is read with its own fallback for when it is absent: a missing ReadOnlyProperty
        /// reads as true, while the other flags read as false. Property is read before
        /// ReadOnlyProperty. So even if a blank Property clears the flag on the way, the stored
        /// flag, or true when absent, is what remains.
        /// </summary>
        protected override void LoadProperties()
        {

            Description = GetProperty(nameof(Description), "");
            Property = GetProperty(nameof(Property), "");
            ReadOnlyProperty = GetProperty(nameof(ReadOnlyProperty), true);
            Required = GetProperty(nameof(Required), false);
            Secure = GetProperty(nameof(Secure), false);
            Retain = GetProperty(nameof(Retain), false);
            Expression = GetProperty(nameof(Expression), "");
            ColourExpression = GetProperty(nameof(ColourExpression), "");
        }

        /// <summary>
        /// Writes exactly the keys that LoadProperties reads.
        /// </summary>
        protected override void SaveProperties()
        {
            SetProperty(nameof(Description), Description);
            SetProperty(nameof(Property), Property);
            SetProperty(nameof(ReadOnlyProperty), ReadOnlyProperty);
            SetProperty(nameof(Required), Required);
            SetProperty(nameof(Secure), Secure);
            SetProperty(nameof(Retain), Retain);
            SetProperty(nameof(Expression), Expression);
            SetProperty(nameof(ColourExpression), ColourExpression);
        }

        /// <summary>
        /// Runs the base handling first and then keeps an unbound field from being read-only.
        /// Setting Property to null, empty or whitespace sets ReadOnlyProperty to false, and that
        /// setter raises its own notification if the flag was true.
        /// </summary>
        protected override void DoPropertyChanged(string name, object before, object after)
        {
            base.DoPropertyChanged(name, before, after);
            if(name == nameof(Property) && Property.IsNullOrWhiteSpace())
            {
                ReadOnlyProperty = false;
            }
        }
    }
}
