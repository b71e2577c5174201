/*
 * Wraps an embedded dynamic editor form in a chromeless dialog window, passing its properties,
 * events and editor-value calls straight through to that form. The window's own logic decides how
 * a close ends. The OK and Cancel handlers, the Closing handler and the sub-panel shutdown all set
 * Result. The Closing handler then saves the item when Result is true and cancels it when the user
 * declines to save. A close that the save rejects resets Result to null, so the dialog stays open.
 * Sizing fits the window to the form's content within the screen's working area.
 */
using System;
using System.Windows;
using System.ComponentModel;
using ObmeLor.Wpf;
using System.Windows.Controls;
using ObmeLor.Core;

namespace ObmeLor.DynamicGrid
{
    /// <summary>
    /// Interaction logic for DynamicEditorForm.xaml
    /// </summary>
    public partial class DynamicEditorForm : ThemableChromelessWindow, IDynamicEditorForm, ISubPanel
    {
        /// <summary>
        /// Set by the change handler and never cleared in this class. While it is true, the Cancel
        /// and Closing paths ask whether to save unless the editor is read-only. Shutdown asks
        /// regardless of ReadOnly.
        /// </summary>
        private bool bChanged;


        /// <summary>
        /// Tri-state outcome: null means undecided, so Window_Closing still prompts; true makes the
        /// close save the item; false means discard. ShowDialog returns this value.
        /// </summary>
        public bool? Result { get; set; }


        public bool ReadOnly { get => Form.ReadOnly; set => Form.ReadOnly = value; }


        public BaseObject[] Items { get => Form.Items; set => Form.Items = value; }
        public DynamicEditorPages Pages => Form.Pages;

        public event OnBeforeLoad? OnBeforeLoad;

        public void BeforeLoad()
        {
            OnBeforeLoad?.Invoke(this);
        }
        public event OnAfterLoad? OnAfterLoad;

        public void AfterLoad()
        {
            OnAfterLoad?.Invoke(this);
        }

        /// <summary>
        /// Subscriptions go directly onto the inner form's event, so the handlers are stored there
        /// rather than in this window.
        /// </summary>
        public event OnValidateData? OnValidateData
        {
            add
            {
                Form.OnValidateData += value;
            }
            remove
            {
                Form.OnValidateData -= value;
            }
        }

        public BaseDynamicGridEditModel Model { get => Form.Model; set => Form.Model = value; }

        public OnCustomiseColumns? OnCustomiseColumns { get => Form.OnCustomiseColumns; set => Form.OnCustomiseColumns = value; }
        public OnDefineLookupFilter? OnDefineFilter { get => Form.OnDefineFilter; set => Form.OnDefineFilter = value; }
        public OnDefineLookup? OnDefineLookups { get => Form.OnDefineLookups; set => Form.OnDefineLookups = value; }
        public DefineEditorEventHandler? OnDefineEditor { get => Form.OnDefineEditor; set => Form.OnDefineEditor = value; }
        public event OnFormCustomiseEditor? OnFormCustomiseEditor
        {
            add
            {
                Form.OnFormCustomiseEditor += value;
            }
            remove
            {
                Form.OnFormCustomiseEditor -= value;
            }
        }

        public OnReconfigureEditors? OnReconfigureEditors { get => Form.OnReconfigureEditors; set => Form.OnReconfigureEditors = value; }

        public event OnCreateEditorControl? OnCreateEditorControl
        {
            add
            {
                Form.OnCreateEditorControl += value;
            }
            remove
            {
                Form.OnCreateEditorControl -= value;
            }
        }
        public event OnAfterEditorValueChanged? OnAfterEditorValueChanged
        {
            add
            {
                Form.OnAfterEditorValueChanged += value;
            }
            remove
            {
                Form.OnAfterEditorValueChanged -= value;
            }
        }
        public event EditorValueChangedHandler? OnEditorValueChanged
        {
            add
            {
                Form.OnEditorValueChanged += value;
            }
            remove
            {
                Form.OnEditorValueChanged -= value;
            }
        }
        public event OnSelectPage? OnSelectPage
        {
            add
            {
                Form.OnSelectPage += value;
            }
            remove
            {
                Form.OnSelectPage -= value;
            }
        }

