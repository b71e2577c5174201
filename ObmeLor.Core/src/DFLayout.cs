/*
 * Holds a form's grid layout (column widths, row heights and the controls placed in it) and
 * converts it to and from a line-based text format. In that format each line starts with C, R or
 * E, and O is also read. Once LoadVariables has run, expressions from matching form variables are
 * parsed and indexed by the variables they read, so ChangeField re-evaluates only the expressions
 * that depend on a change and pushes the results back through Renderer. Static builders generate
 * starter layouts from a variable list (desktop or mobile) or from an entity type's editable
 * properties. With Renderer null, evaluation reads null inputs and writes nothing.
 */
using System.Collections.Immutable;
using System.Text;
using ObmeLor.Clients;
using Tuple = System.Tuple;
namespace ObmeLor.Core;

public class DFLayout
{
    /// <summary>
    /// Value expressions keyed by the name of the field whose value they compute; filled only by
    /// LoadExpression.
    /// </summary>
    private Dictionary<string, CoreExpression> Expressions;

    /// <summary>
    /// Colour expressions keyed by the name of the field whose colour they compute.
    /// </summary>
    private Dictionary<string, CoreExpression> ColourExpressions;
    /// <summary>
    /// Maps a variable name (the part before any dot) to every field expression that reads it,
    /// tagged as value or colour. ChangeField walks these lists; entries are appended once per
    /// reference without deduplication.
    /// </summary>
    private Dictionary<string, List<Tuple<ReferenceType, string>>> VariableReferences;

    /// <summary>
    /// Source of field values and target of computed values and colours; while null, reads return
    /// null and writes are skipped.
    /// </summary>
    public IDFRenderer? Renderer;

    public DFLayout()
    {
        ColumnWidths = new ();
        RowHeights = new ();
        Elements = new ();
        HiddenElements = new ();
        Expressions = new ();
        ColourExpressions = new ();
        VariableReferences = new();
    }
    public List<string> ColumnWidths { get;  }
    public List<string> RowHeights { get;  }
    
    public List<DFLayoutControl> Elements { get;  }
    public List<DFLayoutControl> HiddenElements { get; }

    /// <summary>
    /// Visible elements come first, followed by HiddenElements only when includeHidden is true.
    /// </summary>
    public IEnumerable<DFLayoutControl> GetElements(bool includeHidden = false)
    {
        foreach (var element in Elements)
        {
            yield return element;
        }

        if (includeHidden)
        {
            foreach (var element in HiddenElements)
            {
                yield return element;
            }
        }
    }
    
    /// <summary>
    /// Writes one "C width" line per column, then one "R height" line per row, then one "E TypeName
    /// data" line per element, each ending in a newline, in the form LoadLayout reads back;
    /// HiddenElements are not written.
    /// </summary>
    public string SaveLayout()
    {
        var builder = new StringBuilder();

        foreach (var column in ColumnWidths)
        {
            builder.AppendFormat("C {0}\n", column);
        }

        foreach (var row in RowHeights)
        {
            builder.AppendFormat("R {0}\n", row);
        }

        foreach (var element in Elements)
        {
            builder.AppendFormat("E {0} {1}\n", CoreUtils.EntityName(element.GetType()),
                element.SaveToString());
        }
        
        return builder.ToString();
    }

    /// <summary>
    /// Static cache shared by every instance, mapping entity names to concrete, non-generic
    /// DFLayoutControl classes; it is built on the first lookup and never refreshed, and unknown
    /// names return null.
    /// </summary>
    private static Dictionary<string, Type> _controls;
    
    private Type? GetElementType(string typeName)
    {
        _controls ??= CoreUtils.Entities
            .Where(x => x.IsClass && !x.IsGenericType && typeof(DFLayoutControl).IsAssignableFrom(x))
            .ToDictionary(x => CoreUtils.EntityName(x), x => x);
        return _controls.GetValueOrDefault(typeName);
    }

    /// <summary>
    /// An element counts as hidden only when it is a DFLayoutField whose Hidden property reads
    /// true; every other control goes to Elements.
    /// </summary>
    static bool IsHidden(DFLayoutControl element)
    {
        return element is DFLayoutField{} field && field.GetPropertyValue<bool>("Hidden");
    }
    
