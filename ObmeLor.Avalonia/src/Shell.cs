/*
 * Wraps one row of a parent repository as a bindable view model over a TEntity. Getters read
 * straight from the row until the entity is first needed; after that the row is turned into an
 * entity, and reads and writes go through it. A static column map ties shell property names to
 * entity property paths and row indexes. Saving and deleting go through the client and then update
 * the row and the parent. Entity property changes are raised again under the mapped shell property
 * name.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using ObmeLor.Clients;
using ObmeLor.Core;

namespace ObmeLor.Avalonia;

public abstract class Shell<TParent, TEntity> : INotifyPropertyChanged, IShell, IShell<TEntity> where TParent : ICoreRepository
    where TEntity : Entity, IPersistent, IRemotable, new()
{
    #region Shell Implementation
    
    private object? _tag;
    public object? Tag
    {
        get => _tag;
        set => SetProperty(ref _tag, value);
    }

    protected abstract void ConfigureColumns(ShellColumns<TParent, TEntity> columns);
    
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void DoPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
    
    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName]string propertyName = "")
    {
        if (Equals(field,value))
            return false;
        field = value;
        DoPropertyChanged(propertyName);
        return true;
    }

    private bool _isSelected;
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (_isSelected != value)
            {
                _isSelected = value;
                DoPropertyChanged(nameof(IsSelected));
            }
        }
    }
    #endregion

    #region Data Wrapping

    private TEntity? _entity = default;

    /// <summary>
    /// Builds the entity from the row on first use and reuses it afterwards. The handler is removed
    /// before it is added, so repeated calls leave one subscription.
    /// </summary>
    private TEntity CheckEntity()
    {
        if (_entity == null)
            _entity = Row.ToObject<TEntity>();
        _entity.PropertyChanged -= _entity_PropertyChanged;
        _entity.PropertyChanged += _entity_PropertyChanged;
        return _entity;
    }

    /// <summary>
    /// Only entity properties that have a mapped shell property are forwarded, and they are raised
    /// under the shell's name.
    /// </summary>
    private void _entity_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != null)
        {
            var shellProperty = Columns.FindShellProperty(e.PropertyName);
            if (shellProperty != null)
            {
                DoPropertyChanged(shellProperty);
            }
        }
    }
    
    /// <summary>
    /// The underlying TEntity
    /// </summary>
    public TEntity Entity => CheckEntity();
    
    private CoreRow _row;
    
    protected virtual void RowChanged() {}
    
    /// <summary>
    /// The underlying CoreRow for this shell.
    /// </summary>
    public CoreRow Row { 
        get => _row;
        set
        {    
            _row = value;
            RowChanged();
        }
    }
    
    #endregion
    
    #region Saving

    public bool IsChanged()
    {
        // Stays false while no entity has been built, because a shell that has only been read from
        // its row has nothing to compare.
        return _entity?.IsChanged() ?? false;
    }
    
    public void SyncRow()
    {
        Row.Table.FillRow(Row, Entity);
    }
    
    
    /// <summary>
    /// The entity is saved and its changes committed, and then the row is refilled from it so
    /// row-based reads match. The shell is added to the parent only if it is not already there, so
    /// a new shell joins once.
    /// </summary>
    public virtual void Save(string auditmessage)
    {
        new Client<TEntity>().Save(Entity, auditmessage);
        Entity.CommitChanges();
        SyncRow();
        if (!Parent.HasItem(this)) 
            Parent.CommitItem(this);
    }
    
    public virtual void Delete(string auditmessage)
    {
        new Client<TEntity>().Delete(Entity, auditmessage);
        Parent.DeleteItem(this);
    }

    /// <summary>
    /// Runs the synchronous call on a thread pool thread; exceptions surface through the returned
    /// task.
    /// </summary>
    public Task DeleteAsync(string auditMessage)
    {
        return Task.Run(() => Delete(auditMessage));
    }
    
    public Task SaveAsync(string auditMessage)
    {
        return Task.Run(() => Save(auditMessage));   
    }
    
    public void Cancel()
    {
        _entity?.CancelChanges();
    }

    public TParent Parent { get; set; }

    ICoreRepository IShell.Parent => Parent;

    #endregion
    
    #region Properties
    
    public Guid ID => Get<Guid>();
    
    public virtual string[] TextSearchValues()
    {
        return [];
    }

    /// <summary>
    /// Blank text matches every shell. Otherwise a match needs a search value that contains the
    /// text, ignoring case, e.g. abc matches xABCy.
    /// </summary>
    public bool Match(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return true;
        foreach (var s in TextSearchValues())
        {
            if (s.Contains(text, StringComparison.InvariantCultureIgnoreCase))
                return true;
        }
        return false;
    }
    #endregion

    #region Columns
    
    /// <summary>
    /// Static, so the column map is built once per closed generic type, on the first instance that
    /// asks, and shared by all instances. Models load on several threads, so the map is built under
    /// a lock, and other threads wait until it is complete.
    /// </summary>
    private static ShellColumns<TParent, TEntity>? _columns;

    private static readonly object _columnsLock = new();

    private static volatile bool _columnsConfigured;
    
    public ShellColumns<TParent, TEntity> Columns
    {
        // The volatile flag skips the lock once the map is built, and the null check under the
        // lock stops a second thread from building it again. ID is mapped first, so it takes index
        // 0 when the shared map starts empty.
        get
        {
            if (!_columnsConfigured)
            {
                lock (_columnsLock)
                {
                    if (_columns == null)
                    {
                        _columns = new ShellColumns<TParent, TEntity>();
                        _columns.Map("ID", x => x.ID);
                        ConfigureColumns(_columns);
                        _columnsConfigured = true;
                    }
                }
            }

            return _columns!;
        }
    }


    #endregion
    
    #region Property Getters and Setters

    /// <summary>
    /// The type's default reads as null, e.g. an int of 0 reads as null.
    /// </summary>
    protected T? GetNullable<T>([CallerMemberName] string? property = null) where T : struct
    {
        var tmp = Get<T>(property: property);
        if (Equals(tmp, default(T)))
            return null;
        return tmp;
    }

    protected void SetNullable<T>(T? value, bool donotify = true, [CallerMemberName] string? property = null, params string[] notify)
        where T : struct
    {
        if (value == null)
            Set(default(T), donotify, property, notify: notify);
        else
            Set(value.Value, donotify, property, notify: notify);
    }

    /// <summary>
    /// Reads from the entity when one exists, using the mapped entity path. Otherwise it reads from
    /// the row at the mapped index, and with neither it returns the type's default. An unmapped
    /// property name throws from the map lookup when an entity or row exists.
    /// </summary>
    protected virtual T Get<T>([CallerMemberName] string? property = null)
    {
        if (_entity != null)
        {
            return (T)_entity.GetPropertyValue(Columns[property!])!;
        }

        if (_row != null)
        {
            var idx = Columns?.IndexOf(property!);
            if (idx.HasValue)
            {
                return Row.Get<T>(idx.Value)!;    
            }
        }

        return CoreUtils.GetDefault<T>()!;
    }

    /// <summary>
    /// Any write builds the entity from the row first, so later reads come from the entity rather
    /// than the row.
    /// </summary>
    protected virtual void Set<T>(T value, bool donotify = true, [CallerMemberName] string? property = null, params string[] notify)
    {
        CheckEntity();
        Entity.SetPropertyValue(Columns[property!], value);
    }
    #endregion
}
