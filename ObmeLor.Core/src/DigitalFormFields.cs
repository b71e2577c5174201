/*
 * Holds the typed property classes behind digital form layout fields. Each one pairs a resolved
 * value type, TValue, with a stored form, TSerialized, that can record an absent or richer answer.
 * The generic base seals the object-typed members it overrides, checks the incoming value against
 * TSerialized, and passes matches to typed abstract or virtual overloads; values of any other type
 * get empty, null or no-op results. Subclasses call the base Load and Save first and then read or
 * write their own named keys. The lookup, integer and other fields build display columns and
 * display values in matching order, naming extra columns Code plus a dot suffix.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace ObmeLor.Core
{
    /// <summary>
    /// TValue is what GetValue resolves to and what Default holds. TSerialized is what the storage
    /// entry and display code handle, for example int? for an integer field so that a missing
    /// answer stays null.
    /// </summary>
    public abstract class DFLayoutFieldProperties<TValue, TSerialized> : DFLayoutFieldProperties,
        IDFLayoutFieldProperties<TValue>
    {
        
        /// <summary>
        /// Default is abstract, so this assignment runs the subclass setter before the subclass
        /// constructor body has run; subclass field initializers have already run at this point.
        /// </summary>
        public DFLayoutFieldProperties()
        {
            Default = default;
        }
        
        [EditorSequence(-995)]
        public abstract TValue Default { get; set; }

        /// <summary>
        /// The base keys are loaded first. "Default" then falls back to default(TValue) when it has
        /// no stored value, so 0 for int and null for reference types.
        /// </summary>
        protected override void LoadProperties()
        {
            base.LoadProperties();
            Default = GetProperty("Default", default(TValue));
        }

        protected override void SaveProperties()
        {
            base.SaveProperties();
            SetProperty("Default", Default);
        }

        public abstract void SerializeValue(DFSaveStorageEntry entry, TSerialized value);

        /// <summary>
        /// A value that is not a TSerialized writes nothing to the entry. A null value also writes
        /// nothing, because a pattern test never matches null, even for int?.
        /// </summary>
        public override sealed void Serialize(DFSaveStorageEntry entry, object value)
        {
            if (value is TSerialized t)
                SerializeValue(entry, t);
        }

        public abstract TSerialized DeserializeValue(DFLoadStorageEntry entry);

        /// <summary>
        /// The typed result is boxed, so an int? null from the integer field comes back as a plain
        /// null.
        /// </summary>
        public override sealed object Deserialize(DFLoadStorageEntry entry)
        {
            return DeserializeValue(entry);
        }
        
        public abstract string FormatValue(TSerialized value);

        /// <summary>
        /// A value of the wrong type, or null, formats as an empty string without reaching the
        /// typed overload.
        /// </summary>
        public override sealed string FormatValue(object value)
        {
            if (value is TSerialized t)
                return FormatValue(t);
            return "";
        }

        public abstract TValue GetValue(TSerialized value);

        /// <summary>
        /// A null value returns null here, so the typed overload's fallback to Default is only
        /// reached for a matching, non-null value.
        /// </summary>
        public override sealed object GetValue(object value)
        {
            if (value is TSerialized t)
                return GetValue(t);
            return null;
        }

        public override sealed IEnumerable<KeyValuePair<string, object>> GetAdditionalValues(object value)
        {
            if (value is TSerialized t)
                return GetAdditionalValues(t);
            return Enumerable.Empty<KeyValuePair<string, object>>();
        }

        /// <summary>
        /// Adds no extra pairs by default. Lookup fields override this to add one pair per listed
        /// entity property.
        /// </summary>
        public virtual IEnumerable<KeyValuePair<string, object>> GetAdditionalValues(TSerialized value)
        {
            return Enumerable.Empty<KeyValuePair<string, object>>();
        }

        /// <summary>
        /// The first column, named Code and typed TValue, lines up with the first pair yielded by
        /// GetDisplayValues. Any additional columns follow in the same order as
        /// GetAdditionalValues.
        /// </summary>
        public override IEnumerable<CoreColumn> GetDisplayColumns()
        {
            yield return new CoreColumn { ColumnName = Code, DataType = typeof(TValue) };
            foreach (var additional in GetAdditionalColumns())
                yield return additional;
        }

        public override sealed IEnumerable<KeyValuePair<string, object>> GetDisplayValues(object value)
        {
            if (value is TSerialized t)
                return GetDisplayValues(t);
            return Enumerable.Empty<KeyValuePair<string, object>>();
        }

        /// <summary>
        /// The pair under Code carries the serialized value as given, not the result of GetValue.
        /// So for an integer field it is an int?, not the Default fallback.
        /// </summary>
        public virtual IEnumerable<KeyValuePair<string, object>> GetDisplayValues(TSerialized value)
        {
            yield return new KeyValuePair<string, object>(Code, value);
            foreach (var additional in GetAdditionalValues(value))
                yield return additional;
        }

        public override sealed object GetDefaultValue()
        {
            return Default;
        }

        /// <summary>
        /// Only an exact TValue is accepted. For an int field, a boxed long 5 fails the pattern and
        /// Default stays unchanged.
        /// </summary>
        public override sealed void SetDefaultValue(object value)
        {
            if (value is TValue t)
                Default = t;
        }
    }
    
    [Caption("Integer")]
    public class DFLayoutIntegerField : DFLayoutField<DFLayoutIntegerFieldProperties>, IDFLayoutFormField
    {
        
    }

    /// <summary>
    /// Uses int? as the stored form so that an unanswered field stays null, and GetValue then
    /// substitutes Default.
    /// </summary>
    public class DFLayoutIntegerFieldProperties : DFLayoutFieldProperties<int, int?>
    {

        public DFLayoutIntegerFieldProperties()
        {
            // An empty Format means FormatValue uses the plain "{0}" pattern.
            Format = "";
        }
        
        
        int _Default;

        [EditorSequence(-995)]
        [IntegerEditor]
        public override int Default { get => _Default; set => SetProperty(ref _Default, value); }
        
        string _Format;

        public string Format { get => _Format; set => SetProperty(ref _Format, value); }
        
        public override string FormatValue(int? value)
        {
            // With Format "N2" and value 1234, the pattern is "{0:N2}", giving 1,234.00 in the
            // current culture. A null value formats as an empty string.
            return string.Format("{0" + (string.IsNullOrWhiteSpace(Format) ? "" : ":" + Format) + "}", value);
        }

        public override int GetValue(int? value)
        {
            // An unanswered value (null) resolves to the configured Default.
            return value ?? Default;
        }

        public override void SerializeValue(DFSaveStorageEntry entry, int? value)
        {
            // A null answer leaves the entry unset instead of storing null.
            if (value.HasValue)
                entry.SetValue(value);
        }

        /// <summary>
        /// Reads the stored object and tries three routes in order: null gives null, then any type
        /// CoreUtils.IsNumeric accepts, then a string parse.
        /// </summary>
        public override int? DeserializeValue(DFLoadStorageEntry entry)
        {
            var value = entry.GetValue();

            if (value == null)
                return null;
            // Convert.ToInt32 rounds fractional values to the nearest even integer, so 2.5 becomes
            // 2. It throws OverflowException for values outside the int range.
            if (CoreUtils.IsNumeric(value.GetType()))
                return Convert.ToInt32(value);
            // For non-string values, `as string` gives null and TryParse fails, so anything
            // unconvertible returns null. For example, "42" gives 42 and "4.2" gives null.
            if (int.TryParse(value as string, out var result))
                return result;
            
            return null;
        }

        protected override void LoadProperties()
        {
            base.LoadProperties();
            // Falls back to the current Format, which the constructor set to "".
            Format = GetProperty<string>("Format", Format);
        }

        protected override void SaveProperties()
        {
            base.SaveProperties();
            SetProperty("Format", Format);
        }
    }
    
    [Caption("Lookup")]
    public class DFLayoutLookupField : DFLayoutField<DFLayoutLookupFieldProperties>, IDFLayoutFormField
    {
        
    }

    /// <summary>
    /// A lookup answer is stored as a DFLayoutLookupValue carrying Text, ID and a Values map.
    /// GetValue reduces it to the ID Guid.
    /// </summary>
    public class DFLayoutLookupFieldProperties : DFLayoutFieldProperties<Guid, DFLayoutLookupValue>
    {
        public DFLayoutLookupFieldProperties()
        {
            DisplayType = DFLayoutLookupDisplayType.Button;
        }

        private Guid _Default;

        [EditorSequence(-995)]
        [NullEditor]
        public override Guid Default
        {
            get => _Default;
            set => SetProperty(ref _Default, value);
        }

        /// <summary>
        /// Holds an entity name that CoreUtils.TryGetEntity resolves. When it does not resolve, no
        /// additional columns or values are produced, and the lookup generator offers no choices.
        /// </summary>
        private string _LookupType = "";

        [EditorSequence(100)] [ComboLookupEditor(typeof(PropertyClassLookups))]
        public string LookupType { get => _LookupType; set => SetProperty(ref _LookupType, value); }

        private string _Filter = "";

        [EditorSequence(101)]
        [FilterEditor]
        public string Filter { get => _Filter; set => SetProperty(ref _Filter, value); }
        
        /// <summary>
        /// This is a comma-joined view of AdditionalPropertiesList, and the list is what the
        /// display code reads. Setting "" yields a list holding one empty string, whose join is ""
        /// again.
        /// </summary>
        [EditorSequence(102)] [MultiLookupEditor(typeof(AdditionalPropertyLookupGenerator))]
        public string AdditionalProperties
        {
            get => string.Join(',', AdditionalPropertiesList);
            set
            {
                // Leaving early when the joined text is unchanged avoids raising a change
                // notification and rebuilding the list.
                if (string.Equals(AdditionalProperties, value, StringComparison.Ordinal))
                    return;
                var oldValue = AdditionalProperties;
                AdditionalPropertiesList = value.Split(',').ToList();
                // The notification reports the old and new joined strings, not the lists.
                OnPropertyChanged(nameof(AdditionalProperties), oldValue, AdditionalProperties);
            }
        }

        /// <summary>
        /// The list itself is not serialized. It is saved and loaded through the
        /// AdditionalProperties string in SaveProperties and LoadProperties.
        /// </summary>
        [DoNotSerialize]
        [NullEditor]
        public List<string> AdditionalPropertiesList = new();

        private DFLayoutLookupDisplayType _DisplayType;

        [EditorSequence(103)]
        [EnumLookupEditor(typeof(DFLayoutLookupDisplayType))]
        public DFLayoutLookupDisplayType DisplayType { get => _DisplayType; set => SetProperty(ref _DisplayType, value); }

        /// <summary>
        /// Builds the choices for AdditionalProperties from the entity named by the owning
        /// properties object's LookupType. It expects that object as the first item.
        /// </summary>
        private class AdditionalPropertyLookupGenerator : LookupGenerator<object>
        {
            public AdditionalPropertyLookupGenerator(object[] items) : base(items)
            {
            }

            protected override void DoGenerateLookups()
            {
                // Leaves the choices empty when there are no items, when the first item is not
                // lookup properties, or when LookupType does not resolve to an entity.
                if (Items?.FirstOrDefault() is not DFLayoutLookupFieldProperties properties)
                    return;
                if (!CoreUtils.TryGetEntity(properties.LookupType, out var type))
                    return;
                // Property names carrying DoNotSerialize are excluded. The rest are sorted so the
                // choices appear in a stable order, and each one is added with the name as both
                // value and text.
                List<string> properties2 = CoreUtils.PropertyList(type, x => x.GetCustomAttribute<DoNotSerialize>() == null).Keys.ToList();
                properties2.Sort();
                foreach (var property in properties2)
                    AddValue(property, property);
            }
        }

        
        
        public override string FormatValue(DFLayoutLookupValue value)
        {
            return value.Text;
        }

        public override Guid GetValue(DFLayoutLookupValue value)
        {
            return value.ID;
        }

        public override DFLayoutLookupValue DeserializeValue(DFLoadStorageEntry entry)
        {
            var value = new DFLayoutLookupValue();
            value.Deserialize(entry);
            return value;
        }

        public override void SerializeValue(DFSaveStorageEntry entry, DFLayoutLookupValue value)
        {
            value.Serialize(entry);
        }
        
        /// <summary>
        /// Each listed name is resolved against the entity. A name such as "Address" on a field
        /// coded "Site" gives a column "Site.Address" typed as that property, and names that do not
        /// resolve are dropped.
        /// </summary>
        public override IEnumerable<CoreColumn> GetAdditionalColumns()
        {
            if(!CoreUtils.TryGetEntity(LookupType, out var entity))
                return Enumerable.Empty<CoreColumn>();

            return AdditionalPropertiesList.Select(x =>
            {
                if (CoreUtils.TryGetProperty(entity, x, out var property))
                    return new CoreColumn { ColumnName = Code + "." + x, DataType = property.PropertyType };
                // The null placeholders for unresolved names are filtered out before the cast, so
                // the cast never sees null.
                return null;
            }).Where(x => x is not null).Cast<CoreColumn>();
        }
        
        /// <summary>
        /// The filter uses the same TryGetProperty test as GetAdditionalColumns, so values line up
        /// with columns. A name that is missing from value.Values yields null.
        /// </summary>
        public override IEnumerable<KeyValuePair<string, object>> GetAdditionalValues(DFLayoutLookupValue value)
        {
            if (!CoreUtils.TryGetEntity(LookupType, out var entity))
                return Enumerable.Empty<KeyValuePair<string, object>>();
            
            return AdditionalPropertiesList.Where(x => CoreUtils.TryGetProperty(entity, x, out _))
                .Select(x => new KeyValuePair<string, object>(Code + "." + x, value.Values.GetValueOrDefault(x)));
        }

        /// <summary>
        /// Replaces the base column list: the display text goes under Code as a string, the Guid
        /// under Code.ID, and then the additional columns.
        /// </summary>
        public override IEnumerable<CoreColumn> GetDisplayColumns()
        {
            yield return new CoreColumn { ColumnName = Code, DataType = typeof(string)};
            yield return new CoreColumn { ColumnName = Code + ".ID", DataType = typeof(Guid) };
            foreach (var additional in GetAdditionalColumns())
                yield return additional;
        }
        
        /// <summary>
        /// Yields pairs in the same order as GetDisplayColumns: text, then ID, then additional
        /// values.
        /// </summary>
        public override IEnumerable<KeyValuePair<string, object>> GetDisplayValues(DFLayoutLookupValue value)
        {
            yield return new KeyValuePair<string, object>(Code, value.Text);
            yield return new KeyValuePair<string, object>(Code + ".ID", value.ID);
            foreach (var additional in GetAdditionalValues(value))
                yield return additional;
        }

        protected override void LoadProperties()
        {
            base.LoadProperties();
            LookupType = GetProperty("LookupType", "");
            Filter = GetProperty("Filter", "");
            // Goes through the AdditionalProperties setter, so the list is rebuilt from the stored
            // comma-joined text.
            AdditionalProperties = GetProperty("AdditionalProperties", "");
            DisplayType = GetProperty("DisplayType", DFLayoutLookupDisplayType.Button);
        }

        protected override void SaveProperties()
        {
            base.SaveProperties();
            SetProperty("LookupType", LookupType);
            SetProperty("Filter", Filter);
            SetProperty("AdditionalProperties", AdditionalProperties);
            SetProperty("DisplayType", DisplayType);
        }
    }
    
    [Caption("Multi-Image")]
    public class DFLayoutMultiImage : DFLayoutField<DFLayoutMultiImageProperties>, IDFLayoutFormField
    {
    
    }

    /// <summary>
    /// Resolves to the list of media IDs, while the stored form is the DFLayoutEmbeddedMediaValues
    /// collection that also carries thumbnails.
    /// </summary>
    public class DFLayoutMultiImageProperties : DFLayoutFieldProperties<List<Guid>, DFLayoutEmbeddedMediaValues>
    {
        /// <summary>
        /// The base constructor runs after this initializer and then passes
        /// default(List&lt;Guid&gt;), which is null, to the Default setter.
        /// </summary>
        private List<Guid> _Default = new List<Guid>();

        [EditorSequence(-995)]
        [NullEditor]
        public override List<Guid> Default
        {
            get => _Default;
            set => SetProperty(ref _Default, value);
        }
        
        private bool _DisableLibrary;

        [EditorSequence(1)]
        [CheckBoxEditor]
        public bool DisableLibrary
        {
            get => _DisableLibrary;
            set => SetProperty(ref _DisableLibrary, value);
        }

        private bool _Editable = true;

        [CheckBoxEditor]
        [EditorSequence(2)]
        public bool Editable { get => _Editable; set => SetProperty(ref _Editable, value); }
        
        /// <summary>
        /// Reports only whether media is present: "Yes" when Present is set, otherwise an empty
        /// string.
        /// </summary>
        public override string FormatValue(DFLayoutEmbeddedMediaValues value)
        {
            if (!value.Present)
                return "";
            return "Yes";
        }

        public override DFLayoutEmbeddedMediaValues DeserializeValue(DFLoadStorageEntry entry)
        {
            var value = new DFLayoutEmbeddedMediaValues();
            value.Deserialize(entry);
            return value;
        }

        public override void SerializeValue(DFSaveStorageEntry entry, DFLayoutEmbeddedMediaValues value)
        {
            value.Serialize(entry);
        }

        /// <summary>
        /// IDs keep the enumeration order of the stored media entries.
        /// </summary>
        public override List<Guid> GetValue(DFLayoutEmbeddedMediaValues value)
        {
            return value.Select(x => x.ID).ToList();
        }

        /// <summary>
        /// Three columns that must stay in step with GetDisplayValues: loaded documents, IDs and
        /// thumbnails.
        /// </summary>
        public override IEnumerable<CoreColumn> GetDisplayColumns()
        {
            yield return new CoreColumn(){ColumnName = Code, DataType = typeof(List<byte[]>)};
            yield return new CoreColumn() { ColumnName = Code + ".IDs", DataType = typeof(List<Guid>)};
            yield return new CoreColumn() { ColumnName = Code + ".Thumbnails", DataType = typeof(List<byte[]>)};
        }

        public override IEnumerable<KeyValuePair<string, object>> GetDisplayValues(DFLayoutEmbeddedMediaValues value)
        {
            // Calls DigitalFormDocumentFactory.LoadDocument once per media ID. Because this is an
            // iterator, the loads happen only when a consumer reaches this first pair.
            yield return new KeyValuePair<string, object>(Code, value.Select(x => DigitalFormDocumentFactory.LoadDocument(x.ID)).ToList());
            yield return new KeyValuePair<string, object>(Code+".IDs", value.Select(x => x.ID).ToList());
            yield return new KeyValuePair<string, object>(Code + ".Thumbnails", value.Select(x => x.Thumbnail).ToList());
        }

        protected override void LoadProperties()
        {
            base.LoadProperties();
            DisableLibrary = GetProperty("DisableLibrary", false);
            Editable = GetProperty("Editable", true);
        }

        protected override void SaveProperties()
        {
            base.SaveProperties();
            SetProperty("DisableLibrary", DisableLibrary);
            SetProperty("Editable", Editable);
        }
    }
    
    [Caption("Multi-Signature")]
    public class DFLayoutMultiSignaturePad : DFLayoutField<DFLayoutMultiSignaturePadProperties>, IDFLayoutFormField
    {
        
    }

    /// <summary>
    /// Uses the same dictionary type for both the resolved and stored forms, mapping string keys to
    /// byte arrays.
    /// </summary>
    public class DFLayoutMultiSignaturePadProperties : DFLayoutFieldProperties<Dictionary<string, byte[]>, Dictionary<string, byte[]>>
    {
        private Dictionary<string, byte[]> _Default = new Dictionary<string, byte[]>();

        [EditorSequence(-995)]
        [NullEditor]
        public override Dictionary<string, byte[]> Default
        {
            get => _Default;
            set => SetProperty(ref _Default, value);
        }
        
        
        public override string FormatValue(Dictionary<string, byte[]> value)
        {
            // Any non-null dictionary formats as "Yes", including an empty one.
            if (value == null)
                return "";
            return "Yes";
        }


        public override Dictionary<string, byte[]> DeserializeValue(DFLoadStorageEntry entry)
        {
            return entry.GetValue<Dictionary<string, byte[]>>();
        }

        public override void SerializeValue(DFSaveStorageEntry entry, Dictionary<string, byte[]> value)
        {
            entry.SetValue(value);
        }

        public override Dictionary<string, byte[]> GetValue(Dictionary<string, byte[]> value)
        {
            // A null stored value resolves to Default.
            return value ?? Default;
        }
    }
    
    public class DFLayoutNotesField : DFLayoutField<DFLayoutNotesFieldProperties>
    {
        
    }

    /// <summary>
    /// Stores the notes as a string array in both the resolved and stored forms.
    /// </summary>
    public class DFLayoutNotesFieldProperties : DFLayoutFieldProperties<string[], string[]>
    {
        private string[] _Default;

        [EditorSequence(-995)]
        [NotesEditor]
        public override string[] Default
        {
            get => _Default;
            set => SetProperty(ref _Default, value);
        }
        
        
        public override string FormatValue(string[] value)
        {
            // For example, ["a", "b"] formats as "a, b", and null formats as an empty string.
            if (value != null)
                return string.Join(", ", value);
            return "";
        }

        public override void SerializeValue(DFSaveStorageEntry entry, string[] value)
        {
            entry.SetValue(value);
        }

        public override string[] DeserializeValue(DFLoadStorageEntry entry)
        {
            return entry.GetValue<string[]>();
        }

        public override string[] GetValue(string[] value)
        {
            return value ?? Default;
        }
    }
    
    [Caption("Choice")]
    public class DFLayoutOptionField : DFLayoutField<DFLayoutOptionFieldProperties>, IDFLayoutFormField
    {
        
    }

    /// <summary>
    /// Converts a boolean field's answer and configuration into those of a choice field.
    /// </summary>
    public class DFLayoutOptionFieldConverters :
            IDFLayoutFieldConverter<DFLayoutBooleanFieldProperties, bool?, DFLayoutOptionFieldProperties, string>
    {
        /// <summary>
        /// true maps to TrueValue, false maps to FalseValue, and an unanswered null maps to an
        /// empty string.
        /// </summary>
        public string Convert(DFLayoutBooleanFieldProperties properties, bool? value,
            DFLayoutOptionFieldProperties toProperties)
        {
            if (value.HasValue)
            {
                if (value.Value)
                    return properties.TrueValue;
                return properties.FalseValue;
            }

            return "";
        }

        public void ConvertProperties(DFLayoutBooleanFieldProperties properties,
            DFLayoutOptionFieldProperties toProperties)
        {
            // The choice list becomes TrueValue then FalseValue, comma-joined. For example, "Yes"
            // and "No" give "Yes,No", which ParseOptions splits back into two options.
            toProperties.Options = DFLayoutOptionFieldProperties.WriteOptions(new[]
                { properties.TrueValue, properties.FalseValue });
        }
    }

    /// <summary>
    /// Options holds the choices as text separated by commas or newlines, and answers are plain
    /// strings.
    /// </summary>
    public class DFLayoutOptionFieldProperties : DFLayoutFieldProperties<string, string>
    {
        public DFLayoutOptionFieldProperties()
        {
            Options = "";
            OptionType = DFLayoutOptionType.Combo;
        }

        private string _Default = "";

        [EditorSequence(-995)]
        [TextBoxEditor]
        public override string Default { get => _Default; set => SetProperty(ref _Default, value); }
        
        private string _Options = "";

        [MemoEditor]
        [EditorSequence(1)]
        public string Options { get => _Options; set => SetProperty(ref _Options, value); }
        
        private DFLayoutOptionType _OptionType;

        [EditorSequence(2)]
        [EnumLookupEditor(typeof(DFLayoutOptionType))]
        public DFLayoutOptionType OptionType { get => _OptionType; set => SetProperty(ref _OptionType, value); }

        protected override void LoadProperties()
        {
            base.LoadProperties();
            Options = GetProperty("Options", "");
            OptionType = GetProperty("OptionType", DFLayoutOptionType.Combo);
        }

        protected override void SaveProperties()
        {
            base.SaveProperties();
            SetProperty("Options", Options);
            SetProperty("OptionType", OptionType);
        }
        
        
        /// <summary>
        /// Treats commas and newlines alike as separators and passes each piece through Trim. For
        /// example, "Red, Green\nBlue" gives Red, Green and Blue, and Trim also drops a trailing
        /// \r. Null or whitespace-only input gives an empty array.
        /// </summary>
        public static string[] ParseOptions(string options)
        {
            if(!CoreUtils.IsNullOrWhiteSpace(options))
                return CoreUtils.ToArray(options.Replace(',','\n').Split('\n'), x => x.Trim());
            return Array.Empty<string>();
        }

        /// <summary>
        /// Always joins with commas, so choices that were entered one per line come back in comma
        /// form.
        /// </summary>
        public static string WriteOptions(string[] options)
        {
            return string.Join(',', options);
        }

        public override string DeserializeValue(DFLoadStorageEntry entry)
        {
            return entry.GetValue<string>();
        }

        public override void SerializeValue(DFSaveStorageEntry entry, string value)
        {
            entry.SetValue(value);
        }

        public override string GetValue(string value)
        {
            // An unanswered null resolves to Default.
            return value ?? Default;
        }
        
        public override string FormatValue(string value)
        {
            // Formats null as an empty string and returns any other answer as given.
            return value ?? string.Empty;
        }
    }
    
    public class DFLayoutPasswordField : DFLayoutField<DFLayoutPasswordFieldProperties>
    {
        
    }

    /// <summary>
    /// Stores the password as a plain string in both the resolved and stored forms.
    /// </summary>
    public class DFLayoutPasswordFieldProperties : DFLayoutFieldProperties<string, string>
    {
        private string _Default;

        [EditorSequence(-995)]
        [PasswordEditor('#')]
        public override string Default { get => _Default; set => SetProperty(ref _Default, value); }
        
        
        /// <summary>
        /// Formats null as an empty string and returns any other value as given.
        /// </summary>
        public override string FormatValue(string value)
        {
            return value ?? string.Empty;
        }
        public override string DeserializeValue(DFLoadStorageEntry entry)
        {
            return entry.GetValue<string>();
        }

        public override void SerializeValue(DFSaveStorageEntry entry, string value)
        {
            entry.SetValue(value);
        }

        public override string GetValue(string value)
        {
            // A null stored value resolves to Default.
            return value ?? Default;
        }
    }
    
    public class DFLayoutPINField : DFLayoutField<DFLayoutPINFieldProperties>
    {
        
    }
}