    /// <summary>
    /// Replaces all current contents. Lines with no recognised prefix are ignored, and an element
    /// line whose type name is not found is logged and skipped.
    /// </summary>
    public void LoadLayout(string layout)
    {
        ColumnWidths.Clear();
        RowHeights.Clear();
        Elements.Clear();
        HiddenElements.Clear();
        
        foreach (var line in layout.Split('\n'))
        {
            if (line.StartsWith("C "))
            {
                ColumnWidths.Add(line.Substring(2));
            }
            else if (line.StartsWith("R "))
            {
                RowHeights.Add(line.Substring(2));
            }
            else if(line.StartsWith("E ") || line.StartsWith("O "))
            {
                // The type name is the second space-separated token; two substrings are rewritten
                // before the lookup so those names map onto the type names the cache holds.
                var typeName = line.Split(' ').Skip(1).FirstOrDefault()
                    ?.Replace("ObmeLor.Core.Design", "ObmeLor.Core.DFLayout")
                    ?.Replace("DFLayoutChoiceField", "DFLayoutOptionField");
                if (!string.IsNullOrWhiteSpace(typeName))
                {
                    var type = GetElementType(typeName);
                    if (type != null)
                    {
                        var newElement = Activator.CreateInstance(type) as DFLayoutControl;
                        // Everything after the type name is rejoined with single spaces, which
                        // restores the original text, runs of spaces included. Example: "E
                        // DFLayoutLabel {"a": 1}" gives the type "DFLayoutLabel" and the data
                        // {"a": 1}.
                        var data = String.Join(" ", line.Split(' ').Skip(2));

                        newElement!.LoadFromString(data);
                    
                        // Hidden is checked after LoadFromString, so the loaded property value
                        // decides which list receives the element.
                        if(IsHidden(newElement)) HiddenElements.Add(newElement);
                        else Elements.Add(newElement);
                    }
                    else
                    {
                        Logger.Send(LogType.Error, ClientFactory.UserID, typeName + " is not the name of any concrete DFLayoutControls!");
                    }
                }
            }
        }

        // A layout with no C lines gets the columns "*" and "Auto", and one with no R lines gets a
        // single "Auto" row.
        if (!ColumnWidths.Any())
        {
            ColumnWidths.AddRange(new[] { "*", "Auto" });
        }

        if (!RowHeights.Any())
        {
            RowHeights.AddRange(new[] { "Auto" });
        }
    }
    
    private enum ReferenceType
    {
        Value,
        Colour
    }
    
    /// <summary>
    /// References are keyed by the part before the first dot, so "Job.Number" and "Job.Name" both
    /// register under "Job", and a change to Job re-evaluates both.
    /// </summary>
    private void AddVariableReference(string reference, string fieldName, ReferenceType referenceType)
    {
        if (reference.Contains('.'))
        {
            reference = reference.Split('.')[0];
        }
        
        if (!VariableReferences.TryGetValue(reference, out var list))
        {
            list = new List<Tuple<ReferenceType, string>>();
            VariableReferences[reference] = list;
        }

        list.Add(new Tuple<ReferenceType, string>(referenceType, fieldName));
    }
    
    #region Digital Forms
    
    /// <summary>
    /// A dotted name splits at the first dot: "Job.Customer.Name" becomes GetFieldData("Job",
    /// "Customer.Name"), while a plain name uses GetFieldValue.
    /// </summary>
    private object? GetFieldValue(string field)
    {
        if (field.Contains('.'))
        {
            var split = field.Split(".");
            return Renderer?.GetFieldData(split[0], String.Join('.', split.Skip(1)));
        }
        else
        {
            return Renderer?.GetFieldValue(field);
        }
    }

    /// <summary>
    /// Gathers every referenced variable through GetFieldValue, evaluates, and writes the result
    /// only when != reports a difference from the renderer's current value. Evaluation errors are
    /// logged and the field is left unchanged. Callers pass only names already present in
    /// Expressions.
    /// </summary>
    private void EvaluateValueExpression(string name)
    {
        var expression = Expressions[name];
        
        var input = new Dictionary<string, object?>();
        foreach (var variable in expression.ReferencedVariables)
        {
            input[variable] = GetFieldValue(variable);
        }

        var originalValue = Renderer?.GetFieldValue(name);
        try
        {
            var newValue = expression?.Evaluate(input);
            if (newValue != originalValue)
            {   
                Renderer?.SetFieldValue(name, newValue);
            }
        }
        catch (Exception e)
        {
            Logger.Send(LogType.Error, ClientFactory.UserID, "Error in Expression field '" + name + "': " + CoreUtils.FormatException(e));
        }
    }
    
