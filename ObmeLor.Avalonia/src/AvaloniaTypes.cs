using Avalonia.Layout;
using ObmeLor.Avalonia.Components;
using ObmeLor.Core;

namespace ObmeLor.Avalonia;

// delegates

public delegate void BackgroundUpdateStatusEvent(object sender, EventArgs args);
/// <summary>
/// Raised by a repository when its contents change, for example after a refresh or a save.
/// </summary>
public delegate void CoreRepositoryChangedEvent(object sender, CoreRepositoryChangedEventArgs args);
/// <summary>
/// Carries the newly created shell, typed to the repository's own shell type.
/// </summary>
public delegate void CoreRepositoryItemCreatedEvent<TShell>(object sender, CoreRepositoryItemCreatedArgs<TShell> args);

// enums

public enum ConnectionStatus
{
    Disconnected,
    Connecting,
    Connected,
    Logged_In = Connected, Online = Connected,
}

/// <summary>
/// Only the names are defined here; how each kind of model is handled is left to the code that
/// reads it.
/// </summary>
public enum ModelType
{
    Transient,
    Normal,
    Persistent
}

/// <summary>
/// Interface for a popup that specifies its own alignment
/// </summary>
public interface IAlignedPopup
{
    HorizontalAlignment HorizontalAlignment { get; }
    VerticalAlignment VerticalAlignment { get; }
}

/// <summary>
/// Activate and Deactivate are asynchronous, so callers should await them before relying on the
/// view model's state.
/// </summary>
public interface IViewModelBase
{
    Task Activate();
    Task Deactivate();
    /// <summary>
    /// Returns a bool so the caller can tell whether the view model dealt with the back press
    /// itself.
    /// </summary>
    bool OnBackButtonPressed();
    bool BackButtonVisible { get; set; }
    bool ProgressVisible { get; set; }
    AvaloniaMenuItemCollection PrimaryMenu { get; set; }
    AvaloniaMenuItemCollection SecondaryMenu { get; set; }
}

/// <summary>
/// Interface for a generic Mobile/Avalonia Repository implementation
/// This interface and IShell is coupled to the MVVM UI libraries
/// </summary>
public interface ICoreRepository : System.ComponentModel.INotifyPropertyChanged,
                              System.Collections.IEnumerable
{

    /// <summary>
    /// Untyped so that each repository can expose its own filter objects; SelectFilter picks one by
    /// name.
    /// </summary>
    System.Collections.IEnumerable AvailableFilters { get; }
    void SelectFilter(string name);
    bool FiltersVisible { get; }
    byte[] GetImageSource(Guid id);
    bool HasImages();

    bool Loaded { get; }

    /// <summary>
    /// Refreshes the Repository with the results of a search - possibly not changed, but the observable collection has changed
    /// </summary>
    ICoreRepository Refresh(bool force = true);
    /// <summary>
    /// Refreshes the Repository with the results of a search - possibly not changed, but the observable collection has changed
    /// </summary>
    Task<ICoreRepository> RefreshAsync(bool force = true);
    /// <summary>
    /// Refreshes the Repository with the results of a search - possibly not changed, but the observable collection has changed
    /// </summary>
    /// <param name="force"></param>
    /// <param name="loaded"></param>
    void Refresh(bool force, Action loaded);
    /// <summary>
    /// Saves all changes and runs a refresh - recreates the Observable Collection
    /// </summary>
    void Save(string auditMessage);
    /// <summary>
    /// Saves all changes and runs a refresh - recreates the Observable Collection
    /// </summary>
    Task SaveAsync(string auditMessage);
    /// <summary>
    /// Date time for last time the repository was updated with items from the server
    /// </summary>
    DateTime LastUpdated { get; }

    /// <summary>
    /// Raised when the repository's contents change, so bound views can rebind.
    /// </summary>
    event CoreRepositoryChangedEvent Changed;

    IModelHost? Host { get; }
    /// <summary>
    /// CreateItem, AddItem and CommitItem work on untyped objects, which may be entities or shells
    /// depending on the repository.
    /// </summary>
    object CreateItem();
    void CommitItem(object item);
    bool HasItem(object item);
    object AddItem();
    void DeleteItem(object item);

    /// <summary>
    /// Underlying collection of Items in the repository - could be a list of entities or shell objects depending on the repository implementation
    /// </summary>
    System.Collections.IEnumerable Items { get; }

    /// <summary>
    /// Count property for the underlying Items collection
    /// </summary>
    int ItemCount { get; }



    /// <summary>
    /// Both overloads return the repository itself, so calls can be chained.
    /// </summary>
    ICoreRepository Search();
    /// <summary>
    /// The predicate receives each item as an object and keeps it when it returns true.
    /// </summary>
    ICoreRepository Search(Func<object, bool> predicate);


    void ToggleSelection(object item);
    void SelectItem(object item);
    void UnselectItem(object item);
    void SelectAll();
    void SelectNone();
    bool IsSelected(object item);
    /// <summary>
    /// Takes any sequence of items and replaces the current selection with it.
    /// </summary>
    void SetSelectedItems(IEnumerable<object> items);
    System.Collections.IEnumerable SelectedItems { get; }
}

