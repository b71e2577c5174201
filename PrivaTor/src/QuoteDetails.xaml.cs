/*
 * Shows one Quote (Master) in editable controls and saves each field the user changes straight
 * back through the client. Setup first fills the screen, then loads the status lookup and
 * configures the proposals grid and the Title, Customer and Account editors. UpdateScreen clears
 * IsReady while it pushes Master's values into the controls. Each change handler saves only when
 * IsReady is true and Master is set, so a repaint is not taken as a user edit. A handler changes
 * one field of Master and saves the whole Master with a text naming that change.
 */
using Selnoto.Classes;

using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Controls;

namespace PrivaTor
{
    public partial class QuoteDetails : UserControl, IPanel<Quote>, IMasterDetailControl<Quote>, IDynamicEditorHost
    {
        public bool IsReady { get; set; }
        
        public Quote Master { get; set; }
        
        public event DataModelUpdateEvent OnUpdateDataModel;
        
        /// <summary>
        /// With no master, or one whose ID is still empty, the filter matches nothing, so DataModel
        /// queries no quotes; otherwise it matches only the master's ID.
        /// </summary>
        public Filter<Quote> MasterDetailFilter
        {
            get
            {
                if (Master is null || Master.ID == Guid.Empty)
                {
                    return new Filter<Quote>().None();
                }
                return Filter<Quote>.Where(x => x.ID).IsEqualTo(Master.ID);
            }
        }

        public QuoteDetails()
        {
            InitializeComponent();
        }

        public void CreateToolbarButtons(IPanelHost host)
        {
        }

        public string SectionName => "Quotes";

        public DataModel DataModel(Selection selection) => new QuoteDataModel(MasterDetailFilter);

        public void Heartbeat(TimeSpan time)
        {
        }

        public void Refresh()
        {
            UpdateScreen();
        }

        public Dictionary<string, object[]> Selected()
        {
            var result = new Dictionary<string, object[]>();
            // The quote entity is listed with an empty array, so no quote row is reported as
            // selected.
            result.Add(CoreUtils.EntityName(typeof(Quote)),new object[0]);
            return result;
        }

        public void Setup()
        {
            UpdateScreen();

            // Mapping the empty Guid to blank text gives a quote without a status a matching blank
            // choice. Queried statuses are written by key, so a repeated ID keeps the last
            // description.
            var statuses = new Dictionary<Guid, string>() { { Guid.Empty, "" } };

            foreach(var status in new Client<QuoteStatus>().Query().Rows)
            {
                statuses[status.Get<QuoteStatus, Guid>(x => x.ID)] = status.Get<QuoteStatus,string>(x => x.Description);
            }

            Status.ItemsSource = statuses;

            Proposals.Reconfigure(options =>
            {
                options.RecordCount = true;
                options.SelectColumns = true;
            });

            Proposals.Refresh(true, false);

            Title.EditorDefinition = new TextBoxEditor();
            Title.ColumnName = "Title";
            Title.Configure();
            Title.OnEditorValueChanged += Title_OnEditorValueChanged;
            Title.Loaded = true;

            // Customer and Account get their editor definition from the Quote schema property for
            // the linked ID. The `as` cast leaves it null if that editor is not a CodePopupEditor.
            var customer = DatabaseSchema.PropertyStrict<Quote>(x => x.Customer.ID);
            Customer.EditorDefinition = customer.Editor.CloneEditor() as CodePopupEditor;
            Customer.ColumnName = customer.Name;
            Customer.CodeColumn = "Code";
            Customer.Host = this;
            Customer.Configure();
            Customer.OnEditorValueChanged += Customer_OnEditorValueChanged;
            Customer.Loaded = true;

            var account = DatabaseSchema.PropertyStrict<Quote>(x => x.Account.ID);
            Account.EditorDefinition = account.Editor.CloneEditor() as CodePopupEditor;
            Account.ColumnName = account.Name;
            Account.CodeColumn = "Code";
            Account.Host = this;
            Account.Configure();
            Account.OnEditorValueChanged += Account_OnEditorValueChanged;
            Account.Loaded = true;
        }