    /// <summary>
    /// Gathers input the same way as value expressions, but always sends the result through
    /// ConvertObjectToColour, so a result that is not a recognised colour sets the colour to null.
    /// </summary>
    private void EvaluateColourExpression(string name)
    {
        var expression = ColourExpressions[name];

        var input = new Dictionary<string, object?>();
        foreach (var variable in expression.ReferencedVariables)
        {
            input[variable] = GetFieldValue(variable);
        }

        try
        {
            var newValue = expression?.Evaluate(input);
            Renderer?.SetFieldColour(name, DFLayoutUtils.ConvertObjectToColour(newValue));
        }
        catch (Exception e)
        {
            Logger.Send(LogType.Error, ClientFactory.UserID, "Error in Expression field '" + name + "': " + CoreUtils.FormatException(e));
        }
    }
    
    /// <summary>
    /// Blank or null expression text is ignored. Each referenced variable is registered before the
    /// expression is stored under the field name; loading the same field again replaces the stored
    /// expression, but the earlier references stay in place.
    /// </summary>
    private void LoadExpression(string fieldName, string? expressionStr, ReferenceType referenceType)
    {
        if (string.IsNullOrWhiteSpace(expressionStr)) return;
        var expression = new CoreExpression(expressionStr);

        foreach (var reference in expression.ReferencedVariables)
        {
            AddVariableReference(reference, fieldName, referenceType);
        }
        
        switch (referenceType)
        {
            case ReferenceType.Value:
                Expressions[fieldName] = expression;
                break;
            case ReferenceType.Colour:
                ColourExpressions[fieldName] = expression;
                break;
        }
    }
    
    /// <summary>
    /// Both expressions come from the properties the variable loads for this field; either one, or
    /// the properties object itself, may be missing, and then nothing is registered for it.
    /// </summary>
    public void LoadVariable(DigitalFormVariable variable, DFLayoutField field)
    {
        var properties = variable.LoadProperties(field);
        LoadExpression(field.Name, properties?.Expression, ReferenceType.Value);
        LoadExpression(field.Name, properties?.ColourExpression, ReferenceType.Colour);
    }

    /// <summary>
    /// Only visible elements are matched, by exact, case-sensitive equality of variable Code and
    /// field Name; the first matching variable wins, and fields without a match get no expressions.
    /// </summary>
    public void LoadVariables(IEnumerable<DigitalFormVariable> variables)
    {
        foreach (var field in Elements.OfType<DFLayoutField>())
        {
            var variable = variables.FirstOrDefault(x => string.Equals(x.Code, field.Name));
            if (variable != null)
            {
                LoadVariable(variable, field);
            }
        }
    }
    
    public static DFLayout FromLayoutString(string layoutString)
    {
        var layout = new DFLayout();
        layout.LoadLayout(layoutString);
        return layout;
    }
    
    /// <summary>
    /// Pass the bare variable name, because references are keyed without any dotted suffix; unknown
    /// names do nothing, and dependent expressions run in the order they were registered.
    /// </summary>
    public void ChangeField(string fieldName)
    {
        if (VariableReferences.TryGetValue(fieldName, out var references))
        {
            foreach (var (type, name) in references)
            {
                switch (type)
                {
                    case ReferenceType.Value:
                        EvaluateValueExpression(name); 
                        break;
                    case ReferenceType.Colour:
                        EvaluateColourExpression(name); 
                        break;
                }
            }
        }
    }

    /// <summary>
    /// Runs every value expression before any colour expression, so colour expressions read values
    /// after the value pass has made its writes.
    /// </summary>
    public void EvaluateExpressions()
    {
        foreach (var name in Expressions.Keys)
        {
            EvaluateValueExpression(name);
        }

        foreach (var name in ColourExpressions.Keys)
        {
            EvaluateColourExpression(name);
        }
    }
    
    /// <summary>
    /// Signature pads get a fixed height of "200"; every other field sizes itself with "Auto".
    /// </summary>
    public static string GetLayoutFieldDefaultHeight(DFLayoutField field)
    {
        return field switch
        {
            DFLayoutSignaturePad => "200",
            DFLayoutMultiSignaturePad => "200",
            _ => "Auto",
        };
    }
    
    /// <summary>
    /// Returns null when the variable's field type is not a DFLayoutField. The field is named after
    /// the variable's Code so that LoadVariables can match it later.
    /// </summary>
    public static DFLayoutField? GenerateLayoutFieldFromVariable(DigitalFormVariable variable)
    {
        var field = Activator.CreateInstance(variable.FieldType()) as DFLayoutField;
        if(field == null) return null;

        field.Name = variable.Code;

        return field;
    }

