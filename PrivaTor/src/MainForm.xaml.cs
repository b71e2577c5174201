/*
 * Builds the main window's ribbon from chained descriptions and holds a few small window helpers.
 * A HeaderTab keeps named lists of HeaderGroups, and each HeaderGroup keeps its Fluent buttons.
 * HeaderTab.Create turns that tree into a RibbonTabItem, and CreateRibbonTabSection adds the
 * result to _ribbon only when Create returns one. Panel buttons carry a PanelButtonModel in their
 * Tag, and Create wires them to LoadWindow and LoadSecondaryWindow. A nested Kanban filter
 * component stores its button text and image in properties instead of drawing them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Selnoto.Classes;
using DeviceId;
using ObmeLor.Clients;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Integration;
using ObmeLor.Integration.Logikal;
using ObmeLor.Wpf;
using ObmeLor.Wpf.Reports;
using Microsoft.Win32;
using PrivaTor.Configuration;
using PRS.Shared;
using Syncfusion.Licensing;
using AvalonDock;
using AvalonDock.Layout;
using PrivaTor.DockPanels.Chat;
using ObmeLor.Client;
using Syncfusion.Windows.Tools.Controls;
using Fluent;
using ObmeLor.WPF;
using Selnoto.Stores;
using Color = System.Windows.Media.Color;
using Lucide = PRS.Shared.Lucide;

namespace PrivaTor;

public partial class MainWindow : Fluent.RibbonWindow, IPanelHostControl
{
    /// <summary>
    /// One shared instance that passes any bound ImageSource through WrapRibbonIcon; it converts
    /// one way only.
    /// </summary>
    private static readonly RibbonIconMarginConverter _ribbonIconMargin = new RibbonIconMarginConverter();

    private void SetBackgroundUploadStatus(bool b)
    {
        // BeginInvoke queues the change on the UI thread, so this can be called from background
        // threads without blocking them.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            // false gives Hidden rather than Collapsed, so the indicator keeps its layout space.
            BackgroundUploadStatus.Visibility =
                b ? Visibility.Visible : Visibility.Hidden;
        }));
    }

    private bool IsTransportConnected()
    {
        // A null transport counts as not connected.
        return _transport?.IsConnected() ?? false;
    }

    private void RunAfterLogin(IProgress<string> progress)
    {
        AfterLogin(progress);
    }

    private void StartScheduler(IProgress<string> progress)
    {
        scheduler.Start();
    }

    /// <summary>
    /// The tab factory runs only when the progress section runs. A null result, which
    /// HeaderTab.Create returns when the tab has nothing worth showing, adds no tab.
    /// </summary>
    private ProgressSection CreateRibbonTabSection(string progress, Func<RibbonTabItem> createTab)
    {
        return new ProgressSection(progress, () =>
        {
            var maintenance = createTab();
            if (maintenance != null)
                _ribbon.Tabs.Add(maintenance);
        });
    }

    private class RibbonIconMarginConverter : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return WrapRibbonIcon(value as ImageSource);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Describes one ribbon tab. Each tuple pairs a group-box caption with the HeaderGroups whose
    /// buttons share that box.
    /// </summary>
    class HeaderTab
    {
        private MainWindow _window;

        public HeaderTab(string header, MainWindow window)
        {
            _window = window;
            Header = header;
            Groups = new List<Tuple<string, List<HeaderGroup>>>();
        }

        public string Header { get; set; }

        public List<Tuple<string, List<HeaderGroup>>> Groups { get; set; }

        /// <summary>
        /// With no name, the new HeaderGroup goes into the last box, or into a new box captioned ""
        /// when there are none. With a name, it goes into the first box with that caption, or into
        /// a new one. For example, NewGroup(a, "Tools") followed by NewGroup(b) puts both groups
        /// into the "Tools" box. Returns this so calls can be chained.
        /// </summary>
        public HeaderTab NewGroup(Action<HeaderGroup> modify, string groupName = null)
        {
            var last = (groupName is null ? Groups.LastOrDefault() : Groups.FirstOrDefault(x => x.Item1 == groupName))?.Item2;
            if (last is null)
            {
                last = new List<HeaderGroup>();
                Groups.Add(new Tuple<string, List<HeaderGroup>>(groupName ?? "", last));
            }

            var group = new HeaderGroup(_window);
            last.Add(group);

            modify.Invoke(group);

            return this;
        }

        public RibbonTabItem Create()
        {
            var tab = new RibbonTabItem()
            {
                Header = Header
            };

            bool isVisible = false;

            // Each caption/list pair becomes one RibbonGroupBox.
            foreach (var (groupName, headerGroups) in Groups)
            {
                var group = new RibbonGroupBox
                {
                    Header = groupName
                };

                bool hasItems = false;
                foreach (var headerGroup in headerGroups)
                {
                    bool itemAdded = false;
                    foreach (var action in headerGroup.Actions)
                    {
                        // Buttons that are not Visible are left out entirely and don't count
                        // toward separators or tab visibility.
                        if (action.Visibility != Visibility.Visible) continue;

                        // Panel buttons get their command here, not in Add<T>. Their right-click
                        // menu opens the same panel through LoadSecondaryWindow.
                        if (action.Tag is PanelButtonModel model)
                        {
                            action.Command = new SimpleCommand(() => _window.LoadWindow(model.PanelType, action, model.CreatePanel, new CancelEventArgs()));
                            System.Windows.Controls.ContextMenu menu = new System.Windows.Controls.ContextMenu();
                            menu.AddItem("Open in New Window", Lucide.locate_fixed, () => _window.LoadSecondaryWindow(model.PanelType, action, model.CreatePanel));
                            action.ContextMenu = menu;
                        }

                        // A separator goes before the first shown button of a HeaderGroup only if
                        // an earlier group in the same box already added something. Groups A(2
                        // visible) and B(1 visible) give A1, A2, separator, B1. itemAdded stops a
                        // second separator inside B.
                        if (!itemAdded && hasItems)
                        {
                            group.Items.Add(new Syncfusion.Windows.Tools.Controls.RibbonSeparator());
                            hasItems = false;
                            itemAdded = true;
                        }
                        // The tab shows only if at least one visible button comes from a
                        // non-default group. Default-group buttons alone leave it hidden.
                        if (!headerGroup.IsDefaultGroup)
                            isVisible = true;
                        group.Items.Add(action);
                        hasItems = true;
                    }
                }

                // Boxes whose buttons were all hidden are dropped.
                if (group.Items.Count > 0)
                    tab.Groups.Add(group);
            }
            if (!isVisible) return null;

            return tab;
        }
    }

    /// <summary>
    /// Stored in a panel button's Tag so that Create can find the panel type and factory to pass to
    /// LoadWindow. Add&lt;T&gt; sets a null factory and Guid.Empty.
    /// </summary>
    class PanelButtonModel
    {
        public PanelButtonModel(Type panelType, Func<IBasePanel> createPanel, Guid id)
        {
            ID = id;
            PanelType = panelType;
            CreatePanel = createPanel;
        }

        public Guid ID { get; set; }

        public Type PanelType { get; set; }

        public Func<IBasePanel> CreatePanel { get; set; }
    }

    class HeaderGroup
    {
        private MainWindow _window;

        public HeaderGroup(MainWindow window)
        {
            _window = window;
            Actions = new List<Fluent.Button>();
        }

        public List<Fluent.Button> Actions { get; set; }

        /// <summary>
        /// Buttons from a default group are added but do not by themselves make the tab visible.
        /// </summary>
        public bool IsDefaultGroup { get; set; }

        private Fluent.Button CreateButton(string name, System.Windows.Media.ImageSource image)
        {
            // After Lock, every Add overload throws, because each one goes through this method.
            if (_locked)
                throw new Exception("Header Group is locked!");

            // The same wrapped image is used for both the small and the large icon.
            var actionButton = new Fluent.Button
            {
                Header = name,
                Icon = WrapRibbonIcon(image),
                LargeIcon = WrapRibbonIcon(image),
                MinWidth = 60
            };

            Actions.Add(actionButton);
            return actionButton;
        }

        private Fluent.Button CreateButton(string name, System.Drawing.Bitmap image)
        {
            return CreateButton(name, image.AsBitmapImage());
        }
        
        public HeaderGroup Add(string name, System.Windows.Media.ImageSource image, Action onClick)
        {
            var actionButton = CreateButton(name, image);

            actionButton.Command = new SimpleCommand(() => onClick());
            return this;
        }
        
        public HeaderGroup Add(string name, System.Windows.Media.ImageSource image, Action<Fluent.Button> onClick, Action<Fluent.Button> customise = null)
        {
            var actionButton = CreateButton(name, image);

            // The handler receives the button itself, and customise runs at once, before the tab
            // is built.
            actionButton.Command = new SimpleCommand(() => onClick(actionButton));
            
            if(customise != null)
                customise(actionButton);
            
            return this;
        }

        public HeaderGroup Add(string name, System.Drawing.Bitmap image, Action onClick)
        {
            var actionButton = CreateButton(name, image);

            actionButton.Command = new SimpleCommand(() => onClick());
            return this;
        }

        /// <summary>
        /// No command is set here; HeaderTab.Create adds it from the Tag. Create skips the button
        /// unless its Visibility is Visible when Create runs.
        /// </summary>
        public HeaderGroup Add<T>(string name, System.Windows.Media.ImageSource icon, bool isVisible = true) where T : class, IBasePanel, new()
        {
            var actionButton = CreateButton(name, icon);

            actionButton.Tag = new PanelButtonModel(typeof(T), null, Guid.Empty);
            _window.SetFrameworkItemVisibility(actionButton, isVisible);
            return this;
        }

        public HeaderGroup Add<T>(string name, System.Drawing.Bitmap image, bool visible = true) where T : class, IBasePanel, new()
        {
            return Add<T>(name, image.AsBitmapImage(), visible);
        }

        public HeaderGroup Lock()
        {
            _locked = true;
            return this;
        }

        private bool _locked;
    }

}

public partial class MainWindow
{
    /// <summary>
    /// A Kanban filter component that loads global and user filter definitions keyed by "Kanban".
    /// Its overrides record the button text and image in Text and Image instead of updating a drawn
    /// button.
    /// </summary>
    private class TrackingKanbanFilterItemComponent : DynamicGridFilterComponent<Kanban>
    {
        public string Text { get; private set; } = "Filter";

        public ImageSource Image { get; private set; } = null;

        public TrackingKanbanFilterItemComponent() : base(new GlobalConfiguration<CoreFilterDefinitions>(nameof(Kanban)), new UserConfiguration<CoreFilterDefinitions>(nameof(Kanban)))
        {
            ButtonText = "Filter";
        }

        protected override void UpdateButtonText(System.Drawing.Bitmap image, string text)
        {
            Text = text;
            // Bitmaps are converted so that both overloads fill the same ImageSource property.
            Image = image.ToBitmapImage();
        }

        protected override void UpdateButtonText(ImageSource image, string text)
        {
            Text = text;
            Image = image;
        }
        
        
    }
}
