/*
 * Lists digital form instances in a grid, either for one chosen category and form or as a summary
 * of completed forms across many form types, with header filters for category, form, job, date
 * range and completion. Setup loads the active forms and jobs once, builds the header controls and
 * then applies the saved settings; Refresh does nothing until that has finished. Choosing a
 * category through UpdateCategory resolves a form type and a parent type by reflection. Those
 * types drive the form list, the job and scope columns, the saved filters and which toolbar
 * actions show. Refresh then queries the chosen form's instances and question variables in one
 * call and reshapes them so that each question answer becomes a column, while reports, custom
 * modules, PDF export and bulk job or scope changes all work from DataModel built over the current
 * form type.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Mime;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.Core.Reports;
using ObmeLor.DynamicGrid;
using ObmeLor.Scripting;
using ObmeLor.Wpf;
using ObmeLor.Wpf.Reports;
using ObmeLor.WPF;
using Microsoft.Win32;
using PRS.Shared;
using PrivaTor.Configuration;
using PrivaTor.WidgetGroups;
using Syncfusion.Windows.Shared;
using Lucide = PRS.Shared.Lucide;
using Binding = System.Windows.Data.Binding;


using Button = System.Windows.Controls.Button;

namespace PrivaTor
{
    public partial class DigitalFormsDashboard :
        UserControl,
        IDashboardWidget<Common, DigitalFormsDashboardProperties>,
        IBasePanel,
        IRequiresSecurity<CanViewDigitalFormsDashbaord>,
        IHeaderDashboard,
        IActionsDashboard
    {

        /// <summary>
        /// Feeds DateTypeBox: each key is the stored DateFilterType and each value its label.
        /// SetupDateFilters turns the chosen key into the From and To range, and only Custom takes
        /// its range from the two date pickers.
        /// </summary>
        static Dictionary<DateFilterType, string> FilterTypes = new()
        {
            { DateFilterType.Today, "Today" },
            { DateFilterType.Yesterday, "Yesterday" },
            { DateFilterType.Week, "Week to Date" },
            { DateFilterType.SevenDays, "Last 7 Days" },
            { DateFilterType.Month, "Month to Date" },
            { DateFilterType.ThirtyDays, "Last 30 Days" },
            { DateFilterType.Year, "Year to Date" },
            { DateFilterType.TwelveMonths, "Last 12 Months" },
            { DateFilterType.Custom, "Custom" }
        };
        
        /// <summary>
        /// Active digital forms only, loaded once in Setup. UpdateCategory filters this list by
        /// AppliesTo to fill FormBox, and LoadFormType looks up descriptions here, so a form that
        /// is no longer active shows an empty Form Type in the all-forms view.
        /// </summary>
        private List<DigitalForm> DigitalForms;
        /// <summary>
        /// Jobs for JobBox, led by an extra entry whose ID is Guid.Empty and which stands for all
        /// jobs; GetFormQuery adds no job condition while that entry is chosen.
        /// </summary>
        private List<Job> Jobs;
        
        /// <summary>
        /// One entry per category row from the lookup generator: Item1 is the AppliesTo key, Item2
        /// the form type found by CategoryToType or null when none matches, and Item3 the display
        /// text. Entries with a null type get no icon button.
        /// </summary>
        private List<Tuple<string, Type, string>> Categories;

        /// <summary>
        /// Set only at the end of Setup. Refresh returns at once while it is false, so the
        /// selection events raised while the header is built and filled do not query the server.
        /// </summary>
        private bool IsSetup = false;

        private StackPanel CategoryButtonPanel;

        private ComboBox CategoryBox;
        private ComboBox FormBox;
        private ComboBox JobBox;
        private ComboBox IncompleteFormsBox;
        private ComboBox DateTypeBox;
        private Label FromLabel;
        private DatePicker FromPicker;
        private Label ToLabel;
        private DatePicker ToPicker;
        private Button Print;
        private Button FilterBtn;

        /// <summary>
        /// Backgrounds for the category icon buttons: UpdateCategory gives EnabledBrush to the
        /// button whose type equals FormType and DisabledBrush to every other button.
        /// </summary>
        private static readonly SolidColorBrush EnabledBrush = new(Colors.LightYellow);
        private static readonly SolidColorBrush DisabledBrush = new(Colors.LightGray);
        
        /// <summary>
        /// Icon per form type for the category buttons; a form type missing here gets its category
        /// display text as the button content instead.
        /// </summary>
        private static readonly Dictionary<Type, ImageSource> CategoryImages = new()
        {
            { typeof(AssignmentForm), Lucide.calendar_days },
            { typeof(KanbanForm), Lucide.clipboard_list },
            { typeof(JobForm), Lucide.folder_kanban },
            { typeof(JobITPForm), Lucide.clipboard_check },
            { typeof(EmployeeForm), Lucide.users },
            { typeof(LeaveRequestForm), Lucide.plane_takeoff },
            { typeof(ManufacturingPacketStage), Lucide.factory },
            { typeof(TimeSheetForm), Lucide.clock },
            { typeof(PurchaseOrderItemForm), Lucide.shopping_cart },
            { typeof(DeliveryForm), Lucide.truck }
        };

        /// <summary>
        /// Extra parent fields shown per parent type. Item1 is a column path that GetFormQuery adds
        /// to the query and LoadDataIntoGrid copies into a string column of the same name; a parent
        /// type with no entry adds none.
        /// </summary>
        public static readonly Dictionary<Type, List<Tuple<string, string>>> ParentColumns = new()
        {
            { typeof(Kanban), new() { new Tuple<string, string>("Parent.Number", "Task No") } },
            { typeof(JobITP), new() { new Tuple<string, string>("Parent.Code", "Code") } },
            { typeof(Assignment), new() { new Tuple<string, string>("Parent.Number", "Ass. No") } },
            { typeof(Employee), new() { new Tuple<string, string>("Parent.Code", "Employee") } },
            { typeof(PurchaseOrderItem), new() { new Tuple<string, string>("Parent.PONumber", "PO No") } }
        };

        /// <summary>
        /// Per form type, the job path and the job scope path. UpdateCategory only checks whether
        /// each is blank: a blank or absent path hides the matching toolbar action, so KanbanForm
        /// shows Set Job Number but not Set Job Scope, and a form type not listed shows neither.
        /// </summary>
        public static Dictionary<Type, Tuple<string, string>> ChangeableLinks = new()
        {
            { typeof(JobForm), new Tuple<string, string>("Parent.ID", "Scope.ID") },
            { typeof(AssignmentForm), new Tuple<string, string>("Job.ID", "JobScope.ID") },
            { typeof(KanbanForm), new Tuple<string, string>("Job.ID", "") }
        };
        
        public DigitalFormsDashboardProperties Properties { get; set; }
        public event LoadSettings<DigitalFormsDashboardProperties> LoadSettings;
        public event SaveSettings<DigitalFormsDashboardProperties> SaveSettings;

        public DashboardHeader Header { get; set; } = new DashboardHeader();

        /// <summary>
        /// Category buttons keyed by form type, rebuilt in SetupHeader and walked by UpdateCategory
        /// to highlight the one for the current FormType.
        /// </summary>
        private Dictionary<Type, Button> CategoryButtons = new();
        
        public DigitalFormsDashboard()
        {
            InitializeComponent();
            Grid.OnGetRowStyle = Grid_OnGetRowStyle;
        }

        /// <summary>
        /// Must run before Refresh can do anything: it loads the data the header needs, builds the
        /// header, applies the saved filter settings and only then marks the panel ready.
        /// SetupHeader relies on Categories and Jobs being filled, and SetupFilters relies on the
        /// controls SetupHeader creates, so these calls must stay in this order.
        /// </summary>
        public void Setup()
        {
            // Both lookups travel in one request: the active digital forms, and the jobs under the
            // default job lookup filter with only ID, number and name.
            QueryMultipleResults queries = Client.QueryMultiple([
                new KeyedQueryDef<DigitalForm>(Filter<DigitalForm>.Where(x => x.Active).IsEqualTo(true), null, null, null),
                new KeyedQueryDef<Job>(LookupFactory.DefineFilter<Job>(), Columns.None<Job>().Add(x => x.ID).Add(x => x.JobNumber).Add(x => x.Name), null, null)
            ]);
            
            DigitalForms = queries.Get<DigitalForm>().ToObjects<DigitalForm>().ToList();
            
            DigitalFormCategoryLookups categories = new();
            // Puts a blank-keyed 'Select Category' entry first; CategoryToType finds no type for
            // the empty key, so the entry becomes a tuple with a null type and no icon button.
            categories.OnAfterGenerateLookups += (sender, entries) =>
            {
                entries.Insert(0, new LookupEntry("", "Select Category"));
            };

            // Resolves each AppliesTo key to its form type so the buttons and the grid know the
            // concrete type; the parent type found here is discarded, because SetCategory resolves
            // it again when a category is chosen.
            Categories = categories.AsTable("AppliesTo").Rows.Select(x =>
            {
                string category = x.Get<string>("AppliesTo")!;
                if (CategoryToType(category, out var formType, out var parentType))
                {
                    return new Tuple<string, Type, string>(category, formType, x.Get<string>("Display")!);
                }
                return new Tuple<string, Type, string>(category, null!, x.Get<string>("Display")!);
            }).ToList();
            
            Grid.Categories = Categories;
            
            Jobs = queries.Get<Job>().ToObjects<Job>().ToList();
            Jobs.Insert(0, new Job() { ID = Guid.Empty, JobNumber = "ALL", Name = "All Jobs" });

            SetupHeader();
            SetupFilters();

            IsSetup = true;
        }

        /// <summary>
        /// Creates every header control and attaches each SelectionChanged handler only after the
        /// saved value is in place, so loading Properties does not feed back through the handlers.
        /// UpdateCategory at the end then fills the form list and the job state for the saved
        /// category.
        /// </summary>
        public void SetupHeader()
        {
            CategoryBox = new ComboBox()
            {
                Width = 150,
                VerticalContentAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 5, 0)
            };

            // The combo box list starts with an ALL_FORMS entry that has no icon button; Refresh
            // sends that key to RefreshAllForms. SelectedValuePath Item1 makes Properties.Category
            // hold the AppliesTo key rather than the display text.
            var cats = new List<Tuple<string, Type, string>>
            {
                new ("ALL_FORMS", null, "All Forms"),
            };
            cats.AddRange(Categories);
            CategoryBox.ItemsSource = cats;
            CategoryBox.SelectedValuePath = "Item1";
            CategoryBox.DisplayMemberPath = "Item3";
            CategoryBox.SelectedValue = Properties.Category;
            CategoryBox.SelectionChanged += Category_SelectionChanged;

            CategoryButtonPanel = new StackPanel()
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 0, 5, 0)
            };
            
            CategoryButtons.Clear();
            foreach (var (category,type, name) in Categories)
            {
                // Only categories that resolved to a form type get a button. The tooltip is the
                // entity name after its last dot, passed through SplitCamelCase, and Tag carries
                // the category key back to UpdateCategory on a click.
                if (type != null)
                {
                    var button = new Button()
                    {
                        Tag = category,
                        Margin = new Thickness(0, 0, 2, 0),
                        BorderBrush = new SolidColorBrush(Colors.Gray),
                        BorderThickness = new Thickness(0.75),
                        Width = 25,
                        Padding = new Thickness(2),
                        ToolTip = type.EntityName().Split('.').Last().SplitCamelCase()
                    };

                    if (CategoryImages.TryGetValue(type, out var image))
                        button.Content = new Image() { Source = image };
                    else
                        button.Content = name;

                    button.Click += CatagoryButton_Click;
                    CategoryButtons.Add(type, button);

                    CategoryButtonPanel.Children.Add(button);
                }
            }

            // The icon buttons and the category combo box are alternatives: exactly one of them is
            // visible, chosen by UseIconsForFormTypes and switched later by ToggleFormTypeIcons.
            if (Properties.UseIconsForFormTypes)
            {
                CategoryButtonPanel.Visibility = Visibility.Visible;
                CategoryBox.Visibility = Visibility.Collapsed;
            }
            else
            {
                CategoryButtonPanel.Visibility = Visibility.Collapsed;
                CategoryBox.Visibility = Visibility.Visible;
            }

            // FormBox stays disabled until UpdateCategory finds a parent type. It has no
            // SelectedValuePath, so its SelectedValue is the DigitalForm item itself, which
            // FormBox_SelectionChanged relies on.
            FormBox = new ComboBox
            {
                Width = 250,
                VerticalContentAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 5, 0),
                IsEnabled = false,
            };

            
            FormBox.SelectionChanged += FormBox_SelectionChanged;
            FormBox.ItemsSource = new Dictionary<DigitalForm, string>();

            JobBox = new ComboBox()
            {
                Width = 250,
                Margin = new Thickness(0, 0, 5, 0),
                VerticalContentAlignment = VerticalAlignment.Center,
            };

            // Keys are job IDs and values read 'number : name', for example 'ALL : All Jobs' for
            // the Guid.Empty entry. The handler is attached after SelectedIndex is set, so this
            // first selection does not overwrite Properties.JobID.
            JobBox.ItemsSource = Jobs.ToDictionary(x => x.ID, x => x.JobNumber + " : " + x.Name);
            JobBox.SelectedIndex = 0;
            JobBox.SelectedValuePath = "Key";
            JobBox.DisplayMemberPath = "Value";
            JobBox.SelectionChanged += JobBox_SelectionChanged;

            DateTypeBox = new ComboBox()
            {
                Width = 120,
                VerticalContentAlignment = VerticalAlignment.Center
            };
            DateTypeBox.ItemsSource = FilterTypes;
            DateTypeBox.SelectedValuePath = "Key";
            DateTypeBox.DisplayMemberPath = "Value";
            // The saved type is set before the handler is attached, so no refresh happens here;
            // SetupFilters computes the actual range later.
            DateTypeBox.SelectedValue = Properties.DateFilterType;
            DateTypeBox.SelectionChanged += DateTypeBox_SelectionChanged;

            FromLabel = new Label()
            {
                Content = "From",
                VerticalContentAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 5, 0)
            };
            // SetupDateFilters enables the pickers only for Custom. Their change handlers copy
            // each date into Properties even while a preset range is shown.
            FromPicker = new DatePicker
            {
                Width = 100,
                Background = new SolidColorBrush(Colors.LightYellow),
                VerticalContentAlignment = VerticalAlignment.Center,
                FirstDayOfWeek = DayOfWeek.Monday,
                Margin = new Thickness(0, 0, 5, 0)
            };
            FromPicker.SelectedDateChanged += FromPicker_SelectedDateChanged;

            ToLabel = new Label()
            {
                Content = "To",
                VerticalContentAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 5, 0)
            };
            ToPicker = new DatePicker
            {
                Width = 100,
                Background = new SolidColorBrush(Colors.LightYellow),
                VerticalContentAlignment = VerticalAlignment.Center,
                FirstDayOfWeek = DayOfWeek.Monday,
                Margin = new Thickness(0, 0, 5, 0)
            };
            ToPicker.SelectedDateChanged += ToPicker_SelectedDateChanged;

            
            IncompleteFormsBox = new ComboBox
            {
                Width = 130,
                Margin = new Thickness(0, 0, 5, 0),
                VerticalContentAlignment = VerticalAlignment.Center,
            };
            // Item2 is the value stored in ShowIncompleteForms: 'Completed Forms' is false and
            // limits the grid to forms completed in the date range, while 'All Forms' is true and
            // also lets in forms with no completion time.
            IncompleteFormsBox.ItemsSource = new List<Tuple<string, bool>>()
            {
                new Tuple<string, bool>("Completed Forms", false),
                new Tuple<string, bool>("All Forms", true),
            };
            IncompleteFormsBox.DisplayMemberPath = "Item1";
            IncompleteFormsBox.SelectedValuePath = "Item2";
            IncompleteFormsBox.SelectedValue = Properties.ShowIncompleteForms;
            IncompleteFormsBox.SelectionChanged += IncompleteFormsBox_SelectionChanged;
            
            Print = new Button()
            {
                Width = 25,
                Height = 25,
                Content = new Image()
                {
                    Source = Lucide.printer
                }
            };
            Print.Click += Print_Click;
            
            FilterBtn = new Button()
            {
                Width = 25,
                Height = 25,
                Content = new Image()
                {
                    Source = Lucide.filter
                },
                Margin = new Thickness(0, 0, 5, 0)
            };
            FilterBtn.Click += Filter_Click;
            
            // Clear removes whatever the header held before, so after EndUpdate the header
            // contains exactly these controls, the filter and print buttons on the right.
            Header.BeginUpdate().Clear()
                .Add(CategoryBox)
                .Add(CategoryButtonPanel)
                .Add(FormBox)
                .Add(JobBox)
                .Add(DateTypeBox)
                .Add(FromLabel)
                .Add(FromPicker)
                .Add(ToLabel)
                .Add(ToPicker)
                .Add(IncompleteFormsBox)
                .AddRight(FilterBtn)
                .AddRight(Print)
                .EndUpdate();

            // Applies the saved category last, once JobBox and FormBox exist, because
            // UpdateCategory writes to both.
            UpdateCategory(Properties.Category);
        }

        /// <summary>
        /// The selected value is the boolean Item2; GetFormQuery reads the stored flag to add a
        /// no-completion-time alternative to the date condition.
        /// </summary>
        private void IncompleteFormsBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs args)
        {
            Properties.ShowIncompleteForms = (bool)IncompleteFormsBox.SelectedValue;
            Refresh();
        }

        /// <summary>
        /// Builds a fresh menu on each click, so the check marks always follow the current
        /// Properties and CustomFilterIndex. Saved filters and Manage Filters appear only when a
        /// category with a parent type is chosen, because saved filters are stored under the parent
        /// type name.
        /// </summary>
        private void Filter_Click(object sender, RoutedEventArgs e)
        {
            var menu = new ContextMenu();

            menu.AddCheckMenuItem("Use Form Type Icons", ToggleFormTypeIcons, Properties.UseIconsForFormTypes);
            menu.AddCheckMenuItem("Show Date Filter", ToggleDateFilter, Properties.ShowDateFilter);
            menu.AddCheckMenuItem("Show Job Filter", ToggleJobFilter, Properties.ShowJobFilter);
            menu.AddSeparator();

            if (ParentType != null)
            {
                if (Properties.Filters.TryGetValue(ParentType.Name, out var filters))
                {
                    var idx = 0;

                    var items = new List<MenuItem>();
                    foreach (var entry in filters)
                    {
                        // Each item's tag carries its position, its serialized filter text and the
                        // shared list of items. The list fills as the loop runs, so by the time a
                        // click happens ExecuteFilter can reach and uncheck every other entry.
                        items.Add(menu.AddCheckMenuItem(entry.Name, Tuple.Create(idx, entry.Filter, items), ExecuteFilter, CustomFilterIndex == idx));
                        idx++;
                    }
                }

                menu.AddSeparatorIfNeeded();
                menu.AddItem("Manage Filters", Lucide.filter, ManageFilters_Click);
            }
            
            menu.IsOpen = true;
        }
        
        /// <summary>
        /// Flips the stored flag on each call, whatever isChecked holds, and then shows either the
        /// icon buttons or the category combo box, the same two states SetupHeader sets up.
        /// </summary>
        private void ToggleFormTypeIcons(bool isChecked)
        {
            Properties.UseIconsForFormTypes = !Properties.UseIconsForFormTypes;
            if (Properties.UseIconsForFormTypes)
            {
                CategoryButtonPanel.Visibility = Visibility.Visible;
                CategoryBox.Visibility = Visibility.Collapsed;
            }
            else
            {
                CategoryButtonPanel.Visibility = Visibility.Collapsed;
                CategoryBox.Visibility = Visibility.Visible;
            }
        }
        
        /// <summary>
        /// Lists the reports stored under SectionName, which is the chosen form's ID, so each
        /// digital form keeps its own report set. Manage Reports is added only for users allowed to
        /// design reports.
        /// </summary>
        private void Print_Click(object sender, RoutedEventArgs e)
        {
            var menu = new ContextMenu();
            foreach (var report in ReportUtils.LoadReports(SectionName, DataModel(Selection.None)))
            {
                menu.AddItem(report.Name, Lucide.printer, report, PrintReport_Click);
            }

            if (Security.IsAllowed<CanDesignReports>())
            {
                menu.AddSeparatorIfNeeded();
                menu.AddItem("Manage Reports", Lucide.printer, ManageReports_Click);
            }

            menu.IsOpen = true;
        }

        /// <summary>
        /// Chooses the record set from the template's flags. When a report allows both selected and
        /// all records the user is asked; otherwise the one allowed set is used, and with neither
        /// the report gets an empty model. For example, SelectedRecords true and AllRecords false
        /// gives Selection.Selected, which DataModel turns into an ID list filter over the grid's
        /// selected rows.
        /// </summary>
        private void PrintReport_Click(ReportTemplate obj)
        {
            Selection selection;

            if (obj.SelectedRecords && obj.AllRecords)
                selection = RecordSelectionDialog.Execute();
            else if (obj.SelectedRecords)
                selection = Selection.Selected;
            else if (obj.AllRecords)
                selection = Selection.All;
            else
                selection = Selection.None;
            
            ReportUtils.PreviewReport(obj, DataModel(selection), false, Security.IsAllowed<CanDesignReports>());
        }

        /// <summary>
        /// Uses the same section and empty-selection data model as Print_Click, so reports managed
        /// here are the ones that menu lists.
        /// </summary>
        private void ManageReports_Click()
        {
            new ReportManager()
            {
                DataModel = DataModel(Selection.None),
                Section = SectionName,
                Populate = true
            }.ShowDialog();
        }

        private void Search_KeyUp(object sender, KeyEventArgs e)
        {
            Refresh();
        }

        private void JobBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // SelectedValue is the job's Guid key. UpdateCategory also sets JobBox to Guid.Empty,
            // which reaches this handler, so UpdateCategory saves and restores Properties.JobID
            // around that change.
            Properties.JobID = (Guid)JobBox.SelectedValue!;
            Refresh();
        }

        /// <summary>
        /// Shows or hides the whole date group together: the type box, both labels and both
        /// pickers.
        /// </summary>
        private void SetDateFilterVisibility(bool visible)
        {
            var visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            FromLabel.Visibility = visibility;
            FromPicker.Visibility = visibility;
            ToLabel.Visibility = visibility;
            ToPicker.Visibility = visibility;
            DateTypeBox.Visibility = visibility;
        }

        private void SetJobFilterVisibility(bool visible)
        {
            var visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            JobBox.Visibility = visibility;
        }

        /// <summary>
        /// Returns early when the value has not changed, which ends the loop when SetupDateFilters
        /// writes DateTypeBox.SelectedValue back. Switching to Custom seeds the saved range from
        /// what the pickers show, which is the previous preset's range because the picker handlers
        /// stored it, and falls back to today for an empty picker.
        /// </summary>
        private void DateTypeBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            var value = (DateFilterType)DateTypeBox.SelectedValue;
            if (Properties.DateFilterType == value)
                return;
            Properties.DateFilterType = value;

            if (value == DateFilterType.Custom)
            {
                Properties.FromDate = FromPicker.SelectedDate == null || FromPicker.SelectedDate == DateTime.MinValue
                    ? DateTime.Today
                    : FromPicker.SelectedDate.Value;
                Properties.ToDate = ToPicker.SelectedDate == null || ToPicker.SelectedDate == DateTime.MinValue
                    ? DateTime.Today
                    : ToPicker.SelectedDate.Value;
            }
            
            SetupDateFilters();
            Refresh();
        }

        /// <summary>
        /// An emptied picker counts as today. The date is always stored in Properties.FromDate, but
        /// From and the grid change only in Custom mode; under a preset this handler runs when
        /// SetupDateFilters fills the picker, and the stored date becomes the start of any later
        /// Custom range.
        /// </summary>
        private void FromPicker_SelectedDateChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            var value = FromPicker.SelectedDate ?? DateTime.Today;
            if (Properties.FromDate == value)
                return;
            Properties.FromDate = value;

            if (Properties.DateFilterType == DateFilterType.Custom)
            {
                From = value;
                Refresh();
            }
        }


        /// <summary>
        /// Mirrors the From picker for the end of the range. To is the last day included, because
        /// the queries stop before the start of the following day.
        /// </summary>
        private void ToPicker_SelectedDateChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            var value = ToPicker.SelectedDate ?? DateTime.Today;
            if (Properties.ToDate == value)
                return;
            Properties.ToDate = value;
            if (Properties.DateFilterType == DateFilterType.Custom)
            {
                To = value;
                Refresh();
            }
        }

        /// <summary>
        /// True while UpdateCategory runs, so FormBox_SelectionChanged, fired by UpdateCategory's
        /// own changes to FormBox, does not raise OnUpdateDataModel; UpdateCategory raises it once
        /// at the end instead.
        /// </summary>
        private bool _changing;
        
        /// <summary>
        /// Applies a category: stores it, resolves the form and parent types, highlights the
        /// matching icon, enables or clears the job filter, shows the toolbar actions the form type
        /// supports and refills the form list. It does not refresh the grid itself; the click and
        /// selection handlers call Refresh afterwards.
        /// </summary>
        private void UpdateCategory(string category)
        {
            _changing = true;

            Properties.Category = category;
            
            SetCategory(Properties.Category);

            foreach (var (type, control) in CategoryButtons)
            {
                if (type == FormType)
                    control.Background = EnabledBrush;
                else
                    control.Background = DisabledBrush;
            }

            // A form type with no JobLink anywhere along its link chain cannot be filtered by job,
            // so JobBox is disabled and shows All Jobs. The saved JobID is put back after the
            // selection handler overwrites it, so returning to a job-linked category brings back
            // the earlier job.
            var jobLink = FormType != null ? GetJobLink("", FormType, true) : "";
            if (string.IsNullOrWhiteSpace(jobLink))
            {
                var old = Properties.JobID;
                JobBox.SelectedValue = Guid.Empty;
                JobBox.IsEnabled = false;
                Properties.JobID = old;
            }
            else
            {
                JobBox.SelectedValue = Properties.JobID;
                JobBox.IsEnabled = true;
            }

            string jobProp = "";
            string scopeProp = "";
            if (FormType != null && ChangeableLinks.TryGetValue(FormType, out Tuple<string, string> props))
            {
                jobProp = props.Item1;
                scopeProp = props.Item2;
            }

            if (_jobAction != null)
            {
                _jobAction.Visibility = string.IsNullOrWhiteSpace(jobProp) ? Visibility.Collapsed : Visibility.Visible;
            }

            if (_jobScopeAction != null)
            {
                _jobScopeAction.Visibility =
                    string.IsNullOrWhiteSpace(scopeProp) ? Visibility.Collapsed : Visibility.Visible;
            }

            // Without a parent type there are no forms to pick. Otherwise the list holds the
            // active forms whose AppliesTo equals the parent type name, behind a 'Select Form'
            // placeholder with Guid.Empty; the saved form is reselected if it is still listed,
            // else the placeholder is. Replacing ItemsSource or the selection raises
            // FormBox_SelectionChanged, which updates Form and Properties.SelectedForm.
            if (this.ParentType == null)
            {
                FormBox.IsEnabled = false;
                FormBox.ItemsSource = new Dictionary<DigitalForm, string>();
            }
            else
            {
                var formlist = DigitalForms.Where(x => x.AppliesTo == this.ParentType.Name).ToList();
                formlist.Insert(0, new DigitalForm() { ID = Guid.Empty, Description = "Select Form" });

                FormBox.ItemsSource = formlist;
                if (Properties.SelectedForm != Guid.Empty)
                {
                    if (formlist.Where(x => x.ID == Properties.SelectedForm).FirstOrDefault() is { } entry)
                        FormBox.SelectedItem = entry;
                    else
                        FormBox.SelectedIndex = 0;
                }
                else FormBox.SelectedIndex = 0;

                FormBox.DisplayMemberPath = "Description";

                FormBox.IsEnabled = true;
            }
            
            _changing = false;
            // Raised once, after _changing is cleared, with the section and data model of the form
            // now selected.
            OnUpdateDataModel?.Invoke(this.SectionName, DataModel(Selection.None));
        }
        
        /// <summary>
        /// The button's Tag holds the category key set in SetupHeader.
        /// </summary>
        private void CatagoryButton_Click(object sender, RoutedEventArgs e)
        {
            UpdateCategory((sender as Button)?.Tag as string);
            Refresh();
        }

        private void Category_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            UpdateCategory(CategoryBox.SelectedValue as string);
            Refresh();
        }

        /// <summary>
        /// Form becomes null when the list is emptied, and the placeholder gives Guid.Empty; either
        /// way Refresh hides the grid and DataModel returns an empty model.
        /// </summary>
        private void FormBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            Form = FormBox.SelectedValue as DigitalForm;
            Properties.SelectedForm = Form?.ID ?? Guid.Empty;
            if (!_changing)
                OnUpdateDataModel?.Invoke(this.SectionName, DataModel(Selection.None));
            Refresh();
        }

        public bool IsReady { get; set; }

        public event DataModelUpdateEvent? OnUpdateDataModel;

        private PanelAction? _jobAction = null;
        private PanelAction? _jobScopeAction = null;
        
        /// <summary>
        /// The ??= keeps one instance of each job action across calls, so UpdateCategory and
        /// Grid_OnSelectItem change the visibility and enabled state of the same objects the host
        /// shows. Set Job Scope has no click handler of its own; its entries come from
        /// LoadJobScopes.
        /// </summary>
        public void CreateToolbarButtons(IPanelHost host)
        {
            host.CreatePanelAction(new PanelAction("Export Forms", Lucide.file_up, action =>
            {
                SaveToFolder_Click();
            }));
            
            // Set Job Number Action
            _jobAction ??= new PanelAction("Set Job Number", Lucide.hash, SetJobNumber);

            host.CreatePanelAction(_jobAction);

            // Set Job Scope Action
            _jobScopeAction ??= new PanelAction("Set Job Scope", Lucide.folder_kanban, null, LoadJobScopes);
            
            host.CreatePanelAction(_jobScopeAction);
        }

        /// <summary>
        /// Builds the entries for Set Job Scope from the job of the first selected row, read
        /// through the form type's job link path plus '.ID'. No job link, no selected row or an
        /// empty job ID gives no entries; otherwise each scope of that job becomes an entry whose
        /// data is the scope ID and whose click runs SetJobScope.
        /// </summary>
        private IPanelActionEntry[] LoadJobScopes(PanelAction arg)
        {
            var output = new List<IPanelActionEntry>();
            
            var jobLink = GetJobLink("", FormType, true);
            if (!string.IsNullOrWhiteSpace(jobLink))
            {
                jobLink += ".ID";
                if (Grid.SelectedRows
                    .Select(x => x[jobLink])
                    .FirstOrDefault() is { } jobID)
                {
                    if (!jobID.Equals(Guid.Empty))
                    {
                        foreach (var jobScope in Client.Query<JobScope>(
                                     Filter<JobScope>.Where(x => x.Job.ID).IsEqualTo((Guid)jobID),
                                     Columns.None<JobScope>().Add(x => x.ID).Add(x => x.Number).Add(x => x.Description))
                                     .ToObjects<JobScope>())
                        {
                            var actionEntry = new PanelActionEntry<Guid>(
                                $"{jobScope.Number}: {jobScope.Description}", Lucide.wrench, jobScope.ID,
                                SetJobScope);

                            output.Add(actionEntry);
                        }
                    }
                }
            }

            return output.ToArray();
        }

        /// <summary>
        /// Job forms carry the scope link themselves, so their own IDs are updated; for any other
        /// form type the change goes to the parent records found through Parent.ID. Distinct keeps
        /// a parent shared by several selected forms from being loaded twice.
        /// </summary>
        private void SetJobScope(PanelActionEntry<Guid> scopeid)
        {
            Type type = FormType == typeof(JobForm) ? FormType : ParentType;
            if (type == null) return;

            string idCol = FormType == typeof(JobForm) ? "ID" : "Parent.ID";
        
            Guid[] ids = Grid.SelectedRows.Select(x => x[idCol]).OfType<Guid>().Distinct().ToArray();
        
            Progress.ShowModal("Updating Job Scopes", progress =>
            {
                var objs = ClientFactory.CreateClient(type)
                    .Query(Filter.Create(type, "ID", Operator.InList, ids),
                        Columns.Create(type, ColumnTypeFlags.Required))
                    .ToObjects(type).ToArray();
                
                // Level 0 searches only the JobForm's own properties; level 1, used for a parent
                // type, also looks inside each of the parent's entity link types.
                var jobScopeLink = GetJobScopeLink("", type, FormType == typeof(JobForm) ? 0 : 1);
            
                foreach (BaseObject obj in objs)
                    obj.SetPropertyValue(jobScopeLink + ".ID", scopeid.Data);
            
                // All changed records are saved in one call with the same note, then the grid is
                // reloaded after the progress window closes.
                ClientFactory.CreateClient(type).Save(objs, "Updated Job Number");
            });
        
            Refresh();
        }

        /// <summary>
        /// Asks for a job, then sets it on the same records SetJobScope would change: the job forms
        /// themselves, or the parents of any other form type. The job link is searched on that
        /// type's own properties only, not through nested links.
        /// </summary>
        private void SetJobNumber(PanelAction obj)
        {
            var dialog = new MultiSelectDialog<Job>(
                LookupFactory.DefineFilter<Job>(),
                Columns.None<Job>().Add(x => x.ID).Add(x => x.JobNumber).Add(x => x.Name),
                false
            );

            if (dialog.ShowDialog())
            {
                var jobID = dialog.IDs().FirstOrDefault();

                Type type = FormType == typeof(JobForm) ? FormType : ParentType;
                if (type == null) return;

                string idCol = FormType == typeof(JobForm) ? "ID" : "Parent.ID";

                Guid[] ids = Grid.SelectedRows.Select(x => x[idCol]).OfType<Guid>().Distinct().ToArray();

                Progress.ShowModal("Updating Job Numbers", progress =>
                {
                    var objs = ClientFactory.CreateClient(type)
                        .Query(Filter.Create(type, "ID", Operator.InList, ids),
                            Columns.Create(type, ColumnTypeFlags.Required))
                        .ToObjects(type).ToArray();

                    var jobLink = GetJobLink("", type, false);

                    foreach (var obj in objs)
                        obj.SetPropertyValue(jobLink + ".ID", jobID);
                    
                    ClientFactory.CreateClient(type).Save(objs, "Updated Job Number");
                });

                Refresh();
            }
        }

        public void Heartbeat(TimeSpan time)
        {
            
        }

        public Dictionary<string, object[]> Selected() => new Dictionary<string, object[]>();
        /// <summary>
        /// Reports and custom modules are stored per section: with a real form chosen the section
        /// is that form's ID as text, otherwise the shared 'Digital Forms' section.
        /// </summary>
        public string SectionName
        {
            get
            {
                if (Form == null || Form.ID == Guid.Empty)
                    return "Digital Forms";
                return "" + Form.ID;
            }
        }
        
        /// <summary>
        /// Without a concrete form the model is an empty query over DigitalForm. Otherwise the
        /// filter is built for FormType from the grid's selected IDs, every record, or none, and
        /// DigitalFormReportDataModel is created by reflection because FormType is known only at
        /// run time; the form ID is its second constructor argument.
        /// </summary>
        public DataModel DataModel(Selection selection)
        {
            if (FormType == null || Form == null || Form.ID == Guid.Empty)
                return new AutoDataModel<DigitalForm>(new Filter<DigitalForm>().None());

            IFilter filter;
            switch (selection)
            {
                case Selection.Selected:
                    var ids = Grid.SelectedRows.Select(x => x.Get<Guid>("ID", true)).ToArray();
                    filter = Filter.Create<Entity>(FormType, x => x.ID).InList(ids);
                    break;
                case Selection.All:
                    filter = Filter.Create(FormType).All();
                    break;
                case Selection.None:
                default:
                    filter = Filter.Create(FormType).None();
                    break;
            }

            return Activator.CreateInstance(typeof(DigitalFormReportDataModel<>).MakeGenericType(FormType), filter,
                Form.ID) as DataModel;
        }

        /// <summary>
        /// Adds a 'Loading Modules...' placeholder and loads module thumbnails on a worker thread.
        /// The continuation runs on the UI context and replaces the placeholder with the modules at
        /// its position, so they sit above Manage Modules, which is added straight away.
        /// </summary>
        public void BuildActionsMenu(ContextMenu menu)
        {
            var loadingModules = menu.AddItem("Loading Modules...", null, null, false);

            Task.Run(() => CustomModuleUtils.LoadCustomModuleThumbnails(SectionName, DataModel(Selection.None)))
                .ContinueWith(task =>
                {
                    var modules = task.Result;
                    var idx = menu.Items.IndexOf(loadingModules);
                    menu.Items.RemoveAt(idx);

                    foreach (var (module, image) in modules)
                    {
                        menu.AddItem(module.Name, image, module, ExecuteModule_Click, true, idx);
                        idx += 1;
                    }
                }, System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());
            
            if (Security.IsAllowed<CanCustomiseModules>())
            {
                menu.AddSeparatorIfNeeded();
                menu.AddItem("Manage Modules", Lucide.script, ManageModules_Click);
            }
        }
            

        /// <summary>
        /// Exports the selected grid rows as PDFs through a visible report of the current form's
        /// section: no report shows a message, one report is used directly, and several are offered
        /// in a menu. SaveToFolder is generic over the form type, so it is closed over FormType and
        /// invoked by reflection.
        /// </summary>
        private void SaveToFolder_Click()
        {
            if (Form == null || FormType == null)
            {
                MessageWindow.ShowMessage("Please select a form first.", "Select form");
                return;
            }
            
            var section = Form.ID.ToString();
            var dataModel = DataModel(Selection.None);
            var reports = ReportUtils.LoadReports(section, dataModel)
                .Where(x => x.Visible).ToList();
            var method = typeof(DigitalFormsDashboard).GetMethod("SaveToFolder",
                    BindingFlags.NonPublic | BindingFlags.Instance)!
                .MakeGenericMethod(FormType);

            if (reports.Count == 0)
                MessageWindow.ShowMessage("No reports are currently defined for this Digital Form!", "No report found");
            else if (reports.Count == 1)
                method.Invoke(this, [reports[0]] );
            else
            {
                var menu = new ContextMenu();
                foreach (var report in reports)
                    menu.AddItem(report.Name, null, report, r => method.Invoke(this, [ r ] ));
                menu.IsOpen = true;
            }
        }

        /// <summary>
        /// Runs only when a folder is chosen. Each row selected at that moment is rendered through
        /// its own data model and written to the folder, replacing any file of the same name, and
        /// the folder is then opened in Explorer.
        /// </summary>
        private void SaveToFolder<TForm>(ReportTemplate report)
            where TForm : Entity, IDigitalFormInstance, IRemotable, IPersistent, new()
        {
            var dialog = new System.Windows.Forms.FolderBrowserDialog();
            try
            {
                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK &&
                    !string.IsNullOrWhiteSpace(dialog.SelectedPath))
                {
                    var data = Grid.SelectedRows;

                    Progress.ShowModal("Saving forms", progress =>
                    {
                        foreach (var row in data)
                        {
                            var formId = row.Get<Guid>("ID", true);
                            // The form Number is the base file name. When the form's
                            // ExportExpression yields text, it is appended after " - " and passed
                            // through SanitiseFileName, and ".pdf" is added to the whole name.
                            var fileName = row.Get<string>("Number", true)!;

                            progress.Report($"Saving form {fileName}");
                        
                            // Each PDF covers just one form instance, filtered by its ID, with the
                            // digital form's ID passed alongside.
                            var dataModel = new DigitalFormReportDataModel<TForm>(
                                Filter<TForm>.Where(x => x.ID).IsEqualTo(formId), Form.ID);

                            var pdf = ReportUtils.ReportToPDF(report, dataModel, true);

                            var computedName = dataModel.EvaluateExpression(Form.ExportExpression)?.Trim();
                            var outputFileName = string.IsNullOrWhiteSpace(computedName)
                                ? fileName
                                : $"{fileName} - {computedName.SanitiseFileName()}";

                            File.WriteAllBytes(Path.Combine(dialog.SelectedPath, outputFileName + ".pdf"), pdf);
                        }
                    });
                    Process.Start("explorer.exe", dialog.SelectedPath);
                }
            }
            finally
            {
                dialog?.Dispose();
            }
        }

        /// <summary>
        /// Saved filters live in Properties.Filters under the parent type name and are converted to
        /// and from the editor's definitions. On OK the whole list for that parent type is
        /// replaced, and the grid refreshes only while a custom filter is active.
        /// </summary>
        private void ManageFilters_Click()
        {
            var filters = Properties.Filters.GetValueOrDefault(ParentType.Name) ?? new List<DFFilter>();
            var gridFilters = new CoreFilterDefinitions();
            gridFilters.AddRange(filters.Select(x => new CoreFilterDefinition { Name = x.Name, Filter = x.Filter }));

            var window = new DynamicGridFilterEditor(gridFilters, FormType);
            if (window.ShowDialog() == true)
            {
                Properties.Filters[ParentType.Name] = window.Filters
                    .Select(x => new DFFilter { Name = x.Name, Filter = x.Filter })
                    .ToList();
                if (CustomFilterIndex.HasValue)
                    Refresh();
            }
        }

        /// <summary>
        /// Behaves like a radio group: checking an entry unchecks the others and applies its
        /// filter, deserialized as a Filter over the current FormType; unchecking the active entry
        /// clears the custom filter, and unchecking any other entry changes nothing. For example,
        /// with entries 0 to 2 and entry 1 active, checking 2 leaves only 2 checked and sets
        /// CustomFilterIndex to 2.
        /// </summary>
        private void ExecuteFilter(Tuple<int, string, List<MenuItem>> tag, bool isChecked)
        {
            var (index, filter, items) = tag;
            if (isChecked)
            {
                var i = 0;
                foreach (var item in items)
                {
                    item.IsChecked = i == index;
                    i++;
                }

                CustomFilter = Serialization.Deserialize(typeof(Filter<>).MakeGenericType(FormType), filter) as IFilter;
                CustomFilterIndex = index;
                Refresh();
            }
            else if (index == CustomFilterIndex)
            {
                CustomFilter = null;
                CustomFilterIndex = null;
                Refresh();
            }
        }

        /// <summary>
        /// Picks the record set by the same rules as PrintReport_Click, runs the module script and
        /// refreshes only when the run returns true. A compile error shows its message alone; any
        /// other failure shows the formatted exception.
        /// </summary>
        private void ExecuteModule_Click(CustomModule obj)
        {
            if (!string.IsNullOrWhiteSpace(obj.Script))
            {
                try
                {
                    Selection selection;
                    if (obj.SelectedRecords && obj.AllRecords)
                        selection = RecordSelectionDialog.Execute();
                    else if (obj.SelectedRecords)
                        selection = Selection.Selected;
                    else if (obj.AllRecords)
                        selection = Selection.All;
                    else
                        selection = Selection.None;

                    if (ScriptDocument.RunCustomModule(DataModel(selection), new Dictionary<string, object[]>(), obj.Script))
                        Refresh();
                }
                catch (CompileException c)
                {
                    MessageBox.Show(c.Message);
                }
                catch (Exception err)
                {
                    MessageBox.Show(CoreUtils.FormatException(err));
                }
            }
            else
            {
                MessageBox.Show("Unable to load " + obj.Name);
            }
        }

        /// <summary>
        /// The module manager gets a data model over the selected rows, while BuildActionsMenu
        /// loads thumbnails with an empty one.
        /// </summary>
        private void ManageModules_Click()
        {
            var section = SectionName;
            var dataModel = DataModel(Selection.Selected);
            new CustomModuleManager()
            {
                Section = section,
                DataModel = dataModel
            }.ShowDialog();
        }

        /// <summary>
        /// Only hides or shows the date controls; GetFormQuery applies From and To whether they are
        /// visible or not, so the results do not change.
        /// </summary>
        private void ToggleDateFilter(bool isChecked)
        {
            Properties.ShowDateFilter = isChecked;
            SetDateFilterVisibility(Properties.ShowDateFilter);
        }

        /// <summary>
        /// Refreshes because GetFormQuery applies the job condition only while ShowJobFilter is on;
        /// hiding the box therefore drops the job condition from the results.
        /// </summary>
        private void ToggleJobFilter(bool isChecked)
        {
            Properties.ShowJobFilter = isChecked;
            SetJobFilterVisibility(Properties.ShowJobFilter);
            Refresh();
        }


        /// <summary>
        /// The active date range, both days included: presets set it in SetupDateFilters and the
        /// pickers set it in Custom mode.
        /// </summary>
        private DateTime From { get; set; }
        private DateTime To { get; set; }

        /// <summary>
        /// True when the form type derives from BaseEntityForm&lt;,,&gt;; only then is
        /// FormProcessed queried and a Processed column shown.
        /// </summary>
        private bool IsEntityForm { get; set; } = false;
        
        private System.Type _parentType;
        /// <summary>
        /// Setting either type also passes it to the grid, so the grid works with the same types as
        /// this panel.
        /// </summary>
        private Type ParentType
        {
            get => _parentType;
            set
            {
                _parentType = value; 
                this.Grid.ParentType = value;
            }
        }
        
        private Type _formType;
        private Type FormType
        {
            get => _formType;
            set
            {
                _formType = value; 
                this.Grid.FormType = value;
            }
        }

        private DigitalForm? Form { get; set; }

        /// <summary>
        /// The saved filter chosen in the filter menu, added to the form query by GetFormQuery,
        /// together with its menu position. SetCategory clears both because saved filters belong to
        /// one parent type.
        /// </summary>
        private IFilter? CustomFilter { get; set; }
        private int? CustomFilterIndex { get; set; }

        /// <summary>
        /// Gives the number of days since Monday: Monday is 0, Saturday 5 and Sunday 6. On a
        /// Sunday, "Week to Date" therefore starts six days back, on the Monday, covering 7 days.
        /// </summary>
        private static int WeekDay(DateTime date)
        {
            if (date.DayOfWeek == DayOfWeek.Sunday)
                return 6;
            return ((int)date.DayOfWeek) - 1;
        }

        /// <summary>
        /// Turns the stored filter type into From and To, both inclusive days. Ranges that count
        /// back include today: SevenDays starts six days back and ThirtyDays 29 days back, giving
        /// seven and thirty days, and TwelveMonths starts the day after the same day one year
        /// earlier. Writing the pickers raises their handlers, which store the dates in Properties,
        /// and only Custom leaves the pickers editable.
        /// </summary>
        private void SetupDateFilters()
        { 
            switch (this.Properties.DateFilterType)
            {
                case DateFilterType.Today:
                    this.From = DateTime.Today;
                    this.To = DateTime.Today;
                    break;
                case DateFilterType.Yesterday:
                    this.From = DateTime.Today.AddDays(-1);
                    this.To = DateTime.Today.AddDays(-1);
                    break;
                case DateFilterType.Week:
                    this.From = DateTime.Today.AddDays(-WeekDay(DateTime.Today));
                    this.To = DateTime.Today;
                    break;
                case DateFilterType.SevenDays:
                    this.From = DateTime.Today.AddDays(-6);
                    this.To = DateTime.Today;
                    break;
                case DateFilterType.Month:
                    this.From = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
                    this.To = DateTime.Today;
                    break;

                case DateFilterType.ThirtyDays:
                    this.From = DateTime.Today.AddDays(-29);
                    this.To = DateTime.Today;
                    break;
                case DateFilterType.Year:
                    this.From = new DateTime(DateTime.Today.Year, 1, 1);
                    this.To = DateTime.Today;
                    break;
                case DateFilterType.TwelveMonths:
                    this.From = DateTime.Today.AddYears(-1).AddDays(1);
                    this.To = DateTime.Today;
                    break;
                case DateFilterType.Custom:
                    this.From = this.Properties.FromDate;
                    this.To = this.Properties.ToDate;
                    break;
            }

            DateTypeBox.SelectedValue = Properties.DateFilterType;

            this.FromPicker.SelectedDate = From;
            this.ToPicker.SelectedDate = To;

            var isCustom = this.Properties.DateFilterType == DateFilterType.Custom;

            FromPicker.IsEnabled = isCustom;
            ToPicker.IsEnabled = isCustom;
        }

        private void SetupJobFilter()
        {
            JobBox.SelectedValue = Properties.JobID;
        }

        /// <summary>
        /// Applies the saved range, job and visibility settings once the header controls exist;
        /// Setup calls it before IsSetup is set, so none of this refreshes the grid.
        /// </summary>
        private void SetupFilters()
        {
            SetupDateFilters();
            SetupJobFilter();
            
            SetDateFilterVisibility(Properties.ShowDateFilter);
            SetJobFilterVisibility(Properties.ShowJobFilter);
        }

        /// <summary>
        /// Static cache shared by every dashboard and built on the first CategoryToType call; it
        /// maps a parent type name to the form instance type and that parent type.
        /// </summary>
        private static Dictionary<string, Tuple<Type, Type>>? FormInstanceTypes = null;

        /// <summary>
        /// A category key is the name of a parent type. An entity qualifies when it implements
        /// IDigitalFormInstance&lt;T&gt; and T derives from EntityLink&lt;P&gt;; it is stored under
        /// P.Name with the pair (entity, P), so an entity whose T derives from
        /// EntityLink&lt;Kanban&gt; is found under 'Kanban'. A key with no entry, such as ALL_FORMS
        /// or the blank placeholder, returns false with both types null.
        /// </summary>
        private static bool CategoryToType(string category, [NotNullWhen(true)] out Type formType,
            [NotNullWhen(true)] out Type parentType)
        {
            if (FormInstanceTypes == null)
            {
                FormInstanceTypes = CoreUtils.Entities
                    .Where(x => x.GetInterfaces().Contains(typeof(IDigitalFormInstance)))
                    .Select(x =>
                    {
                        // Find the generic interface type (IDigitalFormInstance<T>)
                        var genericType = x.GetInterfaces().Where(d => d.IsGenericType && d.GetGenericTypeDefinition().Equals(typeof(IDigitalFormInstance<>))).FirstOrDefault();
                        if (genericType != null)
                        {
                            // Find the EntityLink superclass generic type (EntityLink<T>)
                            if (genericType.GenericTypeArguments[0].GetSuperclassDefinition(typeof(EntityLink<>)) is {} elt)
                            {
                                // find the Parent type
                                var parent = elt.GenericTypeArguments[0];
                                return new Tuple<string, Type, Type>(parent.Name, x, parent);
                            }
                        }
                        return null;
                    }).Where(x => x != null)
                    .ToDictionary(x => x!.Item1, x => new Tuple<Type, Type>(x!.Item2, x!.Item3));
            }
            
            if (!FormInstanceTypes.TryGetValue(category, out var types))
            {
                formType = null!;
                parentType = null!;
                return false;
            }

            formType = types.Item1;
            parentType = types.Item2;
            return true;
        }


        /// <summary>
        /// Clears the custom filter on every call, then resolves the types. A null or unknown
        /// category leaves both types null and IsEntityForm false, which disables FormBox and,
        /// outside ALL_FORMS, makes Refresh hide the grid.
        /// </summary>
        private void SetCategory(string? category)
        {
            this.CustomFilter = null;
            this.CustomFilterIndex = null;
            if (category == null || !CategoryToType(category, out var formType, out var parentType))
            {
                this.IsEntityForm = false;
                this.ParentType = null;
                this.FormType = null;
                return;
            }
            this.IsEntityForm = formType.IsSubclassOfRawGeneric(typeof(BaseEntityForm<,,>));
            this.ParentType = parentType;
            this.FormType = formType;
        }

        /// <summary>
        /// Searches the public properties of a type for an EntityLink&lt;&gt; property and returns
        /// a dotted path to the first JobLink it finds, for example "Parent.Job" when a form's
        /// parent holds the job. An empty result means the type has no job link. A null type
        /// also returns an empty string.
        /// </summary>
        private static string GetJobLink(string prefix, Type type, bool recursive)
        {
            if (type == null) return "";
            
            // Only properties whose type's direct base type is EntityLink<> count as links.
            var links = type.GetProperties().Where(x => x.PropertyType.BaseType != null &&
                                                        x.PropertyType.BaseType.IsGenericType &&
                                                        x.PropertyType.BaseType.GetGenericTypeDefinition() == typeof(EntityLink<>));

            // Links are tried in the order GetProperties returns them, and the search goes depth
            // first, so a job link nested inside an earlier link is returned before a direct job
            // link that comes later.
            foreach (var link in links)
            {
                if (link.PropertyType == typeof(JobLink))
                {
                    return (string.IsNullOrEmpty(prefix) ? "" : prefix + ".") + link.Name;
                }
                else if (recursive)
                {
                    var result = GetJobLink((string.IsNullOrEmpty(prefix) ? "" : prefix + ".") + link.Name, link.PropertyType, recursive);
                    if (!string.IsNullOrEmpty(result))
                        return result;
                }
            }
            
            return "";
        }

        /// <summary>
        /// Runs the same search as GetJobLink for a JobScopeLink, but with bounded depth: level 0
        /// looks only at the type's own properties, and level 1 also at the properties of each link
        /// type. The type must not be null, since its properties are read straight away.
        /// </summary>
        private static string GetJobScopeLink(string prefix, Type type, int recurselevel)
        {
            var links = type.GetProperties().Where(x => x.PropertyType.BaseType != null &&
                                                        x.PropertyType.BaseType.IsGenericType &&
                                                        x.PropertyType.BaseType.GetGenericTypeDefinition() ==
                                                        typeof(EntityLink<>));

            foreach (var link in links)
            {
                if (link.PropertyType == typeof(JobScopeLink))
                {
                    return (string.IsNullOrEmpty(prefix) ? "" : prefix + ".") + link.Name;
                }
                else if (recurselevel > 0)
                {
                    var result = GetJobScopeLink((string.IsNullOrEmpty(prefix) ? "" : prefix + ".") + link.Name,
                        link.PropertyType, recurselevel - 1);
                    if (!string.IsNullOrEmpty(result))
                        return result;
                }
            }

            return "";
        }

        private static string GetJobLink<T>(bool recursive) where T : IDigitalFormInstance
            => GetJobLink("", typeof(T), recursive);

        private static string GetJobScopeLink<T>(int recurselevel) where T : IDigitalFormInstance
             => GetJobScopeLink("", typeof(T), recurselevel);

        /// <summary>
        /// Builds the query for the chosen form's instances of type T, with the columns
        /// LoadDataIntoGrid reads and the default lookup sort for T.
        /// </summary>
        private IKeyedQueryDef GetFormQuery<T>() 
            where T: Entity, IRemotable, IPersistent, IDigitalFormInstance, new()
        {
            var sort = LookupFactory.DefineSort<T>();

            var jobLink = GetJobLink<T>(true);
            var jobScopeLink = GetJobScopeLink<T>(typeof(T) == typeof(Selnoto.Classes.JobForm) ? 0 : 1);
            
            #region filter
            // Completion must fall from the start of From up to, but not including, the start of
            // the day after To. With the Today preset both are today, so anything completed from
            // midnight until just before the next midnight matches.
            var dateFilter =
                Filter<T>.Where(x => x.FormCompleted).IsGreaterThanOrEqualTo(this.From)
                    .And(x => x.FormCompleted).IsLessThan(this.To.AddDays(1));

            // With ShowIncompleteForms the date condition gains an alternative for forms with no
            // completion time, so those appear whatever the range.
            if (this.Properties.ShowIncompleteForms)
                dateFilter.Or(x => x.FormCompleted).IsEqualToConstant(FilterConstant.Null);

            // Only instances of the chosen form that are not cancelled; a cancelled form holds a
            // FormCancelled time other than DateTime.MinValue.
            var filter = Filter<T>.Where(x => x.Form.ID).IsEqualTo(Form!.ID)
                .And(x => x.FormCancelled).IsEqualTo(DateTime.MinValue)
                .And(dateFilter);
            
            // The job condition needs a real job chosen, the job filter shown and a job link on T;
            // its path is the link plus '.ID', such as 'Parent.Job.ID' when the link sits on the
            // parent.
            if (this.Properties.JobID != Guid.Empty && this.Properties.ShowJobFilter && !string.IsNullOrWhiteSpace(jobLink))
                filter.And<Guid>(jobLink + ".ID").IsEqualTo(this.Properties.JobID);

            if (CustomFilter != null)
                ((IFilter)filter).And(CustomFilter);
            #endregion

            #region columns
            // FormData carries the answers that LoadDataIntoGrid spreads into question columns;
            // the Location fields and Form.ID are copied into the grid table unchanged.
            var columns = Columns.None<T>()
                .Add(x => x.ID)
                .Add(x => x.Number)
                .Add(x => x.Description)
                .Add(x => x.CreatedBy)
                .Add(x => x.Created)
                .Add(x => x.Form.ID)
                .Add(x => x.FormData)
                .Add(x => x.FormStarted)
                .Add(x => x.FormCompleted)
                .Add(x => x.FormCompletedBy.UserID)
                .Add(x => x.Location.Timestamp)
                .Add(x => x.Location.Latitude)
                .Add(x => x.Location.Longitude);

            if (IsEntityForm)
                columns = columns.Add(x => x.FormProcessed);

            // The parent's default lookup columns are added under 'Parent.'; LoadDataIntoGrid
            // joins their values into Parent.Description.
            foreach (var column in LookupFactory.DefineColumns(this.ParentType).ColumnNames())
                columns.Add("Parent." + column);
            
            if (ParentColumns.TryGetValue(this.ParentType, out var names))
                foreach (var (column, name) in names)
                    columns.Add(column);

            // Job and scope ID and number columns are added only when T has such a link, under the
            // same paths LoadDataIntoGrid later copies.
            if (!string.IsNullOrWhiteSpace(jobLink))
            {
                columns.Add(jobLink + ".ID");
                columns.Add(jobLink + ".JobNumber");
            }

            if (!string.IsNullOrWhiteSpace(jobScopeLink))
            {
                columns.Add(jobScopeLink + ".ID");
                columns.Add(jobScopeLink + ".Number");
            }
            #endregion

            return new KeyedQueryDef<T>(filter, columns, sort);
        }

        /// <summary>
        /// Reshapes the raw query rows into the table the grid shows: fixed columns first, then
        /// parent, job and scope columns, then one string column per question variable. It also
        /// hands the job and scope link paths and the question titles to the grid.
        /// </summary>
        private void LoadDataIntoGrid(
            List<DigitalFormVariable> variables, 
            CoreTable formData,
            List<string> additionalColumns,
            CoreTable? jobITPs
        )
        {
            var table = new CoreTable();
            table.AddColumn<Guid>("ID");
            table.AddColumn<Guid>("Form.ID");
            table.AddColumn<Guid>("Parent.ID");
            table.AddColumn<DateTime>("Location.Timestamp");
            table.AddColumn<double>("Location.Latitude");
            table.AddColumn<double>("Location.Longitude");
            table.AddColumn<string>("FormData");
            table.AddColumn<string>("Number");

            #region Parent Columns
            if (ParentColumns.TryGetValue(this.ParentType, out var names))
                foreach (var (column, name) in names)
                    table.AddColumn<string>(column);
            #endregion

            #region Job Column

            string jobLink = GetJobLink("", FormType, true);
            Grid.JobLink = jobLink;
            if (!string.IsNullOrWhiteSpace(jobLink))
            {
                // When the job link is the parent itself its ID column would be 'Parent.ID', which
                // already exists, so only the number column is added.
                if (!jobLink.Equals("Parent"))
                    table.AddColumn<Guid>(jobLink + ".ID");
                table.AddColumn<string>(jobLink + ".JobNumber");
            }

            #endregion

            #region Job Scope Columns

            string scopeLink = GetJobScopeLink("", FormType, FormType == typeof(JobForm)? 0 : 1);
            Grid.JobScopeLink = scopeLink;
            if (!string.IsNullOrWhiteSpace(scopeLink))
            {
                table.AddColumn<Guid>(scopeLink + ".ID");
                table.AddColumn<string>(scopeLink + ".Number");
            }

            #endregion

            table.AddColumn<string>("Description");
            table.AddColumn<string>("Parent.Description");
            table.AddColumn<DateTime>("Created");
            table.AddColumn<string>("Created By");
            table.AddColumn<DateTime>("Completed");
            table.AddColumn<string>("Completed By");

            if (IsEntityForm)
                table.AddColumn<bool>("Processed");

            #region Question Columns

            if (variables.Count > 0)
            {
                foreach (var variable in variables)
                {
                    // A '/' in a variable code becomes a space in the column name, and the header
                    // title is that name in title case; for example 'site/ok' gives column 'site
                    // ok' titled 'Site Ok'. Codes that collide after this, such as 'a/b' and 'a
                    // b', raise an error message and keep only the first column.
                    var filtered = variable.Code.Replace("/", " ");
                    Grid.QuestionCodes[filtered] = Thread.CurrentThread.CurrentCulture.TextInfo.ToTitleCase(filtered.ToLower());
                    if (table.HasColumn(filtered))
                    {
                        MessageWindow.ShowError("Error: duplicate variable code " + filtered, "Error: duplicate variable code " + filtered, "Duplicate code");
                    }
                    else
                    {
                        table.AddColumn<string>(filtered);
                    }
                }
                        
            }

            #endregion
            
            foreach (var row in formData.Rows)
            {
                // Each raw row becomes a FormType object so the common form fields are read
                // through IDigitalFormInstance.
                var obj = row.ToObject(FormType) as IDigitalFormInstance;

                var newRow = table.NewRow();
                
                newRow["ID"] = obj!.ID;
                newRow["Form.ID"] = obj.Form.ID;
                newRow["Parent.ID"] = obj.ParentID();
                newRow["Location.Timestamp"] = obj.Location.Timestamp;
                newRow["Location.Latitude"] = obj.Location.Latitude;
                newRow["Location.Longitude"] = obj.Location.Longitude;
                newRow["FormData"] = obj.FormData;
                newRow["Number"] = obj.Number;
                newRow["Description"] = obj.Description;

                List<string> valuestoclean = new List<string>();

                // Parent.Description joins every non-null, non-Guid value from the 'Parent.' query
                // columns with ' : '; for example the values 'K-12', null and 'Pump' give 'K-12 :
                // Pump'.
                foreach (string colid in additionalColumns)
                {
                    object? coldata = row[colid];
                    if (coldata != null && !(coldata is Guid))
                    {
                        valuestoclean.Add(coldata.ToString() ?? "");
                    }
                    
                }

                newRow["Parent.Description"] = string.Join(" : ", valuestoclean);

                // An empty Created time falls back to FormStarted.
                newRow["Created"] = (obj as Entity)!.Created.IsEmpty() ? obj.FormStarted : (obj as Entity)!.Created;
                newRow["Created By"] = (obj as Entity)!.CreatedBy;
                newRow["Completed"] = obj.FormCompleted;
                newRow["Completed By"] = obj.FormCompletedBy.UserID;

                // Processed is true when FormProcessed holds any time after DateTime.MinValue.
                if (IsEntityForm)
                    newRow["Processed"] = obj.FormProcessed > DateTime.MinValue;

                #region Parent Data

                // Extra parent values are written as text, so a null value becomes an empty
                // string.
                if (names != null)
                    foreach (var (column, name) in names)
                        newRow[column] = $"{row[column]}";

                #endregion


                #region Job Data

                if (!string.IsNullOrWhiteSpace(jobLink))
                {
                    newRow[jobLink + ".ID"] = row[jobLink + ".ID"];
                    newRow[jobLink + ".JobNumber"] = (row[jobLink+".JobNumber"])?.ToString();
                }
                #endregion
                
                #region Job Scope Data

                if (!string.IsNullOrWhiteSpace(scopeLink))
                {
                    newRow[scopeLink + ".ID"] = row[scopeLink + ".ID"];
                    newRow[scopeLink + ".Number"] = (row[scopeLink + ".Number"])?.ToString();
                }
                #endregion

                #region Variable Data

                // With variables, FormData is read as a code-keyed dictionary and each answer is
                // deserialized and formatted by its variable before going into its column. Without
                // variables it is read as a Guid-keyed dictionary, and values go only into columns
                // named by the Guid text; FormData that deserializes to null leaves the question
                // cells empty.
                if (variables.Count > 0)
                {
                    var dictionary = Serialization.Deserialize<Dictionary<string, object>>(obj.FormData);
                    if (dictionary != null)
                    {
                        var storage = new DFLoadStorage(dictionary, null);

                        foreach (var variable in variables)
                        {
                            var value = variable.Deserialize(storage.GetEntry(variable.Code));
                            var formatted = variable.FormatValue(value);

                            var filtered = variable.Code.Replace("/", " ");
                            if (table.HasColumn(filtered))
                            {
                                newRow[filtered] = formatted;
                            }
                        }
                    }
                }
                else
                {
                    var dictionary = Serialization.Deserialize<Dictionary<Guid, object>>(obj.FormData);
                    if (dictionary != null)
                    {
                        foreach (var kvp in dictionary.Keys)
                        {
                            var key = kvp.ToString();
                            if (table.HasColumn(key))
                            {
                                newRow[key] = dictionary[kvp];
                            }
                        }
                    }
                }

                #endregion

                table.Rows.Add(newRow);
            }

            Grid.ItemsSource = table;
            Grid.Visibility = Visibility.Visible;
        }


        /// <summary>
        /// Sends one combined request: the form's variables in Sequence order, the form instances
        /// from GetFormQuery and, for JobITP parents, the JobITP records that are parents of the
        /// matched forms. Only query columns starting with 'Parent.' are passed on for the
        /// description.
        /// </summary>
        private void RefreshData<TForm>() 
            where TForm: Entity, IRemotable, IPersistent, IDigitalFormInstance, new()
        {
            var formQueryDef = GetFormQuery<TForm>();

            var defs = new List<IKeyedQueryDef>();
            defs.Add(new KeyedQueryDef<DigitalFormVariable>(Filter<DigitalFormVariable>.Where(x => x.Form.ID)
                .IsEqualTo(Form!.ID), null, new SortOrder<DigitalFormVariable>(x => x.Sequence), null));
            defs.Add(formQueryDef);

            if (ParentType == typeof(JobITP))
            {
                defs.Add(new KeyedQueryDef<JobITP>(Filter<JobITP>.Where(x => x.ID).InQuery(((IQueryDef)formQueryDef).Filter as Filter<JobITPForm>, x => x.Parent.ID), Columns.None<JobITP>().Add(x => x.ID, x => x.Job.JobNumber), null, null));
            }
            var result = Client.QueryMultiple(defs);

            var variables = result.Get<DigitalFormVariable>().ToObjects<DigitalFormVariable>().ToList();

            var table = result.Get(formQueryDef.Key);

            LoadDataIntoGrid(variables, table, ((IQueryDef)formQueryDef).Columns.ColumnNames().Where(x => x.StartsWith("Parent.")).ToList(), ParentType == typeof(JobITP) ? result.Get<JobITP>() : null);
        }

        /// <summary>
        /// Does nothing before Setup ends. ALL_FORMS shows the summary across form types; otherwise
        /// a missing type or form, including the 'Select Form' placeholder, hides the grid.
        /// RefreshData is closed over FormType by reflection because its query builder needs the
        /// type as a generic argument.
        /// </summary>
        public void Refresh()
        {
            if (!IsSetup) return;
            
            if (this.Properties.Category == "ALL_FORMS")
            {
                RefreshAllForms();
                return;
            }
            if (ParentType == null || FormType == null || Form == null || Form.ID == Guid.Empty)
            {
                this.Grid.Visibility = Visibility.Collapsed;
                return;
            }

            typeof(DigitalFormsDashboard)
                .GetMethod("RefreshData", BindingFlags.NonPublic | BindingFlags.Instance)!
                .MakeGenericMethod(new[] { this.FormType })
                .Invoke(this, Array.Empty<object>());
        }

        /// <summary>
        /// Builds one summary table across a fixed list of form types, each row labelled with its
        /// category name. The labels must match the switch in Grid_OnCellDoubleClick, which maps
        /// them back to types to open a form. This view applies only the date range, not the job,
        /// form, custom or incomplete-form settings.
        /// </summary>
        private void RefreshAllForms()
        {
            var table = new CoreTable();
            
            // Add columns
            table.AddColumn<Guid>("ID");
            table.AddColumn<string>("Number");
            table.AddColumn<string>("Category");
            table.AddColumn<string>("Form Type");
            table.AddColumn<string>("Description");
            table.AddColumn<DateTime>("Completed");
            table.AddColumn<DateTime>("Created");
            table.AddColumn<string>("Created By");

            // Load data for each form type
            LoadFormType<JobForm>(table, "Job Forms");
            LoadFormType<AssignmentForm>(table, "Assignment Forms");
            LoadFormType<KanbanForm>(table, "Kanban Forms");
            LoadFormType<EmployeeForm>(table, "Employee Forms");
            LoadFormType<LeaveRequestForm>(table, "Leave Request Forms");
            LoadFormType<ManufacturingPacketStage>(table, "Manufacturing Packet Forms");
            LoadFormType<TimeSheetForm>(table, "Timesheet Forms");
            LoadFormType<PurchaseOrderItemForm>(table, "Purchase Order Item Forms");
            LoadFormType<DeliveryForm>(table, "Delivery Forms");
            LoadFormType<JobITPForm>(table, "Job ITP Forms");
            LoadFormType<SetoutForm>(table, "Setout Forms");

            Grid.ItemsSource = table;
            Grid.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Adds the completed, not cancelled forms of one type whose completion time falls between
        /// From and To. Form Type is the description of the matching cached active form, or empty.
        /// An exception while querying or reading stops adding rows of this type, and the remaining
        /// types still load.
        /// </summary>
        private void LoadFormType<TForm>(CoreTable table, string categoryName) 
            where TForm : Entity, IRemotable, IPersistent, IDigitalFormInstance, new()
        {
            try
            {
                var filter = Filter<TForm>.Where(x => x.FormCancelled).IsEqualTo(DateTime.MinValue)
                    .And(x => x.FormCompleted).IsGreaterThanOrEqualTo(From)
                    .And(x => x.FormCompleted).IsLessThan(To.AddDays(1));

                var columns = Columns.None<TForm>()
                    .Add(x => x.ID)
                    .Add(x => x.Number)
                    .Add(x => x.Description)
                    .Add(x => x.Form.ID)
                    .Add(x => x.FormCompleted)
                    .Add(x => x.Created)
                    .Add(x => x.CreatedBy);

                var forms = Client.Query(filter, columns, null);
                
                foreach (var row in forms.Rows)
                {
                    var formId = row.Get<TForm, Guid>(x => x.Form.ID);
                    var form = DigitalForms.FirstOrDefault(f => f.ID == formId);
                    
                    var newRow = table.NewRow();
                    newRow["ID"] = row.Get<TForm, Guid>(x => x.ID);
                    newRow["Number"] = row.Get<TForm, string>(x => x.Number) ?? "";
                    newRow["Category"] = categoryName;
                    newRow["Form Type"] = form?.Description ?? "";
                    newRow["Description"] = row.Get<TForm, string>(x => x.Description) ?? "";
                    newRow["Completed"] = row.Get<TForm, DateTime>(x => x.FormCompleted);
                    newRow["Created"] = row.Get<TForm, DateTime>(x => x.Created);
                    newRow["Created By"] = row.Get<TForm, string>(x => x.CreatedBy) ?? "";
                    
                    table.Rows.Add(newRow);
                }
            }
            catch (Exception)
            {
            }
        }

        public void Shutdown(CancelEventArgs cancel) { }

        /// <summary>
        /// A row whose Completed value is DateTime.MinValue is drawn with a light salmon
        /// background; every other row keeps the default style.
        /// </summary>
        private DynamicGridStyle Grid_OnGetRowStyle(CoreRow row, DynamicGridStyle defaultstyle)
        {
            if (row.Get<DateTime>("Completed", true) == DateTime.MinValue)
            {
                var style = new DynamicGridRowStyle(defaultstyle);
                style.Background = Colors.LightSalmon.ToBrush();
                return style;
            }
            else
                return defaultstyle;
        }

        /// <summary>
        /// Loads one form instance with the columns the form editor uses and returns null when no
        /// row has that ID; Grid_OnCellDoubleClick calls it by reflection.
        /// </summary>
        private Entity GetEntityForm<T>(Guid id)
            where T: Entity, IDigitalFormInstance, IRemotable, IPersistent, new()
        {
            var formcolumns = DynamicFormEditWindow.FormColumns<T>();

            var client = new Client<T>();
            var row = client
                .Query(Filter<T>.Where(x => x.ID).IsEqualTo(id), formcolumns)
                .Rows.FirstOrDefault();
            var form = row?.ToObject<T>();
            return form;
        }

        /// <summary>
        /// Set Job Scope is enabled only when the selected rows share exactly one job ID value, so
        /// no rows or rows from two jobs disable it. Form types without a job link leave it
        /// unchanged.
        /// </summary>
        private void Grid_OnSelectItem(object sender, DynamicGridSelectionEventArgs e)
        {
            var jobLink = GetJobLink("", FormType, true);
            if (!string.IsNullOrWhiteSpace(jobLink) && _jobScopeAction != null)
            {
                jobLink += ".ID";

                var jobIDs = (e.Rows ?? Array.Empty<CoreRow>()).Select(x => x[jobLink]).Distinct().ToArray();
            
                _jobScopeAction.IsEnabled = jobIDs.Length == 1;
            }
        }

        /// <summary>
        /// Opens the clicked form in the editor. In the all-forms view FormType is null, so the
        /// type is recovered from the row's Category label, and an unknown label or a missing type
        /// does nothing. When the editor returns true, the returned data model is updated and the
        /// grid reloaded.
        /// </summary>
        private void Grid_OnCellDoubleClick(object? sender, DynamicGridCellClickEventArgs args)
        {
            if (args.Row == null) return;

            var formId = args.Row.Get<Guid>("Form.ID", true);
            var jsondata = args.Row.Get<string>("FormData", true);
            var id = args.Row.Get<Guid>("ID", true);

            var type = FormType;

            if (FormType == null && Properties.Category == "ALL_FORMS")
            {
                var cat = args.Row.Get<string>("Category", true);
                if (!string.IsNullOrEmpty(cat))
                {
                    type = cat switch
                    {
                        "Job Forms" => typeof(JobForm),
                        "Assignment Forms" => typeof(AssignmentForm),
                        "Kanban Forms" => typeof(KanbanForm),
                        "Employee Forms" => typeof(EmployeeForm),
                        "Leave Request Forms" => typeof(LeaveRequestForm),
                        "Manufacturing Packet Forms" => typeof(ManufacturingPacketStage),
                        "Timesheet Forms" => typeof(TimeSheetForm),
                        "Purchase Order Item Forms" => typeof(PurchaseOrderItemForm),
                        "Delivery Forms" => typeof(DeliveryForm),
                        "Job ITP Forms" => typeof(JobITPForm),
                        "Setout Forms" => typeof(SetoutForm),
                        _ => null
                    };
                }
            }

            if (type == null)
                return;

            var entityform = typeof(DigitalFormsDashboard)
                .GetMethod("GetEntityForm", BindingFlags.NonPublic | BindingFlags.Instance)!
                .MakeGenericMethod(new[] {type})
                .Invoke(this, new object[] {id}) as IDigitalFormInstance;
            
            if (entityform != null && DynamicFormEditWindow.EditDigitalForm(entityform, out var dataModel))
            {
                dataModel.Update();
                Refresh();
            }
        }
    }
}
