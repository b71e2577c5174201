/*
 * Shows and edits the layouts of one digital form (`Form`): `Reload` limits rows to that form's
 * ID, or to no rows when no form is set. Users can mark a layout active, so that it becomes the
 * only active one of its type. They can also open the layout designer, import a layout from an
 * .xlsx spreadsheet, auto-generate desktop or mobile layouts, and duplicate rows. `VariableGrid`
 * is the shared source of the form's variables. Variables created during import or design are
 * saved through it, and the grid is then refreshed. `Layouts` caches the loaded rows until the
 * next refresh clears it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using ObmeLor.Core;
using ObmeLor.Clients;
using Microsoft.Win32;

using Syncfusion.Windows.Tools;
using Syncfusion.Windows.Tools.Controls;
using Syncfusion.Windows.Shared;
using Syncfusion.UI.Xaml.Grid;
using Syncfusion.UI.Xaml.Grid.Converter;
using Xceed.Wpf.Toolkit.Primitives;
using ObmeLor.Wpf;
using ObmeLor.WPF;
using System.Collections;
using System.Data;
using System.ComponentModel;
using ObmeLor.Logging;
using ObmeLor.Scripting;

namespace ObmeLor.DynamicGrid
{
    public class DynamicFormLayoutGrid: DynamicDataGrid<DigitalFormLayout>
    {
        
        /// <summary>
        /// When null, `Reload` returns no rows, `CanCreateItems` is false, `Design` does nothing
        /// and new items get an empty form ID.
        /// </summary>
        public DigitalForm? Form { get; set; }

        /// <summary>
        /// Optional; when null, `GetVariables` yields an empty list, and variables found by import
        /// or created in the designer are not saved.
        /// </summary>
        public DynamicVariableGrid? VariableGrid { get; set; }
        
        private readonly ImageSource design = ObmeLor.WPF.Lucide.pencil_ruler;
        private readonly ImageSource tick = ObmeLor.WPF.Lucide.check_circle;

        /// <summary>
        /// Lazily filled from `Data` on first read of `Layouts` and reset to null in
        /// `OnAfterRefresh`, so a read after a refresh rebuilds it from the new data.
        /// </summary>
        private DigitalFormLayout[]? _layouts = null;
        public DigitalFormLayout[] Layouts
        {
            get
            {
                if (_layouts == null)
                    _layouts = Data.ToArray<DigitalFormLayout>();
                return _layouts;
            }
        }
                
        protected override void Init()
        {
            base.Init();
            
            HiddenColumns.Add(x => x.Active);
            HiddenColumns.Add(x => x.Description);
            HiddenColumns.Add(x => x.Type);
            HiddenColumns.Add(x => x.Layout);
            HiddenColumns.Add(x => x.Form.Code);
            HiddenColumns.Add(x => x.Form.Description);

            // The active toggle column is only shown to users who may edit layouts; without it the
            // active flag cannot be changed from this grid.
            if (Security.CanEdit<DigitalFormLayout>())
                ActionColumns.Add(new DynamicTickColumn<DigitalFormLayout, bool>(x => x.Active, tick, tick, null, ActiveClick)
                {
                    ToolTip = ActiveToolTip
                });
            
            ActionColumns.Add(new DynamicImageColumn(DesignImage, DesignClick));            
            
            AddEditButton("Auto Generate", null, AutoGenerate_Click);
            AddEditButton("Duplicate", null, Duplicate_Click);
        }

        /// <summary>
        /// A null row is the column header, which gets a plain caption instead of a per-row
        /// description.
        /// </summary>
        private FrameworkElement? ActiveToolTip(DynamicActionColumn column, CoreRow? row)
        {
            if (row == null)
                return column.TextToolTip("Active");
            
            var active = row.Get<DigitalFormLayout, bool>(x => x.Active);
            var type = row.Get<DigitalFormLayout, DFLayoutType>(x => x.Type);
            if (active)
                return column.TextToolTip($"This is the active layout for {type}.");
            
            return column.TextToolTip("This layout is inactive.");
            
        }

        /// <summary>
        /// Flips the clicked row's active flag. When it becomes active, every other loaded row of
        /// the same type is set inactive. All affected rows go to the server in one `Save` call.
        /// For example, activating Mobile layout B while A is the active Mobile layout saves B as
        /// active and A as inactive. Deactivating saves only the clicked row, which can leave a
        /// type with no active layout.
        /// </summary>
        private bool ActiveClick(CoreRow? row)
        {
            if (row == null) return false;
            
            
            var layout = row.ToObject<DigitalFormLayout>();
            // Reads `Data` directly rather than the `Layouts` cache. Because `Reload` filters by
            // form, only this form's layouts are switched off.
            var layouts = Data.ToArray<DigitalFormLayout>();
            List<DigitalFormLayout> changed = [];
            
            layout.Active = !layout.Active;
            changed.Add(layout);
            if (layout.Active)
            {
                // Here we need to disable all other rows of this type for this form
                foreach (var old in layouts)
                {
                    if (old.ID == layout.ID) continue;
                    if (old.Type != layout.Type) continue;
                    
                    old.Active = false;
                    changed.Add(old);
                }
            }
            
            Client.Save(changed, "Changed Active flag");

            return true;      
        }

        protected override void DoReconfigure(DynamicGridOptions options)
        {            
            base.DoReconfigure(options);
            // Turns on the record count and the import action that leads to `DoImport`.
            options.RecordCount = true;
            options.ImportData = true;
        }

        private DFLayout LoadLayoutFromSpreadsheet(ISpreadsheet spreadsheet)
        {
            return DigitalFormUtils.LoadLayout(spreadsheet);
        }
        
        protected override void DoImport()
        {            
            var filename = new OpenFileDialog()
            {
                Filter = "Excel Spreadsheet (.xlsx)|*.xlsx"
            };
            if (filename.ShowDialog() == true)
            {
                try
                {
                    DFLayout layout;
                    // The file is opened read-only with shared read access. The stream is closed
                    // as soon as the layout has been parsed; everything after that works on the
                    // in-memory layout.
                    using (FileStream stream = new(filename.FileName, FileMode.Open, FileAccess.Read,
                               FileShare.Read))
                    {
                        layout = LoadLayoutFromSpreadsheet(new ObmeLor.Scripting.Spreadsheet(stream));
                    }

                    // `CreateItem` already binds the new layout to the current form.
                    var newItem = CreateItem();
                    newItem.Description = "Imported From " + Path.GetFileName(filename.FileName);
                    newItem.Layout = layout.SaveLayout();

                    // If the user cancels the editor, the method stops before any variables are
                    // derived or saved.
                    if ((!EditItems(new[]
                        {
                            newItem
                        })))
                    {
                        return;
                    }

                    List<DigitalFormVariable> newVariables = new();

                    // Holds the text of the most recent header element, so each field is grouped
                    // under the header above it. For example, Header "Site", Field A, Field B puts
                    // both A and B in group "Site". Fields that come before any header get an
                    // empty group.
                    String header = "";

                    foreach (var el in layout.Elements)
                        switch (el)
                        {
                            case DFLayoutHeader controlHeader:
                                header = controlHeader.Header;
                                break;
                            case DFLayoutField controlField:
                                var variable = new DigitalFormVariable();
                                variable.SetFieldType(controlField.GetType());
                                variable.SaveProperties(controlField.GetProperties());
                                variable.Group = header;
                                // Both the code and the description come from the field's name;
                                // the code is what matches fields against existing variables
                                // below.
                                variable.Code = controlField.Name;
                                variable.Description = controlField.Name;
                                newVariables.Add(variable);
                                break;
                        }

                    if (newVariables.Count > 0)
                    {
                        if (VariableGrid != null)
                        {
                            List<DigitalFormVariable> saveVariables = new();

                            // An existing variable with the same code is never overwritten. If its
                            // field type differs, the user is only warned, and the layout still
                            // refers to the existing variable. Only codes not yet known are queued
                            // for saving.
                            foreach (var newVariable in newVariables)
                            {
                                var existingVariable = VariableGrid.GetVariable(newVariable.Code);
                                if (existingVariable != null)
                                {
                                    if (existingVariable.FieldType() != newVariable.FieldType())
                                        MessageBox.Show("Variable [" + newVariable.Code +
                                                        "] already exists with a different type!");
                                }
                                else
                                    saveVariables.Add(newVariable);
                            }

                            VariableGrid.SaveItems(saveVariables.ToArray());
                            VariableGrid.Refresh(false, true);
                        }
                    }

                    Refresh(false, true);
                }
                catch (Exception e)
                {
                    MessageWindow.ShowError("Something went wrong", e);
                }
            }
        }

        /// <summary>
        /// Each selected row becomes a new item on the current form, carrying over only the
        /// description, type and layout. Because no ID is copied, the copies save as new records.
        /// The active flag is not copied, so it stays at whatever `CreateItem` gives it.
        /// </summary>
        private bool Duplicate_Click(Button? btn, CoreRow[] rows)
        {
            if (rows.Length == 0) return false;
            
            SaveItems(rows.ToArray<CoreRow, DigitalFormLayout>(x =>
            {
                var original = x.ToObject<DigitalFormLayout>();
                var layout = CreateItem();
                // don't copy ID
                layout.Description = original.Description;
                layout.Type = original.Type;
                layout.Layout = original.Layout;
                return layout;
            }));    
            return true;
        }
        
        private bool AutoGenerate_Click(Button? btn, CoreRow[] rows)
        {
            // Offers a choice between a desktop and a mobile layout; the chosen handler does the
            // work after the menu closes. The method itself returns false.
            ContextMenu menu = new();
            menu.AddItem("Desktop Layout", null, AddDesktop_Click);
            menu.AddItem("Mobile Layout", null, AddMobile_Click);
            menu.IsOpen = true;
            return false;            
        }

        private ImageSource? DesignImage(CoreRow? row)
        {
            // Header and empty rows show no design icon.
            return row == null ? null : design;
        }
        
        private void AddMobile_Click()
        {
            var item = CreateItem();
                    
            // Generated from the variables `VariableGrid` currently holds; with no variable grid
            // this is an empty variable list. Nothing is saved unless the editor returns true.
            item.Layout = DFLayout.GenerateAutoMobileLayout(GetVariables()).SaveLayout();
            item.Type = DFLayoutType.Mobile;
            
            if (EditItems(new[] {item}))
            {
                SaveItem(item);
                Refresh(false, true);
                DoChanged();
            }
        }

        private void AddDesktop_Click()
        {

            var item = CreateItem();
                    
            item.Layout = DFLayout.GenerateAutoDesktopLayout(GetVariables()).SaveLayout();
            item.Type = DFLayoutType.Desktop;    
            
            if (EditItems(new []{item}))
            {
                SaveItem(item);
                Refresh(false, true);
                DoChanged();
            }
        }

        private IList<DigitalFormVariable> GetVariables()
        {
            return VariableGrid?.Variables ?? Array.Empty<DigitalFormVariable>();
        }

        /// <summary>
        /// The layout must be bound to a form; the newly added variables will also be bound to that form, and the layout
        /// will be saved.
        /// </summary>
        private void Design(DigitalFormLayout layout)
        {
            if (Form == null) return;
            
            // A working copy that starts with the form's variables. Variables created in the
            // designer are added here, so later designer actions can see them before anything is
            // saved.
            var variables = GetVariables().ToList();
            var newVariables = new List<DigitalFormVariable>();

            var designer = new DynamicFormDesignWindow
            {
                Type = layout.Type,
                ReadOnly = !Security.CanEdit<DigitalFormLayout>(),
            };
            // A newly created variable goes into both lists. `newVariables` decides what is saved
            // on OK, and `variables` keeps it visible to the designer.
            designer.OnCreateVariable += (Type fieldType) =>
            {
                if (DynamicVariableUtils.CreateAndEdit(Form, variables, fieldType, out var variable))
                {
                    newVariables.Add(variable);
                    variables.Add(variable);
                    return variable;
                }

                return null;
            };
            // Edited existing variables are also queued for saving; the `Contains` check keeps a
            // variable that is edited twice from being queued twice.
            designer.OnEditVariable += (DigitalFormVariable variable) =>
            {
                var properties = variable.CreateProperties();
                if (DynamicVariableUtils.EditProperties(Form, GetVariables(), properties.GetType(), properties, !Security.CanEdit<DigitalFormVariable>()))
                {
                    variable.SaveProperties(properties);
                    if (!newVariables.Contains(variable))
                        newVariables.Add(variable);
                    return true;
                }
                return false;
            };
            designer.LoadLayout(layout, variables);
            designer.Initialize();

            // The layout is saved first, and the variables created or edited in this session are
            // saved afterwards through the variable grid.
            if (designer.ShowDialog()!.Value)
            {
                layout.Layout = designer.SaveLayout();
                
                SaveItem(layout);

                if (VariableGrid != null)
                {
                    VariableGrid.SaveItems(newVariables);
                    VariableGrid.Refresh(false, true);
                }
                Refresh(false, true);
            }
            else
            {
                // On cancel, variables that already have an ID get their in-memory edits reverted.
                // Variables with an empty ID were never stored, so they are simply dropped with
                // the list.
                foreach (var variable in newVariables)
                {
                    if (variable.ID != Guid.Empty)
                    {
                        variable.CancelChanges();
                    }
                }
            }
        }
        
        /// <summary>
        /// Null rows are ignored. Otherwise the row's layout is opened in the designer, and false
        /// is returned whatever the designer's outcome.
        /// </summary>
        private bool DesignClick(CoreRow row)
        {
            if (row == null)
                return false;
            
            Design(row.ToObject<DigitalFormLayout>());
            return false;
        }
        
        protected override bool CanCreateItems()
        {
            return base.CanCreateItems() && Form != null;
        }
        
        public override DigitalFormLayout CreateItem()
        {
            var item = base.CreateItem();
            // Ties new layouts to the current form, or to an empty ID when no form is set;
            // `CanCreateItems` blocks the second case for the grid's own add action.
            item.Form.ID = Form?.ID ?? Guid.Empty;
            return item;
        }
        
        protected override void DoDoubleClick(object? sender, DynamicGridCellClickEventArgs args)
        {
            // Opens the designer on the first selected row; with no selection, `FirstOrDefault`
            // gives null and `DesignClick` returns at once.
            DesignClick(SelectedRows.FirstOrDefault());
        }
        
        protected override void OnAfterRefresh()
        {
            base.OnAfterRefresh();
            _layouts = null;
        }
            
        protected override void Reload(Filters<DigitalFormLayout> criteria, Columns<DigitalFormLayout> columns, ref SortOrder<DigitalFormLayout>? sort, CancellationToken token,
            Action<CoreTable, Exception?>? action)
        {

            if (Form == null)
            {
                // Without a form the query matches nothing, so the grid stays empty instead of
                // listing layouts of every form.
                criteria.Add(Filter.None<DigitalFormLayout>());
            }
            else
            {
                criteria.Add(FilterBuilder.IsEqualTo<DigitalFormLayout, System.Guid>(Filter<DigitalFormLayout>.Where(x => x.Form.ID), Form.ID));
            }
            
      
            base.Reload(criteria, columns, ref sort, token, action);
        }
    }    
}
