/*
 * Hosts a searchable list whose items come from an ICoreRepository: the view hands the repository
 * a predicate, and the repository applies it when searching. The predicate keeps only IShell items
 * that match SearchText and pass the FilterShell event. The search runs when Repository is set and
 * when the generated SearchCommand runs, not when SearchText is edited. The list's vertical scroll
 * position is kept in ScrollOffset through a two-way binding and restored once the control is
 * loaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Markup.Xaml;
using CommunityToolkit.Mvvm.Input;
using ObmeLor.Avalonia;
using ObmeLor.Avalonia.Converters;
using ObmeLor.Avalonia.Platform;
using ObmeLor.Core;

namespace PRS.Avalonia.Components.ListView
{
    public partial class PrsListView : UserControl
    {
        /// <summary>
        /// Returning false from a handler drops the shell from the results; with several handlers
        /// attached, only the last one's result counts.
        /// </summary>
        public delegate bool FilterShellHandler(IShell shell);
        public event FilterShellHandler? FilterShell; 
        
        public static readonly StyledProperty<bool> SearchVisibleProperty = AvaloniaProperty.Register<PrsListView, bool>(nameof(SearchVisible), true);
        public bool SearchVisible
        {
            get => GetValue(SearchVisibleProperty);
            set => SetValue(SearchVisibleProperty, value);
        }

        public static readonly DirectProperty<PrsListView, string> SearchTextProperty =
            AvaloniaProperty.RegisterDirect<PrsListView, string>(nameof(SearchText), x => x.SearchText,
                (x, text) => x.SearchText = text);
        /// <summary>
        /// Changing this value alone does not re-run the search.
        /// </summary>
        private string _searchText;
        public string SearchText
        {
            get => _searchText;
            set
            {
                SetAndRaise(SearchTextProperty, ref _searchText, value);
            }
        }
        
        public static readonly StyledProperty<bool> FiltersVisibleProperty = AvaloniaProperty.Register<PrsListView, bool>(nameof(FiltersVisible), true);
        public bool FiltersVisible
        {
            get => GetValue(FiltersVisibleProperty);
            set => SetValue(FiltersVisibleProperty, value);
        }
        
        public static readonly StyledProperty<bool> RefreshVisibleProperty = AvaloniaProperty.Register<PrsListView, bool>(nameof(RefreshVisible), true);
        public bool RefreshVisible
        {
            get => GetValue(RefreshVisibleProperty);
            set => SetValue(RefreshVisibleProperty, value);
        }

        public static readonly StyledProperty<ICoreRepository?> RepositoryProperty =
            AvaloniaProperty.Register<PrsListView, ICoreRepository?>(nameof(Repository));
        public ICoreRepository? Repository
        {
            get => GetValue(RepositoryProperty);
            set => SetValue(RepositoryProperty, value);
        }

        public static readonly StyledProperty<IDataTemplate> ItemTemplateProperty =
            AvaloniaProperty.Register<PrsListView, IDataTemplate>(nameof(ItemTemplate));

        public IDataTemplate ItemTemplate
        {
            get => GetValue(ItemTemplateProperty);
            set => SetValue(ItemTemplateProperty, value);
        }
        
        public static readonly StyledProperty<double> ScrollOffsetProperty =
            AvaloniaProperty.Register<PrsListView, double>(nameof(ScrollOffset), 0);

        public double ScrollOffset
        {
            get => GetValue(ScrollOffsetProperty);
            set => SetValue(ScrollOffsetProperty, value);
        }

        /// <summary>
        /// Each read of this property creates a new command object.
        /// </summary>
        public ICommand RefreshCommand => new AsyncRelayCommand(async () =>
        {
            if (Repository != null)
                await Repository.RefreshAsync(true);
        });
        public ICommand SelectFilterCommand => new RelayCommand<string>(name =>
        {
            if (Repository != null)
            {
                Repository.SelectFilter(name);
                Repository.RefreshAsync(true);
            }
        });

        public PrsListView()
        {
            InitializeComponent();
            
            // The first time the list's scroll host is a ScrollViewer, its Offset is bound two-way
            // to the ScrollOffset path. Later changes to the scroll host are ignored because of
            // Take(1).
            List.GetObservable(ListBox.ScrollProperty).OfType<ScrollViewer>().Take(1).Subscribe(x =>
                x.Bind(ScrollViewer.OffsetProperty, new Binding(nameof(ScrollOffset))
                {
                    Mode = BindingMode.TwoWay,
                    Converter = new ScrollOffsetConverter(),
                    ConverterParameter = this
                }));
            
            Loaded += PrsListView_Loaded;
        }

        private void PrsListView_Loaded(object? sender, RoutedEventArgs e)
        {
            // Applies the stored offset once the control is loaded. Before that point, the
            // converter kept the stored value instead of taking what the viewer reported.
            List.Scroll.Offset = new Vector(0, ScrollOffset);
        }

        /// <summary>
        /// Maps the stored double offset to a vertical-only Vector and back. Reads are guarded
        /// until the owning view is loaded.
        /// </summary>
        private class ScrollOffsetConverter : AbstractConverter<double, Vector>
        {
            private double _lastValue;
            /// <summary>
            /// For example, a ScrollOffset of 240 becomes (0, 240) and is also remembered as 240.
            /// </summary>
            protected override Vector Convert(double value, object? parameter = null)
            {
                _lastValue = value;
                return new Vector(0, value);
            }

            protected override double Deconvert(Vector value, object? parameter = null)
            {
                // Before the view loads, a reported (0, 0) gives back the remembered 240, so
                // ScrollOffset keeps its value. The same happens when the parameter is not a
                // PrsListView.
                if (parameter is not PrsListView view || !view.IsLoaded)
                    return _lastValue;
                return value.Y;
            }
        }

        static PrsListView()
        {
            // Registers the handler once for the class, so it runs for every instance whenever
            // Repository changes.
            RepositoryProperty.Changed.AddClassHandler<PrsListView>(RepositoryChanged);
        }

        private static void RepositoryChanged(PrsListView view, AvaloniaPropertyChangedEventArgs args)
        {
            // Nothing is searched when the new repository is null.
            view.Repository?.Search(view.SearchPredicate);
        }

        private bool DoFilterShell(IShell shell)
        {
            // The text match is checked first, so FilterShell handlers only see shells that
            // already match the search text.
            if(!shell.Match(SearchText))
                return false;
            if (FilterShell != null && FilterShell(shell) == false)
                return false;
            return true;
        }
        
        
        private bool SearchPredicate(object o)
        {
            // Items that are not IShell are always excluded.
            if (o is not IShell shell)
                return false;
            return DoFilterShell(shell);
        }

        /// <summary>
        /// The toolkit generates a SearchCommand from this method. It re-applies the predicate
        /// after SearchText or the filter conditions change.
        /// </summary>
        [RelayCommand]
        private void Search()
        {
            Repository?.Search(SearchPredicate);
        }
    }
}
