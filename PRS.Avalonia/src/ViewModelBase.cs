/*
 * Base view model for screens: it holds app-wide static state (a lazily built data access layer
 * and repositories, plus the saved database profiles) and per-instance menus, progress and
 * back-navigation behaviour. Activate runs OnActivated and then starts a background loop that
 * calls OnRefresh repeatedly, waiting whatever interval each call returns. Deactivate cancels that
 * loop and prepares a fresh token for the next activation. Profile settings are read from local
 * configuration on first use and written back by SaveDatabaseSettings. ConfirmChanges shows a
 * save, discard or keep-editing dialog and reports the choice through a callback.
 */
namespace PRS.Avalonia
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Threading;
    using System.Threading.Tasks;


    using CommunityToolkit.Mvvm.Input;
    using CommunityToolkit.Mvvm.ComponentModel;
    using ObmeLor.Configuration;

    using ObmeLor.Avalonia;
    using ObmeLor.Avalonia.Dialogs;
    using ObmeLor.Avalonia.Components;
    using ObmeLor.Avalonia.Platform;
    using System.Linq;
    using ObmeLor.Logging;

    public abstract partial class ViewModelBase : ObservableValidator, IViewModelBase
    {
        /// <summary>
        /// Choice made in the unsaved-changes dialog shown by ConfirmChanges.
        /// </summary>
        public enum ConfirmChangesResult
        {
            Cancel,
            Save,
            KeepEditing
        }

        /// <summary>
        /// Cancels the refresh loop started by Activate; Deactivate replaces it with a new source
        /// after cancelling.
        /// </summary>
        private CancellationTokenSource _cts = new CancellationTokenSource();

        public bool DataReady { get; protected set; }
        
        /// <summary>
        /// Computed from DataReady, so Refresh raises change notifications for both names itself.
        /// </summary>
        public bool DataUpdating => !DataReady;

        private static DataAccessLayer? _dataAccessLayer;
        /// <summary>
        /// Created on first access, and the Connected, Disconnected and Validated events are
        /// subscribed here once, so later accesses reuse the same instance and handlers.
        /// </summary>
        public static DataAccessLayer DataAccess
        {
            get
            {
                if (_dataAccessLayer == null)
                {
                    _dataAccessLayer = new DataAccessLayer();
                    _dataAccessLayer.Connected += (s, e) => Connected();
                    _dataAccessLayer.Disconnected += (s, e) => Disconnected();
                    _dataAccessLayer.Validated += (s, e) => Validated();
                }
                return _dataAccessLayer!;
            }
        }
        
        private static RepositoryLayer? _repositories;
        public static RepositoryLayer Repositories
        {
            get
            {
                if (_repositories == null)
                {
                    // Building the repositories reads DataAccess, which also creates the data
                    // access layer if it does not exist yet.
                    _repositories = new RepositoryLayer(DataAccess);
                }
                return _repositories;
            }
        }

        private static Dictionary<string, MobileDatabaseSettings>? _databaseSettings;
        public static Dictionary<string, MobileDatabaseSettings> DatabaseSettings
        {
            get
            {
                // The first read loads the stored profiles; when none are stored, this yields a
                // single in-memory entry named New Profile.
                if (_databaseSettings == null)
                    LoadDatabaseSettings();
                return _databaseSettings!;
            }
        }

        public static bool HasDatabaseSettings { get; private set; }

        private static MobileDatabaseSettings? _currentDatabase;

        public static MobileDatabaseSettings CurrentDatabase
        {
            get
            {
                if (_currentDatabase == null)
                    LoadDatabaseSettings();
                // Picks the first profile flagged IsDefault, or the first profile if none is
                // flagged; with profiles A (not default) and B (default), B is returned.
                if(!DatabaseSettings.Any(x =>x.Value .IsDefault))
                {
                    return DatabaseSettings.First().Value;
                }
                return DatabaseSettings.FirstOrDefault(x => x.Value.IsDefault).Value;
            }
        }
        
        public static string CurrentDatabaseName
        {
            get
            {
                // Same selection as CurrentDatabase, returning the dictionary key instead of the
                // settings.
                if (!DatabaseSettings.Any(x => x.Value.IsDefault))
                {
                    return DatabaseSettings.First().Key;
                }
                return DatabaseSettings.FirstOrDefault(x => x.Value.IsDefault).Key;
            }
        }

        /// <summary>
        /// True when no UserID is set, or when both Password and PIN are blank; a profile with a
        /// UserID and only a PIN is not shared.
        /// </summary>
        public static bool IsSharedDevice => 
            string.IsNullOrWhiteSpace(CurrentDatabase.UserID) 
            || (string.IsNullOrWhiteSpace(CurrentDatabase.Password) 
                && string.IsNullOrWhiteSpace(CurrentDatabase.PIN));

        
        public static bool HasConnected;
        private static void Connected()
        {
            HasConnected = true;
        }
        
        /// <summary>
        /// Runs when the data access layer raises Validated, reloading the current user model and
        /// company information.
        /// </summary>
        private static void Validated()
        {
            Repositories.MeModel.Refresh( true );
            Repositories.CompanyInformation.Refresh(true);
        }

        private static void Disconnected()
        {

        }

        /// <summary>
        /// Builds a cache name from this view model's runtime type and T via the extension method.
        /// </summary>
        public string DefaultCacheFileName<T>(Guid? id = null, string? tag = null)
            where T : IShell
        {
            return ViewModelBaseExtensions.DefaultCacheFileName<T>(this, id, tag);
        }

        [ObservableProperty]
        private bool _backButtonVisible = true;

        [ObservableProperty]
        private AvaloniaMenuItemCollection _primaryMenu = new();

        [ObservableProperty]
        private AvaloniaMenuItemCollection _secondaryMenu = new();

        [ObservableProperty] private bool _reverseTransition = false;
        
        [ObservableProperty] private bool _progressVisible = false;

        /// <summary>
        /// The toolkit generates a command for this method; navigation back happens only when
        /// OnBackButtonPressed allows it.
        /// </summary>
        [RelayCommand]
        private void BackButtonPressed()
        {
            if ( OnBackButtonPressed() )
                Navigation.Back();
        }

        /// <summary>
        /// Override and return false to keep the user on the current screen, for example to ask
        /// about unsaved changes first.
        /// </summary>
        public virtual bool OnBackButtonPressed() => true;

        /// <summary>
        /// Returns true at once when nothing changed; otherwise it shows the dialog, returns false
        /// immediately and calls done later with the user's choice.
        /// </summary>
        protected static bool ConfirmChanges(bool changed, Action<ConfirmChangesResult> done)
        {
            // If this is still active, pop up a warning message that there are unsaved changes, to either Continue, or Cancel and Stay
            if (changed)
            {
                // Captured by the button handlers; if the dialog ends without a button press, done
                // receives Cancel.
                var result = ConfirmChangesResult.Cancel;

                MessageDialogBuilder.Display(
                    MessageDialogBuilder
                        .Message(new MessageDialogViewModel(), "Save Changes?")
                        .AddButton(new MessageDialogButton("Save Changes", (window, button) =>
                        {
                            result = ConfirmChangesResult.Save;
                            window.Close(MessageDialogResult.Primary);
                        }, MessageDialogButtonPosition.Primary))
                        .AddButton(new MessageDialogButton("Don't save", (window, button) =>
                        {
                            result = ConfirmChangesResult.Cancel;
                            window.Close(MessageDialogResult.Primary);
                        }, MessageDialogButtonPosition.Primary))
                        .AddButton(new MessageDialogButton("Keep Editing", (window, button) =>
                        {
                            result = ConfirmChangesResult.KeepEditing;
                            window.Close(MessageDialogResult.Primary);
                        }, MessageDialogButtonPosition.Primary))
                ).ContinueWith(task => { done.Invoke(result); });
                return false;
            }

            return true;
        }
        
        protected static bool ConfirmChanges(IShell item)
        {
            // Cancel discards the edits and Save stores them, and both then navigate back;
            // KeepEditing returns early so the user stays on the screen.
            return ConfirmChanges(item.IsChanged(), result =>
            {
                switch (result)
                {
                    case ConfirmChangesResult.Cancel:
                        item.Cancel();
                        break;
                    case ConfirmChangesResult.Save:
                        item.Save("Saved on Mobile Device");
                        break;
                    case ConfirmChangesResult.KeepEditing:
                        return;
                }
                Navigation.Back();
            });
        }

        /// <summary>
        /// Activated when this viewmodel is displayed
        ///   If anything, it refreshes its data.
        /// </summary>
        public async Task Activate()
        {
            await OnActivated();
            // Start the background thread to perform the refreshes
            
            var cts = _cts.Token;
            _ = Task
                .Run(async () =>
                {
                    var period = await Refresh();
                    // Loops until OnRefresh returns TimeSpan.Zero or the token is cancelled; with
                    // the default of 30 seconds, each refresh is followed by a 30-second wait.
                    while ( period != TimeSpan.Zero )
                    {
                        if (cts.IsCancellationRequested)
                            break;
                        try
                        { 
                            // Cancellation during the wait throws, ending the loop without another
                            // refresh.
                            await Task.Delay(period, cts);
                        }
                        catch (OperationCanceledException)
                        {
                            break;
                        }
                        if (!cts.IsCancellationRequested)
                            period =  await Refresh();
                    }
                }
                    , cts)
                .ContinueWith(task  =>
            {
                // Exceptions from the loop go to the app handler unless the first inner exception
                // is a cancellation.
                if (task.Exception != null)
                {
                    if (task.Exception.InnerException is OperationCanceledException == false)
                        App.HandleException(task.Exception);
                }
            });
        }
        
        protected virtual Task OnActivated()
        {
            return  Task.CompletedTask;
        }

        private async Task<TimeSpan> Refresh()
        {
           
            // If OnRefresh throws, DataReady stays false and the exception reaches the
            // continuation in Activate.
            DataReady = false;
            OnPropertyChanged(nameof(DataReady));
            OnPropertyChanged(nameof(DataUpdating));
            
            TimeSpan span = await OnRefresh();
            
            DataReady = true;
            OnPropertyChanged(nameof(DataReady));
            OnPropertyChanged(nameof(DataUpdating));

            return span;
        }

        /// <summary>
        /// Refreshes data for the given viewmodel.
        /// </summary>
        /// <returns>The frequency to update again</returns>
        protected virtual Task<TimeSpan> OnRefresh()
        {
            // Return TimeSpan.Zero to refresh only once per activation.
            return Task.FromResult(TimeSpan.FromSeconds(30));
        }

        /// <summary>
        /// Deactivated when this viewmodel is replaced with another one
        /// </summary>
        public async Task Deactivate()
        {
            // Stops the refresh loop, then replaces the disposed source so a later Activate can
            // start a new loop.
            await _cts.CancelAsync();
            _cts.Dispose();
            _cts = new CancellationTokenSource();
            await OnDeactivated();
        }
        
        protected virtual Task OnDeactivated()
        {
            return Task.CompletedTask;
        }

        public static void SaveDatabaseSettings()
        {
            var settings = new LocalConfiguration<MobileDatabaseSettings>();
            var loaded = settings.LoadAll();
            // Profiles stored under keys no longer in DatabaseSettings are deleted one by one
            // before the remaining entries are saved.
            foreach (var key in loaded.Keys)
            {
                if (!DatabaseSettings.ContainsKey(key))
                {
                    new LocalConfiguration<MobileDatabaseSettings>(key).Delete();
                }
            }
            settings.SaveAll(DatabaseSettings);
            HasDatabaseSettings = DatabaseSettings.Any();
        }

        /// <summary>
        /// Tells the compiler _databaseSettings is non-null after this call.
        /// </summary>
        [MemberNotNull(nameof(_databaseSettings))]
        public static void LoadDatabaseSettings()
        {
            _databaseSettings = new LocalConfiguration<MobileDatabaseSettings>().LoadAll();
            HasDatabaseSettings = _databaseSettings.Any();
            // The placeholder profile exists only in memory; HasDatabaseSettings stays false until
            // it is saved.
            if (!HasDatabaseSettings) // Load default
            {
                _currentDatabase = new MobileDatabaseSettings();
                _currentDatabase.URLs = [""];
                _currentDatabase.UserID = "";
                _currentDatabase.Password = "";
                _currentDatabase.IsDefault = true;
                _currentDatabase.CacheID = Guid.NewGuid();
                _databaseSettings["New Profile"] = _currentDatabase;
            }
            else
            {
                _currentDatabase =
                    _databaseSettings.Any(x => x.Value.IsDefault)
                        ? _databaseSettings.FirstOrDefault(x => x.Value.IsDefault).Value
                        : _databaseSettings.First().Value;
                // A profile without a CacheID gets a new one, and all profiles are written back so
                // it persists.
                if (_currentDatabase.CacheID == Guid.Empty)
                {
                    _currentDatabase.CacheID = Guid.NewGuid(); // Generate a CacheID if not set
                    new LocalConfiguration<MobileDatabaseSettings>().SaveAll(_databaseSettings);
                }
            }
        }

        /// <summary>
        /// Use in a using block: ProgressVisible stays true until the returned object is disposed.
        /// </summary>
        protected IDisposable WithProgressVisible()
        {
            ProgressVisible = true;

            return new ActionDisposable(() => ProgressVisible = false);
        }

        private class ActionDisposable : IDisposable
        {
            private Action bdp;

            public ActionDisposable(Action onDispose)
            {
                bdp = onDispose;
            }

            public void Dispose()
            {
                bdp();
            }
        }
        
    }
}
