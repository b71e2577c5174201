/*
 * Loads the manufacturing packet behind the current kanban into the panel. LoadKanban either
 * clears and disables everything or binds the packet to the pack and component grids, enables the
 * buttons, shades the progress buttons from the packet stage, and rebuilds the viewer tabs from
 * the drawing, setout documents and section product documents. LoadFormTab fills a quality form
 * tab with a DynamicFormDesignGrid built by GetFormGrid from the stage's saved values. That grid
 * is kept in FormGrid, which LoadKanban resets whenever it rebuilds the tabs.
 */
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.Wpf;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using ObmeLor.DynamicGrid;
using ObmeLor.WPF;

namespace PrivaTor
{
    public partial class FactoryPanel : UserControl, IPanel<ManufacturingPacket>
    {
        /// <summary>
        /// Runs under a wait cursor. Both branches end by refreshing the pack grid when _packLinked
        /// is checked.
        /// </summary>
        private void LoadKanban()
        {
            using (new WaitCursor())
            {
                if (CurrentKanban == null)
                {
                    PdfViewerTab.Items.Clear();
                    _packGrid.CurrentPacket = null;
                    _componentGrid.CurrentPacket = null;
                    // With no kanban, every button under ButtonGrid is disabled, so no action can
                    // run against a missing packet.
                    foreach (var button in ButtonGrid.FindVisualChildren<Button>(true))
                    {
                        button.IsEnabled = false;
                    }

                    // CompleteButton's background serves as the unhighlighted default for the five
                    // progress buttons.
                    var defaultbackground = CompleteButton.Background;
                    Update100Button.Background = defaultbackground;
                    Update075Button.Background = defaultbackground;
                    Update050Button.Background = defaultbackground;
                    Update025Button.Background = defaultbackground;
                    Update000Button.Background = defaultbackground;
                }
                else
                {
                    var packet = KanbanToPacket(CurrentKanban);
                    _packGrid.CurrentPacket = packet;
                    _componentGrid.CurrentPacket = packet;
                    
                    // A missing stage gives station 0 and 0 percent. Station 0 means quality mode,
                    // which collapses MfgRow to height 0; any other station shows it at 50.
                    var PacketStage = GetPacketStage(packet.ID);
                    int Station = PacketStage?.Station ?? 0;
                    var Status = PacketStage?.QualityStatus;
                    double PercentageComlete = PacketStage?.PercentageComplete ?? 0.0;
                    var QualityMode = Station == 0;
                    MfgRow.Height = QualityMode== false ? new GridLength(50) : new GridLength(0);

                    foreach (var button in ButtonGrid.FindVisualChildren<Button>(true))
                    {
                        button.IsEnabled = true;
                    }

                    var defaultbackground = CompleteButton.Background;
                    var brush = new SolidColorBrush(System.Windows.Media.Colors.SteelBlue);
                    // Highlighting is cumulative: for example, 60 percent lights the 0, 25 and 50
                    // buttons but not 75 or 100.
                    Update100Button.Background = PercentageComlete >= 100 ? brush : defaultbackground;
                    Update075Button.Background = PercentageComlete >= 75 ? brush : defaultbackground;
                    Update050Button.Background = PercentageComlete >= 50 ? brush : defaultbackground;
                    Update025Button.Background = PercentageComlete >= 25 ? brush : defaultbackground;
                    // This button is lit for any non-negative percentage, including the 0 used
                    // when no stage exists.
                    Update000Button.Background = PercentageComlete >= 0 ? brush : defaultbackground;

                    // Chooses the tab to select: the drawing if present, otherwise the first
                    // non-superseded setout document, otherwise index 0.
                    int? FirstVisibleTab = null;

                    PdfViewerTab.Items.Clear();
                    // The old form tab is gone, so its grid no longer belongs to the current packet.
                    FormGrid = null;
                    if (QualityMode == false)
                    {
                        PdfViewerTab.Items.Add(new DynamicTabItem() { Header = "Quality Checks", Tag = typeof(DigitalForm) });
                    }

                    if (packet.Drawing.IsValid())
                    {
                        PdfViewerTab.Items.Add(new DynamicTabItem() { Header = packet.Drawing.FileName.ToLower(), Tag = packet.Drawing });
                        FirstVisibleTab = PdfViewerTab.Items.Count - 1;
                    }

                    // Only the ID, superseded value, document ID and file name are fetched for the
                    // setout documents of the kanban's setout.
                    _setoutDocuments = Client.Query<SetoutDocument>(Filter<SetoutDocument>.Where(x => x.Entity.ID).IsEqualTo(CurrentKanban.SetoutID),
                                new Columns<SetoutDocument>().Add(x => x.ID)
                                                             .Add(x => x.Superceded)
                                                             .Add(x => x.Document.ID)
                                                             .Add(x => x.Document.FileName)).ToArray<SetoutDocument>();
                    foreach (var doc in _setoutDocuments)
                    {
                        // A setout document whose document is the group's optimization document
                        // has its ID replaced with the group's ID.
                        if (doc.Document.ID == packet.Setout.Group.OptimizationDocument.ID)
                        {
                            doc.SetID(packet.Setout.Group.ID);
                        }
                        if (doc.Document.FileName != null)
                        {
                            // Only .pdf, .png, .bmp and .jpg files, matched case-insensitively,
                            // get a tab; others, and documents with no file name, are skipped.
                            // Superseded ones stay visible but get a suffix.
                            if (doc.Document.FileName.ToLower().EndsWith(".pdf") || doc.Document.FileName.ToLower().EndsWith(".png") || doc.Document.FileName.ToLower().EndsWith(".bmp") || doc.Document.FileName.ToLower().EndsWith(".jpg"))
                            {
                                PdfViewerTab.Items.Add(new DynamicTabItem()
                                    { Header = doc.Document.FileName.ToLower() + (ObmeLor.Core.CoreUtils.IsEmpty(doc.Superceded) ? "" : " (SUPERCEDED)"), Tag = doc.Document });

                                // Superseded documents are never selected first, and an already
                                // chosen drawing tab keeps precedence.
                                if (ObmeLor.Core.CoreUtils.IsEmpty(doc.Superceded) && FirstVisibleTab == null)
                                {
                                    FirstVisibleTab = PdfViewerTab.Items.Count - 1;
                                }
                            }
                        }
                    }

                    // Product documents need a current section. They are those whose product
                    // appears among the packet's components and whose type is the section's
                    // ProductDocumentType. Unlike setout tabs, they are tagged with the
                    // ProductDocument itself and keep their file name's case with no superseded
                    // mark.
                    if (CurrentSection != null)
                    {
                        productDocuments = Client.Query<ProductDocument>(
                            Filter<ProductDocument>.Where(x => x.Entity.ID).InQuery(Filter<ManufacturingPacketComponent>.Where(x => x.Packet.ID).IsEqualTo(packet.ID), x => x.Product.ID).And(x => x.Type.ID).IsEqualTo(CurrentSection.ProductDocumentType.ID),
                                    new Columns<ProductDocument>().Add(x => x.ID).Add(x => x.Superceded).Add(x => x.Document.ID).Add(x => x.Document.FileName)).ToArray<ProductDocument>();
                        foreach (var doc in productDocuments)
                        {
                            if (doc.Document.FileName != null)
                            {
                                if (doc.Document.FileName.ToLower().EndsWith(".pdf") || doc.Document.FileName.ToLower().EndsWith(".png") || doc.Document.FileName.ToLower().EndsWith(".bmp") || doc.Document.FileName.ToLower().EndsWith(".jpg"))
                                {
                                    PdfViewerTab.Items.Add(new DynamicTabItem() { Header = doc.Document.FileName, Tag = doc });
                                }
                            }
                        }
                    }

                    // With no drawing and no current setout document, the first tab is selected,
                    // which is Quality Checks when it was added.
                    PdfViewerTab.SelectedIndex = FirstVisibleTab ?? 0;
                }

                if (_packLinked.IsChecked == true)
                {
                    _packGrid.Refresh(false, false);
                }
            }
        }