    /// <summary>
    /// Lays out three columns: number, description and input. Rows start at 1, and RowHeights gains
    /// exactly one entry per row used, keeping heights aligned with row numbers. Example: A and B
    /// in group G1, then C in group G2, give header G1 at row 1, A at 2, B at 3, header G2 at 4 and
    /// C at 5.
    /// </summary>
    public static DFLayout GenerateAutoDesktopLayout(IList<DigitalFormVariable> variables)
    {
        var layout = new DFLayout();

        layout.ColumnWidths.Add("Auto");
        layout.ColumnWidths.Add("Auto");
        layout.ColumnWidths.Add("*");

        var row = 1;
        var currentGroup = "";

        foreach (var variable in variables)
        {
            // A header is emitted only when a non-blank group differs from the current one, so a
            // variable with a blank group stays under the previous header. Every header after the
            // first starts collapsed.
            if (!string.IsNullOrWhiteSpace(variable.Group) && !string.Equals(variable.Group, currentGroup))
            {
                layout.RowHeights.Add("Auto");
                
                var header = new DFLayoutHeader()
                {
                    Header = variable.Group,
                    Row = row,
                    Column = 1,
                    ColumnSpan = 3,
                    Collapsed = !string.IsNullOrWhiteSpace(currentGroup)
                };
                
                layout.Elements.Add(header);

                currentGroup = variable.Group;

                row++;
            }

            var height = "Auto";
            
            // The number caption is the grid row itself, so header rows are counted: in the
            // example above, A is labelled "2". The description falls back to Code when it is
            // blank.
            var numberLabel = new DFLayoutLabel() { Caption = row.ToString(), Row = row, Column = 1 };
            var descriptionLabel = new DFLayoutLabel() { Caption = CoreUtils.NotWhiteSpaceOr(variable.Description, variable.Code), Row = row, Column = 2 };
            
            layout.Elements.Add(numberLabel);
            layout.Elements.Add(descriptionLabel);
            
            var input = GenerateLayoutFieldFromVariable(variable);
            if (input != null)
            {
                input.Row = row;
                input.Column = 3;
                
                layout.Elements.Add(input);

                // Without a generated input, the row keeps its "Auto" height.
                height = GetLayoutFieldDefaultHeight(input);
            }
            
            layout.RowHeights.Add(height);

            row++;
        }


        return layout;
    }
    
    /// <summary>
    /// Lays out two columns, and each variable takes two rows: labels on the first and the input
    /// spanning both columns on the second. RowHeights therefore gains two entries per variable
    /// plus one per header. Numbering uses its own counter, so captions run "1.", "2.", and so on,
    /// ignoring headers. Example: A in group G1 gives a header at row 1, labels at row 2 and the
    /// input at row 3, and the next variable starts at row 4.
    /// </summary>
    public static DFLayout GenerateAutoMobileLayout(IList<DigitalFormVariable> variables)
    {
        var layout = new DFLayout();

        layout.ColumnWidths.Add("Auto");
        layout.ColumnWidths.Add("*");
        
        var row = 1;
        var count = 0;
        var currentGroup = "";

        foreach (var variable in variables)
        {
            if (!string.IsNullOrWhiteSpace(variable.Group) && !string.Equals(variable.Group, currentGroup))
            {
                layout.RowHeights.Add("Auto");
                
                var header = new DFLayoutHeader()
                {
                    Header = variable.Group,
                    Row = row,
                    Column = 1,
                    ColumnSpan = 2,
                    Collapsed = !string.IsNullOrWhiteSpace(currentGroup)
                };
                
                layout.Elements.Add(header);

                currentGroup = variable.Group;

                row++;
            }

            var height = "Auto";
            
            layout.RowHeights.Add("Auto");
            
            var numberLabel = new DFLayoutLabel() { Caption = (count + 1) + ".", Row = row, Column = 1 };
            var descriptionLabel = new DFLayoutLabel() { Caption = variable.Code, Row = row, Column = 2 };
            
            layout.Elements.Add(numberLabel);
            layout.Elements.Add(descriptionLabel);
            
            var input = GenerateLayoutFieldFromVariable(variable);
            if (input != null)
            {
                input.Row = row + 1;
                input.Column = 1;
                input.ColumnSpan = 2;
                
                layout.Elements.Add(input);

                height = GetLayoutFieldDefaultHeight(input);
            }
            
            layout.RowHeights.Add(height);

            row += 2;
            count++;
        }

        return layout;
    }

    /// <summary>
    /// Any type other than Mobile produces the desktop layout.
    /// </summary>
    public static DFLayout GenerateAutoLayout(DFLayoutType type, IList<DigitalFormVariable> variables)
    {
        DFLayout result;
        if (type == DFLayoutType.Mobile)
        {
            result = GenerateAutoMobileLayout(variables);
        }
        else
        {
            result = GenerateAutoDesktopLayout(variables);
        }
        
        return result;
    }

