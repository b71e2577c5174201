using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.Scripting;
using ObmeLor.Wpf;
using ObmeLor.WPF;

namespace PrivaTor
{
    /// <summary>
    /// One section column of the manufacturing panel: a header with the title and packet count
    /// that collapses to a narrow strip, and the section's packets (a full or a compact line each),
    /// several selectable; "Request Materials" raises picking lists for the selected packets.
    /// </summary>
    public class ManufacturingPanelColumn : UserControl, IManufacturingPanelColumn
    {
        public event CollapsingEventHandler? OnCollapsed;
        public event EventHandler? OnChanged;

        public ManufacturingPanelData? Data { get; set; }
        public Guid Category { get; set; }
        public bool CompactView { get; set; }

        private readonly Label _title = new() { FontWeight = FontWeights.Bold };
        private readonly Label _count = new();
        private readonly ListBox _packets = new() { SelectionMode = SelectionMode.Extended };
        private readonly DockPanel _expanded = new();
        private readonly Button _expand = new() { Content = ">>", VerticalAlignment = VerticalAlignment.Top };
        private List<ManufacturingPacket> _items = new();

        public ManufacturingPanelColumn()
        {
            var collapse = new Button { Content = "<<" };
            collapse.Click += (_, _) => Collapsed = true;
            _expand.Click += (_, _) => Collapsed = false;
            var header = new DockPanel();
            // The collapse button docks right and the title, added last, fills the width left
            // beside the count.
            DockPanel.SetDock(collapse, Dock.Right);
            header.Children.Add(collapse);
            header.Children.Add(_count);
            header.Children.Add(_title);
            // The header docks on top so the packet list, added last, fills the rest.
            DockPanel.SetDock(header, Dock.Top);
            _expanded.Children.Add(header);
            _expanded.Children.Add(_packets);
            _packets.ContextMenu = new ContextMenu();
            _packets.ContextMenu.AddItem("Request Materials", null, () =>
            {
                // Properties load only after the confirmation, and default properties stand in
                // when Data is null.
                if (CreatePickingList(GetSelectedPackets().ToArray(), true, () => Data?.Properties ?? new ManufacturingPanelProperties()))
                    OnChanged?.Invoke(this, EventArgs.Empty);
            });
            Content = _expanded;
            MinWidth = 300;
        }

        public string Title
        {
            get => _title.Content as string ?? "";
            set => _title.Content = value;
        }

        private bool _collapsed;
        public bool Collapsed
        {
            get => _collapsed;
            set
            {
                _collapsed = value;
                // Collapsed shows only the expand button and drops MinWidth to a narrow strip.
                Content = value ? _expand : _expanded;
                MinWidth = value ? 35 : 300;
                OnCollapsed?.Invoke(this, value);
            }
        }

        public void SetPackets(IEnumerable<ManufacturingPacket> packets)
        {
            _items = packets.ToList();
            _count.Content = $"({_items.Count} Packets)";
            // Tag keeps the packet so GetSelectedPackets can map rows back; CompactView is read
            // here only, so a change shows after the next SetPackets.
            _packets.ItemsSource = _items.Select(x => new ListBoxItem
            {
                Tag = x,
                Content = CompactView
                    ? $"{x.Serial}: {x.Title}"
                    : $"{x.Serial}: {x.Title}\n{x.Setout.Job.JobNumber}  Qty {x.Quantity}  Due {x.DueDate:dd MMM yy}"
            }).ToList();
        }

        public IEnumerable<ManufacturingPacket> GetSelectedPackets() =>
            _packets.SelectedItems.OfType<ListBoxItem>().Select(x => (ManufacturingPacket)x.Tag);

        public IEnumerable<ManufacturingPacket> GetPackets() => _items;

        /// <summary>
        /// Makes one picking list (requisition) per job for the packets' components not yet on one,
        /// hands each list and its items to the properties' optimisation script when one is set,
        /// saves them and links the components. With <paramref name="confirm"/> the user is asked
        /// first. Returns whether any list was made.
        /// </summary>
        public static bool CreatePickingList(ManufacturingPacket[] packets, bool confirm, Func<ManufacturingPanelProperties> loadProperties)
        {
            // Only components not yet linked to a requisition are fetched, so running this again
            // never re-requests materials already on a picking list.
            var components = Client.Query(
                    Filter<ManufacturingPacketComponent>.Where(x => x.Packet.ID).InList(packets.Select(x => x.ID).ToArray())
                        .And(x => x.Requisition.ID).IsEqualTo(Guid.Empty),
                    Columns.None<ManufacturingPacketComponent>().Add(x => x.ID).Add(x => x.Packet.ID).Add(x => x.Product.ID)
                        .Add(x => x.Quantity).AddDimensionsColumns(x => x.Dimensions))
                .ToObjects<ManufacturingPacketComponent>().ToArray();
            if (components.Length == 0)
            {
                MessageWindow.ShowMessage("The selected packets have no materials left to request.", "Request Materials");
                return false;
            }
            if (confirm && !MessageWindow.ShowYesNo($"Create picking lists for {components.Length} materials?", "Request Materials"))
                return false;

            var script = loadProperties().PickingListOptimisationScript;
            ScriptDocument? document = null;
            if (!string.IsNullOrWhiteSpace(script))
            {
                document = new ScriptDocument(script);
                // A script that fails to compile is ignored and the unoptimised items are used.
                if (!document.Compile())
                    document = null;
            }

            foreach (var job in packets.GroupBy(x => x.Setout.Job.ID))
            {
                // Due is the earliest due date of all the job's selected packets, including
                // packets whose components were all requested before.
                var requisition = new Requisition { Title = "Manufacturing Materials", Due = job.Min(x => x.DueDate) };
                requisition.Job.ID = job.Key;
                var packetIDs = job.Select(x => x.ID).ToHashSet();
                var jobComponents = components.Where(x => packetIDs.Contains(x.Packet.ID)).ToArray();
                var items = jobComponents.Select(x =>
                {
                    var item = new RequisitionItem { Quantity = x.Quantity };
                    item.Product.ID = x.Product.ID;
                    item.Job.ID = job.Key;
                    item.Dimensions.CopyFrom(x.Dimensions);
                    return item;
                }).ToList();
                if (document?.GetMethod("Module", ManufacturingPanelProperties.PickingListOptimisationMethodName()) is { } method)
                    items = method.Invoke(document.GetObject("Module"), [requisition, items]) as List<RequisitionItem> ?? items;
                // Jobs left with no items, whether from no components or an emptied script result,
                // get no requisition saved.
                if (items.Count == 0)
                    continue;

                // The requisition is saved first so it has an ID that the items and components can
                // point to.
                Client.Save(requisition, "Requested from Manufacturing");
                foreach (var item in items)
                    item.Requisition.ID = requisition.ID;
                Client.Save(items, "Requested from Manufacturing");
                // Every fetched component of the job is linked, even one whose item the script
                // dropped, so none are offered again.
                foreach (var component in jobComponents)
                    component.Requisition.ID = requisition.ID;
                Client.Save(jobComponents, "Requested from Manufacturing");
            }
            return true;
        }
    }
}
