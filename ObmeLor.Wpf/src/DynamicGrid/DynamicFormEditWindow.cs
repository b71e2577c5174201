/*
 * Loads a digital form instance with its layout and variables into a WPF window, lets the user
 * fill, save, complete or re-open it, and writes the edited values back into the instance. The
 * static entry points call InitialiseFormWindow, which queries the server inside a modal progress,
 * resolves the parent entity and builds the data model. The DataModel setter and LoadValues then
 * call RefreshEnabled to choose the grid mode and set the button states. The window records its
 * outcome in Result, and after it closes the caller uses ShouldSave to stamp completion and timing
 * and to serialize SaveValues into the instance.
 */
using System;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.ComponentModel;
using ObmeLor.Core;
using ObmeLor.Wpf;
using System.Xml.Schema;
using System.Xml.Serialization;
using ObmeLor.Clients;
using ObmeLor.WPF;
using ObmeLor.Wpf.Reports;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Linq.Expressions;

namespace ObmeLor.DynamicGrid
{
    public partial class DynamicFormEditWindow : Window, IDynamicFormWindow, ISubPanel
    {
        /// <summary>
        /// Outcome of the session. It stays None until a button or the closing prompt sets it, and
        /// callers read it through ShouldSave after the window closes.
        /// </summary>
        public FormResult Result;

        /// <summary>
        /// Set by RefreshEnabled. It decides whether a CompleteForm click re-opens a completed form
        /// or completes an open one.
        /// </summary>
        private bool IsReopening;

        /// <summary>
        /// Set only by Reopen, so clearing the completion counts as an unsaved change even when the
        /// grid itself reports no edits.
        /// </summary>
        private bool HasChanged;

        private DFLayoutType _type;
        
        public DynamicFormEditWindow()
        {
            InitializeComponent();
            
            // Any field edit in the grid re-enables the Save button (see Grid_OnChanged).
            Grid.OnChanged += Grid_OnChanged;
            Loaded += DynamicFormEditWindow_Loaded;
        }

        /// <summary>
        /// Clamps the window to the working area of the screen that holds its top-left corner.
        /// Height is capped at the working height minus 150 at top and bottom; width is capped at
        /// the full working width. Top then moves down by half the height lost, so the window keeps
        /// its vertical centre. Example: a height of 800 on a 1000-high working area gives a cap of
        /// 700, so Height becomes 700 and Top rises by 50. Both offsets are 0, so the deltas equal
        /// the current size.
        /// </summary>
        private void DynamicFormEditWindow_Loaded(object sender, RoutedEventArgs e)
        {
            var window = WpfScreen.GetScreenFrom(new Point(Left, Top));
            var OFFSET_HEIGHT = 0.0;
            var OFFSET_WIDTH = 0.0;
            var HORIZ_BUFFER = 150.0;
            var deltaHeight = Height + OFFSET_HEIGHT;
            var deltaWidth = Width + OFFSET_WIDTH;
            var deltaMinHeight = Height;
            var maxHeight = window.WorkingArea.Height - (HORIZ_BUFFER * 2);
            var maxWidth = window.WorkingArea.Width - (0 * 2);

            Height = deltaHeight > maxHeight ? maxHeight : deltaHeight;
            Top += (deltaMinHeight - this.Height) / 2;
            Width = deltaWidth > maxWidth ? maxWidth : deltaWidth;
        }

        /// <summary>
        /// All form state lives in the Preview designer grid; this window only reads and drives it.
        /// </summary>
        public DynamicFormDesignGrid Grid => Preview;

        public ObservableCollection<DynamicFormEditButton> CustomButtons { get; set; } = new ObservableCollection<DynamicFormEditButton>();

        /// <summary>
        /// Backed by the grid's mode. The setter is private and is only called from RefreshEnabled.
        /// </summary>
        public FormMode Mode
        {
            get { return Grid.Mode; }
            private set
            {
                Grid.Mode = value;
            }
        }

        /// <summary>
        /// True only for the two outcomes after which callers write the values back into the
        /// instance.
        /// </summary>
        public bool ShouldSave => Result is FormResult.Complete or FormResult.Save;

        public IDigitalFormDataModel DataModel
        {
            get => Grid.DataModel;
            // RefreshEnabled dereferences DataModel.Instance, so a null model must not be assigned
            // here.
            set
            {
                Grid.DataModel = value;
                RefreshEnabled();
            }
        }

