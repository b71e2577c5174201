/*
 * Hosts one digital form instance on a module page, from loading its definition through saving it.
 * Configure must run first: it sets the parent, form ID and instance, and creates the Model and
 * Documents that OnRefresh uses. OnRefresh loads the form's definition, variables and layout. When
 * online it downloads the parent and form and caches them; when offline it reads them back from
 * that cache. It then builds a DigitalFormViewer and captures its load, save and validate methods
 * as delegates. The save button either reopens a completed form or asks for a save option, and
 * SaveForm(SaveOption) validates, serializes, stamps, uploads and then navigates back or starts a
 * duplicate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using DynamicData.Binding;
using ObmeLor.Avalonia;
using ObmeLor.Avalonia.Components;
using ObmeLor.Avalonia.Dialogs;
using ObmeLor.Avalonia.Platform;
using ObmeLor.Clients;
using ObmeLor.Core;
using PRS.Avalonia.Components;
using PRS.Avalonia.Modules;

namespace PRS.Avalonia.DigitalForms;

public partial class DigitalFormsHostViewModel<TModel, TShell, TParent, TParentLink, TForm> : ModuleViewModel, IDigitalFormsHostViewModel
    where TModel : DigitalFormInstanceModel<TModel, TShell, TForm>
    where TShell : DigitalFormInstanceShell<TModel, TParent, TParentLink, TForm>, new()
    where TParent : Entity, IRemotable, IPersistent, new()
    where TParentLink : EntityLink<TParent>, new()
    where TForm : BaseEntityForm<TParent, TParentLink, TForm>, IRemotable, IPersistent, IDigitalFormInstance<TParentLink>, new()
{
    /// <summary>
    /// Falls back to "View Form" while Form is unset or its Description is null.
    /// </summary>
    public override string Title => Form?.Description ?? "View Form";

    /// <summary>
    /// FormID selects the form definition, while InstanceID selects the saved instance and also
    /// keys the offline cache entry.
    /// </summary>
    [ObservableProperty] private Guid _formID;
    [ObservableProperty] private Guid _instanceID;

    [ObservableProperty] private DigitalForm _digitalForm;
    
    [ObservableProperty] private DigitalFormLayout _digitalFormLayout;

    [ObservableProperty] private DigitalFormVariable[] _variables;
    
    [ObservableProperty] private DigitalFormModel _model;
    [ObservableProperty] private DigitalFormDocumentModel _documents;

    [ObservableProperty] private bool _newForm;
    [ObservableProperty] private bool _readOnly;
    
    /// <summary>
    /// The Parent object of the Form Instance, for performing PreSave/PostSave actions....
    /// </summary>
    [ObservableProperty] private TParent _parent;
    
    /// <summary>
    /// The Form Instance Object.
    /// </summary>
    [ObservableProperty] private TForm _form;
    
    /// <summary>
    /// The DFLayout Object, containing Form Layout/Variable/FormData info
    /// </summary>
    [ObservableProperty] private DFLayout _layout;

    [ObservableProperty] private int _selectedTab;

    [ObservableProperty] private bool _hasDocuments;

    [ObservableProperty] private DigitalFormViewer _viewer;
    
    /// <summary>
    /// These three delegates stay null until OnRefresh wires them to the viewer, and SaveForm calls
    /// them on the UI thread.
    /// </summary>
    [ObservableProperty] private Action<DFLoadStorage> _loadValues;
    [ObservableProperty] private Func<DFSaveStorage> _saveValues;
    [ObservableProperty] private Func<List<string>> _validate;

    /// <summary>
    /// Stays at MinValue until loading finishes; SaveForm uses it to set FormStarted and to add
    /// open time to FormOpen.
    /// </summary>
    [ObservableProperty] private DateTime _timeStarted = DateTime.MinValue;

    public event Action OnSaved;
    
    /// <summary>
    /// Set by new forms, by viewer field edits and by reopening; the back button asks to confirm
    /// changes based on it.
    /// </summary>
    private bool _isChanged;

    /// <summary>
    /// Makes OnRefresh load only once, so later refreshes return at once without reloading or
    /// rebuilding the viewer.
    /// </summary>
    private bool _loaded;
    
    private IImage _saveImage = Images.save;
    private IImage _unlockImage = Images.unlock;
    
    private AvaloniaMenuItem _saveButton;

    /// <summary>
    /// Joins the form type and instance ID, so each instance of each form type gets its own cache
    /// entry.
    /// </summary>
    private string CacheFileName => $"{typeof(TForm)}.{InstanceID}";

    Entity IDigitalFormsHostViewModel.Parent => Parent;

    IDigitalFormInstance IDigitalFormsHostViewModel.Form => Form;

    DFLayout IDigitalFormsHostViewModel.Layout => Layout;
    
    public DigitalFormsHostViewModel()
    {
        // The menu item calls the parameterless SaveForm, which picks between reopening and the
        // option dialog.
        _saveButton = new AvaloniaMenuItem(_saveImage, SaveForm); 
        PrimaryMenu.Add(_saveButton);
        // Progress shows from construction until OnRefresh finishes or leaves early.
        ProgressVisible = true;
    }

    partial void OnReadOnlyChanged(bool value)
    {
        // The menu button is a UI object, so its image and visibility change on the UI thread.
        Dispatcher.UIThread.Invoke(() =>
        {
            // Read-only with CanChangeDigitalFormCompletion shows the unlock image, read-only
            // without it hides the button, and editable shows the save image.
            var image = value
                ? Security.IsAllowed<CanChangeDigitalFormCompletion>() ? _unlockImage : null
                : _saveImage;
            if (image == null)
            {
                _saveButton.IsVisible = false;
                return;
            }
            _saveButton.Image = image;
        });
    }

    public override bool OnBackButtonPressed()
    {
        return ConfirmChanges(_isChanged, result =>
        {
            switch (result)
            {
                case ConfirmChangesResult.Cancel:
                    // Discarding undoes edits on the form object before leaving the page.
                    Form.CancelChanges();
                    Navigation.Back();
                    break;
                case ConfirmChangesResult.Save:
                    // Blocks until saving ends; SaveForm navigates back itself unless duplicating.
                    SaveForm(SaveOption.Save).Wait();
                    break;
                case ConfirmChangesResult.KeepEditing:
                default:
                    break;
            }
        });
    }

    private void BaseConfigure()
    {
        // The model is created with the runtime type name of the parent.
        Model = DigitalFormModel.CreateModel(DataAccess, Parent.GetType().Name);
        // Documents are filtered to those linked to this form ID, and the second argument gives a
        // per-form name.
        Documents = new DigitalFormDocumentModel(DataAccess, () => Filter<DigitalFormDocument>.Where(x => x.Entity.ID).IsEqualTo(FormID),
                                                             () => $"{nameof(DigitalFormDocument)}.{FormID}");
    }


    /// <summary>
    /// This overload receives an existing instance object; the overload below sets only InstanceID
    /// and leaves Form unchanged.
    /// </summary>
    public void Configure(TParent parent, Guid formID, TForm instance)
    {
        Parent = parent;
        FormID = formID;
        InstanceID = instance.ID;
        Form = instance;
        BaseConfigure();
    }     
    
    public void Configure(TParent parent, Guid formID, Guid instanceID)
    {
        Parent = parent;
        FormID = formID;
        InstanceID = instanceID;
        BaseConfigure();
    }

    protected override async Task<TimeSpan> OnRefresh()
    {
        if(_loaded)
            return TimeSpan.Zero;
        
        // Both models refresh in parallel, each told whether the connection is online.
        await Task.WhenAll([
            Model.RefreshAsync(DataAccess.Status == ConnectionStatus.Online),
            Documents.RefreshAsync(DataAccess.Status == ConnectionStatus.Online)
        ]);

        HasDocuments = Documents.Any();
        
        // Load DigitalForm & Layout information
        var form = Model.FirstOrDefault(x => x.ID == FormID)?.Entity;
        // Without a definition the page cannot be built, so it shows a message and navigates back.
        if (form == null)
        {
            await Dispatcher.UIThread.InvokeAsync(() => MessageDialog.ShowMessage("Form definition was not found."));
            ProgressVisible = false;
            Navigation.Back();
            return TimeSpan.Zero;
        }

        DigitalForm = form;

        // Keeps only the variables of this form; the viewer layout and the parent query columns
        // both use them.
        var variables = Model.Variables.Where(x => x.FormID == FormID).Select(x => x.Entity);

        Variables = variables.ToArray();

        // Only the first layout found for the form is used.
        var formLayout = Model.Layouts.Where(x => x.FormID == FormID).FirstOrDefault()?.Entity;

        if (formLayout == null)
        {
            await Dispatcher.UIThread.InvokeAsync(() => MessageDialog.ShowMessage("No layout found for this form."));
            ProgressVisible = false;
            Navigation.Back();
                
            return TimeSpan.Zero;            
        }

        DigitalFormLayout = formLayout;
            
        if (DataAccess.Status == ConnectionStatus.Online)
        {
            // Download Parent object
            if (Parent.ID != Guid.Empty)
            {
                // Queries only the parent columns that DFUtils.EntityColumns derives from the
                // variables, and fills them into the existing Parent object.
                Client.Query<TParent>(Filter<TParent>.Where(x => x.ID).IsEqualTo(Parent.ID), DFUtils.EntityColumns<TForm, TParent, TParentLink>(Variables))
                    .Rows.FirstOrDefault()?.FillObject(Parent);
            }

            // Download Form object
            if (InstanceID != Guid.Empty)
            {
                // Fills the existing Form with the listed columns, including FormData and the
                // completion fields read below.
                Client
                    .Query<TForm>(Filter<TForm>.Where(x => x.ID).IsEqualTo(InstanceID), Columns.None<TForm>().Add(x => x.ID, x => x.Number, x => x.FormData, x => (Guid)x.Form.ID,
                        x => x.Form.Description, x => x.Form.DescriptionExpression, x => x.FormCompleted, x => (Guid)x.FormCompletedBy.ID,
                         x => x.Created, x => x.FormStarted, x => x.FormOpen, x => x.BlobData))
                    .Rows.FirstOrDefault()?.FillObject(Form);
            }

            // The cache never expires, so the last online copy can be reopened offline.
            CacheManager.SaveBinary(CacheFileName, new DigitalFormCacheModel<TParent, TParentLink, TForm>()
            {
                Parent = Parent,
                Form = Form
            }, DateTime.MaxValue);
        }
        else if(CacheManager.TryLoadBinary<DigitalFormCacheModel<TParent, TParentLink, TForm>>(CacheFileName, out var cache, out _))
        {
            // Offline, the cached objects replace Parent and Form entirely.
            Parent = cache.Parent;
            Form = cache.Form;
        }

        // Setup New Form Instances
        
        NewForm = Form.FormData.IsNullOrWhiteSpace();
        // A completed form opens read-only; setting this runs OnReadOnlyChanged to swap the
        // button.
        ReadOnly = Form.FormCompleted != DateTime.MinValue;

        // Create the layout object
        var layout = new DFLayout();
        // Layout text is loaded before variables into a fresh DFLayout handed to the viewer.
        layout.LoadLayout(DigitalFormLayout.Layout);
        layout.LoadVariables(Variables);
        
        Dispatcher.UIThread.Invoke(() =>
        {
            Viewer = new DigitalFormViewer();
            
            // Bindings push later changes into the viewer, for example when duplicating replaces
            // Form.
            Viewer.Bind(DigitalFormViewer.ReadOnlyProperty, this.WhenValueChanged(x => x.ReadOnly));
            Viewer.Bind(DigitalFormViewer.EntityProperty, this.WhenValueChanged(x => x.Parent));
            Viewer.Bind(DigitalFormViewer.FormProperty, this.WhenValueChanged(x => x.Form));
            Viewer.FieldChanged += FieldChanged;
            Viewer.Layout = layout;
        
            SaveValues = Viewer.SaveValues;
            LoadValues = Viewer.LoadValues;
            // Returns null when the viewer reports no errors, otherwise the error list; SaveForm
            // treats non-null as failure.
            Validate = () =>
            {
                if (Viewer.Validate(out var errors))
                    return null;
                return errors;
            };
            // Empty storage is loaded when the form has no stored data to deserialize.
            LoadValues(DigitalForm.DeserializeFormData(Form) ?? new DFLoadStorage());
        });
        
        // A new form counts as changed, so leaving it unsaved prompts for confirmation.
        _isChanged = NewForm;
        
        _loaded = true;
        
        // Set after loading so that FormOpen excludes load time.
        TimeStarted = DateTime.Now;

        ProgressVisible = false;

        return TimeSpan.Zero;
    }

    public void FieldChanged(string fieldName) => _isChanged = true;

    private async Task SaveForm(SaveOption chosenOption)
    {
        var delete = chosenOption == SaveOption.Delete;
        var duplicate = chosenOption == SaveOption.CompleteDuplicate;
        // Complete and Duplicate also completes, so it validates and stamps completion too.
        var complete = chosenOption == SaveOption.Complete || duplicate;

        if (complete)
        {
            // Only completing runs validation; saving progress or deleting skips it.
            var errors = Dispatcher.UIThread.Invoke(Validate);
            if (errors != null)
            {
                await MessageDialog.ShowMessage($"Could not save form:\n - {string.Join("\n - ", errors)}\nPlease address these issues and try again.");
                return;
            }
        }

        ProgressVisible = true;

        // Any exception from SaveValues is captured as a Result, so the error dialog shows on this
        // path instead of the exception propagating.
        var saveResult = Dispatcher.UIThread.Invoke<Result<DFSaveStorage, Exception>>(() =>
        {
            try
            {
                return Result.Ok(SaveValues());
            }
            catch (Exception e)
            {
                return Result.Error(e);
            }
        });

        if (!saveResult.Get(out var saveData, out var ex))
        {
            ProgressVisible = false;
            await MessageDialog.ShowError(ex);
            return;
        }

        DigitalForm.SerializeFormData(Form, saveData);

        await Task.Run(() =>
        {
            // FormStarted is set only on the first save.
            if (Form.FormStarted == DateTime.MinValue)
                Form.FormStarted = TimeStarted;
            // Open time accumulates across saves, e.g. opened at 10:00 and saved at 10:15 adds 15
            // minutes to FormOpen.
            Form.FormOpen += DateTime.Now - TimeStarted;
        
            // Deleting only stamps FormCancelled; the form is still sent through the same update
            // below.
            if (delete) 
                Form.FormCancelled = DateTime.Now; 
            else if (complete)
            {
                Form.FormCompleted = DateTime.Now;
                Form.FormCompletedBy.ID = ClientFactory.UserGuid;
                Form.FormCompletedBy.UserID = ClientFactory.UserID;
                
                // Location is stamped only when completing and only if GPS is available, with the
                // completion time.
                if (App.GPS != null)
                {
                    Form.Location.Longitude = App.GPS.Longitude;
                    Form.Location.Latitude = App.GPS.Latitude;
                    Form.Location.Timestamp = Form.FormCompleted;
                }
            }
            
            // Copies the definition's current description fields onto the instance's form link.
            if (DigitalForm != null)
            {
                Form.Form.DescriptionExpression = DigitalForm.DescriptionExpression;
                Form.Form.Description = DigitalForm.Description;
            }                
        });

        // DigitalFormDataModel.Update runs inside the connection error helper, and on failure the
        // method returns before navigating or raising OnSaved.
        var success = await ConnectionErrorPopupViewModel.ConnectionErrorScreenIfFail(this, async () =>
        {
            DigitalFormDataModel.Update(Form, Parent);
        });
        
        if(!success) return;

        
        ProgressVisible = false;
        
        if (duplicate)
        {
            // The duplicate is a new instance with the same parent and form definition and the
            // same description; the viewer is reset to empty values.
            var newForm = new TForm();
            newForm.Parent.ID = Parent.ID;
            newForm.Form.CopyFrom(Form.Form);
            newForm.Description = Form.Description;
            Form = newForm;
            
            Dispatcher.UIThread.Invoke(() =>
            {
                LoadValues(new DFLoadStorage());
            });
            
            OnSaved?.Invoke();
        }
        else
        {
            Navigation.Back();
            OnSaved?.Invoke();
        }
    }

    /// <summary>
    /// Always returns true, including when the dialog is cancelled.
    /// </summary>
    private async Task<bool> SaveForm()
    {
        // Tapping on a read-only form offers to reopen it. That clears completion, marks it
        // changed, and sets ReadOnly false so the button shows save again.
        if (ReadOnly)
        {
            if (!await MessageDialog.ShowYesCancel("This will re-open this form. Are you sure you wish to re-open this form?"))
                return true;
            
            if (Model == null) 
                return true;
            
            Form.FormCompleted = DateTime.MinValue;
            Form.FormCompletedBy.Clear();
            _isChanged = true;
            ReadOnly = false;

            return true;
        }

        string[] options;
        // Complete and Duplicate is offered only for forms applying to Kanban or Job.
        if (DigitalForm.AppliesTo.Equals("Kanban") || DigitalForm.AppliesTo.Equals("Job"))
            options = ["Save Progress", "Complete Form", "Complete and Duplicate", "Delete Form"];
        else
            options = ["Save Progress", "Complete Form", "Delete Form"];

        var selected = await OptionDialog.Execute("Select Option", options);
        if (selected == null)
            return true;

        // An unrecognised label falls back to a plain save.
        var option = selected switch
        {
            "Save Progress" => SaveOption.Save,
            "Complete Form" => SaveOption.Complete,
            "Complete and Duplicate" => SaveOption.CompleteDuplicate,
            "Delete Form" => SaveOption.Delete,
            _ => SaveOption.Save
        };

        await SaveForm(option);
        return true;
    }

    /// <summary>
    /// Open a Digital Form for Editing.
    /// </summary>
    /// <param name="model">The Digital Form Model</param>
    public static void EditForm(TModel model, TShell shell, IShell<TParent> parent, Action onSaved = null)
    {
        // Wraps onSaved so the shell row is synced and committed to its parent collection if not
        // already there.
        EditForm(model, shell, parent.Entity, () =>
        {
            parent.SyncRow();
            if (!parent.Parent.HasItem(parent))
                parent.Parent.CommitItem(parent);
            onSaved?.Invoke();
        });
    }

    public static void EditForm(TModel model, TShell shell, TParent parent, Action onSaved = null)
    {
        // Configure runs in the navigation callback, before the page refreshes.
        Navigation.Navigate<DigitalFormsHostViewModel<TModel, TShell, TParent, TParentLink, TForm>>(x =>
        {
            x.Configure(parent, shell.FormID, shell.Entity);

            x.OnSaved += () =>
            {
                shell.SyncRow();
                // Refresh is fire-and-forget; a failure is only logged.
                model.RefreshAsync(true).ContinueWith(task =>
                {
                    if (task.Exception != null)
                        PlatformTools.Logger.LogExceptionMessage(task.Exception, "");
                });
                onSaved?.Invoke();
            };
        });
    }

    /// <summary>
    /// Each value maps to one label in the option dialog.
    /// </summary>
    private enum SaveOption
    {
        Save,
        Complete,
        CompleteDuplicate,
        Delete
    }
}