        public DynamicGridSaveEvent? OnSaveItem { get => Form.OnSaveItem; set => Form.OnSaveItem = value; }

        public event IDynamicEditorForm.OnReloadEventHandler? OnReload
        {
            add { Form.OnReload += value; }
            remove { Form.OnReload -= value; }
        }

        public bool TryFindEditor(string columnname, out IDynamicEditorControl? editor)
            => Form.TryFindEditor(columnname, out editor);

        public object? GetEditorValue(string columnName)
            => Form.GetEditorValue(columnName);

        public void SetEditorValue(string columnName, object? value)
            => Form.SetEditorValue(columnName, value);

        public void UnloadEditorPages(bool saved)
            => Form.UnloadEditorPages(saved);

        /// <summary>
        /// Create a new DynamicEditorForm using no defaults
        /// </summary>
        public DynamicEditorForm()
        {
            InitializeComponent();

            // Handlers are attached after InitializeComponent because that call creates the named
            // Form element.
            Form.OnEditorCreated += Editor_OnEditorCreated;
            Form.OnOK += Form_OnOK;
            Form.OnCancel += Form_OnCancel;
        }



        /// <summary>
        /// Create a DynamicEditorForm for a given type using all default settings
        /// </summary>
        /// <param name="type">Type a BaseObject to edit</param>
        public DynamicEditorForm(Type type, DynamicEditorPages? pages = null, DynamicEditorButtons? buttons = null, Func<Type, CoreTable>? pageDataHandler = null, bool preloadPages = false) : this()
        {
            // Runs after the parameterless constructor through this(), so the form's OK, Cancel
            // and created handlers are already attached before setup.
            Setup(type, pages, buttons, pageDataHandler, preloadPages);
        }
        /// <summary>
        /// Create a DynamicEditorForm for a given type using all default settings
        /// </summary>
        /// <param name="type">Type a BaseObject to edit</param>
        public void Setup(Type type, DynamicEditorPages? pages = null, DynamicEditorButtons? buttons = null, Func<Type, CoreTable>? pageDataHandler = null, bool preloadPages = false)
        {
            Form.Setup(type, pages, buttons, pageDataHandler, preloadPages);
        }

        public void SetLayoutType<T>() where T : DynamicEditorGridLayout
        {
            Form.SetLayoutType<T>();
        }

        public void SetLayout(DynamicEditorGridLayout layout)
        {
            Form.SetLayout(layout);
        }

        public bool? ShowDialog()
        {
            // The base dialog's own return value is ignored. The caller gets Result, which the OK,
            // Cancel and closing handlers set before the window closes.
            base.ShowDialog();

            return this.Result;

        }
        private void Form_OnCancel()
        {
            // With unsaved edits, Yes closes with Result true so Window_Closing saves. No closes
            // with Result false and then cancels the item. Cancel leaves the window open with
            // Result unchanged.
            if (bChanged && !ReadOnly)
            {
                var result = Wpf.MessageWindow.ShowYesNoCancel("Save Changes?", "Confirm");
                if (result == MessageWindowResult.Yes)
                {
                    this.Result = true;
                    this.Close();
                }
                else if (result == MessageWindowResult.No)
                {
                    this.Result = false;
                    this.Close();
                }
                // Checked after Close returns, so CancelItem runs only on the No path. A save that
                // blocks the close on the Yes path leaves Result null, not false.
                if (this.Result == false)
                {
                    Form.CancelItem();
                }
            }
            else
            {
                this.Result = false;
                this.Close();
            }
        }

        private void Form_OnOK()
        {
            this.Result = true;
            this.Close();
        }

        private void Editor_OnEditorCreated(object? sender, double height, double width)
        {
        }

