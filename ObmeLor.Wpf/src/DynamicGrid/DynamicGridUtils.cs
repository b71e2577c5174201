/*
 * Supports the dynamic grid UI with static helpers. It finds editor page types by reflection over
 * CoreUtils.Entities and caches the resulting type lists per entity type, so each call still
 * builds fresh page instances. It also builds editor column sets and writes one editor value into
 * several objects while reporting the values that changed. It finds, creates and wraps grid
 * classes in windows, and tracks in-memory edit locks keyed by entity ID. It maps Alignment values
 * to WPF alignments, turns drag data into a CoreTable, and fills a menu with digital forms that
 * load on a background task. Only CurrentEditLocks is guarded by a lock; the other static caches
 * are plain dictionaries.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ObmeLor.Clients;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.Core.Reports;
using ObmeLor.DynamicGrid;
using ObmeLor.WPF;
using ObmeLor.Wpf;


namespace ObmeLor.DynamicGrid
{
    using Windows = System.Windows;

    /// <summary>
    /// Holds settable hooks and brushes as static state, so any assignment is seen by every later
    /// reader in the process.
    /// </summary>
    [LibraryInitializer]
    public static class DynamicGridUtils
    {
        
        /// <summary>
        /// These delegates have no initial value and stay null until assigned, so they must be
        /// checked before they are invoked.
        /// </summary>
        public static Action<ReportTemplate, DataModel> PreviewReport { get; set; }
        public static Action<FrameworkElement, string, DataModel, bool> PrintMenu { get; set; }

        public static readonly MainResources Resources = new MainResources();

        /// <summary>
        /// The brushes are settable. Replacing one changes what later reads return, but objects
        /// that already read the old brush keep it.
        /// </summary>
        public static Brush SelectionBackground { get; set; } = new SolidColorBrush(Colors.Black);
        public static Brush SelectionForeground { get; set; } = new SolidColorBrush(Colors.Silver);

        /// <summary>
        /// Opaque colour with red 233, green 247 and blue 201, a pale green.
        /// </summary>
        public static Brush FilterBackground { get; set; } = new SolidColorBrush(Color.FromArgb(255, 233, 247, 201));
        public static Brush FilterForeground { get; set; } = new SolidColorBrush(Colors.Black);

        public static void RegisterClasses()
        {
            
        }
        
        /// <summary>
        /// Filled on the first GetManyToManyTypes call and never refreshed, so entity types added
        /// to CoreUtils.Entities later are not seen.
        /// </summary>
        private static IEnumerable<Type>? _allm2mtypes;
       
        /// <summary>
        /// Keeps the cached link types whose IManyToMany&lt;,&gt; has this type as its first
        /// generic argument. For example, a link class implementing IManyToMany&lt;A,B&gt; is
        /// returned for A but not for B. The result is a lazy Where, so each enumeration scans the
        /// cached array again.
        /// </summary>
        public static IEnumerable<Type> GetManyToManyTypes(Type type)
        {
            if (_allm2mtypes == null)
            {
                // ToArray materialises the scan so the costly HasInterface check over all entities
                // runs only once.
                _allm2mtypes = CoreUtils.Entities.Where(x => CoreUtils.HasInterface(x, typeof(IManyToMany<,>)))
                    .ToArray();
            }

            return _allm2mtypes.Where(x => x.GetInterfaces().Any(i =>
                i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IManyToMany<,>) &&
                i.GenericTypeArguments[0] == type));
        }
        
        /// <summary>
        /// Maps an entity type to the page types for its many-to-many links, in the order
        /// GetManyToManyTypes returned the links.
        /// </summary>
        static Dictionary<Type, IList<Type>> _manytomanytomanypages = new();
        
        private static IEnumerable<Type>? _allm2mpages;
        /// <summary>
        /// For each link type of this entity, uses the first non-generic class implementing
        /// IDynamicManyToManyGrid&lt;link, entity&gt;, or else closes
        /// DynamicManyToManyGrid&lt;link, entity&gt;. The link type comes first and the entity
        /// second, which is the reverse of the one-to-many order. Pages are created with their
        /// parameterless constructor, and a created object that is not an IDynamicEditorPage is
        /// added as null through the as cast.
        /// </summary>
        public static void LoadManyToManyPages(Type type, DynamicEditorPages pages)
        {
            if (!_manytomanytomanypages.TryGetValue(type, out var mtmlist))
            {
                mtmlist = new List<Type>();
                foreach (var map in GetManyToManyTypes(type))
                {
                    if (_allm2mpages == null)
                    {
                        // Built lazily inside the loop, so it stays null while no requested type
                        // has any many-to-many link.
                        _allm2mpages = CoreUtils.Entities.Where(x =>
                            x is { IsClass: true, IsGenericType: false } &&
                            CoreUtils.HasInterface(x, typeof(IDynamicManyToManyGrid<,>))).ToArray();
                    }

                    var mtmpages = _allm2mpages.Where(x =>
                        x.GetInterfaces().Any(i =>
                            i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IDynamicManyToManyGrid<,>) &&
                            i.GenericTypeArguments.First().Equals(map) && i.GenericTypeArguments.Last().Equals(type)));
                    
                    // When several specific grids match, only the first in CoreUtils.Entities
                    // order is used.
                    if (mtmpages.Any())
                        mtmlist.Add(mtmpages.First());
                    else
                        mtmlist.Add(typeof(DynamicManyToManyGrid<,>).MakeGenericType(new[] { map, type }));
                }
                // The cache is written only after the whole list is built, so an exception in the
                // loop leaves no entry and the next call scans again.
                _manytomanytomanypages[type] = mtmlist.ToArray();
            }
            
            // Only the types are cached; every call creates new page objects.
            pages.AddRange(mtmlist.Select(x => Activator.CreateInstance(x) as IDynamicEditorPage));
        }
        
        private static Dictionary<Type, IList<Type>> _onetomanypages = new();

        private static IEnumerable<Type>? _allo2mtypes;
        /// <summary>
        /// Returns the non-obsolete types implementing IOneToMany&lt;&gt; with this type as its
        /// argument, sorted by CoreUtils.EntityName so the page order is stable across calls.
        /// </summary>
        public static IEnumerable<Type> GetOneToManyTypes(Type type) 
        {
            if (_allo2mtypes == null)
            {
                // Obsolete types are dropped here when the cache is filled, so they are never
                // offered as one-to-many pages.
                _allo2mtypes = CoreUtils.Entities.Where(x => CoreUtils.HasInterface(x, typeof(IOneToMany<>)) && !CoreUtils.HasAttribute<ObsoleteAttribute>(x)).ToArray();   
            }
            return _allo2mtypes.Where(x => x.GetInterfaces().Any(i =>
                i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IOneToMany<>) && i.GenericTypeArguments.Contains(type))
            ).OrderBy(x => CoreUtils.EntityName(x));
        }
        
        private static IEnumerable<Type>? _allo2mpages;
        /// <summary>
        /// Works like LoadManyToManyPages, but matches IDynamicOneToManyGrid&lt;entity, child&gt;
        /// with the parent entity first and the child type second. The fallback is
        /// DynamicOneToManyGrid&lt;entity, child&gt;.
        /// </summary>
        public static void LoadOneToManyPages(Type type, DynamicEditorPages pages)
        {
            if (!_onetomanypages.TryGetValue(type, out var o2mlist))
            {
                o2mlist = new List<Type>();
                foreach (var map in GetOneToManyTypes(type))
                {
                    if (_allo2mpages == null)
                    {
                        // Classes implementing ISpecificGrid are left out, so they are never
                        // picked here automatically.
                        _allo2mpages = CoreUtils.Entities.Where(x =>
                            x is { IsClass: true, IsGenericType: false } &&
                            x is { } && CoreUtils.HasInterface(x, typeof(IDynamicOneToManyGrid<,>)) &&
                            !CoreUtils.HasInterface<ISpecificGrid>(x)).ToArray();
                    }

                    var o2mpages = 
                        _allo2mpages.Where(x => x.GetInterfaces().Any(i => i.IsGenericType &&
                                                                       i.GetGenericTypeDefinition() == typeof(IDynamicOneToManyGrid<,>) &&
                                                                       i.GenericTypeArguments.First().Equals(type) &&
                                                                       i.GenericTypeArguments.Last().Equals(map)));
                    
                    // The first matching specific grid wins; with no match, the generic grid
                    // closed over this entity and child is used.
                    if (o2mpages.Any())
                        o2mlist.Add(o2mpages.First());
                    else
                        o2mlist.Add(typeof(DynamicOneToManyGrid<,>).MakeGenericType(new[] { type, map }));
                }
                _onetomanypages[type] = o2mlist.ToArray();
            }

            pages.AddRange(o2mlist.Select(x => Activator.CreateInstance(x) as IDynamicEditorPage));
        }
        
        private static Dictionary<Type, IList<Type>> _customeditorpages = new();

        private static IEnumerable<Type>? _allcepages;
        /// <summary>
        /// Unlike the other loaders, every class implementing IDynamicCustomEditorPage&lt;type&gt;
        /// is added, not just the first, and there is no generic fallback. A type with no match
        /// caches an empty array and adds nothing.
        /// </summary>
        public static void LoadCustomEditorPages(Type type, DynamicEditorPages pages)
        {
            if (!_customeditorpages.TryGetValue(type, out var cepages))
            {
                if (_allcepages == null)
                {
                    // Built only when an uncached type is first requested, then shared by all
                    // types.
                    _allcepages = CoreUtils.Entities.Where(x =>
                        x is { IsClass: true, IsGenericType: false } &&
                        x is { } && CoreUtils.HasInterface(x, typeof(IDynamicCustomEditorPage<>))).ToArray();
                }

                cepages = _allcepages.Where(x =>
                    x.GetInterfaces().Any(i =>
                        i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IDynamicCustomEditorPage<>) &&
                        i.GenericTypeArguments.First().Equals(type))).ToArray();
                _customeditorpages[type] = cepages;
            }

            pages.AddRange(cepages.Select(x => Activator.CreateInstance(x) as IDynamicEditorPage));
        }
        
        /// <summary>
        /// Caches the page type together with the list property, because enclosed-list pages are
        /// built with that PropertyInfo as a constructor argument.
        /// </summary>
        private static Dictionary<Type, IList<Tuple<Type, PropertyInfo>>> _enclosedlistpages = new();
        
        private static IEnumerable<Type>? _alleltypes;
        /// <summary>
        /// Scans the public properties of type for lists whose element type derives from BaseObject
        /// and gives each one a grid page. A property marked with a NullEditor attribute is
        /// skipped.
        /// </summary>
        public static void LoadEnclosedListPages(Type type, DynamicEditorPages pages)
        {
            if (!_enclosedlistpages.TryGetValue(type, out var elpages))
            {
                elpages = new List<Tuple<Type, PropertyInfo>>();
                foreach (var prop in type.GetProperties())
                {
                    // Arrays implement IList too, but they have no generic arguments here or in
                    // their base types, so the search below finds no element type and skips them.
                    if (prop.PropertyType.GetInterfaces().Contains(typeof(IList)))
                    {
                        // Walks up the base types until one has a generic argument. For example, a
                        // property of type FooList : List<Foo> has no arguments itself, so the
                        // loop moves to List<Foo> and takes Foo. The walk stops when no base type
                        // remains.
                        Type? gen = prop.PropertyType;
                        Type? gentype = prop.PropertyType.GetGenericArguments().FirstOrDefault();
                        while (gentype == null && gen?.BaseType != null)
                        {
                            gen = gen.BaseType;
                            gentype = gen?.GetGenericArguments().FirstOrDefault();
                            
                        }
                        if (gentype != null && gentype.IsSubclassOf(typeof(BaseObject)))
                        {
                            // Takes the first attribute that is a BaseEditor, if there is one.
                            var editor = prop.GetCustomAttributes().FirstOrDefault(x => x is BaseEditor);
                            // Continues when there is no editor attribute or the editor is
                            // anything other than NullEditor.
                            if (editor is null or not NullEditor)
                            {
                                if (_alleltypes == null)
                                {
                                    _alleltypes = CoreUtils.Entities.Where(x =>
                                        x is { IsClass: true, IsGenericType: false } &&
                                        x is { } && CoreUtils.HasInterface(x, typeof(IDynamicEnclosedListGrid<,>)))
                                        .ToArray();
                                }
                                // First choice is a class implementing
                                // IDynamicEnclosedListGrid<entity, element> exactly.
                                var elpage = _alleltypes
                                    .Where(x => x.GetInterfaces().Any(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IDynamicEnclosedListGrid<,>) &&
                                                                           i.GenericTypeArguments.First().Equals(type) && i.GenericTypeArguments.Last().Equals(gentype)));
                                if (elpage.Any())
                                    elpages.Add(new Tuple<Type, PropertyInfo>(elpage.First(), prop));
                                else
                                {
                                    elpage = _alleltypes.Where(x =>
                                        x.GetInterfaces().Any(i => i.GenericTypeArguments.LastOrDefault()?.Equals(gentype) ?? false));
                                    if (elpage.Any())
                                        elpages.Add(new
                                            Tuple<Type, PropertyInfo>(
                                                elpage.First().MakeGenericType(type), prop));
                                    else
                                    {
                                        // Last choice closes DynamicEnclosedListGrid<entity,
                                        // element>. If the generic constraints reject these
                                        // arguments, MakeGenericType throws; the error is logged
                                        // and this property gets no page.
                                        try
                                        {
                                            elpages.Add(new Tuple<Type, PropertyInfo>(
                                                typeof(DynamicEnclosedListGrid<,>).MakeGenericType(new[]
                                                    { type, gentype }), prop));
                                        }
                                        catch (Exception ex)
                                        {
                                            Logger.Send(
                                                LogType.Error, "",
                                                $"*** Unknown Error: {ex.Message}\n{ex.StackTrace}");
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                // Properties that failed or were skipped are not retried, because the partial list
                // is cached as it is.
                _enclosedlistpages[type] = elpages.ToArray();
            }
            // Each page type must have a constructor that takes the PropertyInfo of its list
            // property.
            pages.AddRange(elpages.Select(x => Activator.CreateInstance(x.Item1, x.Item2) as IDynamicEditorPage));
        }

        /// <summary>
        /// Starts from the editor columns of T and adds the properties of any extra columns. Then,
        /// for each column whose schema property uses a DataLookupEditor, it adds the columns that
        /// lookup needs for its filter.
        /// </summary>
        public static IColumns LoadEditorColumns(Type T, IColumns? additional = null)
        {
            var columns = Columns.Create(T, ColumnTypeFlags.EditorColumns);
            
            if (additional != null)
            {
                foreach (var column in additional)
                    columns.Add(column.Property);
            }
            
            // Loops over a snapshot of the names, so lookup columns added in the loop are not
            // scanned again and the collection is not enumerated while it changes.
            foreach (var column in columns.ColumnNames().ToArray())
            {
                var property = DatabaseSchema.Property(T, column);
                if (property?.Editor is DataLookupEditor)
                {
                    foreach (var lookupColumn in LookupFactory.DefineLookupFilterColumns(T, property.Name))
                        columns.Add(lookupColumn);
                }

            }

            return columns;
        }
        
        /// <summary>
        /// Passes typeof(T) to the non-generic overload and casts the result back to the typed
        /// column set.
        /// </summary>
        public static Columns<T> LoadEditorColumns<T>(this Columns<T>? additional)
        {
            return LoadEditorColumns(typeof(T), additional) as Columns<T>;
        }
        
        /// <summary>
        /// Writes one named value into every item and returns the properties whose values changed
        /// in any item. It takes a snapshot of all schema properties before and after each write,
        /// so side effects of a setter on other properties are also reported. The property list
        /// comes from the first item's type, so an empty array throws at First().
        /// </summary>
        public static Dictionary<string, object?> UpdateEditorValue(BaseObject[] items, string name, object? value)
        {
            Logger.Send(LogType.Message, "", $"DynamicGridUtils.UpdateEditorValue({items.Length},{name},{value})");
            var changes = new Dictionary<string, object?>();
            var properties = DatabaseSchema.Properties(items.First().GetType()).ToArray();
            foreach (var item in items)
            {
                var oldValues = CoreUtils.GetValues(item, properties);
                var property = DatabaseSchema.Property(item.GetType(), name);
                if (property is CustomProperty)
                {
                    // The original value is stored only the first time, so repeated edits keep the
                    // value from before any editing.
                    if (!item.HasOriginalValue(name))
                        item.SetOriginalValue(name, item.UserProperties[name]);
                    item.UserProperties[name] = value;
                }
                else if (property != null)
                {
                    try
                    {
                        if (property.Getter() == null)
                            CoreUtils.GetPropertyValue(item, name);
                        else property.Getter()?.Invoke(item);

                        // A non-null value with a compiled setter uses that setter. A null value,
                        // or a property without a setter, is set by name through
                        // CoreUtils.SetPropertyValue.
                        if (property.Setter() != null && value != null)
                            property.Setter()?.Invoke(item, value);
                        else CoreUtils.SetPropertyValue(item, name, value);
                    }
                    catch (Exception)
                    {
                        // The failure is logged and swallowed. The before and after comparison
                        // still runs, so any partial change is still reported.
                        Logger.Send(LogType.Error, "", $"Unable to Set Value for [{item.GetType().Name}.{name}] (Value is {value})");
                    }
                }
                var newValues = CoreUtils.GetValues(item, properties);
                CoreUtils.MergeChanges(oldValues, newValues, changes);
            }
            return changes;
        }

        /// <summary>
        /// Copies the changes into the caller's dictionary, so keys already there are overwritten
        /// with the newer values.
        /// </summary>
        public static void UpdateEditorValue(BaseObject[] items, string name, object? value, Dictionary<string, object?> changes)
        {
            var updates = UpdateEditorValue(items, name, value);
            foreach (var key in updates.Keys)
            {
                changes[key] = updates[key];
            }
        }

        /// <summary>
        /// Picks the concrete grid class with FindDynamicGrid and creates it with its parameterless
        /// constructor. If the object is not an IDynamicGrid, an ArgumentException names gridType.
        /// </summary>
        public static IDynamicGrid CreateDynamicGrid(Type gridType, Type entityType) =>
            Activator.CreateInstance(FindDynamicGrid(gridType, entityType)) as IDynamicGrid
            ?? throw new ArgumentException("Argument must be a type of IDynamicGrid", nameof(gridType));
        
        /// <summary>
        /// Longhand generic.  In cases where the entity type is generic, you must call CreateDynamicGrid(typeof(DynamicGrid<>), typeof(SomeGenericType<>).MakeGenericType(StillSomeGenericType)).
        /// </summary>
        public static DynamicGrid<TEntity> CreateDynamicGrid<TEntity>(Type gridType) where TEntity: BaseObject, new()
        {
            // Same lookup as the non-generic overload, but the created object must be a
            // DynamicGrid<TEntity> or an ArgumentException is thrown.
            return Activator.CreateInstance(FindDynamicGrid(gridType, typeof(TEntity))) as DynamicGrid<TEntity>
                   ?? throw new ArgumentException("Argument must be a type of IDynamicGrid", nameof(gridType));
        }

        /// <summary>
        /// Although keyed by gridType, every entry holds the same list: all non-generic,
        /// non-ISpecificGrid IDynamicGrid classes. The gridType filter runs after the lookup on
        /// every call.
        /// </summary>
        private static Dictionary<Type, Type[]> _dynamicGrids = new();
        /// <summary>
        /// Narrows the cached classes to subclasses of the raw generic gridType whose
        /// DynamicGrid&lt;&gt; base has entityType as its argument. For example, with FooGrid :
        /// DynamicDataGrid&lt;Foo&gt; and FooMainGrid : DynamicDataGrid&lt;Foo&gt;, IDefaultGrid, a
        /// lookup for DynamicDataGrid&lt;&gt; and Foo returns FooMainGrid because IDefaultGrid
        /// classes are preferred.
        /// </summary>
        public static bool TryFindDynamicGrid(Type gridType, Type entityType, [NotNullWhen(true)] out Type? grid)
        {
            if (!_dynamicGrids.TryGetValue(gridType, out var gridTypes))
            {
                gridTypes = CoreUtils.Entities.Where(myType => { return myType is { IsClass: true, IsGenericType: false } && myType.IsAssignableTo(typeof(IDynamicGrid)) && !myType.IsAssignableTo(typeof(ISpecificGrid)); }).ToArray();
                _dynamicGrids[gridType] = gridTypes;
            }

            gridTypes = gridTypes.Where(x => x.IsSubclassOfRawGeneric(gridType)).ToArray();
            var types = gridTypes.Where(x => x.GetSuperclassDefinition(typeof(DynamicGrid<>))?.GenericTypeArguments[0] == entityType)
                                         .ToList();
            // If more than one default matches, a message is logged and the first in
            // CoreUtils.Entities order is used.
            var defaults = types.Where(x => x.IsAssignableTo(typeof(IDefaultGrid))).ToList();
            if (defaults.Count > 0)
            {
                if (defaults.Count > 1)
                {
                    Logger.Send(LogType.Message, ClientFactory.UserID, $"Error: {defaults.Count} IDefaultGrid derivations for {gridType.Name} of {entityType.Name}");
                }
                grid = defaults.First();
                return true;
            }
            // With no default, the first match is used; with no match at all, grid is null and the
            // result is false.
            grid = types.FirstOrDefault();
            return grid is not null;
        }

        public static Type FindDynamicGrid(Type gridType, Type entityType)
        {
            // With no registered class, gridType is closed over entityType; DynamicGrid<> with Foo
            // gives DynamicGrid<Foo>. A gridType that is not a generic definition makes
            // MakeGenericType throw here.
            return TryFindDynamicGrid(gridType, entityType, out var grid) ? grid : gridType.MakeGenericType(entityType);
        }

        /// <summary>
        /// Builds a window whose root has three columns and two rows. The grid fills the star-sized
        /// first row across all three columns, and the optional OK and Cancel buttons sit in the
        /// auto-sized columns of the second row. The window is returned without being shown.
        /// Because the buttons set DialogResult, which WPF allows only for windows opened with
        /// ShowDialog, callers that pass showbuttons should show the window modally.
        /// </summary>
        public static Window CreateGridWindow(string title, IDynamicGrid dynamicGrid,
            bool showbuttons = false, Func<bool>? okclicked = null)
        {
            dynamicGrid.Margin = new Thickness(5);

            var window = new ThemableWindow()
            {
                Title = title,
            };
            window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            
            // The close button is hidden exactly when OK and Cancel are shown, so the dialog is
            // closed through those buttons.
            window.SetValue(ObmeLor.WPF.WindowBehavior.HideCloseButtonProperty, showbuttons);
            
            var root = new Grid();
            root.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });
            root.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Auto) });
            root.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Auto) });
            root.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Star) });
            root.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Auto) });
            
            // The grid must also be a FrameworkElement; otherwise the cast yields null and the
            // SetValue calls below throw.
            var gridelem = (dynamicGrid as FrameworkElement)!;
            gridelem.SetValue(Grid.RowProperty, 0);
            gridelem.SetValue(Grid.ColumnProperty, 0);
            gridelem.SetValue(Grid.ColumnSpanProperty, 3);
            root.Children.Add(gridelem);

            if (showbuttons)
            {
                var okButton = new Button { Content = "OK" };
                okButton.SetValue(Grid.RowProperty, 1);
                okButton.SetValue(Grid.ColumnProperty, 1);
                okButton.Margin = new Thickness(0, 0, 5, 5);
                okButton.Width = 80;
                okButton.Height = 35;
                okButton.Click += (_, _) =>
                {
                    // With no okclicked callback the window closes as accepted. A callback
                    // returning false keeps the window open.
                    if (okclicked?.Invoke() ?? true)
                    {
                        window.DialogResult = true;
                    }
                };
                root.Children.Add(okButton);

                var cancelButton = new Button { Content = "Cancel" };
                cancelButton.SetValue(Grid.RowProperty, 1);
                cancelButton.SetValue(Grid.ColumnProperty, 2);
                cancelButton.Margin = new Thickness(0, 0, 5, 5);
                cancelButton.Width = 80;
                cancelButton.Height = 35;
                cancelButton.Click += (_, _) =>
                {
                    window.DialogResult = false;
                };
                root.Children.Add(cancelButton);

            }

            window.Content = root;
            // The grid loads its data here, before the window is returned to the caller.
            dynamicGrid.Refresh(true, true);

            return window;
        }

        /// <summary>
        /// When no grid type is given, DynamicGrid&lt;&gt; is used. No okclicked callback is
        /// passed, so OK always accepts.
        /// </summary>
        public static Window CreateGridWindow(string title, Type entityType, Type? gridType = null, bool showbuttons = false)
        {
            gridType ??= typeof(DynamicGrid<>);
            
            var grid = CreateDynamicGrid(gridType, entityType);

            return CreateGridWindow(title, grid, showbuttons);
        }

        /// <summary>
        /// Resolves TGrid as a grid type for TEntity, so a registered subclass of TGrid for that
        /// entity is created if one exists.
        /// </summary>
        public static Window CreateGridWindow<TGrid, TEntity>(string title, bool showbuttons = false) where TGrid: IDynamicGrid where TEntity: BaseObject
        {
            return CreateGridWindow(title, typeof(TEntity), typeof(TGrid), showbuttons);
        }
        
        /// <summary>
        /// Longhand generic.  In cases where the entity type is generic, you can't use the unbound form.  Instead you need to call CreateGridWindow(typeof(AGridType<>), typeof(AnEntityType<>).MakeGenericType(StillAGenericType))
        /// </summary>
        public static Window CreateGridWindow<TEntity>(string title,
            bool showbuttons = false) where TEntity : BaseObject
        {
            // Passes null as the grid type, so the lookup starts from DynamicGrid<>.
            return CreateGridWindow(title, typeof(TEntity), null, showbuttons);
        }

        /// <summary>
        /// Groups the entity IDs locked by one TryEdit call. The same instance is stored in
        /// CurrentEditLocks under each of those IDs.
        /// </summary>
        public class DynamicGridEntityEditLock
        {
            public DynamicGridEntityEditLock(IEnumerable<Guid> ids)
            {
                ObjectIDs = ids.ToHashSet();
            }
            public ISubPanel? Panel { get; set; }
            public HashSet<Guid> ObjectIDs { get; set; }
        }

        /// <summary>
        /// Maps each locked entity ID to its lock. All access goes through lock on this dictionary,
        /// so TryEdit and FinishEdit can be called from different threads.
        /// </summary>
        private static Dictionary<Guid, DynamicGridEntityEditLock> CurrentEditLocks = new();

        /// <summary>
        /// Locks all or nothing. If any item's non-empty ID is already locked, the result is false,
        /// editLock returns the existing lock, and nothing is added. Items that are not Entity, or
        /// whose ID is Guid.Empty, are never locked. If every item is like that, the result is true
        /// with a lock that holds no IDs.
        /// </summary>
        public static bool TryEdit(BaseObject[] objs, out DynamicGridEntityEditLock editLock)
        {
            lock (CurrentEditLocks)
            {
                List<Guid> ids = new();
                foreach (var item in objs)
                {
                    if (item is Entity entity && entity.ID != Guid.Empty)
                    {
                        if (CurrentEditLocks.TryGetValue(entity.ID, out editLock))
                        {
                            return false;
                        }
                        ids.Add(entity.ID);
                    }
                }
                editLock = new DynamicGridEntityEditLock(ids);
                foreach (var id in ids)
                {
                    CurrentEditLocks.Add(id, editLock);
                }

                return true;
            }
        }

        /// <summary>
        /// Releases each item's ID separately, and IDs that are not locked are ignored. Finishing
        /// only some of the objects from a TryEdit leaves the rest locked.
        /// </summary>
        public static void FinishEdit(BaseObject[] objs)
        {
            lock (CurrentEditLocks)
            {
                foreach (var item in objs)
                {
                    if (item is Entity entity && entity.ID != Guid.Empty)
                    {
                        if (CurrentEditLocks.Remove(entity.ID, out var editlock))
                        {
                            editlock.ObjectIDs.Remove(entity.ID);
                            // if the editlock no longer has any items being edited, there is no need to do anything else, because we are just removing this from the global dictionary
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Always uses a DynamicItemsListGrid&lt;T&gt; with no grid lookup. customiseGrid runs
        /// before EditItems, so it can change the grid before the editor opens.
        /// </summary>
        public static bool EditObjects<T>(T[] items, Func<Type, CoreTable>? pageDataHandler = null, 
            bool preloadPages = false, Action<DynamicGrid<T>>? customiseGrid = null)
            where T : BaseObject, new()
        {
            var grid = new DynamicItemsListGrid<T>();
            customiseGrid?.Invoke(grid);
            return grid.EditItems(items, pageDataHandler, preloadPages);
        }

        public static bool EditObject<T>(T item, Func<Type, CoreTable>? pageDataHandler = null, 
            bool preloadPages = false, Action<DynamicGrid<T>>? customiseGrid = null) where T : BaseObject, new()
        {
            var grid = new DynamicItemsListGrid<T>();
            customiseGrid?.Invoke(grid);
            return grid.EditItems(new[] { item }, pageDataHandler, preloadPages);
        }

        /// <summary>
        /// Unlike EditObject, this resolves the grid through CreateDynamicGrid, so a registered
        /// default grid for T is used.
        /// </summary>
        public static bool EditEntity<T>(T item, Func<Type, CoreTable>? pageDataHandler = null, 
            bool preloadPages = false, Action<DynamicGrid<T>>? customiseGrid = null) where T : BaseObject, new()
        {
            var grid = CreateDynamicGrid<T>(typeof(DynamicGrid<>));
            customiseGrid?.Invoke(grid);
            return grid.EditItems(new[] { item }, pageDataHandler, preloadPages);
        }

        public static bool EditEntities<T>(T[] items, Func<Type, CoreTable>? pageDataHandler = null,
            bool preloadPages = false, Action<DynamicGrid<T>>? customiseGrid = null) where T : BaseObject, new()
        {
            var grid = CreateDynamicGrid<T>(typeof(DynamicGrid<>));
            customiseGrid?.Invoke(grid);
            return grid.EditItems(items, pageDataHandler, preloadPages);
        }

        /// <summary>
        /// Loads the entity from the server by ID, using the editor columns of the resolved grid,
        /// then edits it. It returns false when no row matches and throws when the resolved grid is
        /// not a DynamicDataGrid&lt;T&gt;. customiseGrid runs before the query.
        /// </summary>
        public static bool EditEntity<T>(Guid id, 
            Func<Type, CoreTable>? pageDataHandler = null, 
            bool preloadPages = false, Action<DynamicGrid<T>>? customiseGrid = null) 
            where T : Entity, IRemotable, IPersistent, new()
        {
            var grid = CreateDynamicGrid<T>(typeof(DynamicDataGrid<>)) as DynamicDataGrid<T>
                       ?? throw new Exception("Grid is not type DynamicDataGrid");
            customiseGrid?.Invoke(grid);
            var item = Clients.Client.Query<T>(FilterBuilder.IsEqualTo<T, Guid>(Filter<T>.Where(x => x.ID), id), grid.LoadEditorColumns()).ToObjects<T>().FirstOrDefault();
            if (item is null)
                return false;
            return grid.EditItems(new[] { item }, pageDataHandler, preloadPages);
        }

        /// <summary>
        /// Same as the overload above, but also returns the loaded item. The item is non-null
        /// whenever a row was found, even if the edit itself returns false.
        /// </summary>
        public static bool EditEntity<T>(Guid id,
            [NotNullWhen(true)]
            out T? item, 
            Func<Type, CoreTable>? pageDataHandler = null, 
            bool preloadPages = false, Action<DynamicGrid<T>>? customiseGrid = null)
            where T : Entity, IRemotable, IPersistent, new()
        {
            var grid = CreateDynamicGrid<T>(typeof(DynamicDataGrid<>)) as DynamicDataGrid<T>
                       ?? throw new Exception("Grid is not type DynamicDataGrid");
            customiseGrid?.Invoke(grid);
            item = Clients.Client.Query<T>(FilterBuilder.IsEqualTo<T, Guid>(Filter<T>.Where(x => x.ID), id), grid.LoadEditorColumns()).ToObjects<T>().FirstOrDefault();
            if (item is null)
                return false;
            return grid.EditItems(new[] { item }, pageDataHandler, preloadPages);
        }

        /// <summary>
        /// The full name of DynamicGridDragFormat is the key for both putting and reading grid drag
        /// data.
        /// </summary>
        public static string DragFormat
        {
            get { return typeof(DynamicGridDragFormat).FullName ?? ""; }
        }

        /// <summary>
        /// NotSet and any Middle value give Center, and any Top value gives Top. Every other value
        /// falls through to Bottom.
        /// </summary>
        public static Windows.VerticalAlignment VerticalAlignment(this Alignment alignment)
        {
            if (alignment.Equals(Alignment.NotSet))
                return Windows.VerticalAlignment.Center;
            else if (alignment.Equals(Alignment.TopLeft) || alignment.Equals(Alignment.TopCenter) ||
                     alignment.Equals(Alignment.TopRight))
                return Windows.VerticalAlignment.Top;
            else if (alignment.Equals(Alignment.MiddleLeft) || alignment.Equals(Alignment.MiddleCenter) ||
                     alignment.Equals(Alignment.MiddleRight))
                return Windows.VerticalAlignment.Center;
            return Windows.VerticalAlignment.Bottom;
        }
        
        /// <summary>
        /// NotSet picks the alignment from the data type: numbers go Right, bool goes Center,
        /// anything else goes Left. So NotSet with a decimal column gives Right. Any value that is
        /// not a Left or Center variant falls through to Right.
        /// </summary>
        public static Windows.HorizontalAlignment HorizontalAlignment(this Alignment alignment, Type datatype)
        {
            if (alignment.Equals(Alignment.NotSet))
            {
                if (CoreUtils.IsNumeric(datatype))
                    return Windows.HorizontalAlignment.Right;
                if (datatype == typeof(bool))
                    return Windows.HorizontalAlignment.Center;
                return Windows.HorizontalAlignment.Left;
            }

            else if (alignment.Equals(Alignment.TopLeft) || alignment.Equals(Alignment.MiddleLeft) ||
                     alignment.Equals(Alignment.BottomLeft))
                return Windows.HorizontalAlignment.Left;
            else if (alignment.Equals(Alignment.TopCenter) || alignment.Equals(Alignment.MiddleCenter) ||
                     alignment.Equals(Alignment.BottomCenter))
                return Windows.HorizontalAlignment.Center;
            
            return Windows.HorizontalAlignment.Right;
        }
        
        /// <summary>
        /// Uses the same rules as HorizontalAlignment but returns a TextAlignment, so a NotSet bool
        /// column gives Center here too.
        /// </summary>
        public static Windows.TextAlignment TextAlignment(this Alignment alignment, Type datatype)
        {
            if (alignment.Equals(Alignment.NotSet))
            {
                if (CoreUtils.IsNumeric(datatype))
                    return Windows.TextAlignment.Right;
                if (datatype == typeof(bool))
                    return Windows.TextAlignment.Center;
                return Windows.TextAlignment.Left;
            }
            
            else if (alignment.Equals(Alignment.TopLeft) || alignment.Equals(Alignment.MiddleLeft) ||
                     alignment.Equals(Alignment.BottomLeft))
                return Windows.TextAlignment.Left;
            else if (alignment.Equals(Alignment.TopCenter) || alignment.Equals(Alignment.MiddleCenter) ||
                     alignment.Equals(Alignment.BottomCenter))
                return Windows.TextAlignment.Center;
            
            return Windows.TextAlignment.Right;
        }

        /// <summary>
        /// Turns the DataTable in a grid drag payload into a CoreTable and returns the entity type
        /// it carries. It returns false, with both outputs null, when the format is absent or the
        /// payload is not a DynamicGridDragFormat.
        /// </summary>
        public static bool TryGetDropData(DragEventArgs e, [NotNullWhen(true)] out Type? type,
            [NotNullWhen(true)] out CoreTable? table)
        {
            if (e.Data.GetDataPresent(DragFormat))
            {
                var data = e.Data.GetData(DynamicGridUtils.DragFormat) as DynamicGridDragFormat;
                if (data is not null)
                {
                    table = new CoreTable();
                    foreach (var dataColumn in data.Table.Columns)
                    {
                        // Underscores in column names become dots, so "Customer_Name" turns into
                        // "Customer.Name". Entries that are not DataColumns are skipped.
                        if (dataColumn is System.Data.DataColumn column)
                            table.Columns.Add(new CoreColumn()
                            {
                                ColumnName = column.ColumnName.Replace('_', '.'),
                                DataType = column.DataType
                            });
                    }

                    foreach (var dataRow in data.Table.Rows)
                    {
                        if (dataRow is System.Data.DataRow row)
                        {
                            var coreRow = table.NewRow(false);
                            // Values are copied by position, so they line up with the columns
                            // added above in the same order.
                            coreRow.LoadValues(row.ItemArray);
                            table.Rows.Add(coreRow);
                        }
                    }
                    type = data.Entity;
                    return true;
                }
            }
            table = null;
            type = null;
            return false;
        }

        /// <summary>
        /// Fills the menu at once with Add Form, a disabled Loading... item and Manage Forms, and
        /// queries the entity's forms on a background task. A continuation on the caller's
        /// synchronization context then rebuilds the menu with one item per form. Because
        /// TaskScheduler.FromCurrentSynchronizationContext throws when there is no current context,
        /// this must be called on the UI thread.
        /// </summary>
        public static void PopulateFormMenu<TEntityForm, TEntity, TEntityLink>(
            this ItemsControl menu,
            Guid entityID,
            Func<TEntity> loadEntity,
            bool editOnAdd = false,
            DynamicFormEditWindow.CustomiseDynamicFormEditWindow? customiseEditor = null,
            DynamicEntityFormGrid<TEntityForm, TEntity, TEntityLink>.CustomiseNewFormHandler? customiseNewForm = null,
            ISubPanelHost? nonModalHost = null,
            Action? onSaved = null)
            where TEntityForm : BaseEntityForm<TEntity, TEntityLink, TEntityForm>, new()
            where TEntity : Entity
            where TEntityLink : BaseObject, IEntityLink<TEntity>, new()
        {
            
            // Wraps onSaved so the real callback is queued to the application dispatcher whichever
            // thread calls it. The old delegate is captured first; if the lambda read onSaved
            // directly, it would call itself after the reassignment.
            if (onSaved != null)
            {
                var oldOnSaved = onSaved;
                onSaved = () =>
                {
                    Application.Current.Dispatcher.BeginInvoke(oldOnSaved, Array.Empty<object>());
                };
            }
            
            // Runs on the thread pool and loads Number, Description, Form.Description and the form
            // columns for every form whose parent is entityID.
            var forms = Task.Run(() =>
            {
                var clientForm = new Client<TEntityForm>();
                
                var formRows = clientForm.Query(FilterBuilder.IsEqualTo(
                    Filter<TEntityForm>.Where(x => x.Parent.ID),
                    entityID), new Columns<TEntityForm>()
                        .Add(x => x.Number)
                        .Add(x => x.Description)
                        .Add(x => x.Form.Description)
                        .Add(DynamicFormEditWindow.FormColumns<TEntityForm>())).Rows;

                return formRows.Select(x => x.ToObject<TEntityForm>()).ToList();

            });
            
            var addForm = new MenuItem() { Header = "Add Form" };
            var manageForms = new MenuItem() { Header = "Manage Forms..." };
            
            // Asks the user to pick a digital form and links it to the entity. With editOnAdd the
            // new form opens in the editor without being saved first; otherwise it is saved at
            // once and onSaved runs. Any exception is shown in an error window.
            addForm.Click += (o, e) =>
            {
                try
                {
                    var entity = loadEntity();
                    var filter = LookupFactory.DefineChildFilter<TEntity, DigitalForm>(entity);
                    // If the entity defines no child filter for digital forms, the lookup filter
                    // for the Form property is used.
                    if (filter is null)
                        filter = LookupFactory.DefineLookupFilter<TEntityForm, DigitalForm, DigitalFormLink>(
                            x => x.Form);
                    var columns = LookupFactory.DefineLookupColumns<TEntityForm, DigitalForm, DigitalFormLink>(x => x.Form);
                    var dialog = new MultiSelectDialog<DigitalForm>(filter, columns.Add<string>(x => x.Description), false);
                    if (dialog.ShowDialog() == true)
                    {
                        // Only the first selected row is used, and nothing happens when the
                        // selection is empty.
                        var form = dialog.Data().Rows.FirstOrDefault()?.ToObject<DigitalForm>();
                        if (form is not null)
                        {
                            var entform = new TEntityForm
                            {
                                Description = form.Description,
                                Parent = { ID = entityID },
                                Form = { ID = form.ID }
                            };

                            customiseNewForm?.Invoke(entity, entform);

                            if (editOnAdd)
                            {
                                EditDigitalFormNonModal(entform);
                            }
                            else
                            {
                                Client.Save(entform, "Added by user");
                                onSaved?.Invoke();
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    MessageWindow.ShowError("Error adding form.", ex, "Error");
                }
            };

            // Opens a modal window with the full form grid for a freshly loaded entity. Grid
            // changes call onSaved, but this menu's items are not rebuilt here.
            manageForms.Click += (o, e) =>
            {
                var m = new ThemableWindow()
                {
                    Title = $"Manage {typeof(TEntity).Name} Forms"
                };
                var g = new DynamicEntityFormGrid<TEntityForm, TEntity, TEntityLink>(loadEntity());
                g.CustomiseNewForm = customiseNewForm;
                g.OnChanged += (oo, ee) =>
                {
                    onSaved?.Invoke();
                };
                g.Refresh(true, true);
                g.Margin = new Thickness(5);
                m.Content = g;
                m.ShowDialog();
            };

            

            menu.Items.Add(addForm);
            menu.Items.Add(new Separator());
            // This placeholder stays until the query finishes and the continuation clears the
            // menu.
            menu.Items.Add(new MenuItem { Header = "Loading...", IsEnabled = false});
            menu.Items.Add(new Separator());
            menu.Items.Add(manageForms);

            // Runs on the UI context captured at call time. If the query failed, task.Result
            // throws inside the continuation, so the menu is not rebuilt and keeps its Loading...
            // placeholder.
            forms.ContinueWith(task =>
            {
                var result = task.Result;

                menu.Items.Clear();

                menu.Items.Add(addForm);
                menu.Items.Add(new Separator());


                if (result.Any())
                {
                    foreach (var entityForm in result)
                    {
                        var desc = entityForm.Description;

                        // A blank description falls back to the template's description. For
                        // example, Number 3 with an empty Description and form "Site Check" gives
                        // the header "3 : Site Check".
                        if (string.IsNullOrWhiteSpace(desc))
                            desc = entityForm.Form.Description;

                        var itm = new MenuItem
                        {
                            Header = $"{entityForm.Number} : {desc}"
                        };
                        itm.Click += (o, e) =>
                        {
                            EditDigitalFormNonModal(entityForm);
                        };
                        menu.Items.Add(itm);
                    }
                }
                else
                {
                    menu.Items.Add(new MenuItem { Header = "No Forms", IsEnabled = false });
                }

                menu.Items.Add(new Separator());
                menu.Items.Add(manageForms);
            }, TaskScheduler.FromCurrentSynchronizationContext());
            
            // With a sub-panel host, edits without blocking: when the edit finishes with Item1
            // true, the returned data model is updated and onSaved runs. Without a host, the modal
            // editor is used and the same steps follow when it returns true.
            void EditDigitalFormNonModal(TEntityForm form)
            {
                if (nonModalHost != null)
                {
                    DynamicFormEditWindow.EditDigitalFormNonModal(nonModalHost, form, customise: customiseEditor).ContinueWith(task =>
                        {
                            if (task.Result.Item1)
                            {
                                task.Result.Item2.Update();
                                onSaved?.Invoke();
                            }
                        }, TaskContinuationOptions.OnlyOnRanToCompletion); // Only just the edit task completing, not other error states
                }
                else
                {
                    // A cancelled modal edit returns false, so nothing is updated or reported.
                    if (DynamicFormEditWindow.EditDigitalForm(form, out var dataModel, customise: customiseEditor))
                    {
                        dataModel.Update();
                        onSaved?.Invoke();
                    }
                }
            }
        }

    }
    
}