        /// <summary>
        /// An instance whose ID is Guid.Empty has never been stored, so it always counts as
        /// unsaved, even with no edits.
        /// </summary>
        private bool HasUnsavedChanges => Grid.IsChanged || HasChanged || DataModel.Instance.ID == Guid.Empty;

        /// <summary>
        /// Set by the static entry points just before the window is shown. It measures the open
        /// time of this session.
        /// </summary>
        public DateTime FormStarted { get; set; }

        public event ISubPanel.ClosedEvent SubPanelClosed;

        public DFLayoutType Type
        {
            get => _type;
            set
            {
                _type = value;
                // A Calculation layout gets a 600-wide window and every other layout 1000; the
                // height is 800 in both cases. The Loaded handler may shrink both later.
                this.Width = _type == DFLayoutType.Calculation ? 600 : 1000;
                this.Height = 800;
            }
        }

        public DFSaveStorage SaveValues() => Grid.SaveValues();

        public void LoadValues(DFLoadStorage storage)
        {
            // The values change what counts as unsaved, so the buttons are refreshed afterwards.
            Grid.LoadValues(storage);
            RefreshEnabled();
        }

        /// <summary>
        /// Derives the grid mode and the Save and Complete button states from the completion date
        /// and the user's security tokens.
        /// </summary>
        private void RefreshEnabled()
        {
            var instance = DataModel.Instance;
            var formCompleted = instance.FormCompleted;
            CompletedDate.Content = !CoreUtils.IsEmpty(formCompleted) ? $"Completed {formCompleted:d MMM yyyy} at {formCompleted:hh:mm tt}" : "Not completed yet";
            
            // An open form that the instance type allows editing is filled in. Otherwise the mode
            // is Preview for users who may edit completed forms, and Complete for all others.
            if (CoreUtils.IsEmpty(formCompleted) && DFUtils.CanEditForm(instance.GetType(), instance, DataModel.Entity))
            {
                Mode = FormMode.Filling;
            }
            else
            {
                Mode = Security.IsAllowed<CanEditCompletedForms>() ? FormMode.Preview : FormMode.Complete;
            }

            // In the editable modes, Save is enabled only while there are unsaved changes. Editing
            // mode labels it as saving the form, the others as saving progress.
            if (Mode is FormMode.Editing or FormMode.Filling or FormMode.Preview)
            {
                SaveForm.IsEnabled = HasUnsavedChanges;
                if (Mode == FormMode.Editing)
                    SaveForm.Content = "Save Form";
                else
                    SaveForm.Content = "Save Progress";
            }
            else
            {
                // In Complete mode, only users who may change completion can save, and then only
                // with unsaved changes.
                if (Security.IsAllowed<CanChangeDigitalFormCompletion>())
                {
                    SaveForm.IsEnabled = HasUnsavedChanges;
                    SaveForm.Content = "Save Form";
                }
                else
                {
                    SaveForm.IsEnabled = false;
                    SaveForm.Content = "Save Progress";
                }
            }
            
            // A completed form turns the Complete button into a re-open button for users who may
            // change completion.
            if (!CoreUtils.IsEmpty(formCompleted) && Security.IsAllowed<CanChangeDigitalFormCompletion>())
            {
                CompleteForm.Content = "Re-open form";
                CompleteForm.IsEnabled = true;
                IsReopening = true;
            }
            else
            {
                CompleteForm.Content = "Complete form";
                // Completing needs Filling mode or the completion permission, and an unset
                // completion date (DateTime.MinValue).
                CompleteForm.IsEnabled = (Mode is FormMode.Filling || Security.IsAllowed<CanChangeDigitalFormCompletion>()) && DataModel?.Instance.FormCompleted == DateTime.MinValue;
                IsReopening = false;
            }
        }

        /// <summary>
        /// Enables Save on any edit in the editable modes without re-checking HasUnsavedChanges.
        /// </summary>
        private void Grid_OnChanged(DynamicFormDesignGrid sender, string fieldName)
        {
            if (Mode is FormMode.Editing or FormMode.Filling or FormMode.Preview)
                SaveForm.IsEnabled = true;
        }

