/*
 * Lists the bills of materials that belong to one job (the Master) and builds new ones by
 * importing from two external estimating sources or from a spreadsheet template. Reload always
 * adds MasterDetailFilter, so the grid stays empty and creation is refused until a master with a
 * real ID is set. Each import first clears the shared materials and activities buffers, then opens
 * a mapping window. That window calls CreateBOMPart and CreateBOMLabour to fill the buffers. When
 * the user accepts, CreateBOM saves a header record, then the buffered lines linked to it, and
 * refreshes the grid.
 */
using Selnoto.Classes;
using Selnoto.Classes.SecurityDescriptors;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Integration.Quaravel;
using ObmeLor.Integration.Logikal;
using ObmeLor.Wpf;
using ObmeLor.WPF;
using Microsoft.Win32;
using NPOI.SS.UserModel;
using PRS.Shared;
using PrivaTor.Integrations.Common;
using PrivaTor.Integrations.Common.BOM;
using PrivaTor.Integrations.Logikal;
using PrivaTor.Integrations.V6;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Lucide = PRS.Shared.Lucide;

namespace PrivaTor
{
    /// <summary>
    /// Detail grid for the Job held in Master. The materials and activities lists are scratch
    /// buffers shared by every import path and by the mapping-window callbacks, so only one import
    /// can be in progress at a time.
    /// </summary>
    internal class JobBillOfMaterialsGrid : DynamicDataGrid<JobBillOfMaterials>, IMasterDetailControl<Job, JobBillOfMaterials>
    {
        /// <summary>
        /// Created only when the user holds CanApproveBillsOfMaterials. It stays null otherwise,
        /// and SelectItems returns early in that case.
        /// </summary>
        private readonly Button? _approve;

        /// <summary>
        /// Import settings are loaded lazily from the global configuration the first time DoAdd or
        /// an import needs them, then reused for the lifetime of the grid.
        /// </summary>
        private LogikalSettings? _logikalSettings;
        private V6Settings? _v6Settings;

        public Job? Master { get; set; }

        /// <summary>
        /// With no master, or a master whose ID is Guid.Empty, this yields a filter that matches
        /// nothing, so an unbound grid shows no rows instead of every job's bills.
        /// </summary>
        public Filter<JobBillOfMaterials> MasterDetailFilter => (Master?.ID ?? Guid.Empty) != Guid.Empty
            ? FilterBuilder.IsEqualTo<JobBillOfMaterials, Guid>(
                Filter<JobBillOfMaterials>.Where(x => x.Job.ID),
                Master!.ID)
            : new Filter<JobBillOfMaterials>().None();

        /// <summary>
        /// Parts appended by CreateBOMPart during a mapping session; every import clears this list
        /// before opening its mapping window, and CreateBOM saves whatever it holds.
        /// </summary>
        private List<JobBillOfMaterialsItem> materials = new List<JobBillOfMaterialsItem>();
        /// <summary>
        /// Labour lines, one per activity ID, merged by CreateBOMLabour; cleared and consumed in
        /// the same way as materials.
        /// </summary>
        private List<JobBillOfMaterialsActivity> activities = new List<JobBillOfMaterialsActivity>();

        public JobBillOfMaterialsGrid()
        {
            // Approval state is shown through the Approve/Unapprove button caption instead of a
            // column; SelectItems and ApproveClick read the Approved value from the row.
            HiddenColumns.Add(x => x.Approved);
            HiddenColumns.Add(x => x.Job.ID);

            if (Security.IsAllowed<CanApproveBillsOfMaterials>())
            {
                _approve = AddButton("Approve", null, ApproveClick);
            }
        }

