/*
 * Shows the dynamic editor dialog for a digital form field's properties object and wires its
 * callbacks. CreateAndEdit derives the properties type from the field type's DFLayoutField<> base,
 * creates a blank properties object and edits it. If the dialog is confirmed, it builds a new
 * variable linked to the form. EditProperties attaches handlers to the editor: filter setup for
 * lookup fields, lookup values taken from the form or the item, expression variable names, checks
 * that the code is unique, and enabling of the ReadOnlyProperty checkbox, which follows Property.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

using ObmeLor.Core;
using ObmeLor.Wpf;

using System.Windows;

namespace ObmeLor.DynamicGrid
{
    public static class DynamicVariableUtils
    {

        public static bool CreateAndEdit(DigitalForm form, IList<DigitalFormVariable> variables, Type fieldType, [NotNullWhen(true)] out DigitalFormVariable variable)
        {

            // Find the DFLayoutFieldProperties
            Type propertiesType = CoreUtils.GetSuperclassDefinition(fieldType, typeof(DFLayoutField<>))?.GetGenericArguments()[0];

            if (propertiesType != null)
            {
                var propertiesObj = Activator.CreateInstance(propertiesType) as DFLayoutFieldProperties;
                // The dialog opens editable, and the existing variables are passed so the new code
                // can be checked against them.
                if (EditProperties(form, variables, propertiesType, propertiesObj, false))
                {
                    variable = new DigitalFormVariable();
                    // The new variable copies the form link and stores the edited properties
                    // against the field type.
                    variable.Form.CopyFrom(form);
                    variable.SaveProperties(fieldType, propertiesObj);
                    return true;
                }
            }

            // Null is returned through the out parameter when the field type has no properties
            // type or the dialog is not confirmed.
            variable = null;
            return false;
        }

        /// <summary>
        /// Edits the Properties field of a DigitalFormVariable.
        /// </summary>
        public static bool EditProperties(DigitalForm form, IList<DigitalFormVariable> variables, Type type, DFLayoutFieldProperties item, bool readOnly)
        {
            DynamicEditorForm editor = new DynamicEditorForm( type, null, null, null,false);
            editor.ReadOnly = readOnly;

            if (item is DFLayoutLookupFieldProperties)
            {
                // Null when the form is not tied to an entity; the filter node callback below
                // captures this value.
                Type appliesToType = DFUtils.FormEntityType(form);

                // Whenever the editors are reconfigured, the Filter editor gets a configuration
                // whose custom value nodes refer to the form's entity type.
                editor.OnReconfigureEditors = grid =>
                    {
                        if (grid.FindEditor("Filter") is FilterEditorControl filterBox)
                        {
                            var configuration = new FilterEditorConfiguration();
                            configuration.OnCreateCustomValueNode += (type, prop, op, value) =>
                                {
                                    // We can have a DFLookupFilterNode only if the parent Form applies to an Entity.
                                    if (appliesToType != null)
                                        return new DFLookupFilterNode(appliesToType, value);
                                    else
                                        return null;
                                };
                            filterBox.Configuration = configuration;
                        }
                    };

                editor.OnFormCustomiseEditor += (sender, items, column, editor) =>
                    LookupEditor_OnFormCustomiseEditor(sender, variables, items, column, editor);

                editor.OnEditorValueChanged += (sender, name, value) =>
                    {
                        // Only the single properties object being edited receives the new value,
                        // and the result is handed back to the editor.
                        BaseObject[] items = { item };
                        
                        var result = DynamicGridUtils.UpdateEditorValue(items, name, value);

                        // Changing LookupType retargets the filter editor to the new entity type,
                        // using whatever GetEntityOrNull returns. It also clears and reconfigures
                        // the AdditionalProperties editor so that its choices follow the new type.
                        if (name == "LookupType")
                        {
                            if ((sender as EmbeddedDynamicEditorForm)?.Editor.FindEditor("Filter") is FilterEditorControl editorControl)
                                editorControl.FilterType = CoreUtils.GetEntityOrNull(value as string);
                            if ((sender as EmbeddedDynamicEditorForm)?.Editor.FindEditor("AdditionalProperties") is MultiLookupEditorControl lookupEditor)
                            {
                                var editor = lookupEditor.EditorDefinition;
                                if (editor != null)
                                {
                                    editor.Clear();
                                    lookupEditor.Configure();
                                }
                            }
                            
                        }
                        // The shared Property handling runs after the lookup-specific steps.
                        OnEditorValueChanged(sender, name, value);
                        return result;
                    };
            }
            else
            {
                editor.OnFormCustomiseEditor += (sender, items, column, editor) =>
                    Editor_OnFormCustomiseEditor(sender, variables, column, editor);

                editor.OnEditorValueChanged += (sender, name, value) =>
                    {
                        BaseObject[] items = { item };
                        var result = DynamicGridUtils.UpdateEditorValue(items, name, value);
                        OnEditorValueChanged(sender, name, value);
                        return result;
                    };
            }

            editor.OnCreateEditorControl += Editor_OnCreateEditorControl;

            editor.OnDefineLookups += x =>
                {
                    var lookupEditor = x.EditorDefinition as ILookupEditor;
                    CoreTable values;
                    // Lookups for the "Property" column are built from the form, for example from
                    // its entity's properties; every other column is built from the edited item.
                    if (x.ColumnName == "Property")
                        values = lookupEditor.Values(x.ColumnName, new BaseObject[] { form });
                    else
                        values = lookupEditor.Values(x.ColumnName, new BaseObject[] { item });
                    x.LoadLookups(values);
                };

            // Holds the variables that already carry the item's code when the dialog opens.
            // Validation uses this list so that keeping the field's own code is not reported as a
            // clash.
            var thisVariable = variables.Where(x => x.Code == item.Code).ToList();

            editor.OnValidateData += (sender, items) =>
                {
                    List<string> errors = new List<string>();

                    foreach (DFLayoutFieldProperties item in items.Cast<DFLayoutFieldProperties>())
                    {
                        if (string.IsNullOrWhiteSpace(item.Code))
                            errors.Add("[Code] may not be blank!");
                        else
                        {
                            List<DigitalFormVariable> other = variables.Where(x => x.Code == item.Code).ToList();

                            // Example: if two variables already use "A", the code is a duplicate.
                            // When editing "A" and keeping it, the only match is in thisVariable,
                            // so there is no error. Renaming to "B" while another variable uses
                            // "B" raises the second error.
                            if (other.Count > 1)
                                errors.Add("Duplicate code [" + item.Code + "]");
                            else if (other.Count == 1 && !thisVariable.Contains(other.First()))
                                errors.Add("There is already a variable with code [" + item.Code + "]");
                        }

                        // A read-only field needs a Property or an Expression to take its value
                        // from.
                        if (item.ReadOnlyProperty && CoreUtils.IsNullOrWhiteSpace(item.Property) && CoreUtils.IsNullOrWhiteSpace(item.Expression))
                            errors.Add("A field cannot be read-only if [Property] or [Expression] have not been set.");
                    }

                    return errors;
                };

            editor.Items = new BaseObject[] { item };

            // A null dialog result counts as cancelled.
            return editor.ShowDialog() ?? false;
        }

        private static void Editor_OnCreateEditorControl(string column, BaseEditor editor, IDynamicEditorControl control)
        {
            // The editor holds the one properties object being edited as its first item.
            var thisField = control.Host.GetItems()[0] as DFLayoutFieldProperties;
            
            // The checkbox starts disabled when Property is blank; OnEditorValueChanged updates it
            // as Property changes.
            if(column == nameof(DFLayoutFieldProperties.ReadOnlyProperty) && thisField.Property.IsNullOrWhiteSpace())
            {
                // ReadOnlyProperty checkbox is disabled if no Property is set.
                control.IsEnabled = false;
            }
        }

        private static void Editor_OnFormCustomiseEditor(IDynamicEditorForm sender, IList<DigitalFormVariable> vars, DynamicGridColumn column, BaseEditor editor)
        {
            var thisField = sender.Items[0] as DFLayoutFieldProperties;

            //Supply the variable names to ExpressionEditors
            if (column.ColumnName == "Expression" || column.ColumnName == "ColourExpression")
            {
                if (editor is ExpressionEditor ee)
                {
                    // Names are gathered from the variable columns of every variable, then sorted.
                    // For "Expression" the field's own code is removed so the expression cannot
                    // refer to itself; "ColourExpression" keeps it.
                    var variableNames = vars.SelectMany(x => x.GetVariableColumns()).Select(x => x.ColumnName).ToList();

                    if (column.ColumnName == "Expression")
                        variableNames.Remove(thisField.Code);

                    variableNames.Sort();

                    ee.VariableNames = variableNames;
                }
            }

        }

        private static void LookupEditor_OnFormCustomiseEditor(IDynamicEditorForm sender, IList<DigitalFormVariable> vars, object[] items, DynamicGridColumn column, BaseEditor editor)
        {
            if (column.ColumnName == "Filter")
            {
                if (editor is FilterEditor fe)
                {
                    var lookupType = items[0] as DFLayoutLookupFieldProperties;

                    // The filter editor is scoped to the entity named by the item's current
                    // LookupType.
                    fe.Type = CoreUtils.GetEntityOrNull(lookupType.LookupType);
                }
            }
            // Lookup fields also get the expression variable names that other fields receive.
            Editor_OnFormCustomiseEditor(sender, vars, column, editor);
        }

        private static void OnEditorValueChanged(IDynamicEditorForm sender, string name, object value)
        {
            // When Property is changed then it impacts if ReadOnlyProperty can be set or not.
            if (name == "Property")
            {
                var thisField = sender.Items[0] as DFLayoutFieldProperties;
                var grid = (sender as EmbeddedDynamicEditorForm)?.Editor;
                if(grid?.FindEditor("ReadOnlyProperty") is IDynamicEditorControl control)
                {
                    // The checkbox is enabled only when Property is set, the editor grid is not
                    // read-only and the column's editor allows editing, so changing Property never
                    // unlocks it in a read-only dialog.
                    control.IsEnabled = !thisField.Property.IsNullOrWhiteSpace() && !grid.ReadOnly && control.EditorDefinition.Editable.IsEditable();
                }
                
            }
        }
    }
}
