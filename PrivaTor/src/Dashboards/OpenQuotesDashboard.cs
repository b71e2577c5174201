/*
 * Shows quotes in a grid coloured by due date, and gives each row a menu with refresh, a custom
 * module manager and any visible custom modules for the open quotes section. Setup adds the menu
 * column and does the first load. CreateMenu queries the modules on a background task and adds
 * their entries back on the UI context. Each module entry runs its script against an
 * OpenQuotesDataModel wrapping the row's quote, and reloads the grid when the script returns true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;

using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using ObmeLor.Core;
using PrivaTor.Configuration;
using PrivaTor.WidgetGroups;
using ObmeLor.Configuration;
using Selnoto.Classes;
using PRS.Shared;

using System.Threading.Tasks;
using ObmeLor.Clients;
using ObmeLor.Scripting;

namespace PrivaTor.Dashboards;

public class OpenQuotesDashboardProperties
    : IUserConfigurationSettings, IDashboardProperties
{
}

public class OpenQuotesDashboardElement : DashboardElement<OpenQuotesDashboard, QuotesDashboardGroup, OpenQuotesDashboardProperties>
{
}


/// <summary>
/// Wraps one quote so a custom module script can reach it; Name reports the property name
/// "OpenQutoes".
/// </summary>
public class OpenQuotesDataModel : DataModel
{
    public Quote OpenQutoes { get; }

    public OpenQuotesDataModel(Quote quote)
    {
        OpenQutoes = quote;
    }

    public override string Name => nameof(OpenQutoes);
}


public class OpenQuotesDashboard
    : DynamicDataGrid<Quote>,
    IDashboardWidget<QuotesDashboardGroup, OpenQuotesDashboardProperties>,
    ICorePanel
{
    public OpenQuotesDashboardProperties Properties { get; set; }

    public event LoadSettings<OpenQuotesDashboardProperties> LoadSettings;
    public event SaveSettings<OpenQuotesDashboardProperties> SaveSettings;

    public void Setup()
    {
        ActionColumns.Add(new DynamicMenuColumn(CreateMenu, GetStatus));
        ColumnsTag = GetType().Name;
        Refresh(true, false);
    }

    protected override void DoReconfigure(DynamicGridOptions options)
    {
        base.DoReconfigure(options);
        options.Clear();
        options.SelectColumns = true;
        options.FilterRows = true;
        options.RecordCount = true;
    }

    private DynamicMenuStatus GetStatus(CoreRow row)
    {
        return DynamicMenuStatus.Enabled;
    }

    private void CreateMenu(DynamicMenuColumn menu, CoreRow row)
    {
        if (row is null)
            return;

        // Converted once and captured by the background query and every module entry, so all of
        // them act on the quote of the row this menu was built for.
        var openQutoes = row.ToObject<Quote>();
        ImageSource icon = Lucide.refresh_cw;
        // Populate cust modules
        Task.Run(() =>
        {
            var client = new Client<CustomModule>();

            // The server filter only narrows to sections containing "OpenQuotes". The local Where
            // then keeps just the shared section "OpenQuotes" and this quote's own section,
            // "OpenQuotes" followed by its ID, which is the section Customise Modules sets below.
            return client.Query(
                Filter<CustomModule>
                    .Where(x => x.Section).Contains("OpenQuotes")
                    .And(x => x.Visible).IsEqualTo(true)
            ).ToObjects<CustomModule>().Where(m => m.Section == "OpenQuotes" || m.Section == "OpenQuotes" + openQutoes.ID.ToString()).ToArray();

        }).ContinueWith(task =>
        {
            // Reading task.Result rethrows any failure from the query, wrapped in an
            // AggregateException, and this catch turns it into a message box.
            try
            {
                var modules = task.Result ?? Enumerable.Empty<CustomModule>();
                foreach (var module in modules)
                {
                    menu.AddItem(module.Name, Lucide.script, r =>
                    {
                        try
                        {
                            // The script's boolean result decides whether the grid reloads; an
                            // exception from the script is shown to the user rather than passed
                            // up.
                            if (ScriptDocument.RunCustomModule(
                                new OpenQuotesDataModel(openQutoes),
                                new Dictionary<string, object[]>(), module.Script)
                                )
                                Refresh();
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show(ex.Message);
                        }
                    });
                }

            }
            catch (Exception ex)
            {
                MessageBox.Show("Error loading modules: " + ex.Message);
            }
        }, TaskScheduler.FromCurrentSynchronizationContext());



        // The continuation above is posted to the current synchronization context, so it cannot
        // run while this method still holds that thread; module entries therefore end up after
        // these fixed entries.
        menu.AddItem("Refresh ", icon, r =>
        {
            Refresh();
        });
        menu.AddSeparator();

        menu.AddItem("Customise Modules", Lucide.script, r =>
        {
            // Uses the row given to the click; the section built from its ID is the one the module
            // query above matches.
            var quote = r.ToObject<Quote>();
            var custModule = new CustomModuleManager();
            custModule.Section = "OpenQuotes" + quote.ID.ToString();
            custModule.DataModel = new OpenQuotesDataModel(quote);
            custModule.ShowDialog();
        });
        menu.AddSeparator();


    }



    public void Shutdown(CancelEventArgs cancel)
    {
    }

    public void Refresh()
    {
        Refresh(false, true);
    }
    public override DynamicGridColumns GenerateColumns()
    {
        DynamicGridColumns<Quote> columns = new() {
            x => x.Number,
            x => x.Title,
            x => x.ID,
            x => x.DueDate
        };

        return columns;
    }
    protected override DynamicGridStyle GetRowStyle(CoreRow row, DynamicGridStyle style)
    {
        var myStyle = new DynamicGridRowStyle()
        {
            Background = new SolidColorBrush(Colors.Transparent),
        };

        DateTime dueDate = row.Get<Quote, DateTime>(c => c.DueDate);

        // DueDate keeps its time part, so a quote due today at noon is later than DateTime.Today
        // (midnight) and turns green; only a due date of exactly today at midnight gets the blue
        // style.
        if (DateTime.Today > dueDate)
        {
            myStyle.Background = new SolidColorBrush(Colors.LightSalmon);
        }
        else if (DateTime.Today < dueDate)
        {
            myStyle.Background = new SolidColorBrush(Colors.LightGreen);
        }
        else
        {
            myStyle.Background = new SolidColorBrush(Colors.LightSkyBlue);
        }

        return myStyle;
    }
}