        /// <summary>
        /// Prompts only when no outcome has been chosen yet and changes are pending. Yes saves
        /// unless validation fails, in which case the close is vetoed. No records Cancel, and
        /// Cancel keeps the window open. SubPanelClosed fires only when the close goes ahead, and
        /// that event completes the non-modal edit task.
        /// </summary>
        private void DynamicFormWindow_Closing(object sender, CancelEventArgs e)
        {
            if (Result == FormResult.None && HasUnsavedChanges)
            {
                var result = MessageWindow.ShowYesNoCancel("This form has unsaved changes. Do you wish to save them?", "Save Changes?");
                switch (result)
                {
                    case MessageWindowResult.Yes:
                        if (TrySave())
                        {
                            Result = FormResult.Save;
                        }
                        else
                        {
                            e.Cancel = true;
                        }
                        break;
                    case MessageWindowResult.No:
                        Result = FormResult.Cancel;
                        break;
                    case MessageWindowResult.Cancel:
                        e.Cancel = true;
                        break;
                }
            }

            if (!e.Cancel)
            {
                SubPanelClosed?.Invoke(this);
            }
        }

        /// <summary>
        /// Called by a host that is closing. A null cancel means the host cannot veto, so only Yes
        /// and No are offered. When the save fails and there is no cancel argument, Close is still
        /// called. The Closing handler then prompts again, because Result is still None.
        /// </summary>
        public void Shutdown(CancelEventArgs cancel)
        {
            if (HasUnsavedChanges)
            {
                this.Focus();
                var confirm = cancel == null
                    ? MessageWindow.NewYesNo(
                        "This form has unsaved changes. Do you wish to save them?", "Save Changes?")
                    : MessageWindow.NewYesNoCancel(
                        "This form has unsaved changes. Do you wish to save them?", "Save Changes?");
                
                switch (MessageWindowBuilder.Display(confirm).Result)
                {
                    case MessageWindowResult.Yes:
                        if (TrySave())
                        {
                            Result = FormResult.Save;
                            Close();
                        }
                        else
                        {
                            if (cancel != null) cancel.Cancel = true;
                            else Close();
                        }
                        break;
                    case MessageWindowResult.No:
                        Result = FormResult.Cancel;
                        Close();
                        return;
                    case MessageWindowResult.Cancel:
                        if (cancel != null) cancel.Cancel = true;
                        return;
                }
            }
            else Close();
        }

        /// <summary>
        /// Validation errors block completion and are shown one per line. The completion date and
        /// user are stamped by the caller after the window closes, not here.
        /// </summary>
        private void Complete()
        {
            if (!Grid.Validate(out var errors))
            {
                MessageWindow.ShowMessage(string.Join('\n', errors), "Validation Error", MessageWindow.WarningImage);
                return;
            }
            
            if (MessageWindow.ShowYesNo("Are you sure you want to complete this form?", "Confirm Completion"))
            {
                Result = FormResult.Complete;
                Close();
            }
        }

        /// <summary>
        /// Clears the completion date and user on the instance itself. RefreshEnabled then sees an
        /// open form and returns the mode to Filling if the instance type permits editing.
        /// </summary>
        private void Reopen()
        {
            HasChanged = true;
            DataModel.Instance.FormCompleted = DateTime.MinValue;
            DataModel.Instance.FormCompletedBy.Clear();
            RefreshEnabled();
        }

        private void CompleteForm_Click(object sender, RoutedEventArgs e)
        {
            if (IsReopening)
            {
                Reopen();
            }
            else
            {
                Complete();
            }
        }
        
        /// <summary>
        /// Handles the CustomButtons. Each button's Tag carries its DynamicFormEditButton, and
        /// senders without one are ignored.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button button || button.Tag is not DynamicFormEditButton formButton)
                return;

            formButton.Action(this, formButton);
        }

        /// <summary>
        /// Builds a DigitalFormReportDataModel closed over the runtime instance type, filtered to
        /// this instance's ID. It is created by reflection from the filter and the form ID and is
        /// null when there is no data model.
        /// </summary>
        private DataModel GetReportDataModel()
        {
            var dataModel = DataModel;
            if (dataModel == null)
                return null;

            var dataModelType = dataModel.Instance.GetType();

            var filter = Filter.Create<Entity>(dataModelType, x => x.ID).IsEqualTo(dataModel.Instance.ID);
            var type = typeof(DigitalFormReportDataModel<>).MakeGenericType(dataModelType);
            return Activator.CreateInstance(type, filter, dataModel.Instance.Form.ID) as DataModel;
        }
        
