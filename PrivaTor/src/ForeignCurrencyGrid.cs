/*
 * Manages ForeignCurrency records. The constructor loads global settings and per-user filter
 * preferences before anything reads them, and both are saved again as they change. A tick column
 * toggles Active and one button edits the settings. Update, shown only when an API key is set,
 * fetches currency names and latest rates from Open Exchange Rates, rebases each rate onto AUD,
 * creates inactive records for unknown codes and saves the changed records. Editors also depend on
 * the settings.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.WPF;
using ObmeLor.Wpf;

namespace PrivaTor
{
    public class ForeignCurrencyGrid : DynamicDataGrid<ForeignCurrency>
    {
        private readonly Button update;

        private ForeignCurrencyGridSettings _settings;
        private ForeignCurrencyGridPreferences _preferences;

        private readonly ImageSource tick = PRS.Shared.Lucide.check_circle;

        public ForeignCurrencyGrid()
        {
            // Both loads run in parallel, and WaitAll blocks until both finish, because the lines
            // below read _preferences.Filters and _settings.ApiKey.
            Task.WaitAll(
                Task.Run(() => { _settings = new GlobalConfiguration<ForeignCurrencyGridSettings>().Load(); }),
                Task.Run(() =>
                {
                    _preferences = new UserConfiguration<ForeignCurrencyGridPreferences>().Load();
                })
            );

            FilterComponent.SetSettings(_preferences.Filters, false);
            FilterComponent.OnFiltersSelected += FilterComponent_OnFilterSelected;

            HiddenColumns.Add(x => x.Code);
            HiddenColumns.Add(x => x.Description);
            HiddenColumns.Add(x => x.Identifier);
            HiddenColumns.Add(x => x.Active);

            ActionColumns.Add(new DynamicTickColumn<ForeignCurrency, bool>(
                x => x.Active, tick, tick, null, ToggleActive));

            AddButton(null, PRS.Shared.Lucide.refresh_cw, UpdateSettings);
            update = AddButton("Update", PRS.Shared.Lucide.receipt, UpdateExchangeRates);
            update.Visibility = !string.IsNullOrEmpty(_settings.ApiKey) ? Visibility.Visible : Visibility.Collapsed;
        }

        private void FilterComponent_OnFilterSelected(DynamicGridSelectedFilterSettings settings)
        {
            _preferences.Filters = settings;
            new UserConfiguration<ForeignCurrencyGridPreferences>().Save(_preferences);
        }

        private bool UpdateSettings(Button button, CoreRow[] rows)
        {
            // Settings are saved and Update visibility is recomputed only when the editor is
            // confirmed; cancelling leaves both unchanged.
            if (DynamicGridUtils.EditObject(_settings))
            {
                new GlobalConfiguration<ForeignCurrencyGridSettings>().Save(_settings);
                update.Visibility = !string.IsNullOrEmpty(_settings.ApiKey)
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }

            return false;
        }

        private bool ToggleActive(CoreRow row)
        {
            // A click on no row changes nothing and returns false; otherwise Active is flipped,
            // saved at once with an audit note, and true is returned.
            if (row is null)
                return false;

            var item = row.ToObject<ForeignCurrency>();
            item.Active = !item.Active;

            new Client<ForeignCurrency>().Save(item,
                $"Set to {(item.Active ? "Active" : "InActive")} ");

            return true;
        }

        protected override BaseEditor? GetEditor(object item, DynamicGridColumn column)
        {
            if (column.ColumnName.Equals("Identifier") && string.IsNullOrWhiteSpace(_settings.ApiKey))
            {
                // Works on a clone of the base editor, or on a NullEditor when there is none, so
                // Identifier is hidden and locked while no key is set.
                var result = base.GetEditor(item, column)?.CloneEditor() ?? new NullEditor();
                result.Editable = Editable.Never;
                result.Visible = Visible.Never;
                return result;
            }

            if (column.ColumnName.Equals("ExchangeRate"))
            {
                // A missing or non-double base editor is replaced by a new DoubleEditor, whose
                // Digits come from settings (4 by default).
                var result = base.GetEditor(item, column)?.CloneEditor() as DoubleEditor ?? new DoubleEditor();
                result.Digits = _settings.Digits;
                return result;
            }

            return base.GetEditor(item, column);
        }

        private bool UpdateExchangeRates(Button button, CoreRow[] rows)
        {
            try
            {
                Progress.ShowModal("Retrieving Currencies", progress =>
                {
                    var data = new Client<ForeignCurrency>()
                        .Query()
                        .ToObjects<ForeignCurrency>()
                        .ToList();

                    progress.Report("Updating Data");

                    using var client = new OpenExchangeRates.OpenExchangeRatesClient(_settings.ApiKey);

                    // .Result blocks on each async call inside the progress callback; a null
                    // answer aborts with an exception that the catch below shows.
                    var symbols = client.GetCurrenciesAsync().Result;
                    if (symbols is null)
                        throw new Exception("No Currencies Returned");

                    var rates = client.GetLatestRatesAsync().Result;
                    if (rates is null)
                        throw new Exception("No Rates Returned");

                    // Latest rates are quoted per US dollar, so the AUD rate is needed as the
                    // divisor that rebases every rate onto AUD.
                    if (rates.Rates.TryGetValue("AUD", out var currency) is false)
                        throw new Exception("Cannot Find AUD rate");

                    var audRate = Convert.ToDouble(currency);

                    // A zero AUD rate would make every divided rate infinite, so the update aborts
                    // instead.
                    if (CoreUtils.IsEffectivelyEqual(audRate, 0.00, 0.00001))
                        throw new Exception("USD -> AUD conversion return 0.00");

                    foreach (var rate in rates.Rates)
                    {
                        var value = Convert.ToDouble(rate.Value);

                        // Records match a rate by Identifier; several records with the same
                        // Identifier all receive the rate.
                        var update = data.Where(x => string.Equals(x.Identifier, rate.Key)).ToList();

                        // A code with no record but a known name gets a new inactive record, added
                        // to data so it is saved and to update so its rate is set.
                        if (update.Any() is false && symbols.TryGetValue(rate.Key, out var z))
                        {
                            var newRecord = new ForeignCurrency
                            {
                                Code = rate.Key, Description = z, Identifier = rate.Key, Active = false
                            };

                            update.Add(newRecord);
                            data.Add(newRecord);
                        }
                        
                        foreach (var item in update)
                        {
                            // Example: with AUD at 1.5 and EUR at 0.9 per US dollar, EUR gets 0.9
                            // / 1.5 = 0.6, and AUD itself gets 1.0.
                            item.ExchangeRate = value / audRate ;
                        }
                    }

                    foreach (var item in data.Where(x =>
                                 string.IsNullOrWhiteSpace(x.Identifier) is false &&
                                 string.IsNullOrWhiteSpace(x.Symbol) is true))
                    {
                        item.Symbol = item.Identifier;
                    }

                    // Only records whose values changed are sent, in one Save; if nothing changed,
                    // no save happens.
                    var save = data.Where(x => x.IsChanged()).ToArray();

                    if (save.Any())
                    {
                        progress.Report($"Updating {save.Length} records...");
                        new Client<ForeignCurrency>().Save(save, "Updated from openexchangerates.org");
                    }
                });
            }
            catch (Exception ex)
            {
                MessageWindow.ShowError("Error retrieving data!", ex);
            }

            return true;
        }
    }
}