        /// <summary>
        /// The layout is loaded into the DFLayout before the variables. The change handler is
        /// attached and the form assigned before Initialize, and saved values are loaded last, into
        /// the initialized grid.
        /// </summary>
        private DynamicFormDesignGrid GetFormGrid(DigitalFormVariable[] variables, DigitalFormLayout layout, DFLoadStorage values)
        {
            var grid = new DynamicFormDesignGrid()
            {
                BackgroundBrush = WPFUtils.ToBrush(System.Windows.Media.Colors.White, 1.0),
                Variables = variables,
                Mode = FormMode.Edit
            };

            var form = new DFLayout();
            form.LoadLayout(layout.Layout);
            form.LoadVariables(variables);

            grid.OnChanged += FormGrid_OnChanged;
            grid.Form = form;
            grid.Initialize();
            grid.LoadValues(values);
            return grid;
        }

        /// <summary>
        /// Leaves the tab empty when there is no stage, no current section, no form from LoadForm,
        /// or a blank layout. On these early returns FormGrid is not changed here.
        /// </summary>
        private void LoadFormTab(DynamicTabItem tab, ManufacturingPacket packet)
        {
            var PacketStage = GetPacketStage(packet.ID);
            if (PacketStage == null || CurrentSection == null)
            {
                tab.Content = null;
                return;
            }
            // A stage with no saved form data starts from an empty DFLoadStorage.
            var FormData = DigitalForm.DeserializeFormData(PacketStage) ?? new DFLoadStorage();
            var variablelayout = LoadForm(packet);
            if (!variablelayout.HasValue)
            {
                tab.Content = null;
                return;
            }
            var (variables, layout) = variablelayout.Value;
            if(CoreUtils.IsNullOrWhiteSpace(layout.Layout))
            {
                tab.Content = null;
                return;
            }
            // FormGrid is set only after every check has passed.
            FormGrid = GetFormGrid(variables, layout, FormData);

            var Grid = new Grid() { Background = WPFUtils.ToBrush(System.Windows.Media.Colors.WhiteSmoke, 1.0) };
            // Star widths of 0.25, 1 and 0.25 give the form in the middle column two thirds of the
            // width (1 of 1.5), centred.
            WPFUtils.AddColumn(Grid, GridUnitType.Star, 0.25);
            WPFUtils.AddColumn(Grid, GridUnitType.Star, 1);
            WPFUtils.AddColumn(Grid, GridUnitType.Star, 0.25);

            var QCFormBorder = new Border()
            {
                BorderBrush = new SolidColorBrush(System.Windows.Media.Colors.Gray),
                BorderThickness = new Thickness(0.75),
                Margin = new Thickness(0, 5, 0, 5),
                CornerRadius = new CornerRadius(10, 10, 0, 0)
            };
            var QCFormGrid = new Grid();
            var Bounder = new Border();
            Bounder.Background = WPFUtils.ToBrush(System.Windows.Media.Colors.WhiteSmoke, 1.0);
            Bounder.CornerRadius = new CornerRadius(10, 10, 0, 0);
            // The same rounded Bounder is both the background and the opacity mask, so the form is
            // clipped to rounded top corners of radius 10.
            QCFormGrid.OpacityMask = new VisualBrush() { Visual = Bounder };
            QCFormGrid.Children.Add(Bounder);
            QCFormGrid.Children.Add(FormGrid);
            QCFormBorder.Child = QCFormGrid;
            WPFUtils.AddChild(Grid, QCFormBorder, 0, 1, 1, 1);

            // Long forms scroll vertically inside the tab, with the scroll bar shown only when
            // needed.
            var scrollViewer = new ScrollViewer() { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            scrollViewer.Content = Grid;
            tab.Content = scrollViewer;
            
        }

    }
}