        private void PrintForm_Click(object sender, RoutedEventArgs e)
        {
            DataModel reportDataModel = GetReportDataModel();
            var dataModel = DataModel;
            if (reportDataModel == null || dataModel == null)
                return;

            (reportDataModel as IDigitalFormReportDataModel).AddFormData(dataModel.Instance.ID, SaveValues().ToLoadStorage());

            var context = new ContextMenu();
            // Lists the reports registered under this form's ID as a context menu, with a
            // placeholder item when there are none.
            ReportUtils.PopulateMenu(context, dataModel.Instance.Form.ID.ToString(), reportDataModel, false, false);
            if (context.Items.Count == 0)
                context.AddItem("No reports");
            context.IsOpen = true;
        }

        /// <summary>
        /// Validation is enforced only when the instance already has a completion date. A null
        /// model or an unset date (DateTime.MinValue, whose Ticks is 0) lets partly filled forms be
        /// saved as progress.
        /// </summary>
        private bool TrySave()
        {
            if (DataModel?.Instance.FormCompleted is not null
                and not { Ticks: 0 } && !Grid.Validate(out var errors))
            {
                MessageWindow.ShowMessage(string.Join('\n', errors), "Validation Error",
                    MessageWindow.WarningImage);
                return false;
            }

            return true;
        }

        private void SaveForm_Click(object sender, RoutedEventArgs e)
        {
            // Asks for confirmation after validation passes. Saving here also closes the window,
            // leaving the caller to serialize the values.
            if (TrySave())
            {
                if (MessageWindow.ShowYesNo("Are you sure you want to save this form?", "Confirm Save"))
                {
                    Result = FormResult.Save;
                    Close();
                }
            }
        }

        /// <summary>
        /// None means no decision yet; Cancel discards the values; Save and Complete both make
        /// ShouldSave true.
        /// </summary>
        public enum FormResult
        {
#pragma warning disable
            None,
            Cancel,
            Save,
            Complete,
#pragma warning restore
        }

        /// <summary>
        /// The as-cast yields null if the non-generic result is not a Columns&lt;TForm&gt;.
        /// </summary>
        public static Columns<TForm> FormColumns<TForm>() where TForm : IDigitalFormInstance =>
            FormColumns(typeof(TForm)) as Columns<TForm>;

        /// <summary>
        /// Columns needed to open a form for editing: timings, stored data, form metadata and
        /// Parent.ID. Parent.ID is added by name because the interface has no Parent, and
        /// InitialiseFormWindow uses it to resolve the parent entity.
        /// </summary>
        public static IColumns FormColumns(Type TForm)
        {
            return Columns.Create<IDigitalFormInstance>(TForm)
                    .Add<IDigitalFormInstance>(x => x.ID)
                    .Add<IDigitalFormInstance>(x => x.Number)
                    .Add<IDigitalFormInstance>(x => x.Description)
                    .Add<IDigitalFormInstance>(x => x.FormStarted)
                    .Add<IDigitalFormInstance>(x => x.FormOpen)
                    .Add<IDigitalFormInstance>(x => x.FormCompleted)
                    .Add<IDigitalFormInstance>(x => x.FormData)
                    .Add<IDigitalFormInstance>(x => x.BlobData)
                    .Add<IDigitalFormInstance>(x => x.Form.ID).Add<IDigitalFormInstance>(x => x.Form.Description).Add<IDigitalFormInstance>(x => x.Form.DescriptionExpression)
                    .Add("Parent.ID")
                ;
        }
        
        /// <summary>
        /// Hook run on the fully loaded window just before it is shown.
        /// </summary>
        public delegate void CustomiseDynamicFormEditWindow(DynamicFormEditWindow window);
        
