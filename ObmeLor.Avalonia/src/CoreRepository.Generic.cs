/*
 * Keeps a searchable, selectable list of item wrappers over the rows of one entity type, fed by a
 * MultiQuery that is either fetched from the server or restored from a local cache. The refresh
 * paths (blocking, background with a callback, and async) choose between cache and server from the
 * force flag, a pending filter change, the connection status and Loaded, then DoAfterLoad rebuilds
 * AllItems, and images if an image column is set, from the query results. The query filter
 * combines a base filter, a caller-supplied filter and a named filter; the named filters come from
 * global and user configuration, and the selected name is saved under FilterTag. Items is a lazily
 * built array of AllItems after the search and sort predicates, and it is rebuilt after Search, a
 * predicate change or any AllItems change. Create, commit and delete edit the backing table and
 * AllItems together and rewrite the cache, while Save sends changed entities to the server.
 */
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using Avalonia.Threading;
using ObmeLor.Clients;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.Avalonia.Platform;
using JetBrains.Annotations;

namespace ObmeLor.Avalonia
{
    /// <summary>
    /// Event data for ItemAdded, which CreateItem raises before the new item has been committed to
    /// the table or AllItems.
    /// </summary>
    public class CoreRepositoryItemCreatedArgs<T> : EventArgs
    {
        public T Item {get; }
        
        public CoreRepositoryItemCreatedArgs([NotNull] T item)
        {
            // A null item is rejected here, so handlers can read Item without a null check.
            Item = item ?? throw new ArgumentNullException(nameof(item));
        }
    }
    