        /// <summary>
        /// Rows can be added, edited, deleted and filtered, but reordering is switched off.
        /// </summary>
        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);
            options.AddRows = true;
            options.EditRows = true;
            options.DeleteRows = true;
            options.FilterRows = true;
            options.HideDatabaseFilters = true;
            options.SelectColumns = true;
            options.RecordCount = true;
            options.ReorderRows = false;
        }

        /// <summary>
        /// Acts only on the first selected row and toggles its approval: the grid row is patched in
        /// place with UpdateRow, the record is saved with a matching note, and the button caption
        /// is flipped. Every path returns false.
        /// </summary>
        private bool ApproveClick(Button button, CoreRow[] rows)
        {
            if (rows == null || !rows.Any())
            {
                MessageBox.Show("Please select a row first!");
                return false;
            }

            var bom = rows[0].ToObject<JobBillOfMaterials>();

            // An empty Approved becomes the current time; a set one is reset to DateTime.MinValue.
            // The IsEmpty checks below then choose the row value (the time or null), the save note
            // and the button caption from this new value.
            bom.Approved = bom.Approved.IsEmpty() ? DateTime.Now : DateTime.MinValue;
            UpdateRow<DateTime?>(rows[0], "Approved", bom.Approved.IsEmpty() ? null : bom.Approved);

            // Saved through a fresh client with a note describing the change, rather than through
            // the grid's own edit path.
            var stateManager = new ObmeLor.Clients.Client<JobBillOfMaterials>();
            stateManager.Save(bom, bom.Approved.IsEmpty() ? "Cleared Approval" : "Marked as Approved");

            // After approving, the caption becomes "Unapprove", so the next click on the same row
            // reverses the change.
            UpdateButton(_approve, null, _approve.IsEnabled && !bom.Approved.IsEmpty() ? "Unapprove" : "Approve");

            return false;
        }

        /// <summary>
        /// Shows the Approve button only when exactly one row is selected, because ApproveClick
        /// acts on a single row. The caption reflects whether that row already has an Approved
        /// value.
        /// </summary>
        protected override void SelectItems(CoreRow[] rows)
        {
            base.SelectItems(rows);
            if (_approve == null)
                return;
            if (rows != null && rows.Length == 1)
            {
                _approve.Visibility = Visibility.Visible;
                UpdateButton(_approve, null,
                    _approve.IsEnabled && !rows[0].Get<JobBillOfMaterials, DateTime>(c => c.Approved)
                            .IsEmpty()
                        ? "Unapprove"
                        : "Approve");
            }
            else
            {
                _approve.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// The master filter is appended to whatever criteria the caller built, so user filters can
        /// only narrow the master's rows, never widen beyond them.
        /// </summary>
        protected override void Reload(Filters<JobBillOfMaterials> criteria, Columns<JobBillOfMaterials> columns, ref SortOrder<JobBillOfMaterials>? sort, System.Threading.CancellationToken token, Action<CoreTable, Exception?>? action)
        {
            criteria.Add(MasterDetailFilter);
            base.Reload(criteria, columns, ref sort, token, action);
        }

        /// <summary>
        /// Creation needs both the base permission and a master with a non-empty ID, matching the
        /// filter that would otherwise hide the new row.
        /// </summary>
        protected override bool CanCreateItems()
        {
            if( base.CanCreateItems() )
                return (Master?.ID ?? Guid.Empty) != Guid.Empty;
            return false;
        }

        /// <summary>
        /// Links the new bill to the master's job ID and synchronises the job link from it. An
        /// empty Job is used when there is no master, which leaves the link blank.
        /// </summary>
        public override JobBillOfMaterials CreateItem()
        {
            var result = base.CreateItem();
            result.Job.ID = Master?.ID ?? Guid.Empty;
            result.Job.Synchronise( Master ?? new Job() );
            return result;
        }

        /// <summary>
        /// Replaces the plain add with a context menu. Import entries for each source appear only
        /// when its settings allow importing for this master. Template import and "New Bill of
        /// Materials" are always offered, and base.DoAdd runs only if that last entry is chosen.
        /// </summary>
        protected override void DoAdd(bool openEditorOnDirectEdit = false)
        {
            ContextMenu? contextMenu = null;

            // ??= loads the settings once; later imports reuse the same instance.
            _v6Settings ??= new GlobalConfiguration<V6Settings>().Load();
            if (_v6Settings.CanImport<ImportV6BillsOfMaterials>(_v6Settings.ImportBoms, Master))
            {
                contextMenu ??= new ContextMenu();
                // Both entries run the same import routine and differ only in the client type used
                // to reach the source.
                contextMenu.AddItem("Import from V6", PrivaTor.Resources.v6.AsBitmapImage(), () => ImportFromV6<V6Client>());
                contextMenu.AddItem("Import from V6 CRE8 Application", PrivaTor.Resources.v6.AsBitmapImage(), () => ImportFromV6<V6ComClient>());
            }

            _logikalSettings ??= new GlobalConfiguration<LogikalSettings>().Load();
            if (_logikalSettings.CanImport<ImportLogikalBillsOfMaterials>(_logikalSettings.ImportBoms, Master))
            {
                contextMenu ??= new ContextMenu();
                contextMenu.AddItem("Import from Logikal/ReynaPro", PrivaTor.Resources.logikal.AsBitmapImage(), ImportFromLogikal);
            }

            // The menu may still be null here when neither external source is allowed for this
            // master.
            contextMenu ??= new ContextMenu();
            contextMenu.AddItem("Import from Template", Lucide.xls, ImportFromTemplateFile);

            contextMenu.AddSeparator();
            contextMenu.AddItem("New Bill of Materials", null, () => base.DoAdd(openEditorOnDirectEdit), true, 0);
            contextMenu.IsOpen = true;
        }

        /// <summary>
        /// Runs initialise, connect and login in sequence. Each step starts only inside the
        /// previous step's Success callback, and the actual import runs only after a successful
        /// login. Each step registers its error message for LogikalStatus.ExecutableNotFound.
        /// </summary>
        private void ImportFromLogikal()
        {
            if (Master == null)
                return;

            LogikalClient.Instance
                .Initialize()
                .Error(
                    error => { MessageWindow.ShowMessage( "Unable to locate Logikal App!\n\n" + error.Message, "Error", null ); },
                    LogikalStatus.ExecutableNotFound)
                .Success<LogikalInitializeResponse>(initialize =>
                {
                    LogikalClient.Instance.Connect(initialize.Path).Error(
                            error =>
                            {
                                MessageWindow.ShowMessage( "Unable to connect to Logikal!\n\n" + initialize.Path + "\n\n" + error.Message, "Error", null );
                            },
                            LogikalStatus.ExecutableNotFound)
                        .Success<LogikalConnectResponse>(connect =>
                        {
                            LogikalClient.Instance.Login()
                                .Error(
                                    error =>
                                    {
                                        MessageWindow.ShowMessage("Unable to login to Logikal!\n\n" + error.Message, "Error", null);
                                    },
                                    LogikalStatus.ExecutableNotFound)
                                .Success<LogikalLoginResponse>(login =>
                                {
                                    ImportBOMFromLogikal();
                                });
                        });
                });
        }

        /// <summary>
        /// Opens an elevation selection dialog. Its callback takes the first returned bill,
        /// optionally writes its raw files to disk, and shows the mapping window that fills the
        /// buffers. If the dialog is accepted and the buffers hold anything, a bill is created and
        /// the raw spreadsheet is attached to the job.
        /// </summary>
        private void ImportBOMFromLogikal()
        {
            materials.Clear();
            activities.Clear();

            // Captured by the callback and set only when a bill came back, so the spreadsheet is
            // attached only in that case.
            byte[]? exceldata = null;

            var selection = new LogikalElevationSelection(Master!, LogikalElevationSelectionType.BOM,
                ( project, boms ) =>
                {
                    // Only the first returned bill is used; any others are ignored.
                    var bom = boms.FirstOrDefault();
                    if (bom != null)
                    {
                        exceldata = bom.ExcelData;

                        // _logikalSettings is already loaded here, because this path is reachable
                        // only from the DoAdd menu entry that loaded it.
                        if (_logikalSettings.SaveFiles)
                        {
                            // Fixed file names in My Documents, so each import overwrites the
                            // previous copies. A failed write is reported, but the import carries
                            // on.
                            var fileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "BillOfMaterials.xlsx");
                            try
                            {
                                System.IO.File.WriteAllBytes(fileName, bom.ExcelData);
                            }
                            catch (Exception e)
                            {
                                MessageWindow.ShowError("Unable to Save File: " + fileName, e);
                            }
                            fileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "BillOfMaterials.sqlite");
                            try
                            {
                                System.IO.File.WriteAllBytes(fileName, bom.SQLiteData);
                            }
                            catch( Exception e )
                            {
                                MessageWindow.ShowError( "Unable to Save File: " + fileName, e );
                            }
                        }

                        // The four callbacks connect the mapping window to this grid: discounts go
                        // to the master job, and parts and labour go into the shared buffers.
                        var window = new QUARAVELMappingWindow(IntegrationSourceType.Logikal,
                            bom.Styles,
                            bom.Groups,
                            bom.Suppliers,
                            bom.Discounts,
                            bom.Profiles,
                            bom.Gaskets,
                            bom.Components,
                            bom.Glass,
                            bom.Labour,
                            PopulateDiscount,
                            CreateDiscount,
                            CreateBOMPart,
                            CreateBOMLabour
                        );

                        // A dialog result of null is treated as cancelled, and that value becomes
                        // the selection callback's result.
                        return window.ShowDialog() ?? false;
                    }

                    return false;
                }         
            );

            var result = selection.ShowDialog() ?? false;

            if (result)
            {
                // Even when the dialog is accepted, nothing is saved if the mapping produced no
                // parts and no labour.
                if( materials.Any() || activities.Any() )
                {
                    // The selected window quantity is passed in so it appears in the bill's
                    // description.
                    var bom = CreateBOM( null, selection.SelectedWindowsQuantity );

                    if (exceldata != null)
                    {
                        // Uses bom.Number as read after CreateBOM has saved the header.
                        var spreadsheet = new JobSpreadsheet()
                        {
                            Code = $"BOM {bom.Number}",
                            Description = $"Logikal BOM {bom.Number} Imported {DateTime.Now:f}",
                            Data = exceldata,
                            Parent =
                            {
                                ID = Master!.ID
                            }
                        };

                        ObmeLor.Clients.Client.Save(spreadsheet, "Imported From Logikal");
                    }
                }
            }
        }

        /// <summary>
        /// Forwards the mapping window's discount request with the master's job ID.
        /// </summary>
        private void PopulateDiscount( SupplierDiscountGroup group, SupplierDiscountGroupIntegrationSource mapping)
        {
            JobDiscountHelper.PopulateDiscount(Master!.ID, group, mapping);
        }
        
        /// <summary>
        /// Same as PopulateDiscount: the new discount is created against the master's job.
        /// </summary>
        private void CreateDiscount(SupplierDiscountGroupLink group, double value)
        {
            JobDiscountHelper.CreateDiscount(Master!.ID, group, value);
        }

        /// <summary>
        /// Runs inside a modal progress dialog. It saves the header first, then stamps every
        /// buffered part and labour line with the header, the master job and the scope (an empty
        /// scope when null), and saves them. Example: windowsAmount 3.456 gives the description
        /// suffix "- 3.46 Windows"; with 0 the suffix is left out.
        /// </summary>
        private JobBillOfMaterials CreateBOM(JobScope? scope, double windowsAmount = 0)
        {
            var bom = new JobBillOfMaterials();
            
            Progress.ShowModal("Creating Bill of Materials", progress =>
            {
                bom.Job.CopyFrom(Master);
                bom.Description = windowsAmount > 0 ? $"BOM Imported {DateTime.Now} - " + $"{windowsAmount:0.##} Windows" : $"BOM Imported {DateTime.Now}";

                // The header is saved before the loops below copy it into each line, so every line
                // links to a stored record.
                ObmeLor.Clients.Client.Save(bom, "Imported From Logikal");

                progress.Report($"Saving Materials ({materials.Count})" );
                // Sorting by product code fixes the order in which lines are saved.
                materials.SortBy(x => x.Product.Code);
                foreach (var material in materials)
                {
                    material.BillOfMaterials.CopyFrom(bom);
                    material.Job.CopyFrom(Master);
                    material.Scope.CopyFrom(scope ?? new JobScope());
                }

                // Empty saves are skipped for both lists.
                if (materials.Any())
                    ObmeLor.Clients.Client.Save(materials, "Imported From Logikal");

                progress.Report( $"Saving Labour ({activities.Count})" );
                activities.SortBy(x => x.Activity.Code);
                foreach (var activity in activities)
                {
                    activity.BillOfMaterials.CopyFrom(bom);
                    activity.Job.CopyFrom(Master);
                    activity.Scope.CopyFrom(scope ?? new JobScope());
                }
                if( activities.Any() )
                    ObmeLor.Clients.Client.Save(activities, "Imported From Logikal");
            });

            // Runs after the modal progress has closed, so the new bill shows in the grid.
            Refresh(false, true);

            return bom;
        }

        /// <summary>
        /// Each call appends a new line; unlike labour, parts with the same product are not merged.
        /// The unit is copied before the dimensions so that CalculateValueAndUnitSize works from
        /// the product's unit of measure. A null style becomes an empty link.
        /// </summary>
        private void CreateBOMPart( ProductLink product, ProductStyleLink style, IBaseDimensions dimensions, double quantity, double cost )
        {
            var part = new JobBillOfMaterialsItem();

            part.Product.CopyFrom(product);
            part.Dimensions.Unit.CopyFrom(product.UnitOfMeasure);
            part.Dimensions.CopyFrom(dimensions);
            part.Dimensions.CalculateValueAndUnitSize();
            part.Style.CopyFrom(style ?? new ProductStyleLink());
            part.Quantity = quantity;
            part.TotalCost = cost;

            materials.Add(part);
        }

        /// <summary>
        /// Merges labour by activity ID, treating cost as an hourly rate. Example: an existing line
        /// of 1 h costing 60 plus a call with 30 min at 80 gives Duration 1.5 h and TotalCost 60 +
        /// 0.5 × 80 = 100.
        /// </summary>
        private void CreateBOMLabour( ActivityLink activity, TimeSpan duration, double cost )
        {
            var labour = activities.FirstOrDefault(x => x.Activity.ID == activity.ID);
            if (labour == null)
            {
                labour = new JobBillOfMaterialsActivity();
                labour.Activity.CopyFrom(activity);
                activities.Add(labour);
            }
            
            var total = labour.TotalCost;
                labour.Duration += duration;
                labour.TotalCost = total + duration.TotalHours * cost;
        }
        
        /// <summary>
        /// Generic over the client type so the same flow serves both menu entries. The client is
        /// disposed when the method ends. The import stops silently if the connection check fails,
        /// and with a message if the job has no matching project.
        /// </summary>
        private void ImportFromV6<TClient>() where TClient : IV6Client, IDisposable, new()
        {
            if (Master == null)
                return;

            _v6Settings ??= new GlobalConfiguration<V6Settings>().Load();

            using( var client = new TClient() )
            {
                if (!client.CheckConnection())
                    return;

                // The project is looked up by the master's job number and source reference.
                var project = client.GetProject(Master.JobNumber, Master.SourceRef);
                if (project is null)
                {
                    MessageWindow.ShowMessage("This is not a V6 project!", "Not a V6 project");
                    return;
                }

                materials.Clear();
                activities.Clear();

                // Overwritten by the selection callback. After the dialog it holds the scope
                // chosen in the last callback run, which CreateBOM then stamps on every line.
                JobScope scope = new JobScope();
                var selection = new V6ElevationSelection(client, project, true, ( project, variation, elevations ) =>
                {
                    // Fetches every scope of the master job with its SourceRef, for matching
                    // against the chosen variation.
                    var scopes = ObmeLor.Clients.Client.Query(FilterBuilder.IsEqualTo<JobScope, Guid>(Filter<JobScope>.Where(x => x.Job.ID), Master.ID),
                        Columns.Required<JobScope>().Add(x => x.SourceRef )).ToArray<JobScope>();

                    // Matching compares SourceRef, with null treated as "", against the variation
                    // reference. With no variation, the match is a scope whose SourceRef is null
                    // or empty.
                    scope = scopes.FirstOrDefault(x => string.Equals(x.SourceRef ?? "", variation != null ? variation.GetReference() : ""));
                    // With no match, the user is asked whether to create a scope; cancelling
                    // leaves scope null, and the callback returns false.
                    if(scope == null && MessageWindow.ShowOKCancel( "Create Variation?", "Confirm" ))
                    {
                        scope = new JobScope();
                        scope.Job.ID = Master.ID;
                        scope.Description = variation?.Description ?? "";
                        
                        _v6Settings ??= new GlobalConfiguration<V6Settings>().Load();
                        // The scope number is taken from the variation only when the setting is on
                        // and a variation exists; otherwise it keeps its default.
                        if (_v6Settings.UseV6QuoteNumber && variation != null)
                        {
                            scope.Number = variation.GetReference();
                        }
                        
                        // The scope's ex-tax value comes from the variation's sell price, or 0
                        // when there is none.
                        scope.ExTax = variation?.SellPrice ?? 0;
                        ObmeLor.Clients.Client.Save(scope, "Created from Bill of Materials Import");
                    }

                    if (scope == null)
                        return false;

                    var elevationIds = elevations.Select(x => x.ID).ToArray();
                    var variationId = variation?.ID ?? "";

                    // An empty variation ID is passed when no variation was chosen.
                    var bom = client.GetBOM(project, variationId, elevationIds);

                    var window = new QUARAVELMappingWindow(IntegrationSourceType.V6,
                        bom.Styles,
                        bom.Groups,
                        bom.Suppliers,
                        bom.Discounts,
                        bom.Profiles,
                        bom.Gaskets,
                        bom.Components,
                        bom.Glass,
                        bom.Labour,
                        PopulateDiscount,
                        CreateDiscount,
                        CreateBOMPart,
                        CreateBOMLabour
                    );

                    return window.ShowDialog() ?? false;
                });

                var result = selection.ShowDialog() ?? false;

                // Unlike the other imports, the buffers are not checked here, so a bill header is
                // created even when the mapping produced no lines.
                if (result)
                {
                    CreateBOM(scope);
                }
            }
        }

        /// <summary>
        /// Reads every sheet and row of the chosen workbook and sorts rows by the section in column
        /// B into profiles, components or gaskets. Every distinct finish code becomes a style.
        /// These lists go to the mapping window, which gets empty groups, suppliers, discounts,
        /// glass and labour.
        /// </summary>
        private void ImportFromTemplateFile()
        {
            if (Master == null)
                return;

            var openFileDialog = new OpenFileDialog();
            openFileDialog.Filter = "Excel Files|*.xls;*.xlsx";
            if (!openFileDialog.ShowDialog().GetValueOrDefault())
                return;

            var excelProfiles = new List<PrivaTor.Integrations.Common.BOM.ExcelBOMProfile>();
            var excelComponents = new List<PrivaTor.Integrations.Common.BOM.ExcelBOMComponent>();
            var excelGaskets = new List<PrivaTor.Integrations.Common.BOM.ExcelBOMGasket>();
            var finishCodes = new  HashSet<string>();
            try
            {
                // FileShare.ReadWrite lets a workbook that another program still holds open for
                // writing be read.
                using var fs = new FileStream(openFileDialog.FileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                // WorkbookFactory detects the format, so both .xls and .xlsx files can be opened.
                var workbook = NPOI.SS.UserModel.WorkbookFactory.Create(fs);
                
                for (var si = 0; si < workbook.NumberOfSheets; si++)
                {
                    var sheet = workbook.GetSheetAt(si);
                    var rows = sheet.GetRowEnumerator();
                    while (rows.MoveNext())
                    {
                        var row = (IRow)rows.Current;

                        // Column indices are zero-based: section is column B, code N, description
                        // P, quantity C, length H and finish Q.
                        var section = ExtractExcelString(row, 1, uppercase: true);
                        if (string.IsNullOrWhiteSpace(section))
                            continue;

                        var code = ExtractExcelString(row, 13, uppercase: true);
                        if (string.IsNullOrWhiteSpace(code))
                            continue;

                        var description = ExtractExcelString(row, 15);
                        var quantity = ExtractExcelDouble(row, 2);
                        var length = ExtractExcelDouble(row, 7);

                        var finishRaw = ExtractExcelString(row, 16);
                        // The finish is reduced to the text inside its first parentheses, then
                        // upper-cased. Example: "Powder coat (pc12)" becomes "PC12".
                        var finishCode = ExtractBOMStyleCode(finishRaw).ToUpper();

                        // Rows whose quantity is zero, negative, blank or unparseable are skipped,
                        // because ExtractExcelDouble returns 0 for those.
                        if(quantity <= 0)
                            continue;
                        
                        // Sections were upper-cased on extraction, so "Profiles" in the sheet
                        // matches too; rows with any other section are ignored.
                        if (string.Equals(section, "PROFILES"))
                        {
                            if (!string.IsNullOrWhiteSpace(finishCode))
                            {
                                finishCodes.Add(finishCode);
                            }
                            excelProfiles.Add(new PrivaTor.Integrations.Common.BOM.ExcelBOMProfile
                            {
                                Code = code,
                                Description = description,
                                Quantity = quantity,
                                Length = length,
                                Finish = finishCode,
                            });
                        }
                        else if (string.Equals(section, "HARDWARE") || string.Equals(section, "ARTICLES"))
                        {
                            if (!string.IsNullOrWhiteSpace(finishCode))
                            {
                                finishCodes.Add(finishCode);
                            }
                            // For hardware and articles the length column is read as a pack size,
                            // falling back to 1 when it is zero or less.
                            excelComponents.Add(new PrivaTor.Integrations.Common.BOM.ExcelBOMComponent
                            {
                                Code = code,
                                Description = description,
                                Quantity = quantity,
                                PackSize = length > 0 ? length : 1,
                                Finish = finishCode,
                            });
                        }
                        else if (string.Equals(section, "GASKETS"))
                        {
                            if (!string.IsNullOrWhiteSpace(finishCode))
                            {
                                finishCodes.Add(finishCode);
                            }
                            excelGaskets.Add(new PrivaTor.Integrations.Common.BOM.ExcelBOMGasket
                            {
                                Code = code,
                                Description = description,
                                Quantity = quantity,
                                Length = length,
                                Finish = finishCode,
                            });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageWindow.ShowError("Unable to read Excel file", ex);
                return;
            }

            // Reached only when the whole workbook was read without error.
            if (!excelProfiles.Any() && !excelComponents.Any() && !excelGaskets.Any())
            {
                MessageWindow.ShowMessage("No importable rows found in the selected file.", "Import/Export");
                return;
            }

            // Each distinct finish becomes a style whose code and description are the same text.
            // The codes were already upper-cased, so case variants collapse into one entry.
            var excelStyles = finishCodes
                .Select(s => new PrivaTor.Integrations.Common.BOM.ExcelBOMStyle { Code = s, Description = s })
                .ToList();

            // The buffers are cleared only after the file has parsed successfully, just before the
            // mapping window that fills them.
            materials.Clear();
            activities.Clear();

            // No discount-population callback is passed, since the template supplies no discounts.
            var window = new QUARAVELMappingWindow(IntegrationSourceType.Excel,
                excelStyles,
                Array.Empty<IQuaravelGroup>(),
                Array.Empty<IQuaravelSupplier>(),
                Array.Empty<IQuaravelDiscount>(),
                excelProfiles,
                excelGaskets,
                excelComponents,
                Array.Empty<IQuaravelGlass>(),
                Array.Empty<IQuaravelLabour>(),
                null,
                CreateDiscount,
                CreateBOMPart,
                CreateBOMLabour
            );

            bool saveResult = window.ShowDialog() ?? false;

            if (saveResult)
            {
                if (materials.Any() || activities.Any())
                {
                    // The plain spreadsheet import passes no scope, so the lines get an empty
                    // scope link.
                    CreateBOM(null);
                }
            }
        }

        /// <summary>
        /// Missing cells are created as blanks, so any column index is safe to read. The result is
        /// trimmed and optionally upper-cased. Example: a numeric cell holding 12 gives "12", and a
        /// text cell holding " ab " with uppercase set gives "AB".
        /// </summary>
        private static string ExtractExcelString(IRow row, int column, bool uppercase = false)
        {
            var cell = row.GetCell(column, MissingCellPolicy.CREATE_NULL_AS_BLANK);
            string data;
            // Numeric cells, and formulas whose cached result is numeric, are read through
            // NumericCellValue because asking such a cell for StringCellValue throws in NPOI.
            // Boolean and error formula results are read as their text.
            if( cell.CellType == CellType.Formula ? cell.CachedFormulaResultType == CellType.Numeric : cell.CellType == CellType.Numeric )
                data = cell.NumericCellValue.ToString();
            else if( cell.CellType == CellType.Formula && cell.CachedFormulaResultType == CellType.Boolean )
                data = cell.BooleanCellValue ? "TRUE" : "FALSE";
            else if( cell.CellType == CellType.Formula && cell.CachedFormulaResultType == CellType.Error )
                data = FormulaError.ForInt( cell.ErrorCellValue ).String;
            else
                data = cell.StringCellValue ?? "";
            // Upper-casing happens before trimming; the result is the same either way.
            if( !uppercase )
                return data.Trim();
            return data.ToUpper().Trim();
        }

        /// <summary>
        /// Numeric cells and formula cells are read through NumericCellValue. Text cells are parsed
        /// with double.TryParse, so "2.5" gives 2.5. Anything else, including blanks and
        /// unparseable text, gives 0.
        /// </summary>
        private static double ExtractExcelDouble(IRow row, int column)
        {
            var cell = row.GetCell(column, MissingCellPolicy.CREATE_NULL_AS_BLANK);
            if (cell.CellType == CellType.Numeric || cell.CellType == CellType.Formula)
                return cell.NumericCellValue;
            else if (cell.CellType == CellType.String && double.TryParse(cell.StringCellValue, out double value))
                return value;
            // Returning 0 makes the caller skip the row when this value is the quantity.
            return 0;
        }

        /// <summary>
        /// Returns "MILL FINISH" for that exact text in any case. Otherwise it returns the trimmed
        /// text between the first "(" and the next ")". Example: "Satin (ab 1)" gives "ab 1". With
        /// no "(", IndexOf returns -1, so start is 0 and the result is "". An unclosed or empty
        /// pair also gives "".
        /// </summary>
        private static string ExtractBOMStyleCode(string styleRaw)
        {
            if (string.IsNullOrWhiteSpace(styleRaw)) 
                return "";
            if (string.Equals(styleRaw.Trim(), "MILL FINISH", StringComparison.OrdinalIgnoreCase)) 
                return "MILL FINISH";
            var start = styleRaw.IndexOf('(') + 1;
            var end = styleRaw.IndexOf(')', start);
            if (start > 0 && end > start)
                return styleRaw.Substring(start, end - start).Trim();
            return "";
        }
    }
}