        /// <summary>
        /// Prepares a ready-to-show window, or reports an error and returns false. The out values
        /// are null when loading fails before the window is created.
        /// </summary>
        private static bool InitialiseFormWindow(IDigitalFormInstance formInstance, [NotNullWhen(true)] out IDigitalFormDataModel dataModel, [NotNullWhen(true)] out DynamicFormEditWindow form, Entity parent, CustomiseDynamicFormEditWindow customise)
        {
            dataModel = null;
            form = null;
            
            DFLoadStorage values = null;
            DigitalFormLayout? Layout = null;

            DigitalFormVariable[] variables = null;

            string error = null;
            string errorDetails = null;

            try
            {
                // All server work runs inside the modal progress. Failures inside the lambda are
                // recorded in error and errorDetails and reported after it returns, while
                // exceptions are caught below.
                Progress.ShowModal("Loading Form", (progress) =>
                {
                    var formID = formInstance.Form.ID;
                    values = DigitalForm.DeserializeFormData(formInstance);

                    // One round trip fetches the form's variables and its active layouts with a
                    // non-empty definition.
                    var results = Client.QueryMultiple(
                        new KeyedQueryDef<DigitalFormVariable>(
                            Filter<DigitalFormVariable>.Where(x => x.Form.ID).IsEqualTo(formID)),
                        new KeyedQueryDef<DigitalFormLayout>(Filter<DigitalFormLayout>.Where(x => x.Form.ID)
                            .IsEqualTo(formID).And(x => x.Active).IsEqualTo(true).And(x => x.Layout).IsNotEqualTo(""))
                    );

                    variables = results["DigitalFormVariable"].Rows.Select(x => x.ToObject<DigitalFormVariable>())
                        .ToArray();
                    // Prefers a layout of type Normal and falls back to the first active layout of
                    // any type.
                    var layout = results["DigitalFormLayout"]
                        .Rows.FirstOrDefault(x =>
                            x.Get<DigitalFormLayout, DFLayoutType>(x => x.Type, true) == DFLayoutType.Normal)
                        ?.ToObject<DigitalFormLayout>();

                    Layout = layout ?? results["DigitalFormLayout"].ToObjects<DigitalFormLayout>().FirstOrDefault();

                    if (Layout != null)
                    {
                        // Without a supplied parent, the instance's Parent property is read by
                        // reflection. Its IEntityLink<T> argument gives the entity type, which is
                        // queried by ID with the columns the variables require.
                        if (parent == null)
                        {
                            var parentReference =
                                !formInstance.GetType().HasProperty("Parent")
                                    ? null
                                    : formInstance.GetPropertyValue("Parent") as IEntityLink;
                            Type parentReferenceType = parentReference?.GetType().GetInterfaceDefinition(typeof(IEntityLink<>))
                                ?.GenericTypeArguments[0];
                            if (parentReferenceType != null && parentReference != null)
                            {
                                var parentID = parentReference.ID;
                                var filter = Filter.Create(parentReferenceType);
                                filter.Property = "ID";
                                filter.Operator = Operator.Equal;
                                filter.Value = parentID;
                                parent = Client.Create(parentReferenceType).Query(filter,
                                        DFUtils.RequiredEntityColumns(formInstance.GetType(), parentReferenceType,
                                            variables),
                                        null, null).ToObjects(parentReferenceType)
                                    .FirstOrDefault() as
                                    Entity;
                            }

                            // Only a missing parent produces detailed error text. A missing layout
                            // gives just the short message.
                            if (parent == null)
                            {
                                error = "An error occurred while loading the form: Form Entity is null";
                                errorDetails =
                                    $"Form parent is null; Form Type: {formInstance.GetType()}; Parent Type: {parentReferenceType}; Form ID: {formInstance.ID}";
                            }
                        }
                    }
                    else
                        error = "No layout found for form!";
                });
            }
            catch (Exception ex)
            {
                MessageWindow.ShowError("Error occurred loading form", ex);
                return false;
            }

            if (!CoreUtils.IsNullOrWhiteSpace(error))
            {
                if (errorDetails == null)
                {
                    // Without details, the message itself is used as the detail text.
                    MessageWindow.ShowError(error, error, "Error", false);
                }
                else
                {
                    MessageWindow.ShowError(error, errorDetails, "Error", true);
                }

                return false;
            }

            // Setting Type first sizes the window before the layout is loaded.
            form = new DynamicFormEditWindow()
            {
                Type = Layout.Type,
                Title = $"Viewing {formInstance.Form.Description}",
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };

            // The layout is loaded before the data model and values, which depend on its fields.
            form.LoadLayout(Layout, variables);

            try
            {
                dataModel = formInstance.CreateDataModel(variables, parent);
                dataModel.Variables = variables;
                // After the model saves, the instance type's save handling runs with the resolved
                // parent.
                dataModel.OnModelSaved += (model) => { DFUtils.OnSave(formInstance.GetType(), formInstance, parent); };
                form.DataModel = dataModel;
            }
            catch (Exception ex)
            {
                Logger.Send(LogType.Error, ClientFactory.UserID,
                    $"Error during Edit Form / CreateDataModel: {CoreUtils.FormatException(ex)}");
                return false;
            }

            // Instances without stored data start from an empty storage.
            form.Initialize();
            form.LoadValues(values ?? new DFLoadStorage());

            customise?.Invoke(form);
            return true;
        }