    /// <summary>
    /// CoreRepository is an ObservableCollection of CoreRepositoryItems, which is itself a user interface for a single
    /// instance of TEntity.
    /// 
    /// It provides a way to GET, SELECT and SEARCH over multiple TEntity instances, which can be freely bound to a UI
    /// with a DataGrid or ItemsControl.
    /// 
    /// It is responsible for determining which columns to request from the API, and
    /// operates off a CoreTable as its backing data store, which is refreshed using the Refresh methods.
    /// </summary>
    /// <typeparam name="TParent">The type of the Parent repository, which is used to filter the data in this repository.</typeparam>
    public abstract class CoreRepository<TParent, TItem, TEntity> : CoreRepository, ICoreRepository, IEnumerable<TItem>
        where TParent : CoreRepository<TParent, TItem, TEntity>
        where TItem : Shell<TParent, TEntity>, new()
        where TEntity : Entity, IRemotable, IPersistent, new()
    {

        /// <summary>
        /// Invoked again each time EffectiveFilter builds a query, so the filter it returns can
        /// follow state that changes between refreshes.
        /// </summary>
        public Func<Filter<TEntity>>? Filter { get; set; }

        /// <summary>
        /// Subclasses override this to add a restriction that always applies; the default adds no
        /// base filter.
        /// </summary>
        protected virtual Filter<TEntity>? BaseFilter()
        {
            return null;
        }
        
        /// <summary>
        /// Reused across loads: DoBeforeLoad clears it and adds the definitions again. Its results
        /// are what DoAfterLoad reads and what SaveToStorage writes under each key's string form.
        /// </summary>
        private readonly MultiQuery _query = new();
        public IModelHost Host { get; set; }
        private DateTime _lastUpdated;

        /// <summary>
        /// Set to the current time after a successful server load, or to the cache's stored
        /// timestamp when data comes from storage.
        /// </summary>
        public DateTime LastUpdated
        {
            get => _lastUpdated;
            protected set
            {
                _lastUpdated = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Supplies the base name for both cache files; when it is null, nothing is cached and
        /// LoadFromStorage falls back to empty tables.
        /// </summary>
        public Func<string>? FileName { get; }
        
        /// <summary>
        /// If FileName returns "orders", the data cache is "orders.data"; with no FileName the
        /// empty name tells LoadFromStorage and SaveToStorage to skip the data file.
        /// </summary>
        private string DataFileName()
        {
            if (FileName == null) return string.Empty;
            return FileName() + ".data";
        }
        /// <summary>
        /// Needs both a FilterTag and a FileName; for example "orders" gives "orders.filter",
        /// otherwise the filter list is not cached.
        /// </summary>
        private string FilterFileName()
        {
            if (string.IsNullOrWhiteSpace(FilterTag) || FileName == null) return string.Empty;
            return FileName() + ".filter";
        }
        
        /// <summary>
        /// Initialize is virtual and runs from here through Reset, so an override runs before Host,
        /// Filter and FileName are assigned below.
        /// </summary>
        protected CoreRepository(IModelHost host, Func<Filter<TEntity>>? filter, Func<string>? filename = null)
        {
            AllItems = new CoreObservableCollection<TItem>();
            // Subscribed before Reset so that the clear in Initialize already goes through gc,
            // which drops the cached Items view.
            AllItems.CollectionChanged += gc;
            
            Reset();
            Host = host;
            Filter = filter;
            FileName = filename;
        }
        
        /// <summary>
        /// Hook called by gc after every AllItems change; it receives the whole collection, not
        /// only the changed items.
        /// </summary>
        protected virtual void ItemsChanged(IEnumerable<TItem> items){}

        #region INotifyPropertyChanged
        
        // Boilerplate stuff for supporting Data Binding
        
        public event PropertyChangedEventHandler? PropertyChanged;
        
        /// <summary>
        /// Separate from OnPropertyChanged so item property changes can be forwarded with the item
        /// itself as sender (see CreateItem).
        /// </summary>
        protected void DoPropertyChanged(object? sender, PropertyChangedEventArgs args)
        {
            PropertyChanged?.Invoke(sender, args);
        }
        
        /// <summary>
        /// Returns true and raises PropertyChanged only when the default equality comparer sees a
        /// different value.
        /// </summary>
        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = "")
        {
            if (!EqualityComparer<T>.Default.Equals(field, value))
            {
                field = value;
                OnPropertyChanged(propertyName);
                return true;
            }

            return false;
        }
        
        protected void OnPropertyChanged([CallerMemberName] string? propertyName = "")
        {
            DoPropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
        
        #endregion


        /// <summary>
        /// Maps a document ID to its bytes. DoAfterLoad fills it only when ImageColumn is set, and
        /// both getters return null for an unknown ID.
        /// </summary>
        public Dictionary<Guid, byte[]> Images { get; private set; } = new Dictionary<Guid, byte[]>();
        public byte[] GetImageSource(Guid id) => Images.GetValueOrDefault(id);
        public byte[] GetImage(Guid id) => Images.GetValueOrDefault(id);
        public bool HasImages() => Images.Any();

        #region CoreRepositoryFilters
        
        /// <summary>
        /// Takes the last dotted segment of the entity name; for example "A.B.Customer" gives
        /// "Customer". A null or blank tag turns off filter lists and the saving of the selection.
        /// </summary>
        protected virtual string? FilterTag => ObmeLor.Core.CoreUtils.EntityName(typeof(TEntity)).Split('.').Last();

        /// <summary>
        /// A new configuration object is created on each access, keyed by the current FilterTag.
        /// </summary>
        private UserConfiguration<CoreRepositoryFilterSettings> FilterSettingsConfiguration =>
            new UserConfiguration<CoreRepositoryFilterSettings>(FilterTag);
        
        public CoreObservableCollection<CoreRepositoryFilter> AvailableFilters { get; } =
            new CoreObservableCollection<CoreRepositoryFilter>();

        IEnumerable ICoreRepository.AvailableFilters => AvailableFilters;
        
        /// <summary>
        /// Deserializes the filter text of the selected option on each read. The "All" option built
        /// during a load carries empty filter text.
        /// </summary>
        protected Filter<TEntity>? SelectedFilter =>
            Serialization.Deserialize<Filter<TEntity>>(AvailableFilters.FirstOrDefault(x => x.Selected)?.Filter, false);

        public bool FiltersVisible => AvailableFilters.Any();
            
        
        /// <summary>
        /// Null when no option is selected.
        /// </summary>
        public string? SelectedFilterName => AvailableFilters.FirstOrDefault(x => x.Selected)?.Name;

        /// <summary>
        /// Select a filter from the available options. This usually involves some loading from storage,
        /// so it's done here to ensure that the selected filter gets saved and loaded.
        /// </summary>
        public void SelectFilter(string? name)
        {
            // Captured before any flags change, so the comparison below sees the previous
            // selection.
            var wasSelected = AvailableFilters.FirstOrDefault(x => x.Selected);
            var selected = AvailableFilters.FirstOrDefault(x => string.Equals(x.Name, name));
            // Only a null name that matches nothing falls back to "All"; a non-null unknown name
            // leaves no option selected.
            if (selected == null && name == null)
            {
                selected = AvailableFilters.FirstOrDefault(x => x.Name == "All");
            }
            // Reference comparison: selecting the option that is already selected is not a change.
            var changed = (wasSelected != selected);
            // FilterChanged stays set until a server load succeeds, so the next refresh is forced
            // to the server even if a later call reselects the old filter.
            FilterChanged = FilterChanged || changed;
            
            // At most one option ends up selected, because only the single selected instance
            // compares equal.
            foreach (var option in AvailableFilters)
            {
                option.Selected = selected == option;
            }
            
            // Raised even when nothing changed, so bound lists redraw their selection state.
            OnPropertyChanged(nameof(AvailableFilters));
            // Saved only on a real change and with a tag; the load methods read this name back
            // when no option is selected in memory.
            if (changed && !string.IsNullOrWhiteSpace(FilterTag))
            {
                FilterSettingsConfiguration.Save(new CoreRepositoryFilterSettings()
                {
                    SelectedFilterName = selected?.Name
                });
            }
        }
        
        /// <summary>
        /// Null parts are handed to Filters as well; the three sources are merged by Combine in the
        /// order base, caller, selected.
        /// </summary>
        protected Filter<TEntity>? EffectiveFilter()
        {
            var filters = new Filters<TEntity>();
            filters.Add(BaseFilter());
            filters.Add(Filter?.Invoke());
            filters.Add(SelectedFilter);
            return filters.Combine();
        }
        
        #endregion
        
        /// <summary>
        /// Builds a throwaway item only to read the column set it declares, which DoBeforeLoad
        /// requests from the server.
        /// </summary>
        protected Columns<TOtherEntity> GetColumns<TOtherItem, TOtherEntity>()
            where TOtherItem : Shell<TParent, TOtherEntity>, new()
            where TOtherEntity : Entity, IRemotable, IPersistent, new()
        {
            return new TOtherItem().Columns.Columns;
        }

        /// <summary>
        /// Clearing AllItems fires gc, which drops the cached Items view; Images is cleared
        /// directly.
        /// </summary>
        protected virtual void Initialize()
        {
            Loaded = false;
            AllItems.Clear();
            Images.Clear();
        }
        
        public bool Loaded { get; protected set; } = false;
        /// <summary>
        /// Set by SelectFilter and cleared only by a successful DoLoad or DoLoadAsync.
        /// </summary>
        private bool FilterChanged;
        
        /// <summary>
        /// Decides between cache and server. Not forced and not loaded: the cache is tried and the
        /// method returns if it matches. Forced and connected: the cache is skipped and the server
        /// is queried. Forced while disconnected: the cache is tried only if not loaded. Already
        /// loaded, not forced and connected: neither branch runs and only the selection is
        /// reapplied.
        /// </summary>
        private void DoRefresh(bool force)
        {
            force = force || FilterChanged;
            
            // Store the currently selected items in a hash set.
            var selectedIDs = SelectedItems.Select(x => x.ID).ToHashSet();
        
            // Check if to load from storage, if necessary, whether to use the cache, and whether data exists for this table
            var datafile = DataFileName();
            if (!force || Host.Status != ConnectionStatus.Connected)
            {
                if (!Loaded && IsCached(datafile))
                {
                    // Must come before LoadFromStorage, which reads the query definitions to know
                    // which keys and columns to restore.
                    DoBeforeLoad();
                    // False when a cached table lacks a required column; if connected, execution
                    // then falls through to a server load.
                    if (LoadFromStorage())
                    {
                        DoAfterLoad(_query);
                        // AllItems was just replaced, so reading Items here builds a fresh view
                        // over the new instances.
                        foreach (var item in Items) item.IsSelected = selectedIDs.Contains(item.ID);
                        return;
                    }
                }
            }
        
            if ((force || !Loaded) && Host.Status == ConnectionStatus.Connected)
            {
                if (DoLoad())
                {
                    // The cache is rewritten only after a successful load; on failure the previous
                    // items and cache remain.
                    SaveToStorage();
                }
        
                foreach (var item in Items) item.IsSelected = selectedIDs.Contains(item.ID);
                return;
            }
        
            foreach (var item in Items) item.IsSelected = selectedIDs.Contains(item.ID);
        }
        
        /// <summary>
        /// Sets Loaded even when no branch of DoRefresh loaded anything. Invoke blocks until Search
        /// has run on the UI thread.
        /// </summary>
        private void AfterRefresh()
        {
            Loaded = true;
            Dispatcher.UIThread.Invoke(Search);
            NotifyChanged();
        }
        
        public virtual ICoreRepository Refresh(bool force = true)
        {
            DoRefresh(force);
            AfterRefresh();
            return this;
        }

        /// <summary>
        /// Returns at once. DoRefresh runs on the thread pool, and AfterRefresh and the callback
        /// are posted to the UI thread in that order.
        /// </summary>
        public void Refresh(bool force, Action? loaded)
        {
            Task.Run(() =>
            {
                DoRefresh(force);
                Dispatcher.UIThread.Post(() =>
                {
                    AfterRefresh();
                    loaded?.Invoke();
                });
                
            });
        }
        
        /// <summary>
        /// Same steps as DoLoad but awaits the query; with ConfigureAwait(false) the steps after
        /// the await can run on a thread-pool thread.
        /// </summary>
        private async Task<bool> DoLoadAsync()
        {
            try
            {
                #region CoreRepositoryFilters
                // The in-memory selection takes priority; the saved name is used only when nothing
                // is selected.
                var selected = AvailableFilters.FirstOrDefault(x => x.Selected)?.Name;
                if (!string.IsNullOrWhiteSpace(FilterTag))
                {
                    selected ??= FilterSettingsConfiguration.Load().SelectedFilterName;
     
                    // Global definitions come first, then user ones, and only those visible on
                    // both desktop and mobile are kept.
                    var local = new GlobalConfiguration<CoreFilterDefinitions>(FilterTag).Load()
                        .Where(x => x.Visibility == CoreFilterDefinitionVisibility.DesktopAndMobile)
                        .Select(x => new CoreRepositoryFilter()
                        {
                            Name = x.Name,
                            Filter = x.Filter,
                            Selected = string.Equals(x.Name, selected)
                        })
                        .ToList();
     
                    local.AddRange(
                        new UserConfiguration<CoreFilterDefinitions>(FilterTag).Load()
                            .Where(x => x.Visibility == CoreFilterDefinitionVisibility.DesktopAndMobile)
                            .Select(x => new CoreRepositoryFilter()
                            {
                                Name = x.Name,
                                Filter = x.Filter,
                                Selected = string.Equals(x.Name, selected)
                            })
                            .ToList()
                    );
     
                    // "All" is added only when at least one definition exists, and it is selected
                    // when the chosen name matches none. With selection "Open" and definitions
                    // "Open" and "Closed", "Open" stays selected; with no selection, "All" is
                    // selected.
                    if (local.Any())
                    {
                        local.Insert(0, new CoreRepositoryFilter()
                        {
                            Name = "All",
                            Filter = "",
                            Selected = !local.Any(x => string.Equals(x.Name, selected))
                        });
                    }
     
                    AvailableFilters.ReplaceRange(local);
                    OnPropertyChanged(nameof(FiltersVisible));
                }
                #endregion
                
                // Order matters: DoBeforeLoad builds the query, BeforeLoad lets subclasses add to
                // it, and AfterLoad sees the items that DoAfterLoad has already rebuilt.
                DoBeforeLoad();
                BeforeLoad(_query);
                await _query.QueryAsync().ConfigureAwait(false);
                DoAfterLoad(_query);
                AfterLoad(_query);
                Search();
                LastUpdated = DateTime.Now;
                FilterChanged = false;
                return true;
            }
            catch (Exception e)
            {
                // Any failure is logged and reported as false, so the caller skips SaveToStorage
                // and the current items stay.
                PlatformTools.Logger.LogExceptionMessage(e, "CoreRepository");
                return false;
            }
        }
        
        /// <summary>
        /// Async twin of DoRefresh with the same decision table; only the server load is awaited.
        /// </summary>
        private async Task DoRefreshAsync(bool force)
        {
            force = force || FilterChanged;
            
            // Store the currently selected items in a hash set.
            var selectedIDs = SelectedItems.Select(x => x.ID).ToHashSet();
        
            // Check if to load from storage, if necessary, whether to use the cache, and whether data exists for this table
            var datafile = DataFileName();
            if (!force || Host.Status != ConnectionStatus.Connected)
            {
                if (!Loaded && IsCached(datafile))
                {
                    DoBeforeLoad();
                    if (LoadFromStorage())
                    {
                        DoAfterLoad(_query);
                        foreach (var item in Items) item.IsSelected = selectedIDs.Contains(item.ID);
                        return;
                    }
                }
            }
        
            if ((force || !Loaded) && Host.Status == ConnectionStatus.Connected)
            {
                if (await DoLoadAsync().ConfigureAwait(false))
                {
                    SaveToStorage();
                }
        
                foreach (var item in Items) item.IsSelected = selectedIDs.Contains(item.ID);
                return;
            }
        
            foreach (var item in Items) item.IsSelected = selectedIDs.Contains(item.ID);
        }
        
        /// <summary>
        /// Unlike Refresh, Search and NotifyChanged run on whatever thread the await resumes on,
        /// not through the dispatcher.
        /// </summary>
        public async Task<ICoreRepository> RefreshAsync(bool force = true)
        {
            await DoRefreshAsync(force).ConfigureAwait(false);
            Loaded = true;
            Search();
            NotifyChanged();
            return this;
        }

        public void Reset()
        {
            Initialize();
        }

        /// <summary>
        /// Raised after each refresh and after every commit or delete.
        /// </summary>
        public event CoreRepositoryChangedEvent? Changed;

        protected void NotifyChanged()
        {
            Changed?.Invoke(this, new CoreRepositoryChangedEventArgs());
        }

        /// <summary>
        /// Return the sort order to use when fetching data from the API
        /// </summary>
        public virtual SortOrder<TEntity>? Sort => LookupFactory.DefineSort<TEntity>();

        /// <summary>
        /// The full, unfiltered set of wrappers; Items is the searched and sorted view over it.
        /// </summary>
        protected CoreObservableCollection<TItem> AllItems { get; private set; }
        private IEnumerable<TItem>? _items = null;

        /// <summary>
        /// Built on first read after an invalidation and then reused until the next Search,
        /// predicate change or AllItems change.
        /// </summary>
        public IEnumerable<TItem> Items
        {
            get
            {
                if (_items == null) _items = SearchAndSort();
                return _items;
            }
        }

        /// <summary>
        /// Counts the cached view, so it reflects the search predicate, not the number of loaded
        /// rows.
        /// </summary>
        public int ItemCount => Items.Count();
        
        IEnumerable ICoreRepository.Items => Items;
        IEnumerable ICoreRepository.SelectedItems => SelectedItems;
        
        /// <summary>
        /// Only items in the filtered view count, so a selected item hidden by the search predicate
        /// is not reported.
        /// </summary>
        private IEnumerable<TItem> SelectedItems => Items.Where(x => x.IsSelected);

        public bool IsSelected(TItem? item)
        {
            return item is { IsSelected: true };
        }

        /// <summary>
        /// Matches by ID over the visible Items only; items hidden by the search keep their current
        /// state.
        /// </summary>
        public void SetSelectedItems(IEnumerable<TItem> items)
        {
            var ids = items.Select(x => x.ID).ToHashSet();
            foreach (var item in Items)
            {
                item.IsSelected = ids.Contains(item.ID);
            }
            Search();
        }

        /// <summary>
        /// Search runs only when the state actually flips, which avoids needless change
        /// notifications.
        /// </summary>
        public void SelectItem([CanBeNull] TItem? item)
        {
            if (item != null && !item.IsSelected)
            {
                item.IsSelected = true;
                Search();
            }
        }

        public void UnselectItem([CanBeNull] TItem? item)
        {
            if (item != null && item.IsSelected)
            {
                item.IsSelected = false;
                Search();
            }
        }


        public void ToggleSelection(TItem? item)
        {
            if (IsSelected(item))
            {
                UnselectItem(item);
            }
            else
            {
                SelectItem(item);
            }
        }

        /// <summary>
        /// Works over AllItems, so items hidden by the search predicate are cleared too.
        /// </summary>
        public void SelectNone()
        {
            foreach (var item in AllItems)
            {
                item.IsSelected = false;
            }
            Search();
        }

        /// <summary>
        /// Also covers items hidden by the search predicate.
        /// </summary>
        public void SelectAll()
        {
            foreach (var item in AllItems)
            {
                item.IsSelected = true;
            }
            Search();
        }

        void ICoreRepository.SelectItem(object? item)
        {
            SelectItem(item as TItem);
        }

        void ICoreRepository.UnselectItem(object? item)
        {
            UnselectItem(item as TItem);
        }

        void ICoreRepository.ToggleSelection(object? item)
        {
            ToggleSelection(item as TItem);
        }

        bool ICoreRepository.IsSelected(object? item)
        {
            return IsSelected(item as TItem);
        }

        /// <summary>
        /// Entries that are not TItem are dropped before matching.
        /// </summary>
        void ICoreRepository.SetSelectedItems(IEnumerable<object?> items) => SetSelectedItems(items.OfType<TItem>());
        
        /// <summary>
        /// The setter drops the cached view but raises no notification; the Search overloads do
        /// that.
        /// </summary>
        public Func<TItem, bool>? SearchPredicate
        {
            get => _searchPredicate;
            set
            {
                _searchPredicate = value;
                _items = null;
            }
        }

        
        
        public Func<List<TItem>, List<TItem>>? SortPredicate
        {
            get => _sortPredicate;
            set
            {
                _sortPredicate = value;
                _items = null;
            }
        }
        
        /// <summary>
        /// Both predicates are replaced and a null clears one; SortPredicate is set first so one
        /// rebuild uses both.
        /// </summary>
        public ICoreRepository Search(Func<TItem, bool>? searchpredicate, Func<List<TItem>, List<TItem>>? sortpredicate)
        {
            SortPredicate = sortpredicate;
            SearchPredicate = searchpredicate;
            Search();
            return this;
        }

        /// <summary>
        /// Keeps the current sort predicate.
        /// </summary>
        public ICoreRepository Search(Func<TItem, bool>? searchpredicate)
        {
            SearchPredicate = searchpredicate;
            Search();
            return this;
        }

        private Func<TItem, bool>? _searchPredicate = null;
        private Func<List<TItem>, List<TItem>>? _sortPredicate = null;

        /// <summary>
        /// Filters first, then lets the sort predicate return any list. For example, 10 items where
        /// 4 match the predicate, followed by a descending sort, give a 4-element array in that
        /// order.
        /// </summary>
        private TItem[] SearchAndSort()
        {
            List<TItem> result;
            if (AllItems != null)
            {
                result = SearchPredicate != null
                    ? new List<TItem>(AllItems.Where(SearchPredicate))
                    : new List<TItem>(AllItems);
            }
            else
            {
                result = new List<TItem>();
            }

            if (SortPredicate != null)
            {
                result = SortPredicate(result);
            }

            return result.ToArray();
        }

        /// <summary>
        /// Only drops the cache and raises notifications; the view is rebuilt the next time a
        /// binding reads Items.
        /// </summary>
        public ICoreRepository Search()
        {
            _items = null;
            OnPropertyChanged(nameof(Items));
            OnPropertyChanged(nameof(ItemCount));
            return this;
        }

        ICoreRepository ICoreRepository.Search(Func<object?, bool>? method)
        {
            return Search(o => method(o));
        }
        
        /// <summary>
        /// Defines the main entity query. When ImageColumn is set, a second query fetches the ID
        /// and Data of each document whose ID appears in that column among rows matching the same
        /// filter. EffectiveFilter is built twice, so the Filter delegate runs twice per load.
        /// </summary>
        private void DoBeforeLoad()
        {
            _query.Clear();
            _query.Add(EffectiveFilter(), GetColumns<TItem, TEntity>(), Sort);
            if (ImageColumn is not null)
            {
                _query.Add(Filter<ObmeLor.Core.Document>.Where<Guid>(x => x.ID).InQuery(EffectiveFilter(), ImageColumn),
                    Columns.None<Document>().Add<Guid>(x => x.ID).Add<byte[]>(x => x.Data));
            }
        }
        
        /// <summary>
        /// Null by default, so no document query is added and Images stays empty.
        /// </summary>
        protected virtual Expression<Func<TEntity, Guid>>? ImageColumn => null;
        protected virtual void BeforeLoad(MultiQuery query) {}
        protected virtual void AfterLoad(MultiQuery query) {}
        
        /// <summary>
        /// Blocking version of DoLoadAsync; it waits on the query with GetAwaiter().GetResult().
        /// </summary>
        protected bool DoLoad()
        {
            try
            {
                #region CoreRepositoryFilters
                var selected = AvailableFilters.FirstOrDefault(x => x.Selected)?.Name;
                // Rebuilds the named filter list from configuration on each server load; see the
                // async twin for the selection rules.
                if (!string.IsNullOrWhiteSpace(FilterTag))
                {
                    selected ??= FilterSettingsConfiguration.Load().SelectedFilterName;

                    var global = new GlobalConfiguration<CoreFilterDefinitions>(FilterTag).Load()
                        .Where(x => x.Visibility == CoreFilterDefinitionVisibility.DesktopAndMobile)
                        .Select(x => new CoreRepositoryFilter()
                        {
                            Name = x.Name,
                            Filter = x.Filter,
                            Selected = string.Equals(x.Name, selected)
                        })
                        .ToList();

                    global.AddRange(
                        new UserConfiguration<CoreFilterDefinitions>(FilterTag).Load()
                            .Where(x => x.Visibility == CoreFilterDefinitionVisibility.DesktopAndMobile)
                            .Select(x => new CoreRepositoryFilter()
                            {
                                Name = x.Name,
                                Filter = x.Filter,
                                Selected = string.Equals(x.Name, selected)
                            })
                            .ToList()
                    );

                    if (global.Any())
                    {
                        global.Insert(0, new CoreRepositoryFilter()
                        {
                            Name = "All",
                            Filter = "",
                            Selected = !global.Any(x => string.Equals(x.Name, selected))
                        });
                    }

                    AvailableFilters.ReplaceRange(global);
                    OnPropertyChanged(nameof(FiltersVisible));
                }
    #endregion
                
                DoBeforeLoad();
                BeforeLoad(_query);
                _query.QueryAsync().GetAwaiter().GetResult();
                DoAfterLoad(_query);
                AfterLoad(_query);
                Search();
                LastUpdated = DateTime.Now;
                FilterChanged = false;
                return true;
            }
            catch (Exception e)
            {
                PlatformTools.Logger.LogExceptionMessage(e, "CoreRepository");
                return false;
            }
        }

        /// <summary>
        /// The entity table from the last load or from CreateItem's fallback; it is null before
        /// either has run, and new rows are created from it.
        /// </summary>
        private CoreTable _table;

        /// <summary>
        /// Replacing AllItems fires gc. Each row becomes a new wrapper through CreateItem, so
        /// earlier item instances are dropped.
        /// </summary>
        protected virtual void DoAfterLoad(MultiQuery query)
        {
            _table = query.Get<TEntity>();

            AllItems.ReplaceRange(_query.Get<TEntity>().Rows.Select(CreateItem<TItem>));

            if (ImageColumn is not null)
            {
                // Cleared before refilling, so images of documents no longer returned do not
                // linger.
                Images.Clear();
                _query.Get<Document>().IntoDictionary<Document, Guid, byte[]>(Images, x => x.ID,
                    r => r.Get<Document, byte[]>(x => x.Data, true));
            }
        }

        /// <summary>
        /// Gives every defined query key an empty table with the expected columns, so readers of
        /// the results find a table even without data.
        /// </summary>
        protected void InitializeTables()
        {
            var tables = _query.Definitions();
            foreach (var (key, def) in tables)
            {
                var table = InitializeTable(def);
                _query.Set(key, table);
            }
        }

        /// <summary>
        /// Uses the explicit column set when the definition has one, otherwise the entity type's
        /// columns.
        /// </summary>
        protected CoreTable InitializeTable(IQueryDef def)
        {
            var data = new CoreTable();
            if (def.Columns != null) data.LoadColumns(def.Columns);
            else data.LoadColumns(def.Type);
            return data;
        }

        /// <summary>
        /// Restores the filter list, then each defined table by key. Returns false only when a
        /// cached table lacks a required column, for example when the item now asks for a column
        /// the cache was written without; a key missing from the file gets an empty table.
        /// </summary>
        protected bool LoadFromStorage()
        {
            var filterfilename = FilterFileName();            
            if (!CoreUtils.IsNullOrWhiteSpace(filterfilename))
            {
                // Load available Filters
                if (CacheManager.TryLoadJSON(filterfilename, out ObservableCollection<CoreRepositoryFilter>? available, out _))
                {
                    AvailableFilters.ReplaceRange(available);
                    // Posted to the UI thread because this can run inside the background Refresh.
                    Dispatcher.UIThread.Post(() => OnPropertyChanged(nameof(FiltersVisible)));
                }
            }
            var filename = DataFileName();
            // Without a cache name, empty tables are set up and this still counts as a successful
            // load.
            if (CoreUtils.IsNullOrWhiteSpace(filename))
            {
                InitializeTables();
                return true;
            }
            if (CacheManager.TryLoadBinary<QueryStorage>(filename, out var result, out var lastUpdated))
            {
                LastUpdated = lastUpdated;
                var definitions = _query.Definitions();
                foreach (var key in definitions.Keys)
                {
                    // Keys are matched by their string form, the same form SaveToStorage writes.
                    var keyName = key.ToString() ?? "";
                    if (!result.TryGet(keyName, out var data))
                        data = InitializeTable(definitions[key]);

                    var def = _query.Definitions()[key];
                    if (!CheckColumns(data, def.Type, def.Columns))
                    {
                        return false;
                    }

                    _query.Set(key, data);
                }
            }
            else
            {
                InitializeTables();
            }

            return true;
        }

        /// <summary>
        /// Passes when every required column name is present; extra cached columns are allowed.
        /// </summary>
        private bool CheckColumns(CoreTable table, Type T, IColumns? required)
        {
            required = CoreUtils.GetColumns(T, required);

            foreach (var column in required.ColumnNames())
            {
                if (!table.Columns.Any(x => string.Equals(x.ColumnName, column))) return false;
            }

            return true;
        }

        /// <summary>
        /// Binary layout: an entry count, then each key followed by its table. DeserializeBinary
        /// must read in exactly that order.
        /// </summary>
        protected class QueryStorage : ISerializeBinary
        {
            private readonly Dictionary<string, CoreTable> _data = new();

            /// <summary>
            /// Throws KeyNotFoundException for an absent key; TryGet is the non-throwing form.
            /// </summary>
            public CoreTable Get([NotNull] string key) => _data[key];

            public void Set([NotNull] string key, CoreTable table) => _data[key] = table;

            public bool Contains([NotNull] string key) => _data.ContainsKey(key);

            public bool TryGet(string key, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out CoreTable? table) =>
                _data.TryGetValue(key, out table);

            public void SerializeBinary(CoreBinaryWriter writer)
            {
                writer.Write(_data.Count);
                foreach (var key in _data.Keys)
                {
                    writer.Write(key);
                    _data[key].SerializeBinary(writer);
                }
            }

            public void DeserializeBinary(CoreBinaryReader reader)
            {
                var count = reader.ReadInt32();
                for (var i = 0; i < count; i++)
                {
                    var key = reader.ReadString();
                    var data = new CoreTable();
                    data.DeserializeBinary(reader);
                    // If a key repeats in the stream, the later table replaces the earlier one.
                    _data[key] = data;
                }
            }
        }

        /// <summary>
        /// Writes the whole filter list as JSON and every query result as binary. It is called
        /// after loads, commits, deletes and saves.
        /// </summary>
        protected void SaveToStorage()
        {
            var filterfilename = FilterFileName();
            if (!string.IsNullOrWhiteSpace(filterfilename))
            {
                CacheManager.SaveJSON(filterfilename, AvailableFilters, DateTime.MaxValue);
            }
            var filename = DataFileName();
            if (CoreUtils.IsNullOrWhiteSpace(filename)) return;
            
            var store = new QueryStorage();
            foreach (var (key, table) in _query.Results())
            {
                store.Set(key.ToString() ?? "", table);
            }
            CacheManager.SaveBinary(filename, store, DateTime.MaxValue);
        }

        public event CoreRepositoryItemCreatedEvent<TItem>? ItemAdded;
        
        /// <summary>
        /// The cast succeeds only when this instance is a TParent. Each item's PropertyChanged is
        /// forwarded to the repository with the item as sender.
        /// </summary>
        private T CreateItem<T>(CoreRow row) where T : Shell<TParent, TEntity>, new()
        {
            var item = new T {Row = row, Parent = (TParent) this};
            item.PropertyChanged += (_, args) => { DoPropertyChanged(item, args); };
            return item;
        }

        /// <summary>
        /// The new row is not yet in the table or AllItems; CommitItem adds it. Before any load,
        /// the query definitions and empty tables are built so the row gets the columns a load
        /// would bring.
        /// </summary>
        public virtual TItem CreateItem()
        {
            if (_table is null)
            {
                // Not loaded yet: an empty table with the columns a load brings.
                DoBeforeLoad();
                InitializeTables();
                _table = _query.Get<TEntity>();
            }
            var row = _table.NewRow(false);
            var entity = new TEntity();
            // The row starts from a default-constructed entity's values.
            _table.FillRow(row, entity);
            var item = CreateItem<TItem>(row);
            ItemAdded?.Invoke(this, new CoreRepositoryItemCreatedArgs<TItem>(item));
            return item;
        }
        
        /// <summary>
        /// Membership is checked by row, so an item from CreateItem reports false until committed.
        /// </summary>
        public bool HasItem(TItem item)
        {
            return _table.Rows.Contains(item.Row);
        }

        /// <summary>
        /// Local only: the row and item are added, the cache is rewritten, the view is refreshed
        /// and Changed is raised; nothing reaches the server until Save.
        /// </summary>
        public virtual void CommitItem(TItem item)
        {
            _table.Rows.Add(item.Row);
            AllItems.Add(item);
            SaveToStorage();
            Search();
            NotifyChanged();
        }

        public virtual TItem AddItem()
        {
            var item = CreateItem();
            CommitItem(item);
            return item;
        }

        /// <summary>
        /// Removes the item locally and from the cache; the server is not contacted here.
        /// </summary>
        public virtual void DeleteItem(TItem item)
        {
            _table.Rows.Remove(item.Row);
            AllItems.Remove(item);
            SaveToStorage();
            Search();
            NotifyChanged();
        }

        /// <summary>
        /// Rewrites the cache, rebuilds the view and raises Changed once for the whole batch rather
        /// than once per item.
        /// </summary>
        public virtual void DeleteItems(IEnumerable<TItem> items)
        {
            foreach (var item in items)
            {
                _table.Rows.Remove(item.Row);
                AllItems.Remove(item);
            }
            
            SaveToStorage();
            Search();
            NotifyChanged();
        }

        /// <summary>
        /// Sends only items whose IsChanged is true; SyncRow runs after the client save, and the
        /// cache is rewritten. With no changes, no client call is made.
        /// </summary>
        public virtual void Save(string? auditMessage)
        {
            var toSave = AllItems.Where(x => x.IsChanged()).ToArray();
            if (toSave.Any())
            {
                var client = new Client<TEntity>();
                client.Save(toSave.Select(x => x.Entity), auditMessage);

                foreach (var item in toSave)
                    item.SyncRow();
                
                SaveToStorage();
            }
        }

        /// <summary>
        /// Runs the blocking Save on the thread pool.
        /// </summary>
        public virtual Task SaveAsync(string? auditMessage)
        {
            return Task.Run(() => Save(auditMessage));
        }

        /// <summary>
        /// The object-based members below map to the typed ones; an argument that is not a TItem is
        /// ignored or reported as false.
        /// </summary>
        object ICoreRepository.CreateItem() => CreateItem()!;

        bool ICoreRepository.HasItem(object? item)
        {
            if (item is not TItem TItem)
            {
                return false;
            }

            return HasItem(TItem);
        }

        void ICoreRepository.CommitItem(object? item)
        {
            if (item is TItem TItem)
            {
                CommitItem(TItem);
            }
        }

        object ICoreRepository.AddItem() => AddItem()!;

        void ICoreRepository.DeleteItem(object? item)
        {
            if (item is TItem TItem)
            {
                DeleteItem(TItem);
            }
        }
        
        IEnumerator<TItem> IEnumerable<TItem>.GetEnumerator() => Items.GetEnumerator();
        public IEnumerator GetEnumerator() => Items.GetEnumerator();
        /// <summary>
        /// Handler for every AllItems change: drops the cached view so the next read of Items
        /// rebuilds it, then calls the ItemsChanged hook.
        /// </summary>
        private void gc(object? sender, NotifyCollectionChangedEventArgs args)
        {
            _items = null;
            ItemsChanged(AllItems);
        }
    }

}
