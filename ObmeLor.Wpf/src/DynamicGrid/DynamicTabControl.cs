/*
 * Extends TabControl with commands that raise events and with a switch that hides the tab strip.
 * ChangedCommand raises OnTabsChanged. CreateTabCommand builds a default tab, lets OnCreateTab
 * handlers replace it or cancel the add, then adds it and runs ChangedCommand. TabStripVisible
 * hides every tab container through a generated ItemContainerStyle and zeroes TabStripHeight,
 * restoring the saved height when shown again.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Syncfusion.Windows.Controls.Input;
using Microsoft.Xaml.Behaviors.Core;

namespace ObmeLor.DynamicGrid
{
    public class DynamicTabItemContextMenuEventArgs : CancelEventArgs
    {
        public ContextMenu Menu { get; set; }
    }

    public class DynamicTabItemRenamedEventArgs : CancelEventArgs
    {
        public string OldName { get; set; }
        public string NewName { get; set; }
    }

    /// <summary>
    /// A handler may replace TabItem before it is added, or set Cancel to stop the add.
    /// </summary>
    public class DynamicTabControlEventArgs : CancelEventArgs
    {
        public DynamicTabItem TabItem { get; set; }

    }

    public class DynamicTabControl : TabControl
    {

        /// <summary>
        /// Has no default value; the constructor assigns one, and a binding set later replaces it.
        /// </summary>
        public static readonly DependencyProperty ChangedCommandProperty = DependencyProperty.Register(
            "ChangedCommand",
            typeof(ICommand),
            typeof(DynamicTabControl)
        );

        public static readonly DependencyProperty CreateTabCommandProperty = DependencyProperty.Register(
            "CreateTabCommand",
            typeof(ICommand),
            typeof(DynamicTabControl)
            );

        public static readonly DependencyProperty CanCreateTabProperty = DependencyProperty.Register(
            "CanCreateTab",
            typeof(Boolean),
            typeof(DynamicTabControl),
            new PropertyMetadata(false)
            );

        public static readonly DependencyProperty LeftPanelProperty = DependencyProperty.Register(
            "LeftPanel",
            typeof(FrameworkElement),
            typeof(DynamicTabControl),
            new UIPropertyMetadata(null)
        );

        public static readonly DependencyProperty RightPanelProperty = DependencyProperty.Register(
            "RightPanel",
            typeof(FrameworkElement),
            typeof(DynamicTabControl),
            new UIPropertyMetadata(null)
        );

        /// <summary>
        /// Defaults to true. The callback runs only on a change, so ItemContainerStyle is left
        /// alone until the first change.
        /// </summary>
        public static readonly DependencyProperty TabStripVisibleProperty = DependencyProperty.Register(
            "TabStripVisible",
            typeof(Boolean),
            typeof(DynamicTabControl),
            new PropertyMetadata(true, OnTabStripVisibleChanged)
        );

        private static void OnTabStripVisibleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((DynamicTabControl)d).ApplyTabStripVisible((Boolean)e.NewValue);
        }

        /// <summary>
        /// Height saved by the last hide; it stays 0 until the strip is first hidden.
        /// </summary>
        private Double _tabStripHeight = 0;

        public static readonly DependencyProperty SeparatorMarginProperty = DependencyProperty.Register(
            "SeparatorMargin",
            typeof(Double),
            typeof(DynamicTabControl),
            new PropertyMetadata(1.5)
        );

        public static readonly DependencyProperty TabStripHeightProperty = DependencyProperty.Register(
            "TabStripHeight",
            typeof(Double),
            typeof(DynamicTabControl),
            new PropertyMetadata(25.0)
        );

        public event DynamicTabControlChangedEvent OnTabsChanged;

        public ICommand ChangedCommand
        {
            get
            {
                return GetValue(ChangedCommandProperty) as ICommand;
            }
            set
            {
                SetValue(ChangedCommandProperty, value);
            }
        }

        public event DynamicTabControlCreateEvent OnCreateTab;

        public ICommand CreateTabCommand
        {
            get
            {
                return GetValue(CreateTabCommandProperty) as ICommand;
            }
            set
            {
                SetValue(CreateTabCommandProperty, value);
            }
        }

        public Boolean CanCreateTab
        {
            get
            {
                return (Boolean)GetValue(CanCreateTabProperty);
            }
            set
            {
                SetValue(CanCreateTabProperty, value);
            }
        }

        public FrameworkElement LeftPanel
        {
            get
            {
                return (FrameworkElement)GetValue(LeftPanelProperty);
            }
            set
            {
                SetValue(LeftPanelProperty, value);
            }
        }

        public FrameworkElement RightPanel
        {
            get
            {
                return (FrameworkElement)GetValue(RightPanelProperty);
            }
            set
            {
                SetValue(RightPanelProperty, value);
            }
        }

        /// <summary>
        /// Null when SelectedItem is not itself a DynamicTabItem, for example a data item from
        /// ItemsSource.
        /// </summary>
        public DynamicTabItem SelectedTab
        {
            get { return SelectedItem as DynamicTabItem; }
        }

        static DynamicTabControl()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(DynamicTabControl), new FrameworkPropertyMetadata(typeof(DynamicTabControl)));
        }

        public DynamicTabControl()
        {
            ChangedCommand = new ActionCommand(() =>
            {
                OnTabsChanged?.Invoke(this, new EventArgs());
            });
            CanCreateTab = false;
            CreateTabCommand = new ActionCommand(() =>
            {
                // Cancel starts out false, so the tab is added unless a handler sets it.
                DynamicTabControlEventArgs e = new DynamicTabControlEventArgs() { TabItem = new DynamicTabItem() { Header = "New TabItem" } };
                OnCreateTab?.Invoke(this, e);
                if (!e.Cancel)
                {
                    // Items.Add throws while ItemsSource is in use.
                    Items.Add(e.TabItem);
                    // Goes through the ChangedCommand property, so a replacement command runs
                    // instead of raising OnTabsChanged.
                    ChangedCommand.Execute(null);
                }
            });


        }

        /// <summary>
        /// Wraps each item that is not its own container in a new DynamicTabItem.
        /// </summary>
        protected override DependencyObject GetContainerForItemOverride()
        {
            return new DynamicTabItem();
        }

        public Boolean TabStripVisible
        {
            get { return (Boolean)GetValue(TabStripVisibleProperty); }
            set
            {
                SetValue(TabStripVisibleProperty, value);
            }
        }

        /// <summary>
        /// The new Style replaces any ItemContainerStyle set elsewhere and sets only Visibility on
        /// each container.
        /// </summary>
        private void ApplyTabStripVisible(Boolean value)
        {
                Style style = new Style();
                style.Setters.Add(new Setter(VisibilityProperty, value? Visibility.Visible: Visibility.Collapsed));
                ItemContainerStyle = style;
                if (!value)
                {
                    // Saves the current strip height before zeroing it so it can be restored;
                    // this runs only when the value changes, so hiding again while hidden
                    // saves nothing.
                    _tabStripHeight = TabStripHeight;
                    TabStripHeight = 0;
                }
                else
                {
                    // Restores only when the height is still 0. Example: 25 is saved and zeroed on
                    // hide, then restored on show; a height of 30 set while hidden is kept on
                    // show.
                    if (TabStripHeight == 0)
                        TabStripHeight = _tabStripHeight;
                }
        }

        public Double SeparatorMargin
        {
            get { return (Double)GetValue(SeparatorMarginProperty); }
            set { SetValue(SeparatorMarginProperty, value); }
        }

        public Double TabStripHeight
        {
            get { return (Double)GetValue(TabStripHeightProperty); }
            set { SetValue(TabStripHeightProperty, value); }
        }
    }
}
