/*
 * Hosts one panel in a separate ribbon window and keeps that window's position and size in the
 * saved database settings. The constructor builds a PanelHost around this window, which implements
 * IPanelHostControl, and loads the panel into ContentBorder. The host then calls back into
 * CreatePanelAction, CreateReport and the Clear methods to fill the Actions and Print ribbon
 * groups. The id passed in keys this window's entry in App.DatabaseSettings.SecondaryWindows.
 * Moves and resizes after loading update that entry, and closing the window removes it unless the
 * close is cancelled or the whole app is closing.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Resources;
using Fluent;
using ObmeLor.Core;
using ObmeLor.WPF;
using ObmeLor.Wpf;
using ObmeLor.Configuration;
using Selnoto.Classes;

namespace PrivaTor
{
    /// <summary>
    /// Interaction logic for SecondaryWindow.xaml
    /// </summary>
    public partial class SecondaryWindow : RibbonWindow, IPanelHostControl
    {
        public IBasePanel Panel { get; private set; }

        /// <summary>
        /// Set only after the first refresh in Window_Loaded, so location and size events raised
        /// earlier do not write settings.
        /// </summary>
        private bool bLoaded;
        
        private readonly Guid _id = Guid.Empty;
        private readonly string _modulesection = "";
        /// <summary>
        /// Holds the module section, not the panel type, and supplies the wiki page name.
        /// </summary>
        private readonly string _type = "";

        private readonly PanelHost PanelHost;
        
        /// <summary>
        /// Tracks the controls that CreatePanelAction added, so ClearActions removes only those and
        /// leaves other items in the group.
        /// </summary>
        private List<Control> CurrentModules = new List<Control>();
        
        public SecondaryWindow(Guid id, Type type, string modulesection, double left, double top, double width, double height, Func<IBasePanel> createPanel = null)
        {
            PanelHost = new PanelHost(this);
            
            _id = id;
            _modulesection = modulesection;
            _type = modulesection;
            
            // Named XAML elements such as SecondaryTab and ContentBorder exist only after
            // InitializeComponent, so the caption and panel are set below it.
            InitializeComponent();
            
            Left = left;
            Top = top;
            Width = width;
            Height = height;

            // For a module section of "Users", the title reads "Users - PRS Desktop (Release "
            // followed by the version from CoreUtils.
            Title = string.Format("{0} - PRS Desktop (Release {1})", modulesection, CoreUtils.GetVersion());

            SecondaryTab.Header = modulesection;
            
            Panel = PanelHost.LoadPanel(type, modulesection, createPanel);
            // The panel is attached only if it is a UIElement; otherwise the border is left empty.
            ContentBorder.Child = Panel as UIElement;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            PanelHost.Refresh();
            bLoaded = true;
        }

        private void RefreshMenu_Click(object sender, RoutedEventArgs e)
        {
            PanelHost.Refresh();
        }
        
        /// <summary>
        /// For example, a section named "Purchase Orders/Receipts" gives the page name
        /// "Purchase_OrdersReceipts".
        /// </summary>
        private void Wiki_Click(object sender, RoutedEventArgs e)
        {
            // The page name is built from the module section; spaces become underscores and
            // slashes are dropped.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://wiki.example/wiki/index.php/" + _type.Replace(" ", "_").Replace("/", "")) { UseShellExecute = true });
        }

        /// <summary>
        /// Copies the current geometry into this window's entry when one exists. It then saves the
        /// whole settings object for the profile even if the entry is missing. Nothing is written
        /// while the app is closing.
        /// </summary>
        private void SaveSettings()
        {
            if (App.IsClosing)
                return;
            
            if (App.DatabaseSettings.SecondaryWindows.TryGetValue(_id, out var settings))
            {
                settings.Left = Left;
                settings.Top = Top;

                settings.Width = Width;
                settings.Height = Height;
            }

            new LocalConfiguration<DatabaseSettings>(App.Profile).Save(App.DatabaseSettings);            
        }
        
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // UnloadPanel receives the event args and may set Cancel; the saved entry is removed
            // only if the close still goes ahead.
            PanelHost.UnloadPanel(e);
            
            if (e.Cancel)
                return;

            // When the whole app is closing, the entry is kept, so only windows closed on their
            // own drop out of the saved settings.
            if (App.IsClosing)
                return;
            
            App.DatabaseSettings.SecondaryWindows.Remove(_id);
            new LocalConfiguration<DatabaseSettings>(App.Profile).Save(App.DatabaseSettings);
        }

        /// <summary>
        /// Every move after loading saves the settings again, as does every resize below.
        /// </summary>
        private void Window_LocationChanged(object sender, EventArgs e)
        {
            if (bLoaded)
                SaveSettings();
        }

        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (bLoaded)
                SaveSettings();
        }

        /// <summary>
        /// An action with OnPopulate becomes a drop-down. If it also has OnExecute, it becomes a
        /// split button whose main part runs Execute while its arrow shows the menu. Otherwise the
        /// action becomes a plain button. In both forms the caption, image, menu, enabled state and
        /// visibility are bound to the action through DataContext.
        /// </summary>
        public void CreatePanelAction(PanelAction action)
        {
            if (action.OnPopulate != null)
            {
                DropDownButton Drop = null;
                if (action.OnExecute != null)
                {
                    Drop = new SplitButton();
                    
                    ((SplitButton)Drop).Click += (o, e) => action.Execute();
                }
                else
                {
                    Drop = new DropDownButton();
                }
                    
                Drop.MinWidth = 60;
                Drop.DataContext = action;
                
                // Items are rebuilt on every opening, so Populate runs each time and the menu
                // shows the action's entries at that moment.
                Drop.DropDownOpened += (sender, args) =>
                {
                    Drop.ItemsSource = CreateMenuItems(action);
                };
                
                Drop.Bind<PanelAction, string>(Fluent.DropDownButton.HeaderProperty, x => x.Caption);
                Drop.Bind<PanelAction, System.Drawing.Bitmap>(Fluent.DropDownButton.LargeIconProperty, x => x.Image, new BitmapToBitmapImageConverter());
                Drop.Bind<PanelAction, System.Windows.Controls.ContextMenu>(FrameworkElement.ContextMenuProperty, x => x.Menu);
                Drop.Bind<PanelAction, bool>(UIElement.IsEnabledProperty, x => x.IsEnabled);
                Drop.Bind<PanelAction, Visibility>(FrameworkElement.VisibilityProperty, x => x.Visibility);
                Actions.Items.Add(Drop);
                CurrentModules.Add(Drop);
            }
            else
            {
                var Button = new Fluent.Button() {MinWidth = 60, DataContext = action};
            
                Button.Bind<PanelAction, string>(Fluent.Button.HeaderProperty, x => x.Caption);
                Button.Bind<PanelAction, System.Drawing.Bitmap>(Fluent.Button.LargeIconProperty, x => x.Image, new BitmapToBitmapImageConverter());
                Button.Bind<PanelAction, System.Windows.Controls.ContextMenu>(FrameworkElement.ContextMenuProperty, x => x.Menu);
                Button.Bind<PanelAction, bool>(UIElement.IsEnabledProperty, x => x.IsEnabled);
                Button.Bind<PanelAction, Visibility>(FrameworkElement.VisibilityProperty, x => x.Visibility);
                Button.Click += (o, e) => action.Execute();
                Actions.Items.Add(Button);
                CurrentModules.Add(Button);
            }
            
            ActionsSeparator.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// A null result from Populate gives an empty menu. Each entry becomes a menu item carrying
        /// its Data as DataContext and runs its own Execute when clicked.
        /// </summary>
        private static ObservableCollection<Fluent.MenuItem> CreateMenuItems(PanelAction action)
        {
            var result = new ObservableCollection<Fluent.MenuItem>();
            
            var entries = action.Populate();
            if (entries != null)
            {
                foreach (var entry in entries)
                {
                    var menu = new Fluent.MenuItem()
                    {
                        Header = entry.Caption,
                        DataContext = entry.Data,
                        Icon = entry.Image
                    };
                    menu.Click += (o, eventArgs) => entry.Execute();
                    result.Add(menu);
                }
            }
            
            return result;
        }

        public IEnumerable<IPanelActionItem> CreateSetupActions()
        {
            // This window adds no setup actions of its own.
            return Array.Empty<IPanelActionItem>();
        }
        /// <summary>
        /// Report buttons go into the Print group and are not tracked in CurrentModules, so
        /// ClearActions leaves them and only ClearReports removes them.
        /// </summary>
        public void CreateReport(PanelAction action)
        {
            Print.Visibility = Visibility.Visible;
            var Button = new Fluent.Button()
            {
                Header = action.Caption,
                Icon = action.IconSource,
                LargeIcon = action.IconSource
            };
            if (action.Menu != null)
                Button.ContextMenu = action.Menu;
            
            Button.Click += (o, e) => action.Execute();
            
            Print.Items.Add(Button);
            
        }
        
        private void Setup_Click(object sender, RoutedEventArgs e)
        {
            var menu = new System.Windows.Controls.ContextMenu();
            // A fresh context menu is built on each click and filled by the host before it opens.
            PanelHost.InitialiseSetupMenu(menu);
            menu.IsOpen = true;
        }

        public void ClearActions()
        {
            foreach (var action in CurrentModules)
            {
                // Controls whose parent is not a RibbonGroupBox are dropped from the list without
                // being removed from the window.
                if (action.Parent is RibbonGroupBox group)
                    group.Items.Remove(action);
            }
            CurrentModules.Clear();
            ActionsSeparator.Visibility = Visibility.Collapsed;
        }

        public void ClearReports()
        {
            Print.Items.Clear();
            Print.Visibility = Visibility.Visible;
        }
        
        public void Heartbeat()
        {
            PanelHost.Heartbeat();
        }
        
    }
    
    

}
