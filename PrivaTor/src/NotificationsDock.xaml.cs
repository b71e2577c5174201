/*
 * A WPF user control that lists the current employee's open notifications in a list bound to an
 * observable collection. The list is filled either by a full server query in Refresh or by single
 * items pushed through AddNotification, and Changed is raised after each update so a host can
 * react. Expanding an item points its toolbar buttons at that notification, fetches the
 * description and, once per expander, loads attachment thumbnails. Most button handlers pass the
 * notification ID to NotificationUtils and re-query when the action returns true, while dismissal
 * archives the items and removes them locally. Query callbacks and the photo task send their UI
 * updates through Dispatcher.Invoke.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Collections.ObjectModel;

using Selnoto.Classes;
using ObmeLor.DynamicGrid;
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.WPF;

namespace PrivaTor
{
    /// <summary>
    /// Interaction logic for NotificationsDock.xaml
    /// </summary>
    public partial class NotificationsDock : UserControl
    {
        /// <summary>
        /// This is the collection shown in NotificationsList. The dismiss handlers read it back
        /// through ItemsSource, so it must stay bound there.
        /// </summary>
        private ObservableCollection<Notification> Notifications = new ObservableCollection<Notification>();

        public NotificationsDock()
        {
            InitializeComponent();
            // The binding is set after InitializeComponent because NotificationsList exists only
            // once the XAML is loaded.
            NotificationsList.ItemsSource = Notifications;
        }

        /// <summary>
        /// True when at least one notification is listed.
        /// </summary>
        public bool IsActive => Notifications.Any();

        /// <summary>
        /// Raised with this control as its argument after adds, refreshes and dismissals, including
        /// a refresh whose query failed.
        /// </summary>
        public event NotificationsChangedEvent Changed;

        public void AddNotification(Notification notification)
        {
            // Callable from any thread; Invoke blocks the caller until the UI thread has applied
            // the change.
            Dispatcher.Invoke(() =>
            {
                // Duplicates are matched by ID and not added, but the header is still rewritten
                // and Changed still raised. The header is singular only for a count of 1: a count
                // of 1 gives "1 Notification", and 0 or 3 gives "0 Notifications" or "3
                // Notifications".
                if (!Notifications.Any(x => x.ID == notification.ID))
                {
                    Notifications.Add(notification);
                }
                MessageHeader.Content = $"{Notifications.Count} Notification{(Notifications.Count == 1 ? "" : "s")}";
                Changed?.Invoke(this);
            });
        }

        public void Refresh()
        {
            // Loads rows for App.EmployeeID whose Closed equals DateTime.MinValue, that is, with
            // no closing time set. Description is left out of the column list and fetched per item
            // on expand. The callback runs asynchronously.
            new Client<Notification>().Query(Filter<Notification>.Where(x => x.Employee.ID).IsEqualTo(App.EmployeeID).And(x => x.Closed).IsEqualTo(DateTime.MinValue),
                Columns.None<Notification>().Add(x => x.ID, 
                                                x => x.Title, 
                                                x => x.Created, 
                                                x => x.Sender.ID, 
                                                x => x.Sender.Name, 
                                                x => x.Job.ID,
                                                x => x.Job.Deleted,
                                                x => x.Job.JobNumber,
                                                x => x.Employee.ID, 
                                                x => x.EntityType, 
                                                x => x.EntityID,
                                                x => x.Closed),
                null, CoreRange.All, (n, ex) =>
                {
                    Dispatcher.Invoke(() =>
                    {
                        // A null table leaves the list and header unchanged, but Changed is still
                        // raised.
                        if (n != null)
                        {
                            MessageHeader.Content = $"{n.Rows.Count} Notification{(n.Rows.Count == 1 ? "" : "s")}";
                            // Clear then re-add replaces the whole list, so anything pushed by
                            // AddNotification that the filter does not match disappears here.
                            Notifications.Clear();
                            foreach (var notification in n.Rows.Select(r => r.ToObject<Notification>()))
                            {
                                Notifications.Add(notification);
                            }
                            Changed?.Invoke(this);
                        }
                        else
                        {
                            Changed?.Invoke(this);
                        }
                    });
                });
        }

        /// <summary>
        /// Looks up the ToolBar template's named parts to hide the overflow area and remove the
        /// main panel margin. A part that is not found is simply skipped.
        /// </summary>
        private void Notification_Toolbar_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is ToolBar toolBar)
            {
                if (toolBar.Template.FindName("OverflowGrid", toolBar) is FrameworkElement overflowGrid)
                    overflowGrid.Visibility = Visibility.Collapsed;
                if (toolBar.Template.FindName("MainPanelBorder", toolBar) is FrameworkElement mainPanelBorder)
                    mainPanelBorder.Margin = new Thickness();
            }
        }

        /// <summary>
        /// Selects the button by position in toolbar.Items, so an index past the end throws and a
        /// non-Button item is skipped. The Tag set here is what every click handler reads the
        /// notification from. Content is expected to be an Image.
        /// </summary>
        private void LoadButton(ToolBar toolbar, Notification notification, int index, bool visible, ImageSource image, string tooltip)
        {
            if (toolbar.Items[index] is Button button)
            {
                button.Tag = notification;
                button.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
                (button.Content as System.Windows.Controls.Image).Source = image;
                button.ToolTip = tooltip;
            }
        }

        private void Expander_Expanded(object sender, RoutedEventArgs e)
        {
            if (sender is Expander expander)
            {
                // The expander's Tag carries the notification bound to this item.
                var notification = expander.Tag as Notification;

                // The Border's single child is the StackPanel from the item template; children 0
                // and 1 are the ToolBar and the RichTextEditor, and PreviewPhotos appends
                // a ScrollViewer after them.
                var stack = ((expander.Content as Border).Child as StackPanel);

                // These three flags decide which of the ten buttons are visible and how their
                // tooltips read.
                var hasJob = notification.Job.IsValid();
                var hasForm = NotificationUtils.IsDigitalForm(notification.EntityType);
                var entityType = NotificationUtils.GetEntityType(notification.EntityType);

                var toolbar = stack.Children[0] as ToolBar;
                // Indices 0 to 9 address buttons by position, so this sequence must agree with the
                // toolbar's item order.
                LoadButton(toolbar, notification, 0, true, PRS.Shared.Lucide.circle_x, "Dismiss");
                LoadButton(toolbar, notification, 1, true, PRS.Shared.Lucide.undo, "Reply");
                LoadButton(toolbar, notification, 2, true, PRS.Shared.Lucide.redo, "Forward");
                LoadButton(toolbar, notification, 3, hasForm, PRS.Shared.Lucide.clipboard_check, "View Form");
                // Shown only when GetEntityType resolves a type, whose caption then fills the
                // tooltip.
                LoadButton(toolbar, notification, 4, entityType != null, PRS.Shared.Lucide.pencil, $"View {(entityType != null ? entityType.GetCaption(true) : null)}");
                // Always visible; the tooltip reads "View Job" when a valid job is linked and
                // "Attach To Job" otherwise.
                LoadButton(toolbar, notification, 5, true, PRS.Shared.Lucide.pencil_ruler, $"{(hasJob ? "View" : "Attach To")} {"Job"}");
                // Each Create button is hidden when the notification's entity already has that
                // type. For example, when entityType is Delivery, Create Delivery is hidden and
                // the other three stay visible.
                LoadButton(toolbar, notification, 6, entityType != typeof(Kanban), PRS.Shared.Lucide.clipboard_list, "Create Task");
                LoadButton(toolbar, notification, 7, entityType != typeof(Delivery), PRS.Shared.Lucide.truck, "Create Delivery");
                LoadButton(toolbar, notification, 8, entityType != typeof(PickingList), PRS.Shared.Lucide.boxes, "Create Picking List");
                LoadButton(toolbar, notification, 9, entityType != typeof(Setout), PRS.Shared.Lucide.factory, "Create Setout");

                var editor = stack.Children[1] as ObmeLor.DynamicGrid.RichTextEditor;
                // The description is queried again on every expand. On a null table or a missing
                // row it falls back to an empty string, and any "background:NoColor;" fragments
                // are stripped out.
                new Client<Notification>().Query(Filter<Notification>.Where(x => x.ID).IsEqualTo(notification.ID),
                    Columns.None<Notification>().Add(x => x.Description),
                    null, CoreRange.All, (table, error) =>
                    {
                        var row = table?.Rows.FirstOrDefault();
                        var desc = row?.Get<Notification, String>(x => x.Description)?.Replace("background:NoColor;","") ?? "";

                        Dispatcher.Invoke(() =>
                        {
                            // The fetched text is kept on the notification object as well as shown
                            // in the editor.
                            notification.Description = desc;
                            editor.Text = desc;
                        });
                    }
                );
                editor.Height = 200;

                // An existing ScrollViewer means photos were already appended for this item, so
                // re-expanding does not add a second strip.
                var scroller = stack.Children.OfType<ScrollViewer>().FirstOrDefault();
                if (scroller == null)
                {
                    PreviewPhotos(notification, stack);
                }
            }
        }

        private void PreviewPhotos(Notification notification, StackPanel stack)
        {
            // The NotificationDocument query is synchronous, so it runs on a worker thread.
            Task.Run(() =>
            {
                var table = new Client<NotificationDocument>().Query(Filter<NotificationDocument>.Where(x => x.Entity.ID).IsEqualTo(notification.ID),
                    Columns.None<NotificationDocument>().Add(x => x.Document.ID, x => x.ID), null);
                // When there are no attachments nothing is appended, so the next expand queries
                // again.
                if (table.Rows.Any())
                {
                    Dispatcher.Invoke(() =>
                    {
                        List<Image> values = new List<Image>();
                        foreach (var row in table.Rows)
                        {
                            // Values follow the order of the requested columns. In the outer row,
                            // [0] is Document.ID and [1] is the NotificationDocument ID; in dt,
                            // [0] is FileName and [1] is Data. These Document queries run inside
                            // the Invoke, on the UI thread.
                            var dt = new Client<Document>().Query(Filter<Document>.Where(x => x.ID).IsEqualTo(Guid.Parse(row.Values[0].ToString())), Columns.None<Document>().Add(x => x.FileName, x => x.Data, x => x.ID), null);
                            var img = DataToImage(dt.Rows.FirstOrDefault().Values[1] as byte[], dt.Rows.FirstOrDefault().Values[0].ToString());
                            // The NotificationDocument ID string is stored here so that
                            // Img_MouseUp can open the right record.
                            img.Tag = row.Values[1].ToString();

                            values.Add(img);
                        }

                        // A single 50-high horizontal strip that scrolls sideways only.
                        ScrollViewer scroller = new ScrollViewer()
                        {
                            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
                            HorizontalScrollBarVisibility = ScrollBarVisibility.Visible
                        };
                        var imgStack = new StackPanel();
                        imgStack.Height = 50;
                        imgStack.Orientation = Orientation.Horizontal;
                        foreach (var img in values)
                        {
                            imgStack.Children.Add(img);
                        }
                        scroller.Content = imgStack;

                        // Appended after the toolbar and editor, which the ScrollViewer check in
                        // Expander_Expanded relies on.
                        stack.Children.Add(scroller);
                    });
                }
            });
        }

        private void Notification_ReplyButton_Click(object sender, RoutedEventArgs e)
        {
            var notification = (sender as Button).Tag as Notification;
            // Passes the "RE: " prefix and flags to ReplyOrForward, and reloads the list only when
            // it returns true.
            if (NotificationUtils.ReplyOrForward([notification.ID], "RE: ", true, false))
            {
                Refresh();
            }
        }
        private void Notification_ForwardButton_Click(object sender, RoutedEventArgs e)
        {
            var notification = (sender as Button).Tag as Notification;
            if (NotificationUtils.ReplyOrForward([notification.ID], "FW: ", false, false))
            {
                Refresh();
            }
        }

        private void Notification_FormButton_Click(object sender, RoutedEventArgs e)
        {
            var notification = (sender as Button).Tag as Notification;
            NotificationUtils.ViewForm([notification.ID]);
        }

        private void Notification_EntityButton_Click(object sender, RoutedEventArgs e)
        {
            var notification = (sender as Button).Tag as Notification;
            if (NotificationUtils.ViewEntity([notification.ID]))
            {
                Refresh();
            }
        }

        private void Notification_JobButton_Click(object sender, RoutedEventArgs e)
        {
            var notification = (sender as Button).Tag as Notification;
            // With a valid job this only opens it; without one it attaches a job and reloads on
            // success.
            if (notification.Job.IsValid())
            {
                NotificationUtils.ViewJob([notification.Job.ID]);
            }
            else
            {
                if (NotificationUtils.AttachToJob([notification.ID]))
                {
                    Refresh();
                }
            }
        }

        private void Notification_TaskButton_Click(object sender, RoutedEventArgs e)
        {
            var notification = (sender as Button).Tag as Notification;
            // The current employee ID is passed along with the notification ID.
            if (NotificationUtils.CreateTask([notification.ID], App.EmployeeID))
            {
                Refresh();
            }
        }

        private void Notification_DeliveryButton_Click(object sender, RoutedEventArgs e)
        {
            var notification = (sender as Button).Tag as Notification;
            if (NotificationUtils.CreateDelivery([notification.ID]))
            {
                Refresh();
            }
        }

        private void Notification_PickingListButton_Click(object sender, RoutedEventArgs e)
        {
            var notification = (sender as Button).Tag as Notification;
            if (NotificationUtils.CreatePickingList([notification.ID], App.EmployeeID))
            {
                Refresh();
            }
        }

        private void Notification_SetoutButton_Click(object sender, RoutedEventArgs e)
        {
            var notification = (sender as Button).Tag as Notification;
            if (NotificationUtils.CreateSetout([notification.ID]))
            {
                Refresh();
            }
        }

        private void Notification_DismissButton_Click(object sender, RoutedEventArgs e)
        {
            var notification = (sender as Button).Tag as Notification;

            // On a successful archive the item is removed locally instead of re-querying, and the
            // header and Changed follow as in AddNotification.
            if (NotificationUtils.Archive([notification.ID]))
            {
                var items = NotificationsList.ItemsSource as ObservableCollection<Notification>;
                if (items.Contains(notification))
                {
                    items.Remove(notification);
                }
                MessageHeader.Content = $"{items.Count} Notification{(items.Count == 1 ? "" : "s")}";
                Changed?.Invoke(this);
            }
        }

        private void Notification_DismissAllButton_Click(object sender, RoutedEventArgs e)
        {
            ObservableCollection<Notification> items = NotificationsList.ItemsSource as ObservableCollection<Notification>;
            // Archives every listed ID in one call and clears the list only if that call succeeds.
            if (NotificationUtils.Archive(items.Select(n => n.ID).ToArray()))
            {
                items.Clear();
                MessageHeader.Content = $"{items.Count} Notification{(items.Count == 1 ? "" : "s")}";
                Changed?.Invoke(this);
            }
        }


        /// <summary>
        /// Builds a 50 by 50 thumbnail with a 5-unit margin that opens the document when clicked.
        /// </summary>
        private Image DataToImage(byte[] data, string filename)
        {
            var img = new System.Windows.Controls.Image();
            img.Height = 50;
            img.Width = 50;
            img.Margin = new System.Windows.Thickness(5);
            img.MouseUp += Img_MouseUp;

            // EndsWith here is case-sensitive. For example, "scan.PDF" matches neither branch, so
            // the Image gets no Source, as does any other extension.
            if (filename.EndsWith("png") || filename.EndsWith("jpg") || filename.EndsWith("jpeg") || filename.EndsWith("bmp"))
            {
                img.Source = ImageUtils.LoadImage(data);
            }
            else if (filename.EndsWith("pdf"))
            {
                img.Source = PRS.Shared.Lucide.pdf;
            }

            return img;
        }

        private void Img_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // The Tag is parsed as a Guid and used to look up the NotificationDocument with the
            // columns DocumentEditor requires. The editor opens only if a record is found.
            var image = (sender as Image).Tag as string;
            var guid = Guid.Parse(image);
            var document = Client.Query<NotificationDocument>(
                Filter<NotificationDocument>.Where(x => x.ID).IsEqualTo(guid),
                DocumentEditor.RequiredColumns<NotificationDocument>()).ToObjects<NotificationDocument>().FirstOrDefault();
            if (document != null)
            {
                new DocumentEditor(document).Show();
            }
        }


    }
}
