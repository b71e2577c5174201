/*
 * Lists the variables of one digital form and lets users add, edit, hide, delete and retype them.
 * Reload limits rows to the assigned Form, and FilterRecord drops hidden variables unless
 * ShowHidden is on. Changing a variable's type converts its properties, asks for confirmation,
 * rewrites the stored data of every instance of the form, replaces matching fields in each layout
 * of the linked LayoutGrid, and only then saves the variable. The Variables cache is rebuilt
 * lazily after each refresh and is passed to the property editors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.Wpf;
using ObmeLor.WPF;


namespace ObmeLor.DynamicGrid
{
    /// <summary>
    /// Override control for displaying Digital Form Variables.
    /// </summary>
    public class DynamicVariableGrid : DynamicDataGrid<DigitalFormVariable>
    {
        /// <summary>
        /// Read by FilterRecord to decide whether hidden variables are listed; flipped by
        /// ToggleHidden_Click.
        /// </summary>
        private bool ShowHidden = false;
        private Button ShowHiddenButton;
        private Button HideButton;

        /// <summary>
        /// If set, this grid will only display the variables belong to this form.
        /// </summary>
        public DigitalForm Form { get; set; }
        /// <summary>
        /// Filled on first read from the loaded Data and cleared in OnAfterRefresh, so it always
        /// matches the latest load.
        /// </summary>
        private DigitalFormVariable[] _variables;
        public DigitalFormVariable[] Variables
        {
            get
            {
                if (_variables == null)
                {
                    _variables = Data.ToArray<DigitalFormVariable>();
                }
                return _variables;
            }
        }
        
        public DynamicFormLayoutGrid LayoutGrid { get; set; }

        protected override void Init()
        {
            base.Init();

            ShowHiddenButton = AddButton("Show Hidden", null, ToggleHidden_Click, DynamicGridButtonPosition.Left);
            HideButton = AddEditButton("Hide Variable", null, Hide_Click, DynamicGridButtonPosition.Left);
            // Stays disabled until SelectItems receives a selection.
            HideButton.IsEnabled = false;

            HiddenColumns.Add(x => x.Hidden);
            HiddenColumns.Add(x => x.Code);
            HiddenColumns.Add(x => x.VariableType);
            HiddenColumns.Add(x => x.Parameters);
            HiddenColumns.Add(x => x.Required);
            HiddenColumns.Add(x => x.Secure);
            HiddenColumns.Add(x => x.Retain);
            // Adds a per-row menu at the end of each row, filled by BuildMenu when it opens.
            ActionColumns.Add(new DynamicMenuColumn(BuildMenu) { Position = DynamicActionColumnPosition.End });
        }

        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);
            // Multi-select lets Hide_Click act on several variables at once.
            options.MultiSelect = true;
        }

        private void BuildMenu(DynamicMenuColumn column, CoreRow row)
        {
            // No menu entries are added when there is no row.
            if (row == null)
                return;
            
            if (Security.CanEdit<DigitalFormVariable>())
            {
                var variable = row.ToObject<DigitalFormVariable>();
                // Change Type is offered only to users who can edit variables; each converter pair
                // gives a target field type and the converter class used to reach it.
                var changeType = column.AddItem("Change Type", null, null, null, true);
                foreach (var converters in variable.FieldType().GetFieldConverters())
                {
                    var fieldType = converters.Item1;
                    var converterType = converters.Item2;
                    var fieldCaption = fieldType.GetCaption();
                    if (string.IsNullOrWhiteSpace(fieldCaption))
                    {
                        // Field types without a caption fall back to their neatified class name.
                        fieldCaption = fieldType.Name.Neatify();
                    }

                    // The variable, converter type and target type travel as one tuple to
                    // ChangeType_Click.
                    changeType.AddItem(fieldCaption, null,
                        (variable, converterType, fieldType),
                        ChangeType_Click, true);
                }

                if (changeType.Items.Count == 0)
                {
                    // With no available conversions the submenu is shown but disabled.
                    changeType.IsEnabled = false;
                }
            }
        }

        private void ChangeType_Click(
            (DigitalFormVariable Field, Type Converter, Type FieldType) tuple)
        {
            // we want to:
            // 1. set the current field type to the new field type
            // 2. change the properties to the new properties
            var (variable, converterType, fieldType) = tuple;
            // Conversion needs a form, because its filled-in instances and layouts are rewritten
            // too.
            if (Form == null)
                return;
            
            var oldFieldType = variable.FieldType();
            var converter = Activator.CreateInstance(converterType) as IDFLayoutFieldConverter;
            var oldProperties = variable.CreateProperties();
            variable.SetFieldType(fieldType);
            var propertiesType = DigitalFormVariable.GetPropertiesType(fieldType);
            
            // When the target type has no properties class the method returns here and nothing is
            // saved.
            if (propertiesType == null)
                return;
            var newFieldProperties = Activator.CreateInstance(propertiesType) as DFLayoutFieldProperties;
            // Each local property of the old properties object is copied to a same-named property
            // on the new one, if it exists; the converter then adjusts the rest.
            foreach (var property in DatabaseSchema.LocalProperties(oldProperties.GetType()))
            {
                var newProperty = DatabaseSchema.Property(newFieldProperties!.GetType(), property.Name);
                if (newProperty != null)
                {
                    newProperty.Setter()(newFieldProperties, property.Getter()(oldProperties));
                }
            }
            converter!.ConvertProperties(oldProperties, newFieldProperties);
            // The old default value is passed through the same converter so it fits the new field
            // type.
            newFieldProperties.SetDefaultValue(converter.Convert(oldProperties, oldProperties.GetDefaultValue(), newFieldProperties!)!);
            // The user must accept the property editor and then confirm before any data is
            // written.
            if (DynamicVariableUtils.EditProperties(Form, Variables, newFieldProperties.GetType(), newFieldProperties, false))
            {
                if (MessageWindow.ShowYesNo(
                        $"This will convert field '{variable.Code}' from {oldFieldType.GetCaption()} to {fieldType.GetCaption()}. Note that this will " +
                        $"update all instances of this form '{Form.Code}' that have been filled in, converting the field data. Do you wish to proceed?", "Proceed?"))
                {
                    // The variable's new type and properties are set first, but the variable is
                    // saved only at the end, after the instances and layouts.
                    variable.SaveProperties(fieldType, newFieldProperties);
                    var instanceType = Form.AppliesTo.GetFormInstanceType();
                    if (instanceType == null)
                    {
                        throw new Exception("Could not find form instance that applies to " + Form.AppliesTo);
                    }
                    // Every instance of this form is loaded, with only the form
                    // data and blob columns added to the default columns, because only those
                    // columns are rewritten.
                    var instances = Client.Create(instanceType).Query(
                        Filter.Create<IDigitalFormInstance>(instanceType, x => x.Form.ID).IsEqualTo(Form.ID), 
                        Columns.Create(instanceType, ColumnTypeFlags.Column)
                            .Add<IDigitalFormInstance>(x => x.FormData)
                            .Add<IDigitalFormInstance>(x => x.BlobData),
                        null, null).ToObjects(instanceType).Cast<Entity>().ToArray();
                    foreach (var instance in instances)
                    {
                        if (instance is not IDigitalFormInstance iinstance) continue;
                        // An instance with no saved form data gets empty storage, so the old value
                        // is deserialized from a missing entry.
                        var storage = DigitalForm.DeserializeFormSaveData(iinstance) ??
                                      new DFSaveStorage(null, null);
                        var loadStorage = storage.ToLoadStorage();
                        loadStorage.GetEntry(variable.Code);
                        // Each stored value is read with the old properties, converted, and
                        // written back with the new properties under the same variable code.
                        object oldValue = oldProperties.Deserialize(loadStorage.GetEntry(variable.Code)!);
                        var newValue = converter.Convert(oldProperties, oldValue, newFieldProperties);
                        newFieldProperties.Serialize(storage.GetEntry(variable.Code)!, newValue);
                        DigitalForm.SerializeFormData(iinstance, storage);
                    }

                    // All converted instances are saved in one call, with a note naming the
                    // variable and both field types.
                    Client.Create(instanceType).Save(instances, "Changed " + variable.Code + " from " + oldFieldType.GetCaption() +
                                        " to " + fieldType.GetCaption());
                    
                    
                    if (LayoutGrid != null)
                    {
                        // Matching fields are collected first and replaced afterwards, so the list
                        // is not changed while it is being enumerated.
                        void UpdateList(List<DFLayoutControl> elements)
                        {
                            List<(int, DFLayoutField)> toReplace = new();
                            foreach (var (index, item) in elements.WithIndex())
                            {
                                if (item is DFLayoutField field && field.Name == variable.Code)
                                {
                                    toReplace.Add((index, field));
                                }
                            }

                            foreach (var (index, field) in toReplace)
                            {
                                // The replacement is a new instance of the target field type,
                                // loaded from the old field's saved string so its position and
                                // shared settings carry over.
                                var newField = Activator.CreateInstance(fieldType) as DFLayoutField;
                                newField!.LoadFromString(field.SaveToString());
                                elements[index] = newField;
                            }
                        }
                        
                        // Visible and hidden elements of every layout are updated, each layout is
                        // re-serialized, and then all are saved together.
                        foreach (var layout in LayoutGrid.Layouts)
                        {
                            var dfLayout = DFLayout.FromLayoutString(layout.Layout)!;
                            UpdateList(dfLayout.Elements);
                            UpdateList(dfLayout.HiddenElements);
                            layout.Layout = dfLayout.SaveLayout();
                        }
                        LayoutGrid.SaveItems(LayoutGrid.Layouts);
                        LayoutGrid.Refresh();
                    }
                    
                    // The variable is saved last, then the grid refreshes, which also clears the
                    // Variables cache.
                    SaveItem(variable);
                    Refresh();
                }
                
                
            }
        }

        /// <summary>
        /// Get a variable from a code.
        /// </summary>
        /// <param name="code">The variable code, i.e. the unique name of the variable.</param>
        /// <returns>Returns the digital form variable, if it exists.</returns>
        public DigitalFormVariable GetVariable(string code)
        {
            // Searches the loaded rows in order and returns the first variable whose code matches,
            // or null when none does.
            return Data.Rows.Where(x => x.Get<DigitalFormVariable, String>(v => v.Code) == code).FirstOrDefault()
                ?.ToObject<DigitalFormVariable>();
        }
        
        /// <summary>
        /// Returns true if any row is still visible, so a mixed selection is hidden; it returns
        /// false, meaning un-hide, only when every row is hidden. For [hidden, visible] it returns
        /// true.
        /// </summary>
        private static bool ShouldHide(CoreRow[] rows)
        {
            return rows.Any(x => !x.Get<DigitalFormVariable, bool>(x => x.Hidden));
        }
        /// <summary>
        /// Sets the same Hidden value on every selected variable and saves them; it returns false
        /// when nothing is selected.
        /// </summary>
        private bool Hide_Click(Button btn, CoreRow[] rows)
        {
            if (rows.Length == 0)
            {
                MessageBox.Show("No rows selected");
                return false;
            }
            
            var hide = ShouldHide(rows);
            var items = rows.ToArray<DigitalFormVariable>();
            foreach(var item in items)
            {
                item.Hidden = hide;
            }

            if (items.Length > 0)
            {
                SaveItems(items);
                return true;
            }
            return false;
        }
    
        /// <summary>
        /// Keeps the hide button's label in step with ShouldHide: two selected rows that are both
        /// hidden give "Un-hide Variables", one visible row gives "Hide Variable".
        /// </summary>
        protected override void SelectItems(CoreRow[] rows)
        {
            base.SelectItems(rows);
            if (rows == null)
            {
                // A null selection, as DoDelete passes after deleting, disables the button.
                HideButton.IsEnabled = false;
            }
            else
            {
                HideButton.IsEnabled = true;
                HideButton.Content = (ShouldHide(rows) ? "Hide Variable" : "Un-hide Variable") + ((rows.Length > 1) ? "s" : "");
            }
        }

        private bool ToggleHidden_Click(Button btn, CoreRow[] rows)
        {
            // Only the flag and the label change here; the button returns true.
            ShowHidden = !ShowHidden;
            ShowHiddenButton.Content = ShowHidden ? "Hide Hidden" : "Show Hidden";
            return true;
        }

        private void CreateMenu(ContextMenu parent, string header, Type type)
        {
            // Nothing is added without a form, so the menu from DoAdd is then empty.
            if (Form == null)
                return;
            
            parent.AddItem(header, null, type, itemtype =>
            {
                DigitalFormVariable item;
                // The chosen field type is handed to CreateAndEdit together with the currently
                // loaded variables; the new variable is saved only if the user accepts.
                if (DynamicVariableUtils.CreateAndEdit(Form, Data.ToArray<DigitalFormVariable>(), itemtype, out item))
                {
                    SaveItem(item);
                    Refresh();
                }
            });
        }

        /// <summary>
        /// Instead of creating a plain item, Add opens a context menu with one entry per field
        /// type, captioned like the Change Type entries.
        /// </summary>
        protected override void DoAdd(bool openEditorOnDirectEdit = false)
        {
            ContextMenu menu = new();
            foreach (var item in DFUtils.GetFieldTypes(false))
            {
                var fieldCaption = item.GetCaption();
                if (string.IsNullOrWhiteSpace(fieldCaption))
                {
                    fieldCaption = item.Name.Neatify();
                }

                CreateMenu(menu, fieldCaption, item);
            }
            
            menu.IsOpen = true;
        }

        protected override bool CanCreateItems()
        {
            // New variables need a form to attach to.
            return base.CanCreateItems() && Form != null;
        }

        public override DigitalFormVariable CreateItem()
        {
            var result = base.CreateItem();
            // Without a form the new variable's form ID is Guid.Empty.
            result.Form.ID = Form?.ID ?? Guid.Empty;
            return result;
        }

        protected override void DoEdit()
        {
            // Only the first selected row is edited.
            if (!SelectedRows.Any() || Form == null)
                return;
            var row = SelectedRows.First();
            var variable = row.ToObject<DigitalFormVariable>();
            var properties = variable.CreateProperties();
            // The editor opens read-only for users without edit rights, and changes are saved only
            // when it returns true.
            if (DynamicVariableUtils.EditProperties(Form, Variables, properties.GetType(), properties, !Security.CanEdit<DigitalFormVariable>()))
            {
                variable.SaveProperties(properties);
                SaveItem(variable);
                Refresh();
            }
        }

        protected override void DoDelete()
        {
            var rows = SelectedRows.ToArray();
            if ((rows.Length > 0) && CanDeleteItems(rows))
            {
                // Deletion happens only after confirmation; afterwards the selection is cleared
                // and SelectItems(null) disables the hide button.
                if (MessageWindow.ShowYesNo("Are you sure you want to delete this variable? This will all cause data associated with this variable to be lost.\n(If you want to just hide the variable, set it to 'Hidden' instead.)", "Confirm Deletion"))
                {
                    DeleteItems(rows);
                    SelectedRows = [];
                    DoChanged();
                    Refresh();
                    SelectItems(null);
                }
            }
        }

        protected override bool FilterRecord(CoreRow row)
        {
            // Hidden variables pass only while ShowHidden is on.
            return ShowHidden? true: !row.Get<DigitalFormVariable, bool>(x => x.Hidden, true);
        }

        protected override void OnAfterRefresh()
        {
            base.OnAfterRefresh();
            // Drops the cached array so the next read of Variables rebuilds it from the refreshed
            // Data.
            _variables = null;
        }
        
        protected override void Reload(Filters<DigitalFormVariable> criteria, Columns<DigitalFormVariable> columns, ref SortOrder<DigitalFormVariable> sort,
            CancellationToken token, Action<CoreTable, Exception> action)
        {
            // With no form the criteria get Filter.None instead of a match on the form ID;
            // otherwise only this form's variables are loaded.
            if (Form == null)
            {
                criteria.Add(Filter.None<DigitalFormVariable>());
            }
            else
            {
                criteria.Add(Filter<DigitalFormVariable>.Where(x => x.Form.ID).IsEqualTo(Form.ID));
            }
                
            
            base.Reload(criteria, columns, ref sort, token, action);
        }
    }
}