        private void Window_Closing(object? sender, CancelEventArgs e)
        {
            // Only a close that no handler has decided yet (Result null) prompts here, such as a
            // title-bar close. OK and Cancel set Result before calling Close, so they skip the
            // question.
            if (bChanged && !ReadOnly && this.Result == null)
            {
                var res = Wpf.MessageWindow.ShowYesNoCancel("Save Changes?", "Confirm");
                if (res == MessageWindowResult.Yes)
                {
                    this.Result = true;
                }
                else if (res == MessageWindowResult.No)
                {
                    this.Result = false;
                }
                else if (res == MessageWindowResult.Cancel)
                {
                    // Cancel aborts the close and leaves Result null, so a later close asks again.
                    e.Cancel = true;
                    return;
                }
                if (this.Result == false)
                {
                    Form.CancelItem();
                }
            }
            if (this.Result ?? false)
            {
                // The save receives the closing arguments and may set e.Cancel, which is checked
                // next.
                Form.SaveItem(e);
            }
            if (e.Cancel)
            {
                // Resetting to null keeps the window open in an undecided state and signals to
                // Shutdown that the save did not go through. SubPanelClosed fires only for closes
                // that proceed.
                this.Result = null;
                return;
            }
            SubPanelClosed?.Invoke(this);
        }

        private void Form_OnOnChanged(object? sender, EventArgs e)
        {
            bChanged = true;
        }

        private void Form_OnReload(IDynamicEditorForm form)
        {
            SetSize();
        }

        /// <summary>
        /// Fits the window to the form's content plus fixed allowances of 90 for height and 25 for
        /// width, capped by the working area of the screen under the window's top-left corner.
        /// </summary>
        private void SetSize()
        {
            var screen = WpfScreen.GetScreenFrom(new Point(Left, Top));

            double hppa = 90;
            double wppa = 25;


            double ideal_height = this.Form.ContentHeight + hppa;
            double ideal_width = this.Form.ContentWidth + wppa;

            double orig_height = Height;

            double max_height = screen.WorkingArea.Height-300;
            Height = ideal_height > max_height ? max_height : ideal_height;
            // Shifts Top by half the height change to keep the vertical centre in place. For
            // example, content of 700 gives an ideal of 790, and a 1080-high working area caps it
            // at 780. From an original height of 600, Top then moves by (600-780)/2 = -90.
            Top += (orig_height - Height)/2;

            double max_width = screen.WorkingArea.Width-0;
            Width = ideal_width > max_width ? max_width : ideal_width;

            // Reads Items[0], so at least one item must be loaded. The title comes from that
            // item's type caption.
            string caption = CoreUtils.GetCaption(Form.Items[0].GetType(), true);
            Title = $"Edit {CoreUtils.SplitCamelCase(caption)}";
        }

        public event ISubPanel.ClosedEvent? SubPanelClosed;

        void ISubPanel.Shutdown(CancelEventArgs? cancel)
        {
            if (bChanged)
            {
                this.Focus();
                MessageWindowResult result;
                // A cancellable request also offers Cancel; otherwise only Yes or No is shown,
                // because the shutdown cannot be stopped.
                if (cancel != null)
                    result = MessageWindowBuilder.Display(MessageWindow
                        .NewYesNoCancel("You have unsaved changes: do you wish to save this " +
                                        CoreUtils.Neatify(CoreUtils.GetCaption(Form.Items[0].GetType(), true)) + "?",
                            "Save changes?")).Result;
                else
                    result = MessageWindowBuilder.Display(MessageWindow
                        .NewYesNo("You have unsaved changes: do you wish to save this " +
                                  CoreUtils.Neatify(CoreUtils.GetCaption(Form.Items[0].GetType(), true)) + "?",
                            "Save changes?")).Result;
                switch (result)
                {
                    case MessageWindowResult.Yes:
                        this.Result = true;
                        this.Close();
                        // Closing with Result true runs Window_Closing's save. If that save
                        // cancels the close, Result comes back null and the shutdown is cancelled
                        // too.
                        if (this.Result == null && cancel != null)
                            cancel.Cancel = true;
                        break;
                    case MessageWindowResult.No:
                        this.Result = false;
                        this.Close();
                        break;
                    case MessageWindowResult.Cancel:
                        if (cancel != null)
                            cancel.Cancel = true;
                        break;
                }
            }
            else
                this.Close();

            
        }

        private void ThemableChromelessWindow_Loaded(object sender, RoutedEventArgs e)
        {
            SetSize();
        }
    }
}