/// <summary>
/// Interface for an Avalonia object where the user can interact, in the form of a popup.
/// </summary>
public interface IPopupViewModel
{
    bool IsClosed { get; }
    void RequestClose();
}

/// <summary>
/// Interface for an Avalonia object where the user can interact, in the form of a popup, and commits a result on Ok/Cancel
/// </summary>
/// <typeparam name="TResult"></typeparam>
public interface IPopupViewModel<TResult> : IPopupViewModel
{
    /// <summary>
    /// Gives the value the popup has committed, for the caller to read once the popup is closed.
    /// </summary>
    TResult GetResult();
}

/// <summary>
/// Lets one view model serve either as a full page or as a popup, depending on IsPopup.
/// </summary>
public interface IDualFunctionViewModel : IPopupViewModel, IViewModelBase
{
    /// <summary>
    /// Property indicating whether the view is a popup
    /// </summary>
    public bool IsPopup { get; set; }
}

/// <summary>
/// Interface for a Repository Shell - exposing the underlying entity as a strongly typed property
/// </summary>
/// <typeparam name="TEntity"></typeparam>
public interface IShell<out TEntity> : IShell where TEntity : Entity, IRemotable, IPersistent
{
    /// <summary>
    /// Declared covariant, so a shell of a derived entity can be used where a shell of its base
    /// entity is expected.
    /// </summary>
    TEntity Entity { get; }

}

/// <summary>
/// A Repository shell is an object that maps an underlying entity to a more usable format, ie. a lot of string based properties with some underlying lookup functionality 
/// to convert to/from id's.
/// </summary>
public interface IShell : System.ComponentModel.INotifyPropertyChanged
{
    Guid ID { get; }

    ICoreRepository? Parent { get; }

    bool IsSelected { get; set; }

    /// <summary>
    /// Lets callers check for pending edits before choosing Save or Cancel.
    /// </summary>
    bool IsChanged();

    void Save(string auditmessage);

    void SyncRow();

    void Cancel();

    /// <summary>
    /// Supports a text based search to match against properties of the entity (or a denormalised string set of properties)
    /// </summary>
    bool Match(string text);
}

/// <summary>
/// Extension to Repository Shell to allow for Lookup Entities to be inserted on the fly into the repository
/// </summary>
public interface ILookupShell : IShell, System.ComponentModel.INotifyPropertyChanged
{
    string LookupCode { get; }

    string LookupDescription { get; }
}

/// <summary>
/// Interface to mark that a Repository Shell contains an entity that can store files
/// </summary>
public interface IEntityDocumentShell : IShell, System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// Redeclares ID, which hides the ID inherited from IShell; an implementer may need to satisfy
    /// both.
    /// </summary>
    Guid ID { get; }
    Guid ParentID { get; set; }
    Guid DocumentID { get; set; }

    string FileName { get; set; }
    byte[]? Thumbnail { get; set; }
}


/// <summary>
/// An extension to IShell that provides an underlying dynamic Columns class for reflection to work generically, when you don't need an entity
/// </summary>
public interface IShellColumns<TEntity>
{
    Columns<TEntity> Columns { get; }
}

public interface IModelHost
{
    /// <summary>
    /// Reports the connection as Disconnected, Connecting or Connected.
    /// </summary>
    public ConnectionStatus Status { get; }
    public bool IsBackgroundUpdateStatusActive { get; }

    /// <summary>
    /// Raised when IsBackgroundUpdateStatusActive changes.
    /// </summary>
    public event BackgroundUpdateStatusEvent? BackgroundUpdateStatusChanged;

    /// <summary>
    /// Each queue updater is registered and removed per entity type, so hosts can process queues
    /// for several types.
    /// </summary>
    void AddUpdateQueue<TEntity>(QueueUpdater<TEntity> queueUpdater)
        where TEntity : Entity, IPersistent, IRemotable, new();

    void RemoveUpdateQueue<TEntity>(QueueUpdater<TEntity> queueUpdater)
        where TEntity : Entity, IPersistent, IRemotable, new();
}

public interface IQueueUpdater
{
    void ProcessQueue();
}

public interface IQueueUpdater<TEntity> : IQueueUpdater
    where TEntity : Entity, IPersistent, IRemotable, new()
{
    void Add(TEntity entity);

    /// <summary>
    /// Returned as an array, so callers get a fixed snapshot of the queued entities.
    /// </summary>
    TEntity[] Items { get; }
}

public enum MobileDocumentQuality
{
    Low,
    Medium,
    High,
}

public enum MobileDocumentSize
{
    Small,
    Medium,
    Large,
    Full
}