        /// <summary>
        /// Modal edit. It returns true only when the user saved or completed, after writing the
        /// values and timings into formInstance. Persisting the instance is left to the caller.
        /// </summary>
        public static bool EditDigitalForm(IDigitalFormInstance formInstance, [NotNullWhen(true)] out IDigitalFormDataModel dataModel, Entity parent = null, CustomiseDynamicFormEditWindow customise = null)
        {
            if (!InitialiseFormWindow(formInstance, out dataModel, out var form, parent, customise))
                return false;
            form.FormStarted = DateTime.Now;
            form.ShowDialog();
            if (form.ShouldSave)
            {

                // Completion is stamped with the current time and the current user's GUID and ID.
                if (form.Result is FormResult.Complete)
                {
                    formInstance.FormCompleted = DateTime.Now;
                    formInstance.FormCompletedBy.ID = ClientFactory.UserGuid;
                    formInstance.FormCompletedBy.UserID = ClientFactory.UserID;
                }

                // The start time is kept from the first session only.
                if (formInstance.FormStarted == DateTime.MinValue)
                {
                    formInstance.FormStarted = form.FormStarted;
                }
                // Every saved session adds its open time to the total.
                formInstance.FormOpen += DateTime.Now - form.FormStarted;

                // Writes the grid values into the instance's form data.
                DigitalForm.SerializeFormData(formInstance, form.SaveValues());
                return true;
            }

            return false;
        }

        /// <summary>
        /// Non-modal edit hosted in a sub-panel. The returned task finishes when the panel closes,
        /// with the same write-back as the modal version, or with (false, null) when nothing is to
        /// be saved.
        /// </summary>
        public static async Task<(bool confirm, IDigitalFormDataModel dataModel)> EditDigitalFormNonModal(ISubPanelHost host, IDigitalFormInstance formInstance, Entity parent = null, CustomiseDynamicFormEditWindow customise = null)
        {
            if (!InitialiseFormWindow(formInstance, out var dataModel, out var form, parent, customise))
                return (false, null);

            // Completed from SubPanelClosed, which fires only when the close is not vetoed.
            var task = new TaskCompletionSource<(bool, IDigitalFormDataModel )>();

            host.AddSubPanel(form);

            form.SubPanelClosed += (panel) =>
            {
                if (form.ShouldSave)
                {

                    if (form.Result is FormResult.Complete)
                    {
                        formInstance.FormCompleted = DateTime.Now;
                        formInstance.FormCompletedBy.ID = ClientFactory.UserGuid;
                        formInstance.FormCompletedBy.UserID = ClientFactory.UserID;
                    }

                    if (formInstance.FormStarted == DateTime.MinValue)
                    {
                        formInstance.FormStarted = form.FormStarted;
                    }
                    formInstance.FormOpen += DateTime.Now - form.FormStarted;

                    DigitalForm.SerializeFormData(formInstance, form.SaveValues());
                    task.SetResult((true, dataModel));
                }
                else task.SetResult((false, null));
            };
            
            // The start time is set after subscribing to SubPanelClosed. Show returns at once, so
            // the method awaits the close event.
            form.FormStarted = DateTime.Now;
            form.Show();
            return await task.Task;
        }

        /// <summary>
        /// Loads the instance by ID with FormColumns, so Parent.ID is available, then edits it
        /// modally. A missing record throws rather than returning false.
        /// </summary>
        public static bool EditDigitalForm<TForm>(Guid formID, [NotNullWhen(true)] out IDigitalFormDataModel dataModel) where TForm: Entity, IDigitalFormInstance, IRemotable, IPersistent, new()
        {
            var client = new Client<TForm>();
            var filter = Filter<TForm>.Where(x => x.ID).IsEqualTo(formID);
            var formInstance = client.Query(filter, FormColumns<TForm>(), null, null)
                .Rows.FirstOrDefault()
                ?.ToObject<TForm>();

            if (formInstance == null)
                throw new Exception($"{typeof(TForm)} {formID} does not exist");

            return EditDigitalForm(formInstance, out dataModel);
        }
    }
}
