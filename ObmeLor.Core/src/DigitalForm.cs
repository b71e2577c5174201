/*
 * Defines the digital form template entity and the static helpers that move a form's answers
 * between an editor dictionary, a bound entity and the stored FormData and BlobData strings.
 * GenerateFormData walks the form's variables, writes property-bound values onto the entity and
 * serializes the rest, checking image fields in GetVariableData against the header arrays through
 * IsValidImage. ParseFormData runs the other way and prefers the entity's current property value
 * over stored data. The Deserialize and SerializeFormData helpers wrap the two stored strings in
 * DFLoadStorage or DFSaveStorage. Every setter ignores an equal value and otherwise raises a
 * change notification carrying old and new values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ObmeLor.Core;

[UserTracking("Digital Forms")]
public class DigitalForm : Entity, IRemotable, IPersistent, ILicense<DigitalFormsLicense>
{
    // Indicates if the form is currently Active, and may be filled out by users
    private bool ath = true;

    [UniqueCodeEditor(Visible = Visible.Default, Editable = Editable.Enabled)]
    [EditorSequence(1)]
    public string Code
    {
        get => ate;
        set
        {
            // The comparison is ordinal, so a change of letter case alone, such as "abc" to "ABC",
            // counts as a change and is notified; every string setter below works the same way.
            if (string.Equals(ate, value, StringComparison.Ordinal))
            {
                return;
            }

            var oldValue = Code;
            ate = value;
            var newValue = Code;
            OnPropertyChanged(nameof(Code), oldValue, newValue);
        }
    }
    
    [TextBoxEditor()]
    [EditorSequence(2)]
    public string Description
    {
        get => atf;
        set
        {
            if (string.Equals(atf, value, StringComparison.Ordinal))
            {
                return;
            }

            var oldValue = Description;
            atf = value;
            var newValue = Description;
            OnPropertyChanged(nameof(Description), oldValue, newValue);
        }
    }
    
    [ComboLookupEditor(typeof(DigitalFormCategoryLookups))]
    [EditorSequence(3)]
    public string AppliesTo
    {
        get => atg;
        set
        {
            if (string.Equals(atg, value, StringComparison.Ordinal))
            {
                return;
            }

            var oldValue = AppliesTo;
            atg = value;
            var newValue = AppliesTo;
            OnPropertyChanged(nameof(AppliesTo), oldValue, newValue);
        }
    }
    
    [CheckBoxEditor()]
    [EditorSequence(4)]
    public bool Active
    {
        get => ath;
        set
        {
            // Active starts true through its field initializer, so on a new form only setting it
            // to false raises a notification.
            if (ath == value)
            {
                return;
            }

            var oldValue = Active;
            ath = value;
            var newValue = Active;
            OnPropertyChanged(nameof(Active), oldValue, newValue);
        }
    }
    
    // Indicates if the form might contain sensitive or person identifiable information
    // Used to determine whether to lock the form on newer phones that support biometric or passwords
    [CheckBoxEditor()]
    [EditorSequence(5)]
    public bool Secure
    {
        get => ati;
        set
        {
            if (ati == value)
            {
                return;
            }

            var oldValue = Secure;
            ati = value;
            var newValue = Secure;
            OnPropertyChanged(nameof(Secure), oldValue, newValue);
        }
    }

    // Indicates if the form is used in places that are "end of process"
    // Used to remove it from the "Continue with.." list if it is completed.
    [CheckBoxEditor()]
    [EditorSequence(6)]
    public bool Final
    {
        get => atj;
        set
        {
            if (atj == value)
            {
                return;
            }

            var oldValue = Final;
            atj = value;
            var newValue = Final;
            OnPropertyChanged(nameof(Final), oldValue, newValue);
        }
    }
    
    /// <summary>
    /// Group has no setter; the link object comes from InitializeField over the _group field, and
    /// the chosen group is changed through that link's ID.
    /// </summary>
    [EditorSequence(7)]
    public DigitalFormGroupLink Group => InitializeField(ref _group);
    
    /// <summary>
    /// DescriptionExpression and ExportExpression start as empty strings, while Code, Description,
    /// AppliesTo and Report start as null.
    /// </summary>
    [EditorSequence(8)]
    [ExpressionEditor(ToolTip = "Evaluates to a string which becomes the description of the form when saved.")]
    [Comment("Expression to calculate 'Description' of form.")]
    public string DescriptionExpression
    {
        get => atk;
        set
        {
            if (string.Equals(atk, value, StringComparison.Ordinal))
            {
                return;
            }

            var oldValue = DescriptionExpression;
            atk = value;
            var newValue = DescriptionExpression;
            OnPropertyChanged(nameof(DescriptionExpression), oldValue, newValue);
        }
    }
    [EditorSequence(9)]
    [ExpressionEditor(ToolTip = "Evaluates to a string which becomes the filename of the form when saved.")]
    [Comment("Expression to calculate 'Filename' of form.")]
    public string ExportExpression
    {
        get => atl;
        set
        {
            if (string.Equals(atl, value, StringComparison.Ordinal))
            {
                return;
            }

            var oldValue = ExportExpression;
            atl = value;
            var newValue = ExportExpression;
            OnPropertyChanged(nameof(ExportExpression), oldValue, newValue);
        }
    }
    [NullEditor]
    public string Report
    {
        get => atm;
        set
        {
            if (string.Equals(atm, value, StringComparison.Ordinal))
            {
                return;
            }

            var oldValue = Report;
            atm = value;
            var newValue = Report;
            OnPropertyChanged(nameof(Report), oldValue, newValue);
        }
    }
    
    /// <summary>
    /// Registers DigitalFormVariable and DigitalFormLayout as children of the duplicated form, each
    /// joined to it through its Form link; a new duplicator is built on every call.
    /// </summary>
    public IEntityDuplicator GetDuplicator()
    {
        var duplicator = new EntityDuplicator<DigitalForm>();
        duplicator.AddChild<DigitalForm, DigitalFormVariable, DigitalFormLink>(x => x.Form);
        duplicator.AddChild<DigitalForm, DigitalFormLayout, DigitalFormLink>(x => x.Form);
        return duplicator;
    }

    public override string ToString()
    {
        // A null Description prints as empty, so Code "F1" with no description gives "F1: ".
        return $"{Code}: {Description}";
    }

    /// <summary>
    /// For embedded images, try and match known headers
    /// </summary>
    private static readonly byte[] bmpHeader = Encoding.ASCII.GetBytes("BM");
    private static readonly byte[] pngHeader = { 0x89, 0x50, 0x4E, 0x47 };
    private static readonly byte[] jpegHeader = { 0xFF, 0xD8, 0xFF, 0xE0 };
    private static readonly byte[] jpeg2Header = { 0xFF, 0xD8, 0xFF, 0xE1 };

    /// <summary>
    /// Compares the leading bytes with each header array in turn and stops at the first match. Take
    /// yields fewer bytes when data is shorter than a header, so that header fails; an empty array
    /// matches none, and a 3-byte array can match only the 2-byte bmpHeader.
    /// </summary>
    private static bool IsValidImage(byte[] data)
    {
        return data.Take(bmpHeader.Length).SequenceEqual(bmpHeader)
               || data.Take(pngHeader.Length).SequenceEqual(pngHeader)
               || data.Take(jpegHeader.Length).SequenceEqual(jpegHeader)
               || data.Take(jpeg2Header.Length).SequenceEqual(jpeg2Header);
    }

    private static bool IsValidImage(string base64Data)
    {
        // Only the first 8 base64 characters are decoded, which gives 6 bytes and is enough for
        // every header. Input that is not base64, or whose length is not a multiple of 4, is not
        // an image.
        try
        {
            // An empty string slices to empty and decodes to zero bytes, which match no header; a
            // 4-character input decodes to 3 bytes and can only match bmpHeader.
            return IsValidImage(Convert.FromBase64String(base64Data[..Math.Min(8, base64Data.Length)]));
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// Returns null when the form data does not deserialize to a dictionary, without looking at the
    /// blob; otherwise both dictionaries are wrapped for reading.
    /// </summary>
    public static DFLoadStorage? DeserializeFormData(string? formData, string? blobData)
    {
        var deserializedFormData = Serialization.Deserialize<Dictionary<string, object>>(formData);

        if (deserializedFormData == null)
        {
            return null;
        }

        // When CoreUtils.IsNullOrWhiteSpace accepts the blob, it is not deserialized and the
        // storage gets a null blob dictionary.
        if (CoreUtils.IsNullOrWhiteSpace(blobData))
        {
            return new DFLoadStorage(deserializedFormData, null);
        }

        var deserializedBlobData = Serialization.Deserialize<Dictionary<string, object>>(blobData);

        return new DFLoadStorage(deserializedFormData, deserializedBlobData);
    }

    /// <summary>
    /// Same steps as DeserializeFormData, but the result is a DFSaveStorage, the type
    /// SerializeFormData writes back.
    /// </summary>
    public static DFSaveStorage? DeserializeFormSaveData(string? formData, string? blobData)
    {
        var deserializedFormData = Serialization.Deserialize<Dictionary<string, object>>(formData);

        if (deserializedFormData == null)
        {
            return null;
        }

        if (CoreUtils.IsNullOrWhiteSpace(blobData))
        {
            return new DFSaveStorage(deserializedFormData, null);
        }

        var deserializedBlobData = Serialization.Deserialize<Dictionary<string, object>>(blobData);

        return new DFSaveStorage(deserializedFormData, deserializedBlobData);
    }

    public static DFLoadStorage? DeserializeFormData(IDigitalFormInstance form)
    {
        return DeserializeFormData(form.FormData, form.BlobData);
    }
    
    public static DFSaveStorage? DeserializeFormSaveData(IDigitalFormInstance form)
    {
        return DeserializeFormSaveData(form.FormData, form.BlobData);
    }

    /// <summary>
    /// Replaces both FormData and BlobData on the instance from the storage's two dictionaries, so
    /// they are always written together.
    /// </summary>
    public static void SerializeFormData(IDigitalFormInstance form, DFSaveStorage storage)
    {
        form.FormData = Serialization.Serialize(storage.FormData, false);
        form.BlobData = Serialization.Serialize(storage.BlobData, false);
    }

    /// <summary>
    /// Turns one answer into the string stored under its variable code, or returns null to leave it
    /// out; the variable's field type picks the rule.
    /// </summary>
    private static string? GetVariableData(DigitalFormVariable variable, object value)
    {
        var fieldType = variable.FieldType();
        
        if (fieldType == typeof(DFLayoutEmbeddedImage) || fieldType == typeof(DFLayoutSignaturePad))
        {
            // Raw bytes are kept only when their start matches a header array, and are then stored
            // as base64.
            if (value is byte[] bytes)
            {
                if (!IsValidImage(bytes))
                {
                    return null;
                }

                return Convert.ToBase64String(bytes);
            }
            else
            {
                // Assume base 64.
                var byteData = value.ToString();

                if (!IsValidImage(byteData))
                {
                    return null;
                }

                return byteData;
            }
        }

        if (fieldType == typeof(DFLayoutMultiImage))
        {
            // Only a sequence of strings is serialized; any other value for a multi-image field is
            // dropped.
            if (value is IEnumerable<string> bytes)
            {
                return Serialization.Serialize(value, false);
            }

            return null;
        }

        return variable.FormatValue(value);
    }

    /// <summary>
    /// Builds the stored form data from editor values keyed by variable code, and writes
    /// property-bound values onto entity as it goes. It returns null as soon as a required variable
    /// has no key in values, leaving later variables unprocessed; properties already set on entity
    /// for earlier variables stay as written.
    /// </summary>
    public static string? GenerateFormData(Dictionary<string, object> values,
        IEnumerable<DigitalFormVariable> variables, Entity? entity)
    {
        var data = new Dictionary<string, string>();
        foreach (var variable in variables)
        {
            // Form Data is fed back into the formEditor component using $ as a separator between these keys.
            if (values.TryGetValue(variable.Code, out var value))
            {
                // A variable with a non-blank Property path is bound to entity, and its value is
                // still stored in the form data below.
                var properties = variable.CreateProperties();
                if (!string.IsNullOrWhiteSpace(properties.Property))
                {
                    if (variable.FieldType() == typeof(DFLayoutLookupField))
                    {
                        // Lookup fields take their ID from a companion key: for code "Site" the
                        // entry "Site$ID" must hold a string that parses as a Guid, otherwise the
                        // property is left untouched.
                        if (values.TryGetValue(variable.Code + "$" + nameof(Entity.ID), out var idValue) &&
                            Guid.TryParse(idValue as string, out var id))
                        {
                            CoreUtils.SetPropertyValue(entity!, properties.Property, id);
                        }
                    }
                    else
                    {
                        // Other bound fields are set even when value is null, before the null
                        // check below.
                        CoreUtils.SetPropertyValue(entity!, properties.Property, value);
                    }
                }

                // A null value, or one GetVariableData rejects, leaves no entry for the variable,
                // yet a present key already satisfies Required.
                if (value != null)
                {
                    var variableData = GetVariableData(variable, value);
                    if (variableData != null)
                    {
                        data[variable.Code] = variableData;
                    }
                }
            }
            else if (variable.Required)
            {
                return null;
            }
        }

        // The result holds only plain variable codes as keys; companion keys such as "Site$ID" are
        // not copied into it.
        return Serialization.Serialize(data, false);
    }

    /// <summary>
    /// Rebuilds the editor dictionary that GenerateFormData consumes, from stored form data and the
    /// entity's current properties; variables with no value get no key.
    /// </summary>
    public static Dictionary<string, object> ParseFormData(string? formData,
        IEnumerable<DigitalFormVariable> variables, Entity entity)
    {
        var values = new Dictionary<string, object>();

        // Form data that deserializes to null becomes an empty dictionary, so the storage always
        // has a dictionary to read.
        var storage = new DFLoadStorage(Serialization.Deserialize<Dictionary<string, object>>(formData) ?? new Dictionary<string, object>(), null);
        // Convert from the form storage into a format suitable for using the digitalformeditor component.
        foreach (var variable in variables)
        {
            // Fetch the value from storage.
            object? obj = null;
            var key = variable.Code;

            // Where properties are available, we use these instead of reading from form data, so we can update
            // the drafts of entities.
            var properties = variable.CreateProperties();
            if (!string.IsNullOrWhiteSpace(properties.Property))
            {
                obj = CoreUtils.GetPropertyValue(entity, properties.Property);
                
                if (variable.FieldType() == typeof(DFLayoutLookupField))
                {
                    // For a lookup field the entity's value goes under the companion key, e.g.
                    // "Site$ID" for code "Site", the same key GenerateFormData reads the ID from.
                    key = variable.Code + "$" + nameof(Entity.ID);
                }
            }
            else
            {
                // Unbound variables are decoded from their stored entry by the variable's own
                // property definition.
                obj = properties.Deserialize(storage.GetEntry(key));
            }

            if (obj != null)
            {
                // Null results add no key, so if this dictionary is passed back unchanged, a
                // required variable left null here makes GenerateFormData return null.
                values[key] = obj;
            }
        }

        return values;
    }

    private string ate;
    private string atf;
    private string atg;
    private bool ati;
    private bool atj;
    private DigitalFormGroupLink _group;
    private string atk ="";
    private string atl ="";
    private string atm;
}
