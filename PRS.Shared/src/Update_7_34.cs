/*
 * Rewrites the stored answers of digital form instances into the current value formats. Update
 * passes UpdateForm to FormUpdater.UpdateAllForms along with a predicate that tests whether a
 * form's variable list is empty. For each instance, UpdateForm reads the saved values and sends
 * every variable through Deserialize, which recognises legacy shapes such as raw byte arrays,
 * Base-64 text, JSON tuples and loosely formatted strings. It then writes the typed result back
 * through the variable's own Serialize into a fresh storage. Legacy media bytes become new
 * Document records via ConvertImage and ConvertVideo, and lookup GUIDs are re-queried in
 * ConvertLookup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Media.Imaging;

using ObmeLor.Core;
using ObmeLor.Database;
using ObmeLor.Clients;
using ObmeLor.WPF;
using Selnoto.Classes;
using PRSClasses;

namespace PRS.Shared
{
    /// <summary>
    /// Database update script for version 7.34; all of its work is reached from Update.
    /// </summary>
    public class Update_7_34 : DatabaseUpdateScript
    {
        public override VersionNumber Version => new VersionNumber(7, 34);
        public override bool Update()
        {
            Logger.Send(LogType.Information, "", "Updating form data");
            var update = typeof(Update_7_34).GetMethod("UpdateForm", BindingFlags.NonPublic | BindingFlags.Instance);
            // UpdateForm receives the form type, the instance, the form and its variables, and
            // reports whether the instance changed. Per-variable errors are caught inside
            // UpdateForm, so Update still returns true when individual values fail to convert.
            FormUpdater.UpdateAllForms((form, vars) => vars.Count == 0, UpdateForm);
            Logger.Send(LogType.Information, "", "Updating form data complete");
            return true;
        }

        /// <summary>
        /// Stores the raw bytes as a new Document under a fresh GUID, with the file name
        /// "{guid}.formdocument", and returns that GUID so the media value can point at it. Each
        /// call creates a separate document, so converting the same bytes twice stores two copies.
        /// </summary>
        private Guid SaveDocument(byte[] data)
        {
            var id = Guid.NewGuid();
            var document = new Document
            {
                ID = id,
                FileName = $"{id}.formdocument",
                Data = data
            };
            DbFactory.NewProvider(Logger.Main).Save(document);
            return id;
        }

        /// <summary>
        /// Produces a media value whose ID refers to a newly saved document holding the full bytes.
        /// The thumbnail is taken from the decoded image. If the bytes cannot be decoded and
        /// BitmapImageFromBytes returns null, the thumbnail is null but the document is still
        /// saved.
        /// </summary>
        private DFLayoutEmbeddedMediaValue ConvertImage(byte[] data)
        {
            var image = ImageUtils.BitmapImageFromBytes(data);
            // The decoded image is resized with a 200 by 200 bound and encoded as BMP bytes for
            // the thumbnail.
            var thumbnail = image != null ? ImageUtils.Resize(image, 200, 200).ToArray<BmpBitmapEncoder>() : null;
            return new DFLayoutEmbeddedMediaValue
            {
                ID = SaveDocument(data),
                Thumbnail = thumbnail,
                Data = data
            };
        }

        /// <summary>
        /// Video bytes are saved as a document in the same way as images. The thumbnail stored on
        /// the value is a blank 256 by 256 bitmap with a grey "Video Data" watermark, so every
        /// converted video shows the same placeholder whatever its content.
        /// </summary>
        private DFLayoutEmbeddedMediaValue ConvertVideo(byte[] data)
        {
            var image = ImageUtils.BitmapImageFromBytes(data);
            var thumbnail = image != null ? ImageUtils.Resize(image, 200, 200).ToArray<BmpBitmapEncoder>() : null;
            var placeholderImage = new System.Drawing.Bitmap(256, 256)
                .WatermarkImage("Video Data", System.Drawing.Color.Gray, 0)
                .AsBitmapImage(true)
                .ToArray<BmpBitmapEncoder>();
            return new DFLayoutEmbeddedMediaValue
            {
                ID = SaveDocument(data),
                Thumbnail = placeholderImage,
                Data = data
            };
        }

        /// <summary>
        /// An empty GUID yields an empty lookup value with no ID. Otherwise the lookup entity is
        /// queried by ID. If the type cannot be resolved or no row matches, the value keeps only
        /// the ID, without Values or Text.
        /// </summary>
        private DFLayoutLookupValue ConvertLookup(DigitalFormVariable variable, Guid lookupID)
        {
            if (lookupID == Guid.Empty)
                return new DFLayoutLookupValue();
            else
            {
                // The field's properties supply the entity type name and any extra columns the
                // lookup should carry.
                var props = variable.GetProperties() as DFLayoutLookupFieldProperties;
                if (!CoreUtils.TryGetEntity(props.LookupType, out Type lookupType))
                {
                    Logger.Send(LogType.Error, "", "Invalid lookup type " + props.LookupType);
                    return new DFLayoutLookupValue { ID = lookupID };
                }
                var client = ClientFactory.CreateClient(lookupType);
                var columns = LookupFactory.DefineColumns(lookupType);
                // Additional properties are appended to the default lookup columns so they appear
                // in the resulting Values dictionary.
                foreach (var additionalProperty in props.AdditionalPropertiesList)
                    columns.Add(additionalProperty);
                var filter = Filter.Create(lookupType, "ID").IsEqualTo(lookupID);
                var sort = LookupFactory.DefineSort(lookupType);
                // The filter is on ID, so at most the first row is used.
                var data = client.Query(filter, columns, sort, null).Rows.FirstOrDefault();
                if (data == null)
                    return new DFLayoutLookupValue { ID = lookupID };
                else
                {
                    var value = new DFLayoutLookupValue
                    {
                        ID = lookupID,
                        Values = data.ToDictionary("ID")
                    };
                    // Display text is built from the fetched values after the value object exists,
                    // because the formatter reads value.Values.
                    value.Text = LookupFactory.FormatLookup(lookupType, value.Values, Enumerable.Empty<string>());
                    return value;
                }
            }
        }

        /// <summary>
        /// Tries the legacy shapes for each field type in a fixed order and otherwise falls back to
        /// the variable's own Deserialize on the stored entry. Any exception thrown here makes
        /// UpdateForm keep the original stored value for that variable. Field types not listed here
        /// cause an exception.
        /// </summary>
        private Object? Deserialize(DigitalFormVariable variable, Type fieldType, DFLoadStorage values)
        {
            var value = values.GetValue(variable.Code);
            if (fieldType == typeof(DFLayoutBooleanField))
            {
                if (value is bool bValue)
                    return bValue;
                // Boolean.TryParse accepts "true" or "false" in any letter case. For a non-string
                // value, `as string` gives null, the parse fails, and the next checks run.
                if (Boolean.TryParse(value as string, out bool result))
                    return result;
                // A remaining string must match the field's configured TrueValue or FalseValue
                // exactly, case included. For example, with TrueValue "Yes" the string "Yes" gives
                // true, while "yes" throws.
                if(value is String str)
                {
                    var props = variable.GetProperties() as DFLayoutBooleanFieldProperties;
                    if (str == props.TrueValue)
                        return true;
                    else if (str == props.FalseValue)
                        return false;
                    else
                        throw new Exception("Invalid boolean value " + str);
                }
                // Reached only when the stored value is neither a bool nor a string, which
                // includes null.
                return variable.Deserialize(values.GetEntry(variable.Code));
            }
            else if (fieldType == typeof(DFLayoutDateField))
            {
                if (value is DateTime dtValue)
                    return dtValue;
                // The exact day-month-year pattern with dashes is tried first under the invariant
                // culture. The general TryParse after it depends on the current culture.
                if (DateTime.TryParseExact(value as string, "dd-MM-yyyy", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime dt))
                    return dt;
                if (DateTime.TryParse(value as string, out dt))
                    return dt;
                return variable.Deserialize(values.GetEntry(variable.Code));
            }
            else if (fieldType == typeof(DFLayoutDoubleField))
            {
                if (value is double dbl)
                    return dbl;
                // Double.TryParse uses the current culture. A non-null value that is neither a
                // double nor parseable text, such as "abc", throws instead of falling back.
                if (Double.TryParse(value as String, out Double result))
                    return result;
                else if (value is not null)
                    throw new System.Exception($"Invalid double '{value}'");
                else return variable.Deserialize(values.GetEntry(variable.Code));
            }
            else if (fieldType == typeof(DFLayoutEmbeddedImage))
            {
                // Old version was `byte[]`; new version was JSON `Value<Guid, byte[]>`.
                // For old version, first, try to save the image; then collate the information
                switch (value)
                {
                    // A legacy image stored as raw bytes is saved as a new document and wrapped in
                    // a media value.
                    case byte[] data:
                        {
                            return ConvertImage(data);
                        }
                    case String str:
                        {
                            // A plain GUID string is already in the current format, so the
                            // variable's own deserializer handles it.
                            if (Guid.TryParse(str, out Guid result))
                            {
                                // Looks like it's a GUID after all...
                                return variable.Deserialize(values.GetEntry(variable.Code));
                            }
                            // Could be JSON...
                            try
                            {
                                // Tries a JSON tuple of document ID and thumbnail bytes. Data is
                                // left unset, and any parse exception is swallowed so the Base-64
                                // attempt below still runs.
                                var tuple = Serialization.Deserialize<Tuple<Guid, byte[]>>(str, true); // No need to process thumbnail
                                if (tuple is not null)
                                    return new DFLayoutEmbeddedMediaValue
                                    {
                                        ID = tuple.Item1,
                                        Thumbnail = tuple.Item2
                                    };
                            }
                            catch
                            {
                                // ...or not?
                            }

                            // Base 64?
                            try
                            {
                                // The last attempt treats the string as Base-64 image bytes. If
                                // decoding fails, the exception message is wrapped and thrown up
                                // to UpdateForm, which logs it and keeps the original value.
                                var imageData = System.Convert.FromBase64String(str);
                                return ConvertImage(imageData);
                            }
                            catch (Exception ex)
                            {
                                throw new Exception("Error in image data; invalid Base-64: " + ex.Message);
                            }
                        }
                    default:
                        {
                            return variable.Deserialize(values.GetEntry(variable.Code));
                        }
                }
            }
            else if (fieldType == typeof(DFLayoutIntegerField))
            {
                // A missing value goes straight to the variable's own deserializer.
                if (value is null)
                    return variable.Deserialize(values.GetEntry(variable.Code));
                // Any numeric type is converted with Convert.ToInt32, which rounds half to even: a
                // double 2.5 becomes 2 and 3.5 becomes 4. Values outside the Int32 range throw
                // OverflowException, which UpdateForm catches.
                if (CoreUtils.IsNumeric(value.GetType()))
                    return System.Convert.ToInt32(value);
                if (Int32.TryParse(value as String, out int result))
                    return result;
                if (value is not null)
                    throw new System.Exception($"Invalid integer '{value}'");
                return variable.Deserialize(values.GetEntry(variable.Code));
            }
            else if (fieldType == typeof(DFLayoutLookupField))
            {
                // Only a string that parses as a GUID is re-resolved against the database; every
                // other shape uses the variable's deserializer.
                if (value is String str && Guid.TryParse(str, out Guid result))
                    return ConvertLookup(variable, result);
                else
                    return variable.Deserialize(values.GetEntry(variable.Code));
            }
            else if (fieldType == typeof(DFLayoutMultiImage))
            {
                // The multi-image value is first read as a string array. If that read throws, the
                // value is treated as a single legacy image in byte form.
                string[]? values2;
                try
                {
                    values2 = values.GetValue<string[]?>(variable.Code);
                }
                catch
                {
                    // Maybe it's actually single-image
                    var data0 = values.GetValue<byte[]?>(variable.Code);
                    // A single legacy image becomes a one-element media collection, keeping the
                    // field's multi-value shape.
                    if (data0 is not null)
                    {
                        var values0 = new DFLayoutEmbeddedMediaValues();
                        values0.Add(ConvertImage(data0));
                        return values0;
                    }
                    return variable.Deserialize(values.GetEntry(variable.Code));
                }
                if (values2 is null)
                    return variable.Deserialize(values.GetEntry(variable.Code));

                var mediaValues = new DFLayoutEmbeddedMediaValues();
                foreach (var item in values2)
                {
                    // Blank entries are skipped rather than treated as errors.
                    if (CoreUtils.IsNullOrWhiteSpace(item))
                        continue;
                    
                    try
                    {
                        // A ValueTuple is never null, so an entry whose ID is the empty GUID is
                        // used to detect placeholder slots and is left out.
                        var tuple = Serialization.Deserialize<ValueTuple<Guid, byte[]>>(item, true);
                        if (tuple.Item1 != Guid.Empty) // Might be a slot placeholder
                            mediaValues.Add(new() { ID = tuple.Item1, Thumbnail = tuple.Item2 } );
                    }
                    catch
                    {
                        try
                        {
                            // Entries that are not JSON tuples are taken as Base-64 image bytes.
                            // If both attempts fail, the whole field throws and UpdateForm keeps
                            // its original stored value.
                            var data = System.Convert.FromBase64String(item);
                            mediaValues.Add(ConvertImage(data));
                        }
                        catch
                        {
                            throw new Exception("Could not convert multi-image");
                        }
                    }
                }
                return mediaValues;
            }
            else if (fieldType == typeof(DFLayoutMultiSignaturePad))
            {
                // These field types need no legacy conversion; passing them through Deserialize
                // and then Serialize rewrites them in the current stored format.
                return variable.Deserialize(values.GetEntry(variable.Code));
            }
            else if (fieldType == typeof(DFLayoutOptionField))
            {
                return variable.Deserialize(values.GetEntry(variable.Code));
            }
            else if (fieldType == typeof(DFLayoutSignaturePad))
            {
                return variable.Deserialize(values.GetEntry(variable.Code));
            }
            else if (fieldType == typeof(DFLayoutStringField))
            {
                return variable.Deserialize(values.GetEntry(variable.Code));
            }
            else if (fieldType == typeof(DFLayoutTimeField))
            {
                if (value is TimeSpan time)
                    return time;
                // The invariant "c" format is tried first, for example "01:30:00" gives one hour
                // thirty minutes. The general TryParse after it depends on the current culture.
                if (TimeSpan.TryParseExact(value as string, "c", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.TimeSpanStyles.None, out TimeSpan ts))
                    return ts;
                if (TimeSpan.TryParse(value as string, out ts))
                    return ts;
                return variable.Deserialize(values.GetEntry(variable.Code));
            }
            else if (fieldType == typeof(DFLayoutVideoField))
            {
                switch (value)
                {
                    // Legacy video bytes are saved as a document and given the placeholder
                    // thumbnail.
                    case byte[] data:
                        {
                            // Old version - compress any image data
                            return ConvertVideo(data);
                        }
                    // Handled in the same order as embedded images: plain GUID, then JSON tuple,
                    // then Base-64.
                    case String str:
                        {
                            // New version - stored either as raw GUID or JSON {Guid, byte[]}

                            // Looks like it's a GUID after all...
                            if (Guid.TryParse(str, out _))
                                return variable.Deserialize(values.GetEntry(variable.Code));


                            // Try to deserialize JSON
                            try
                            {
                                // Parse failures are swallowed so the Base-64 attempt below still
                                // runs; the stored thumbnail bytes are reused as they are.
                                var tuple = Serialization.Deserialize<Tuple<Guid, byte[]>>(str, true);//No point wasting time decompressing thumbnail
                                if (tuple is not null)
                                    return new DFLayoutEmbeddedMediaValue
                                    {
                                        ID = tuple.Item1,
                                        Thumbnail = tuple.Item2
                                    };
                            }
                            catch
                            {
                                // ...or not?
                            }

                            // Base 64?
                            try
                            {
                                // The string is decoded as Base-64 video bytes; a decoding failure
                                // is rethrown with its message.
                                var videoData = System.Convert.FromBase64String(str);
                                return ConvertVideo(videoData);
                            }
                            catch (Exception ex)
                            {
                                throw new Exception("Error in video data; invalid Base-64: " + ex.Message);
                            }
                        }
                    default:
                        {
                            return variable.Deserialize(values.GetEntry(variable.Code));
                        }
                }
            }
            // Unknown field types
            else if(fieldType == typeof(DFLayoutAddTaskField))
            {
                // A null value stays null, and anything else is stored as its ToString text.
                if (value is null)
                    return null;
                return value.ToString();
            }
            else
            {
                // Unknown field types throw, so UpdateForm logs the error and copies the raw value
                // through unchanged.
                throw new System.Exception($"Unhandled variable type {fieldType}");
            }
        }


        /// <summary>
        /// Returns false without saving when the instance has no stored form data. Otherwise it
        /// rebuilds the data into a new storage, writes it back to the instance, and returns
        /// whether the instance now differs from what was loaded.
        /// </summary>
        private bool UpdateForm(Type formType, IDigitalFormInstance instance, DigitalForm form, IList<DigitalFormVariable> variables)
        {
            var values = DigitalForm.DeserializeFormData(instance);
            if (values is null)
                return false;
            var newValues = new DFSaveStorage();

            // Parse all variables
            foreach (var variable in variables)
            {
                try
                {
                    // Parsing a variable
                    var fieldType = variable.FieldType();
                    var newValue = Deserialize(variable, fieldType, values);
                    // The converted value is written into the new storage entry keyed by the
                    // variable code, using the variable's own serializer.
                    variable.Serialize(newValues.GetEntry(variable.Code), newValue);
                }
                catch(Exception ex)
                {
                    // When conversion fails, the original value is copied as-is along with its
                    // sub-items under dotted keys. For example, variable "Q1" with sub-item "Note"
                    // is copied to "Q1.Note".
                    Logger.Send(LogType.Error, "", $"Error in data for {variable.Code} ({instance.ID}): {ex.Message}");
                    // In case of header/footer
                    newValues.FormData[variable.Code] = values.GetValue(variable.Code);
                    foreach (var (subkey, subvalue) in values.GetEntry(variable.Code).SubItems())
                    {
                        newValues.FormData[$"{variable.Code}.{subkey}"] = subvalue;
                    }
                }
            }

            // catch any informal or unknown values
            foreach (var (key, value) in values.Items())
            {
                // Top-level keys that belong to no variable and were not already written are
                // carried over. Dotted keys are not copied here, so sub-items survive only through
                // the per-variable paths above.
                if (!newValues.FormData.ContainsKey(key) && !key.Contains('.') && !variables.Any(x => x.Code == key))
                    newValues.FormData[key] = value;
            }

            // The rebuilt storage replaces the instance's form data, and IsChanged then tells the
            // caller whether anything actually differs.
            DigitalForm.SerializeFormData(instance, newValues);
            return instance.IsChanged();
        }
    }
}
