/*
 * A tick-box selection grid and the window that hosts it, used to choose a set of entity IDs.
 * EntitySelectionGrid<T> lists every T and shows a tick column whose image and click both read and
 * change one HashSet<Guid>. The window builds the grid through reflection, because the entity type
 * is known only at run time, and it can take a custom grid type. Ticks change the caller's own set
 * in place, and the window exposes that same set through Entities.
 */
using System.Reflection;
using System.Windows;
using System.Windows.Media;

using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using ObmeLor.WPF;

using Syncfusion.Windows.Tools.Controls;

using Xceed.Wpf.Toolkit;

using Button = Fluent.Button;
using Label = Fluent.Label;
using System.Windows.Controls;

namespace PrivaTor
{
    public class EntitySelectionGrid<T> : DynamicGrid<T>, IEntitySelectionGrid where T: Entity, IRemotable, IPersistent, new()
    {
        /// <summary>
        /// Entities must be set before the first refresh, because TickImage reads it for every row.
        /// MakeGrid sets it before calling Refresh.
        /// </summary>
        private HashSet<Guid> _entities;

        public HashSet<Guid> Entities
        {
            get => _entities;
            set => _entities = value;
        }

        protected override void Init()
        {
            base.Init();

            HiddenColumns.Add(x => x.ID);
            
            // The tick column reads row["ID"] even though the ID column is hidden from view.
            ActionColumns.Add(new DynamicImageColumn(TickImage, TickAction));
        }
        

        protected override void DoReconfigure(DynamicGridOptions options)
        {
            // Clearing the options first leaves row filtering as the only enabled option.
            options.Clear();
            options.FilterRows = true;
        }

        private readonly ImageSource unticked = ObmeLor.WPF.Lucide.circle_x;
        private readonly ImageSource ticked = ObmeLor.WPF.Lucide.check_circle;

        private ImageSource TickImage(CoreRow row)
        {
            // A null row is the column header, which always shows the ticked image.
            if (row == null) return ticked;

            if (!_entities.Contains((Guid)row["ID"])) return unticked;
            return ticked;
        }

        private bool TickAction(CoreRow row)
        {
            // Clicking the header toggles every loaded row as a group. If any row is unticked, all
            // rows are added; otherwise all are removed. For example, with rows A and B and only A
            // ticked, one click ticks both and a second click clears both.
            if (row == null)
            {
                var ids = Data.Rows.Select(x => (Guid)x["ID"]).ToList();
                if (!ids.All(_entities.Contains))
                {
                    // This adds to the set object in place, so Entities still refers to the set
                    // passed in.
                    _entities.UnionWith(ids);
                }
                else
                {
                    _entities.ExceptWith(ids);
                }

                return true;
            }
            
            var id = (Guid)row["ID"];
            if (_entities.Contains(id))
            {
                _entities.Remove(id);
            }
            else
            {
                _entities.Add(id);
            }

            // Every branch returns true.
            return true;
        }
    
        public override void DeleteItems(params CoreRow[] rows)
        {
            
        }

        public override T LoadItem(CoreRow row)
        {
            // Loads the full entity that matches the row's ID, or null if none exists.
            var id = row.Get<Employee, Guid>(x => x.ID, true);
            var filter = Filter<T>.Where(x => x.ID).IsEqualTo(id);
            return new Client<T>().Load(filter).FirstOrDefault();
        }

        protected override void Reload(Filters<T> criteria, Columns<T> columns, ref SortOrder<T> sort, CancellationToken token,
            Action<CoreTable, Exception> action)
        {
            // Queries every record (CoreRange.All) matching the combined filters and passes the
            // resulting table to the callback.
            new Client<T>().Query(criteria.Combine(), columns, sort, CoreRange.All, action);
        }

        public override void SaveItem(T item)
        {
            
        }
    }
    /// <summary>
    /// Interaction logic for EntitySelectionWindow.xaml
    /// </summary>
    public partial class EntitySelectionWindow : ThemableWindow
    {

        private IEntitySelectionGrid grid;
        public EntitySelectionWindow(Type entityType, HashSet<Guid> entities, Type? gridType = null)
        {
            InitializeComponent();
            
            // ReSharper disable once PossibleNullReferenceException
            grid = typeof(EntitySelectionWindow)
                .GetMethod(nameof(MakeGrid), BindingFlags.NonPublic | BindingFlags.Instance)
                .MakeGenericMethod(gridType ?? typeof(EntitySelectionGrid<>).MakeGenericType(entityType), entityType)
                .Invoke(this, [entities])! as IEntitySelectionGrid ;
            
            LayoutGrid.Children.Add(grid as UIElement);
        }

        private IEntitySelectionGrid MakeGrid<TGrid, T>(HashSet<Guid> entities)
            where T : Entity, IRemotable, IPersistent, new()
            where TGrid: EntitySelectionGrid<T>, new()
        {
            var grid = new TGrid();
            // Assigning the set before Refresh ensures the tick images draw from the caller's
            // selection from the first load.
            grid.Entities = entities;
            grid.Refresh(true, true);
            return grid ;
        }

        /// <summary>
        /// Read from the grid rather than the constructor argument.
        /// </summary>
        public HashSet<Guid> Entities => grid.Entities;

        public event ConfigureColumnsHandler DoConfigureColumns;
    }
}