        public void Shutdown(CancelEventArgs cancel)
        {
        }

        private void UpdateScreen()
        {
            // Restoring the earlier IsReady, rather than setting it true, means a repaint never
            // turns on saving that was off before.
            var wasReady = IsReady;
            IsReady = false;
            Title.Value = Master?.Title ?? "";
            Customer.Value = Master?.Customer.ID ?? Guid.Empty;
            Address.Text = Master?.SiteAddress.Street ?? "";
            City.Text = Master?.SiteAddress.City ?? "";
            State.Text = Master?.SiteAddress.State ?? "";
            PostCode.Text = Master?.SiteAddress.PostCode ?? "";
            Account.Value = Master?.Account.ID ?? Guid.Empty;
            Request.Text = Master?.Request ?? "";
            var notes = Master?.Notes ?? new string[0];
            // Notes are joined with blank lines, then doubled breaks are collapsed. For example,
            // ["a","b"] becomes "a\n\nb" and then "a\nb".
            Notes.Text = string.Join("\n\n", notes).Replace("\r\n\r\n", "\r\n").Replace("\n\n", "\n");
            Status.SelectedValue = Master?.Status.ID ?? Guid.Empty;
            // ExTax 1234.5 shows as "$1234.50", and with no master the text is "$0.00".
            QuoteValue.Text = $"${Master?.ExTax ?? 0:F2}";


            Proposals.Master = Master;
            Proposals.Refresh(false, true);
            IsReady = wasReady;
        }
        
        private void Title_OnEditorValueChanged(IDynamicEditorControl sender, Dictionary<string, object> values)
        {
            if (IsReady && Master is not null)
            {
                Master.Title = Title.Value;
                // The save error is shown through Dispatcher.Invoke so the message box runs on
                // this control's UI thread.
                new Client<Quote>().Save(Master, "Updated Title", (Quote j, Exception err) => { if (err != null) Dispatcher.Invoke(() => System.Windows.MessageBox.Show(err.Message)); });
            }
        }

        private void Customer_OnEditorValueChanged(IDynamicEditorControl sender, Dictionary<string, object> values)
        {
            // The account follows the Account.ID entry from the chosen customer even while not
            // ready. A missing or non-Guid entry clears it to Guid.Empty.
            Account.Value = values.TryGetValue("Account.ID", out object accountID) && accountID is Guid aid ? aid : Guid.Empty;

            if (IsReady && Master is not null)
            {
                if (values["Customer.ID"] is Guid cid)
                {
                    if (cid != Master.Customer.ID)
                    {
                        Master.Customer.ID = cid;
                        Master.Account.ID = Account.Value;
                        Client.Save(Master, "Updated Customer ID");
                    }
                }
            }
        }
        private void Account_OnEditorValueChanged(IDynamicEditorControl sender, Dictionary<string, object> values)
        {
            if (IsReady && Master is not null)
            {
                if (values["Account.ID"] is Guid aid)
                {
                    // Saving only when the ID differs avoids writing back a value the quote
                    // already has.
                    if (Master.Account.ID != aid)
                    {
                        Master.Account.ID = aid;
                        Client.Save(Master, "Updated Account ID");
                    }
                }
            }
        }

        private void Status_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A selection that is not a Guid counts as Guid.Empty, the blank status entry.
            var newStatus = Status.SelectedValue is Guid sid ? sid : Guid.Empty;
            if (IsReady && Master is not null)
            {
                if (Master.Status.ID != newStatus)
                {
                    Master.Status.ID = newStatus;
                    Client.Save(Master, "Updated Quote Status");
                }
            }
        }

        public Type GetEditorType()
        {
            return typeof(Quote);
        }

        public void LoadLookups(ILookupEditorControl editor)
        {
            
        }
        
        BaseObject[] IDynamicEditorHost.GetItems()
        {
            // The host hands the editors a new blank Quote, not Master.
            return [ new Quote() ];
        }   
        public BaseEditor GetEditor(DynamicGridColumn column)
        {
            return column.Editor.CloneEditor();
        }
    }

}