    #endregion
    
    #region Entity Forms
    
    /// <summary>
    /// Maps an editor to the closest layout field; arms are tested top to bottom and the first
    /// match wins. Lookup editors copy their entity name, and combo or enum lookups become options
    /// joined by commas from their "Key" values. The result is null for NullEditor and unlisted
    /// editors; check list, file name and folder editors throw NotImplementedException.
    /// </summary>
    public static DFLayoutField? GenerateLayoutFieldFromEditor(BaseEditor editor)
    {
        return editor switch
        {
            CheckBoxEditor { } => new DFLayoutBooleanField()
            {
                Properties =
                {
                    Type = DesignBooleanFieldType.Checkbox,
                }
            },
            CheckListEditor { } => throw new NotImplementedException(),
            UniqueCodeEditor or CodeEditor => new DFLayoutCodeField(),
            CodePopupEditor { } => new DFLayoutLookupField()
            {
                Properties =
                {
                    LookupType = CoreUtils.EntityName((editor as CodePopupEditor)!.Type),
                }
            },
            ColorEditor { } => new DFLayoutColorField(),
            CurrencyEditor { } => new DFLayoutDoubleField(),
            DateEditor { } => new DFLayoutDateField(),
            DateTimeEditor { } => new DFLayoutDateTimeField(),
            DoubleEditor { } => new DFLayoutDoubleField(),
            DurationEditor { } => new DFLayoutTimeField(),
            EmbeddedImageEditor { } => new DFLayoutEmbeddedImage(),
            FileNameEditor or FolderEditor => throw new NotImplementedException("This has intentionally been left unimplemented."),
            IntegerEditor { } => new DFLayoutIntegerField(),
            ComboLookupEditor or EnumLookupEditor => new DFLayoutOptionField()
            {
                Properties = {
                    Options = string.Join(",", ((editor as StaticLookupEditor)!.Values("Key").ExtractValues<string>("Key", true)))
                },
            },
            LookupEditor { } => new DFLayoutLookupField()
            {
                Properties =
                {
                    LookupType = CoreUtils.EntityName((editor as LookupEditor)!.Type),
                }
            },
            ImageDocumentEditor or MiscellaneousDocumentEditor or VectorDocumentEditor or PDFDocumentEditor => new DFLayoutDocumentField()
            {
                Properties = { FileMask = (editor as BaseDocumentEditor)!.FileMask }
            },
            NotesEditor { } => new DFLayoutNotesField(),
            NullEditor { } => null,
            PasswordEditor { } => new DFLayoutPasswordField(),
            PINEditor { } => new DFLayoutPINField() { Properties = { Length = ClientFactory.PINLength } },
            JsonEditor or MemoEditor or RichTextEditor or ButtonEditor or ScriptEditor => new DFLayoutTextField(),
            TextBoxEditor { } => new DFLayoutStringField(),
            TimestampEditor { } => new DFLayoutTimeStampField(),
            TimeOfDayEditor { } => new DFLayoutTimeField(),
            URLEditor { } => new DFLayoutURLField(),
            _ => null
        };
    }

    /// <summary>
    /// Walks the entity's schema properties in the order DatabaseSchema returns them and keeps only
    /// visible editors that map to a field. Each kept property gets a caption label in column 1 and
    /// a field named after the property in column 2, on its own "Auto" row, so rows stay
    /// consecutive with no gaps for skipped properties.
    /// </summary>
    public static DFLayout GenerateEntityLayout(Type entityType)
    {
        var layout = new DFLayout();

        layout.ColumnWidths.Add("Auto");
        layout.ColumnWidths.Add("*");

        var properties = DatabaseSchema.Properties(entityType);

        var row = 1;

        foreach (var prop in properties)
        {
            var editor = prop.Editor;

            if (EditableUtils.EditorVisible(editor.Editable))
            {
                var input = GenerateLayoutFieldFromEditor(editor);

                if (input != null)
                {
                    var label = new DFLayoutLabel() { Caption = editor.Caption };
                    
                    label.Row = row;
                    label.Column = 1;

                    input.Row = row;
                    input.Column = 2;
                    input.Name = prop.Name;
                    
                    layout.Elements.Add(label);
                    layout.Elements.Add(input);
                    
                    layout.RowHeights.Add("Auto");
                    
                    row++;
                }
            }
        }
        
        return layout;
    }
    
    public static DFLayout GenerateEntityLayout<T>()
    {
        return GenerateEntityLayout(typeof(T));
    }
    #endregion
}
