/*
 * A WPF control that shows and edits one staged manufacturing packet: its approval, quantity and
 * barcode quantity, manufacturing template, linked ITP, and three detail grids for stages,
 * components and treatments. Each edit raised through the packet's PropertyEdited event is saved
 * at once with Client.Save, and a quantity edit carries the barcode quantity along when the two
 * were equal. Picking a different template deletes the packet's stage records and rebuilds them
 * from the template's stages through the static CreateStages and SaveStages. Approval and collapse
 * state live in dependency properties whose callbacks switch the grids to read-only and swap
 * button images, and the Changed and OnCollapsed events let the host list react.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using ObmeLor.WPF;
using Microsoft.Win32;
using PRS.Shared;
using Lucide = PRS.Shared.Lucide;

namespace PrivaTor
{
    /// <summary>
    /// Interaction logic for StagingManufacturingPacketListItem.xaml
    /// </summary>
    public partial class StagingManufacturingPacketListItem : UserControl
    {
        /// <summary>
        /// The packet shown by this item; every handler reads and mutates this one object, and
        /// every save sends it.
        /// </summary>
        public ManufacturingPacket Packet { get; private set; }

        /// <summary>
        /// Raised after the packet has been deleted on the server, so the owning list can drop this
        /// item; the control does not remove itself.
        /// </summary>
        public event Action<StagingManufacturingPacketListItem>? AfterDelete;

        /// <summary>
        /// Set by any text change in ITPCode and cleared once the lost-focus handler has resolved
        /// it, so leaving the box without typing neither queries nor saves.
        /// </summary>
        private bool _itpChanged;

        /// <summary>
        /// Quantity before the latest edit, used to tell whether the barcode quantity was still
        /// following the quantity.
        /// </summary>
        private double oldQuantity;

        public StagingManufacturingPacketListItem(ManufacturingPacket packet, QueryMultipleResults results, bool collapsed)
        {
            Packet = packet;

            oldQuantity = packet.Quantity;

            // The handler uses named controls, which InitializeComponent assigns, so it relies on
            // no edit being raised before that call below.
            Packet.PropertyEdited += (sender, args) =>
            {
                SaveTemplate();

                if (args.PropertyName == nameof(ManufacturingPacket.Quantity))
                {
                    // Example: quantity 5 and barcode quantity 5, quantity edited to 8, so the
                    // barcode quantity becomes 8; had the barcode quantity been 2 it would stay 2.
                    if (packet.BarcodeQty == oldQuantity)
                        packet.BarcodeQty = packet.Quantity;
                    oldQuantity = packet.Quantity;
                    // The placeholder shows the quantity because the barcode box is blank whenever
                    // the barcode quantity equals it (see the converter below).
                    BarcodeQtyPlaceHolder.Text = packet.Quantity.ToString();
                }
                else if (args.PropertyName == nameof(ManufacturingPacket.Approved))
                {
                    ApproveButton.Content = new Image { Source = CoreUtils.IsEmpty(Packet.Approved) ? StagingManufacturingPacketListItem.unapproved : StagingManufacturingPacketListItem.approved };
                    // Approved packets become read-only; MinValue is the "not approved" marker set
                    // by ApproveButton_Click.
                    IsEditable = packet.Approved == DateTime.MinValue;
                }
            };

            InitializeComponent();

            // A barcode quantity equal to the quantity shows as empty text so the placeholder is
            // visible; text that is not an integer, including empty, writes back the quantity.
            // Example: quantity 10, typing "abc" stores 10.
            BarcodeQtyBox.Bind(TextBox.TextProperty, packet, x => x.BarcodeQty,
                new FuncConverter<int, string>(x => x == packet.Quantity ? "" : x.ToString(), x => int.TryParse(x, out int val) ? val : packet.Quantity));

            UpdateTemplateButton();

            // Each grid is handed the packet so it can load and save that packet's child rows.
            StagesGrid.Packet = packet;
            ComponentGrid.Packet = packet;
            TreatmentGrid.Packet = packet;


            ITPCode.Text = Packet.ITP.Code;
            ITPDescription.Text = Packet.ITP.Description;
            // Assigning ITPCode.Text above raises TextChanged and sets the flag, so it is reset
            // here to avoid a lookup on the first lost focus.
            _itpChanged = false;

            ApproveButton.Content = new Image { Source = CoreUtils.IsEmpty(packet.Approved) ? unapproved : approved };

            // The uncollapsed icon is set first because OnCollapsedChanged only runs when the
            // value differs from the default false; passing true then swaps the icon and raises
            // OnCollapsed.
            CollapseButton.Content = new Image { Source = uncollapsedImg };
            Collapsed = collapsed;

            // IsEditable defaults to false, so the callback that sets the grids' ReadOnly runs
            // here only for unapproved packets.
            IsEditable = packet.Approved == DateTime.MinValue;
        }

        private static readonly ImageSource collapsedImg = Lucide.chevron_right;
        private static readonly ImageSource uncollapsedImg = Lucide.chevron_down;

        public static readonly DependencyProperty CollapsedProperty =
            DependencyProperty.Register("Collapsed", typeof(bool), typeof(StagingManufacturingPacketListItem),
                new FrameworkPropertyMetadata(false,
                    FrameworkPropertyMetadataOptions.None,
                    new PropertyChangedCallback(OnCollapsedChanged)));

        public static readonly DependencyProperty StagesGridHeightProperty =
            DependencyProperty.Register("StagesGridHeight", typeof(double), typeof(StagingManufacturingPacketListItem),
                new FrameworkPropertyMetadata(205.0));

        /// <summary>
        /// Raised with true from Collapse and false from Uncollapse.
        /// </summary>
        public event Action<bool>? OnCollapsed;

        /// <summary>
        /// Raised after an approval toggle, a resolved ITP edit, and any detail grid refresh or
        /// change.
        /// </summary>
        public event EventHandler? Changed;

        /// <summary>
        /// Sums the Time of the stage rows currently held in StagesGrid.Data and multiplies by the
        /// packet quantity. Example: stages of 30 and 15 minutes with quantity 4 give 3 hours.
        /// </summary>
        public TimeSpan TimeRequired()
        {
            long time = 0;

            foreach (TimeSpan span in StagesGrid.Data.ExtractValues<ManufacturingPacketStage, TimeSpan>(x => x.Time, false))
                time += span.Ticks;

            return TimeSpan.FromTicks(time * Packet.Quantity);
        }

        public bool Collapsed
        {
            get { return (bool)GetValue(CollapsedProperty); }
            set { SetValue(CollapsedProperty, value); }
        }

        public double StagesGridHeight
        {
            get { return (double)GetValue(StagesGridHeightProperty); }
            set { SetValue(StagesGridHeightProperty, value); }
        }


        public static readonly DependencyProperty IsEditableProperty =
            DependencyProperty.Register("IsEditable", typeof(bool), typeof(StagingManufacturingPacketListItem), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.None, IsEditableChanged));


        /// <summary>
        /// Mirrors the new IsEditable value into the ReadOnly flag of all three detail grids.
        /// </summary>
        private static void IsEditableChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is StagingManufacturingPacketListItem manufacturingPacket)
            {
                bool newValue = (bool)e.NewValue;

                manufacturingPacket.StagesGrid.ReadOnly = !newValue;
                manufacturingPacket.TreatmentGrid.ReadOnly = !newValue;
                manufacturingPacket.ComponentGrid.ReadOnly = !newValue;
            }
        }

        public bool IsEditable
        {
            get { return (bool)GetValue(IsEditableProperty); }
            set { SetValue(IsEditableProperty, value); }
        }

        /// <summary>
        /// Yields one keyed query for all packets of the given setout, with the listed columns
        /// merged with the editor columns from LoadEditorColumns.
        /// </summary>
        public static IEnumerable<IKeyedQueryDef> GetQueries(Setout setout)
        {
            var filter = Filter<ManufacturingPacket>.Where(x => x.Setout.ID).IsEqualTo(setout.ID);

            yield return new KeyedQueryDef<ManufacturingPacket>(filter, DynamicGridUtils.LoadEditorColumns<ManufacturingPacket>(
                Columns.None<ManufacturingPacket>()
                    .Add(x => x.ID)
                    .Add(x => x.Serial)
                    .Add(x => x.Title)
                    .Add(x => x.Quantity)
                    .Add(x => x.BarcodeQty)
                    .Add(x => x.WaterMark)
                    .Add(x => x.Location)
                    .Add(x => x.ITP.ID)
                    .Add(x => x.ITP.Code)
                    .Add(x => x.ITP.Description)
                    .Add(x => x.Setout.Job.ID)
                    .Add(x => x.Setout.Status)
                    .Add(x => x.TemplateGroup.ID)
                    .Add(x => x.TemplateGroup.Code)
                    .Add(x => x.TemplateGroup.Description)
                    .Add(x => x.TemplateGroup.Watermark)
                    .Add(x => x.ManufacturingTemplate.ID)
                    .Add(x => x.ManufacturingTemplate.Code)
            ));
        }

        /// <summary>
        /// Toggles approval between the current time and MinValue, then saves and raises Changed.
        /// </summary>
        private void ApproveButton_Click(object sender, RoutedEventArgs e)
        {
            // Only approving is blocked when no template is chosen; unapproving a packet without a
            // template is allowed.
            if (CoreUtils.IsEmpty(Packet.Approved) && Packet.ManufacturingTemplate.ID == Guid.Empty)
            {
                MessageWindow.ShowMessage("Cannot approve manufacturing packets without templates.", "No template defined");
                return;
            }

            // Unapproving needs confirmation once the setout itself is approved; declining leaves
            // the packet unchanged.
            if (!CoreUtils.IsEmpty(Packet.Approved) && Packet.Setout.Status == SetoutStatus.Approved)
            {
                if (!MessageWindow.ShowYesNo("This setout has already been approved. Are you sure you wish to unapprove this packet? (This will remove it from the manufacturing and factory screens)", "Setout already approved"))
                    return;
            }

            Packet.Approved = CoreUtils.IsEmpty(Packet.Approved) ? DateTime.Now : DateTime.MinValue;

            SaveTemplate();

            Changed?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Opens the generic editor for the packet; on confirmation the serial and quantity boxes
        /// are refreshed, and stages are rebuilt only if the template changed.
        /// </summary>
        private void EditButton_Click(object sender, RoutedEventArgs e)
        {
            // Captured before editing so a template change can be detected afterwards.
            Guid original = Packet.ManufacturingTemplate.ID;

            if (DynamicGridUtils.CreateDynamicGrid<ManufacturingPacket>(typeof(DynamicDataGrid<>)).EditItems(new[] { Packet }))
            {
                SerialBox.Text = Packet.Serial;
                QtyBox.Text = Packet.Quantity.ToString();

                if (Packet.ManufacturingTemplate.ID != original)
                {
                    UpdateStages();
                    UpdateTemplateButton();
                }
            }
        }

        private void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            if (!MessageWindow.ShowYesNo("Are you sure you want to delete this staged manufacturing packet?", "Confirm Delete"))
                return;

            Client.Delete(Packet, "");
            AfterDelete?.Invoke(this);
        }

        /// <summary>
        /// The label is the template code when one is chosen, otherwise the template group's
        /// description in brackets, otherwise "(No Template)".
        /// </summary>
        private void UpdateTemplateButton()
        {
            TemplateButton.Content = Packet.ManufacturingTemplate.ID != Guid.Empty
                    ? Packet.ManufacturingTemplate.Code ?? "" : (Packet.TemplateGroup.ID == Guid.Empty ? "(No Template)" : "(" + Packet.TemplateGroup.Description + ")");
        }

        private void SaveTemplate()
        {
            Client.Save(Packet, "");
        }

        /// <summary>
        /// Does nothing for a packet without a template; otherwise fetches the template's stages
        /// and copies them into new packet stages.
        /// </summary>
        public static void CreateStages(ManufacturingPacket packet)
        {
            if (packet.ManufacturingTemplate.ID == Guid.Empty)
                return;

            var results = Client.QueryMultiple(TemplateStagesQuery(packet.ManufacturingTemplate.ID));

            SaveStages(packet, results.GetObjects<ManufacturingTemplateStage>());
        }

        /// <summary>
        /// Fetches only the fields that SaveStages copies onto packet stages.
        /// </summary>
        public static KeyedQueryDef<ManufacturingTemplateStage> TemplateStagesQuery(Guid templateID)
        {
            return new KeyedQueryDef<ManufacturingTemplateStage>(
                Filter<ManufacturingTemplateStage>.Where(x => x.Template.ID).IsEqualTo(templateID),
                Columns.None<ManufacturingTemplateStage>()
                    .Add(x => x.Time)
                    .Add(x => x.SequenceType)
                    .Add(x => x.Sequence)
                    .Add(x => x.Section.ID)
            );
        }

        /// <summary>
        /// Each template stage becomes a new packet stage linked to the packet by Parent ID;
        /// existing packet stages are left untouched, so callers wanting a replacement delete first
        /// as UpdateStages does.
        /// </summary>
        public static void SaveStages(ManufacturingPacket packet, IEnumerable<ManufacturingTemplateStage> templateStages)
        {
            List<ManufacturingPacketStage> packetStages = templateStages.Select(x => new ManufacturingPacketStage
            {
                Parent = { ID = packet.ID },
                Time = x.Time,
                SequenceType = x.SequenceType,
                Sequence = x.Sequence,
                ManufacturingSection = { ID = x.Section.ID }
            }).ToList();

            // An empty template gives no stages, and the save call is skipped.
            if (packetStages.Count > 0)
            {
                Client.Save(packetStages, "");
            }
        }

        /// <summary>
        /// Deletes every stage of this packet (querying only IDs), then recreates them from the
        /// current template and refreshes the grid; deleting after creating would also remove the
        /// new stages.
        /// </summary>
        private void UpdateStages()
        {
            Client<ManufacturingPacketStage> stageClient = new();
            Client.Delete(stageClient.Query(
                Filter<ManufacturingPacketStage>.Where(x => x.Parent.ID).IsEqualTo(Packet.ID),
                Columns.None<ManufacturingPacketStage>().Add(x => x.ID)).ToObjects<ManufacturingPacketStage>().ToArray(), "");

            CreateStages(Packet);
            StagesGrid.Refresh(false, true);
        }

        private void TemplateButton_Click(object sender, RoutedEventArgs e)
        {
            Dictionary<string, string>? filter = null;
            // When the packet has a template group, the popup is narrowed to templates of that
            // group.
            if (!string.IsNullOrWhiteSpace(Packet.TemplateGroup.Code))
            {
                filter = new Dictionary<string, string> {
                    { "Group.Code", Packet.TemplateGroup.Code } 
                };
            }

            PopupList popup = new PopupList(typeof(ManufacturingTemplate), Guid.Empty, new[] { "Code" }, filter);
            if (popup.ShowDialog() ?? false)
            {
                Packet.ManufacturingTemplate.ID = popup.ID;

                // Clearing the template resets the code but leaves the existing stage records in
                // place; only a chosen template rebuilds them.
                if (popup.ID == Guid.Empty)
                {
                    Packet.ManufacturingTemplate.Code = "";
                }
                else
                {
                    Packet.ManufacturingTemplate.Code = popup.OtherValues["Code"] as string;

                    UpdateStages();
                }

                SaveTemplate();
                UpdateTemplateButton();
            }
        }

        private void Collapse()
        {
            CollapseButton.Content = new Image { Source = collapsedImg };
            OnCollapsed?.Invoke(true);
        }

        private void Uncollapse()
        {
            CollapseButton.Content = new Image { Source = uncollapsedImg };
            OnCollapsed?.Invoke(false);
        }

        /// <summary>
        /// Only flips the property; OnCollapsedChanged swaps the icon and raises OnCollapsed.
        /// </summary>
        private void CollapseButton_Click(object sender, RoutedEventArgs e)
        {
            Collapsed = !Collapsed;
        }

        private static void OnCollapsedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            StagingManufacturingPacketListItem panel = (StagingManufacturingPacketListItem)d;
            if ((bool)e.NewValue)
            {
                panel.Collapse();
            }
            else
            {
                panel.Uncollapse();
            }
        }

        private void DetailGrid_OnAfterRefresh(object sender, AfterRefreshEventArgs args)
        {
            Changed?.Invoke(this, EventArgs.Empty);
        }

        private void DetailGrid_OnOnChanged(object? sender, EventArgs e)
        {
            Changed?.Invoke(this, EventArgs.Empty);
        }

        private void ITPCode_TextChanged(object sender, TextChangedEventArgs e)
        {
            _itpChanged = true;
        }

        /// <summary>
        /// An empty box clears the ITP; otherwise ITPs of the packet's job whose code contains the
        /// text are queried, and exactly one match is taken directly. Example: "12" matching both
        /// "ITP-12" and "ITP-120" opens the lookup popup instead.
        /// </summary>
        private void ITPCode_LostFocus(object sender, RoutedEventArgs e)
        {
            if (_itpChanged)
            {
                if (string.IsNullOrEmpty(ITPCode.Text))
                {
                    Packet.ITP.ID = Guid.Empty;
                    Packet.ITP.Code = "";
                    Packet.ITP.Description = "";
                }
                else
                {
                    var table = new Client<JobITP>().Query(Filter<JobITP>.Where(x => x.Job.ID).IsEqualTo(Packet.Setout.Job.ID).And(x => x.Code).Contains(ITPCode.Text));

                    if (table.Rows.Count == 1)
                    {
                        Packet.ITP.ID = table.Rows[0].Get<JobITP, Guid>(x => x.ID, true);
                        Packet.ITP.Code = table.Rows[0].Get<JobITP, string>(x => x.Code, true);
                        Packet.ITP.Description = table.Rows[0].Get<JobITP, string>(x => x.Description, true);
                    }
                    else
                    {
                        ShowITPLookup();
                    }
                }

                // Writing the resolved values back fires TextChanged again, which is why the flag
                // is reset only after these lines.
                ITPCode.Text = Packet.ITP.Code;
                ITPDescription.Text = Packet.ITP.Description;

                SaveTemplate();
                _itpChanged = false;

                Changed?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Saves only when a choice is made; on cancel ShowITPLookup has already cleared the ITP
        /// fields in memory, and the boxes are refreshed to show that.
        /// </summary>
        private void ITPLookup_Click(object sender, RoutedEventArgs e)
        {
            if (ShowITPLookup())
            {
                SaveTemplate();
            }

            ITPCode.Text = Packet.ITP.Code;
            ITPDescription.Text = Packet.ITP.Description;
        }

        /// <summary>
        /// Opens a popup of ITPs restricted to the packet's job, pre-filtered by the typed code
        /// when any; returns true and copies ID, code and description on confirmation.
        /// </summary>
        private bool ShowITPLookup()
        {
            Dictionary<string, string>? filter = null;
            if (!string.IsNullOrWhiteSpace(ITPCode.Text))
            {
                filter = new Dictionary<string, string>
                {
                    { "Code", ITPCode.Text }
                };
            }

            var popup = new PopupList(typeof(JobITP), Guid.Empty, new[] {"Code", "Description" }, filter);
            popup.OnDefineFilter += (type) => Filter<JobITP>.Where(x => x.Job.ID).IsEqualTo(Packet.Setout.Job.ID);
            bool result = popup.ShowDialog() ?? false;

            if (result)
            {
                Packet.ITP.ID = popup.ID;

                Packet.ITP.Code = popup.OtherValues["Code"] as string;
                Packet.ITP.Description = popup.OtherValues["Description"] as string;
                
                return result;
            }

            // A cancelled popup clears the packet's ITP rather than keeping the previous one.
            Packet.ITP.ID = Guid.Empty;
            Packet.ITP.Code = "";
            Packet.ITP.Description = "";

            return result;
        }

        private void DynamicTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged is a routed event that bubbles up from nested selectors, so only
            // changes raised by this tab control itself are handled.
            if (e.OriginalSource != TabControl || (TabControl?.SelectedItem is not DynamicTabItem selected))
                return;
                
            // Each grid is loaded the first time its tab is shown, and later tab switches do not
            // reload it.
            if (selected.Content == StagesGrid && !StagesGrid.IsReady)
            {
                StagesGrid.Refresh(true, true);
            }
            else if (selected.Content == ComponentGrid && !ComponentGrid.IsReady)
            {
                ComponentGrid.Refresh(true, true);
            }
            else if (selected.Content == TreatmentGrid && !TreatmentGrid.IsReady)
            {
                TreatmentGrid.Refresh(true, true);
            }
        }

        /// <summary>
        /// The tooltip text is chosen as it opens, so it always matches the current approval state.
        /// </summary>
        private void ApproveButton_ToolTipOpening(object sender, ToolTipEventArgs e)
        {
            if (CoreUtils.IsEmpty(Packet.Approved))
            {
                ApproveButton.ToolTip = "Approve Packet";
            }
            else
            {
                ApproveButton.ToolTip = "Unapprove Packet";
            }
        }

        /// <summary>
        /// The unapproved icon is the same check circle faded to 0.2 opacity.
        /// </summary>
        private static readonly ImageSource unapproved = Lucide.check_circle.Fade(0.2f);
        private static readonly ImageSource approved = Lucide.check_circle;
    }
}
