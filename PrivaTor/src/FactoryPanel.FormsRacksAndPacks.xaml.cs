/*
 * This part of FactoryPanel does three jobs. It picks and caches the digital QA form for a packet
 * in the current section, and writes form edits back to the packet stage of each tracking kanban.
 * It also fills the rack side panel and runs the pack-area grid of stock holdings. LoadForm
 * records the chosen FormID, Variables and Layout, so repeat calls for the same form skip the
 * query, and SaveQAData stamps that same FormID. The pack handlers move stock locations into or
 * out of the configured area (_settings.AreaID) and then refresh _packGrid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Controls;
using ObmeLor.Wpf;
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;

namespace PrivaTor
{
    /// <summary>
    /// Interaction logic for FactoryPanel.xaml
    /// </summary>
    public partial class FactoryPanel : UserControl, IPanel<ManufacturingPacket>
    {

        /// <summary>
        /// Returns null when no section is selected, or when the chosen form has no active layout
        /// with non-empty text; otherwise returns the variables and the first such layout.
        /// </summary>
        private (DigitalFormVariable[] Variables, DigitalFormLayout Layout)? LoadForm(ManufacturingPacket packet)
        {

            if (CurrentSection == null)
                return null;
            
            // Template stages are queried once, with only the three ID columns, and reused on
            // every later call.
            if (TemplateStages == null)
            {
                TemplateStages = Client.Query<ManufacturingTemplateStage>(null,
                    Columns.None<ManufacturingTemplateStage>().Add(x => x.Template.ID).Add(x => x.Section.ID)
                        .Add(x => x.DigitalForm.ID)).ToArray<ManufacturingTemplateStage>();
            }
            
            // A stage matches only when both its template and its section match. For example,
            // template T in section S picks the form of the (T, S) stage, and no match yields
            // Guid.Empty through the null-coalescing fallback.
            var formID = TemplateStages.FirstOrDefault(x =>
                x.Template.ID == packet.ManufacturingTemplate.ID && x.Section.ID == CurrentSection.ID)?.DigitalForm.ID ?? Guid.Empty;

            // Without a template-stage form, the section's own form is used.
            if (formID == Guid.Empty)
            {
                formID = CurrentSection.DigitalForm.ID;
            }

            // For the same form as last time, the cached pair is returned without querying. If
            // that load found no layout, this keeps returning null until a different form is
            // chosen.
            if (FormID == formID)
            {
                if (Variables == null || Layout == null)
                {
                    return null;
                }
                else
                {
                    return (Variables, Layout);
                }
            }
            else
            {
                // FormID is recorded before querying, so it holds the new form even when no layout
                // comes back.
                FormID = formID;

                // Both queries go out in one call: all variables of the form, and its active
                // layouts with non-empty layout text.
                var queries = Client.QueryMultiple(
                    new KeyedQueryDef<DigitalFormVariable>(FilterBuilder.IsEqualTo(Filter<DigitalFormVariable>.Where(x => x.Form.ID), formID), null, null, null),
                    new KeyedQueryDef<DigitalFormLayout>(Filter<DigitalFormLayout>.Where(x => x.Form.ID).IsEqualTo(formID)
                                .And(x => x.Active).IsEqualTo(true)
                                .And(x => x.Layout).IsNotEqualTo(""),
                            null, null, null)
                );
                
                Variables = queries.GetArray<DigitalFormVariable>();
                // If several layouts match, only the first one returned is used.
                Layout = queries.GetObjects<DigitalFormLayout>().FirstOrDefault();
                
                if (Layout == null)
                { 
                    return null;
                }
                else
                {   
                    return (Variables, Layout);
                }
            }
        }

        /// <summary>
        /// Every field change saves the whole set of form values, not just the changed field.
        /// </summary>
        private void FormGrid_OnChanged(DynamicFormDesignGrid sender, string fieldName)
        {
            SaveQAData(sender.SaveValues());
        }

        /// <summary>
        /// Builds one record for each tracking kanban whose packet stage can be found, and skips
        /// kanbans without one. Nothing is saved when no records result, and the async save only
        /// logs a failure.
        /// </summary>
        void SaveQAData(DFSaveStorage values)
        {
            if (CurrentSection == null)
                return;
            
            var records = new List<ManufacturingPacketStage>();

            foreach (var kanban in TrackingKanbans)
            {
                var record = GetPacketStage(kanban.PacketID);

                if (record != null)
                {
                    // The save stamps the form ID that LoadForm last picked, which may be a
                    // template-stage form rather than the section's own form.
                    record.Form.ID = FormID;
                    DigitalForm.SerializeFormData(record, values);

                    // The description always comes from the section's own form, even when FormID
                    // is a template-stage form.
                    record.Description = CurrentSection.DigitalForm.Description;

                    records.Add(record);
                }
            }

            if (records.Count > 0)
                Client.SaveAsync(records, "").LogIfFail();
        }

        /// <summary>
        /// Closing the rack clears every piece of rack state, so a later SelectRack starts fresh.
        /// </summary>
        private void CloseRack()
        {
            SidePanel = FactorySidePanel.Closed;
            RackContents.ItemsSource = null;
            rackid = Guid.Empty;
            rack = null;
            rackbarcode = "";
        }

        private void SelectRack(Shipment shipment)
        {
            // ItemsSource is detached before the shared rackcontents list is cleared and refilled,
            // then attached again, so the list is not changed while it is bound.
            RackContents.ItemsSource = null;
            rackid = shipment.ID;
            rack = shipment;
            rackbarcode = shipment.BarCode;

            // Loads every delivery item on the shipment with the shared _deliveryItemColumns.
            var records = Client.Query<DeliveryItem>(Filter<DeliveryItem>.Where(x => x.Shipment.ID).IsEqualTo(rackid), _deliveryItemColumns)
                .ToArray<DeliveryItem>();

            rackcontents.Clear();
            rackcontents.AddRange(records);
            RackContents.ItemsSource = rackcontents;

            RackName.Content = "Rack " + shipment.Code;
            RackCount.Content = records.Length.ToString();
            
            SidePanel = FactorySidePanel.Rack;
        }

        /// <summary>
        /// Lets the user pick an active stock area as the pack area, stores it in local
        /// configuration, and refreshes the grid with the new area.
        /// </summary>
        private void _selectPackArea_OnClick(object sender, RoutedEventArgs e)
        {
            var area = new MultiSelectDialog<StockArea>(Filter<StockArea>.Where(x => x.Active).IsEqualTo(true),
                Columns.None<StockArea>()
                    .Add(x => x.ID)
                    .Add(x => x.Warehouse.Code)
                    .Add(x => x.Code)
                    .Add(x => x.Description));

            if (area.ShowDialog("Select Area"))
            {
                // Even if several areas are selected, only the first is kept.
                _settings.AreaID = area.IDs().First();

                var data = area.Data().ToObjects<StockArea>().First();

                LocalConfiguration.Save(_settings);

                _areaDescription.Text = data.Code ?? "";

                _packGrid.Area = data;
                _packGrid.Refresh(false, true);
            }
        }

        /// <summary>
        /// Offers locations outside the pack area, and moves the chosen location into it by
        /// resetting its area ID and saving.
        /// </summary>
        private void _addPack_OnClick(object sender, RoutedEventArgs e)
        {
            var area = new MultiSelectDialog<StockLocation>(
                Filter<StockLocation>.Where(x => x.Area.ID).IsNotEqualTo(_settings.AreaID),
                Columns.Required<StockLocation>()
                    .Add(x => x.ID)
                    .Add(x => x.Warehouse.Code)
                    .Add(x => x.Area.Code)
                    .Add(x => x.Code)
                    .Add(x => x.Description)
            );

            if (area.ShowDialog("Select Location"))
            {
                var record = area.Data().ToObjects<StockLocation>().FirstOrDefault();

                if (record != null)
                {
                    record.Area.ID = _settings.AreaID;
                    // The audit note names the pack area's code, which is blank when
                    // _packGrid.Area is null.
                    Client.Save(record, "Moved To Manufacturing (" + _packGrid.Area?.Code + ")");

                    _packGrid.Refresh(false, true);
                }
            }
        }

        private void _packSearch_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            _packGrid.Refresh(false, false);
        }

        /// <summary>
        /// With "linked" checked and a current packet, a row is kept if it has no job or the
        /// packet's setout job. The row must then also pass the text search.
        /// </summary>
        private bool _packGrid_OnOnFilterRecord(CoreRow row)
        {
            var result = true;

            if (_packLinked.IsChecked == true)
            {
                var jobId = row.Get<StockHolding, Guid>(x => x.Job.ID);

                if (_packGrid.CurrentPacket != null)
                {
                    result = jobId == Guid.Empty || jobId == _packGrid.CurrentPacket.Setout.Job.ID;
                }
            }

            // An empty or whitespace search keeps every row. Otherwise any of the listed fields
            // must contain the text, ignoring case.
            return result && (string.IsNullOrWhiteSpace(_packSearch.Text) || (
                row.Get<StockHolding, string>(x => x.Product.Code)
                    .Contains(_packSearch.Text, StringComparison.CurrentCultureIgnoreCase) ||
                row.Get<StockHolding, string>(x => x.Product.Name)
                    .Contains(_packSearch.Text, StringComparison.CurrentCultureIgnoreCase) ||
                row.Get<StockHolding, string>(x => x.Location.Code)
                    .Contains(_packSearch.Text, StringComparison.CurrentCultureIgnoreCase) ||
                row.Get<StockHolding, string>(x => x.Style.Code)
                    .Contains(_packSearch.Text, StringComparison.CurrentCultureIgnoreCase) ||
                row.Get<StockHolding, string>(x => x.Style.Description)
                    .Contains(_packSearch.Text, StringComparison.CurrentCultureIgnoreCase) ||
                row.Get<StockHolding, string>(x => x.Dimensions.UnitSize)
                    .Contains(_packSearch.Text, StringComparison.CurrentCultureIgnoreCase) ||
                row.Get<StockHolding, string>(x => x.Job.JobNumber)
                    .Contains(_packSearch.Text, StringComparison.CurrentCultureIgnoreCase) ||
                row.Get<StockHolding, string>(x => x.Job.Name)
                    .Contains(_packSearch.Text, StringComparison.CurrentCultureIgnoreCase)));
        }

        private void _packLinked_OnChecked(object sender, RoutedEventArgs e)
        {
            _packGrid?.Refresh(false, false);
        }

        /// <summary>
        /// Builds a context menu of the locations in the grid data, keyed by location ID. Choosing
        /// one moves that location to another active area.
        /// </summary>
        private void _returnPack_OnClick(object sender, RoutedEventArgs e)
        {
            var menu = new ContextMenu();

            var locations = _packGrid.Data.ToDictionary<StockHolding, Guid, string>(x => x.Location.ID,
                row => row.Get<StockHolding, string>(x => x.Location.Code) + ": " +
                       row.Get<StockHolding, string>(x => x.Location.Description));

            // With no stock in the grid, no menu opens.
            if (!locations.Any()) return;

            foreach (var location in locations.Keys)
            {
                var menuItem = new MenuItem
                {
                    Header = locations[location],
                    DataContext = location
                };

                // Each handler captures its own location, because a foreach variable is fresh on
                // each iteration.
                menuItem.Click += (o, args) =>
                {
                    // The choice of target area leaves out the pack area itself.
                    var area = new MultiSelectDialog<StockArea>(
                        Filter<StockArea>.Where(x => x.Active).IsEqualTo(true).And(x => x.ID)
                            .IsNotEqualTo(_settings.AreaID),
                        Columns.None<StockArea>()
                            .Add(x => x.ID)
                            .Add(x => x.Warehouse.Code)
                            .Add(x => x.Code)
                            .Add(x => x.Description));

                    if (area.ShowDialog("Select Area"))
                    {
                        // Only the ID and the new area ID are set on a new StockLocation before it
                        // is saved.
                        var record = new StockLocation().SetID(location);
                        record.Area.ID = area.IDs().First();

                        new Client<StockLocation>().Save(record, "Returned From Manufacturing (" +
                                                                 _packGrid.Area?.Code + ")");

                        _packGrid.Refresh(false, true);
                    }
                };

                menu.Items.Add(menuItem);
            }

            menu.IsOpen = true;
        }

        private void _replaceStock_OnClick(object sender, RoutedEventArgs e)
        {
            _packGrid.ReplaceStock();
        }

        private void _packGrid_OnOnSelectItem(object sender, DynamicGridSelectionEventArgs e)
        {
            // Stock replacement is enabled only when at least one row is selected, and null Rows
            // counts as none.
            _replaceStock.IsEnabled = e.Rows?.Any() ?? false;
        }
    }
}
