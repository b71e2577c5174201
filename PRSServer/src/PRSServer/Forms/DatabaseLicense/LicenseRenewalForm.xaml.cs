/*
 * Renews the server's software license from a window. On load it reads and decrypts the stored
 * license, pings the license server and fetches fee data. It then counts, for each licensed entity
 * type, the distinct users who wrote data since the last renewal. Window_Loaded runs LoadData,
 * which fills CurrentLicense and LicenseItems before UpdateWindow binds them to the grid and
 * editors; CalculateDiscounts recomputes Gross, Discount and Net whenever the period changes.
 * Paying charges a card through Stripe, posts a renewal request and replaces every stored License
 * row with the returned key. A manual path writes an encrypted request file and imports a key
 * file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ObmeLor.Clients;
using ObmeLor.Client.Remote.Json;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.DeviceIdentifier;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using ObmeLor.WPF;
using Microsoft.Win32;
using PRS.Shared;
using Stripe;
using Lucide = PRS.Shared.Lucide;
using File = System.IO.File;

namespace PRSServer.Forms.DatabaseLicense
{
    public partial class LicenseRenewalForm : ThemableWindow, IDynamicEditorHost
    {
        /// <summary>
        /// Shared static client for the ping, fee and renewal requests; LoadData sets its Protocol
        /// to https before using it.
        /// </summary>
        public static HttpJsonClient LicenseClient = new HttpJsonClient("https", "remote.obsalin.com.au", 5000);
        /// <summary>
        /// Local encrypted store for the company and card details; loaded in the constructor and
        /// saved in PayNowClick after the user confirms the registration grid.
        /// </summary>
        private static readonly EncryptedLocalConfiguration<LicenseRegistrationDetails> _config = new ("<CONFIG_ENCRYPTION_KEY>", "");
        
        /// <summary>
        /// Lookup source for the period combo, one entry per month count from
        /// LicenseUtils.TimeDiscountLevels, labelled e.g. 1 as "1 month" and 12 as "12 months".
        /// </summary>
        private class RenewalPeriodLookups : LookupGenerator<object>
        {
            public RenewalPeriodLookups(object[] items) : base(items)
            {
            }
            protected override void DoGenerateLookups()
            {
                foreach (var months in LicenseUtils.TimeDiscountLevels())
                {
                    AddValue(months, $"{months} month{(months > 1 ? "s" : "")}");
                }
            }
        }
        
        private LicenseRegistrationDetails _licenseRegistrationDetails;
        
        private LicenseData _currentLicense;
        /// <summary>
        /// The setter also hands the license to the Modules grid, so its rows see the same license
        /// the pricing uses.
        /// </summary>
        public LicenseData CurrentLicense
        {
            get => _currentLicense;
            set
            {
                _currentLicense = value;
                Modules.CurrentLicense = value;
            }
        }
        public int RenewalPeriod
        {
            // Parses the combo value as text; an empty or non-numeric selection gives 0 months,
            // which makes Gross 0 and keeps payment disabled.
            get => int.TryParse(RenewalPeriodEditor.Value?.ToString(), out int periodLength) ? periodLength : 0;
            // Setting the period recalculates the expiry and fees straight away.
            set
            {
                RenewalPeriodEditor.Value = value;
                CalculateDiscounts();
            }
        }
        /// <summary>
        /// A license that has not yet expired renews from its expiry date, so unused time is kept;
        /// an expired one renews from today; with no license the result is MinValue.
        /// </summary>
        public DateTime RenewalDate => CurrentLicense is null
            ? DateTime.MinValue
            : CurrentLicense.Expiry > DateTime.Now
                ? CurrentLicense.Expiry.Date
                : DateTime.Today;

        private DateTime _renewalAvailable;
        public DateTime RenewalAvailableFrom
        {
            get => _renewalAvailable;
            set
            {
                _renewalAvailable = value;
                // The label only gets the date while renewal is still locked; once CanRenew is
                // true it is left unchanged.
                if(!CanRenew)
                    RenewalAvailableLabel.Content = $"Renewal available from {value:dd MMM yyyy}";
            }
        }

        /// <summary>
        /// Open when the renewal date has arrived or the license has already expired; an unset
        /// RenewalAvailableFrom (MinValue) always counts as open.
        /// </summary>
        public bool CanRenew => RenewalAvailableFrom.Date <= DateTime.Today
                                || CurrentLicense is not null && CurrentLicense.Expiry <= DateTime.Now;
        public DateTime NewExpiration
        {
            get
            {
                if (RenewalPeriod > 0)
                {
                    // Guards AddMonths against running past MaxValue, which would throw: with a 12
                    // month period and RenewalDate within 12 months of MaxValue the result clamps
                    // to MaxValue.
                    if (RenewalDate >= DateTime.MaxValue.AddMonths(-RenewalPeriod))
                        return DateTime.MaxValue;
                    return RenewalDate.AddMonths(RenewalPeriod);
                }
                else
                {
                    // Reached for zero or negative periods; with 0 months MinValue.AddMonths(0) is
                    // MinValue, so a MinValue RenewalDate (no license) returns MinValue instead of
                    // calling AddMonths.
                    if (RenewalDate <= DateTime.MinValue.AddMonths(-RenewalPeriod))
                        return DateTime.MinValue;
                    return RenewalDate.AddMonths(RenewalPeriod);
                }
            }
        }

        /// <summary>
        /// One row per licensed entity type, sorted by caption, built in LoadUserTracking; replaced
        /// by an empty list when loading fails.
        /// </summary>
        public List<LicenseTrackingItem> LicenseItems { get; private set; }

        /// <summary>
        /// Highest distinct user count of any row, never below 1; it multiplies each per-type fee
        /// in fixed pricing and selects the user discount.
        /// </summary>
        public int Licenses { get; private set; }

        public double Gross { get; private set; }

        public double Discount { get; private set; }

        /// <summary>
        /// Derived on each read, so it always matches the latest Gross and Discount.
        /// </summary>
        public double Net => Gross - Discount;

        public string FileName { get; private set; }
        /// <summary>
        /// filename is the path sent with renewal and manual requests and compared with a manual
        /// key's Path. Every editor except the period combo is set up read-only for display.
        /// </summary>
        public LicenseRenewalForm(string filename)
        {
            InitializeComponent();
            FileName = filename;

            _licenseRegistrationDetails = _config.Load(false);
            
            LastRenewal.EditorDefinition = new DateEditor();
            LastRenewal.Configure();
            LastRenewal.IsEnabled = false;
            
            CurrentExpiry.EditorDefinition = new DateEditor();
            CurrentExpiry.Configure();
            CurrentExpiry.IsEnabled = false;

            RenewalPeriodEditor.EditorDefinition = new ComboLookupEditor(typeof(RenewalPeriodLookups));
            RenewalPeriodEditor.Host = this;
            RenewalPeriodEditor.Configure();
            // Lookups are loaded once here and loaded again in UpdateWindow after the fees are
            // known.
            var lookups = new RenewalPeriodLookups(null).AsTable("RenewalPeriod");
            RenewalPeriodEditor.LoadLookups(lookups);

            NewExpiry.EditorDefinition = new DateEditor();
            NewExpiry.Configure();
            NewExpiry.IsEnabled = false;

            GrossLicenseFee.EditorDefinition = new CurrencyEditor();
            GrossLicenseFee.Configure();
            GrossLicenseFee.IsEnabled = false;

            DiscountEditor.EditorDefinition = new DoubleEditor();
            DiscountEditor.Configure();
            DiscountEditor.IsEnabled = false;

            NettLicenseFee.EditorDefinition = new CurrencyEditor();
            NettLicenseFee.Configure();
            NettLicenseFee.IsEnabled = false;

            Help.Content = new Image(){Source = Lucide.circle_help, };
            Help.Click += Help_Click;
        }

        private void Help_Click(object sender, RoutedEventArgs e)
        {
            ProcessStartInfo sInfo = new System.Diagnostics.ProcessStartInfo("https://obsalin.com.au/wiki/index.php/License_Renewal")
            {
                UseShellExecute = true,
            };
           
            // Shell execute opens the help page in the default browser.
            Process.Start(sInfo);
        }

        private void LoadData()
        {
            // Loading runs under a modal progress dialog; any exception becomes an error result
            // carrying its message.
            var result = Progress.ShowModal<Result<bool, string>>("Getting License", progress =>
            {
                try
                {
                    progress.Report("Loading License");
                    // The license is read before the ping so its dates can still be shown when the
                    // server is unreachable.
                    CurrentLicense = LoadCurrentLicense();
                    
                    LicenseClient.Protocol = "https";
                    progress.Report("Checking Server");
                    if (!LicenseClient.Ping("ping"))
                    {
                        return Result.Error("Server Unavailable");
                    }

                    progress.Report("Retrieving Data");
                    // Fees must be loaded before the rates below are set and before
                    // CalculateDiscounts calls GetLicenseFee.
                    RetrieveFees();
                    
                    progress.Report("Scanning Data");
                    LoadUserTracking();
                    
                    foreach (var item in LicenseItems)
                    {
                        item.Rate = LicenseUtils.GetLicenseFee(item.Type);
                    }
                    return Result.Ok(true);
                }
                catch (Exception e)
                {
                    return Result.Error(e.Message);
                }
            });
            // On failure the error is shown, the items are cleared and the whole window is
            // disabled, but UpdateWindow still runs so the current license dates display.
            if (result.Get(out var ok, out var error) & ok)
                UpdateWindow();
            else
            {
                MessageWindow.ShowMessage(error ?? "Error", "Error");
                LicenseItems = new List<LicenseTrackingItem>();
                IsEnabled = false;
                UpdateWindow();
            }
        }

        private void UpdateWindow()
        {
            // Rows with 3, 5 and 0 users give 5; no rows, or only rows with 0 users, give 1.
            Licenses = Math.Max(1, (LicenseItems.OrderByDescending(x => x.Users).FirstOrDefault()?.Users ?? 0));
            
            Modules.Items = LicenseItems;
            Modules.Refresh(true, true);
            
            var lookups = new RenewalPeriodLookups(null).AsTable("RenewalPeriod");
            RenewalPeriodEditor.LoadLookups(lookups);
            RenewalPeriodEditor.Loaded = true;
            // Picks the shortest period; the setter runs CalculateDiscounts against the grid rows
            // just refreshed.
            RenewalPeriod = LicenseUtils.TimeDiscountLevels().OrderBy(x => x).FirstOrDefault();

            // Overrides the Net > 0 check made by CalculateDiscounts during the call above,
            // leaving only CanRenew.
            PayWithStripe.IsEnabled = CanRenew;
            if (!PayWithStripe.IsEnabled)
            {
                PayTooltip.Visibility = Visibility.Visible;
                PayTooltip.Content = new Label{ Content = $"Renewal available from {RenewalAvailableFrom:dd MMM yyyy}" };
            }
            else
                PayTooltip.Visibility = Visibility.Hidden;

            LastRenewal.Loaded = true;
            CurrentExpiry.Loaded = true;
            NewExpiry.Loaded = true;
            
            PayTooltip.Visibility = Visibility.Visible;
            PayTooltip.Content = new Label{ Content = "Loading..." };

            // Without a license both dates show MinValue.
            LastRenewal.Value = CurrentLicense?.LastRenewal ?? DateTime.MinValue;
            CurrentExpiry.Value = CurrentLicense?.Expiry ?? DateTime.MinValue;
            // Assigning through the property updates RenewalAvailableLabel when renewal is still
            // locked.
            RenewalAvailableFrom = CurrentLicense?.RenewalAvailable ??  DateTime.MinValue;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            LoadData();
        }

        private void RetrieveFees()
        {
            // Sends the customer ID, or Guid.Empty when no license loaded, and passes the response
            // to LicenseUtils, whose fee and discount lookups are called afterwards.
            var summaryResponse = LicenseClient.PostRequest<LicenseFeeResponse>(new LicenseFeeRequest() {RegistrationID = CurrentLicense?.CustomerID ?? Guid.Empty}, "LicenseFeeRequest");
            LicenseUtils.LoadSummary(summaryResponse);
        }

        private void LoadUserTracking()
        {
            var lastRenewal = _currentLicense?.LastRenewal ?? DateTime.MinValue;
            // With no last renewal every tracking row with writes counts; otherwise only rows
            // dated on or after the last renewal. Rows whose TotalWrite is 0 are always excluded.
            var userTrackingFilter = lastRenewal.IsEmpty() ? 
                Filter<UserTracking>.Where(x => x.TotalWrite).IsNotEqualTo(0) : 
                Filter<UserTracking>.Where(x => x.Date).IsGreaterThanOrEqualTo(lastRenewal).And(x =>x.TotalWrite).IsNotEqualTo(0);
            
            // Only the user ID and tracked type are fetched, and rows are grouped by that type
            // string.
            var userTracking = new Client<UserTracking>().Query(
                userTrackingFilter, 
                Columns.None<UserTracking>()
                    .Add(x => x.User.ID)
                    .Add(x => x.Type)
            ).Rows.GroupBy(x => x.Get<UserTracking, string>(c => c.Type)).ToArray();

            var materials = LicenseUtils.LicenseMap();

            var items = new List<LicenseTrackingItem>();
            // Several map keys can share one value, so a row is reused per value type and its user
            // IDs are merged without repeats.
            foreach (var map in materials)
            {
                var type = map.Value.EntityName();
                var item = items.FirstOrDefault(x => Equals(x.Type, type));
                if(item is null)
                {
                    item = new LicenseTrackingItem() {Type = type, Caption = map.Value.GetCaption() };
                    items.Add(item);
                }

                // The key's entity name is cut to its last dotted segment to match tracking types,
                // e.g. "A.B.Job" matches group "Job"; a type with no tracking rows adds no users.
                var users = userTracking.FirstOrDefault(x => Equals(x.Key, map.Key.EntityName().Split('.').Last()))
                    ?.Select(r => r.Get<UserTracking, Guid>(x => x.User.ID)).Distinct().Where(x => !item.UserIDs.Contains(x));

                if (users is not null)
                    item.UserIDs.AddRange(users);
            }

            LicenseItems = items.OrderBy(x => x.Caption).ToList();
        }

        /// <summary>
        /// Uses the first License row only. No row, or data that will not decrypt, shows a message
        /// box and returns null, leaving dates at MinValue and pricing in fixed mode.
        /// </summary>
        private static LicenseData LoadCurrentLicense()
        {
            if (new Client<License>().Query(
                    new Filter<License>().All(),
                    Columns.None<License>()
                        .Add(x => x.Data)).Rows.FirstOrDefault()?.ToObject<License>() is not { } licenseInfo)
            {
                MessageBox.Show("No current license found. Please see the documentation on how to proceed.");
                return null;
            }

            if (!LicenseUtils.TryDecryptLicense(licenseInfo.Data, out var license, out var _))
            {
                MessageBox.Show("Current license is corrupt. Please see the documentation on how to proceed.");
                return null;
            }

            return license;
        }

        private void RenewalPeriod_OnEditorValueChanged(IDynamicEditorControl sender, Dictionary<string, object> values)
        {
            CalculateDiscounts();
        }

        /// <summary>
        /// Dynamic licenses sum each grid row's ExGST times the months. Fixed licenses charge
        /// Licenses × type fee × months per row: 2 types at fee 10, 3 users, 12 months give Gross
        /// 720; 5% user plus 10% time discount gives 36 + 72 = 108.
        /// </summary>
        private void CalculateDiscounts()
        {
            var renewalLength = RenewalPeriod;
            NewExpiry.Value = NewExpiration;

            var baseGross = 0.0;
            if (CurrentLicense?.IsDynamic ?? false)
            {
                foreach (var item in Modules.Data.Rows)
                {
                    baseGross += item.Get<LicenseTrackingItem, double>(x => x.ExGST) * renewalLength;
                }
                Gross = baseGross;
                Discount = CalcDiscount(baseGross, renewalLength);
            }
            else
            {
                foreach (var item in Modules.Data.Rows)
                {
                    baseGross += Licenses * LicenseUtils.GetLicenseFee(item.Get<LicenseTrackingItem, string>(x => x.Type)) * renewalLength;
                }
                Gross = baseGross;
                // Rounds the fixed-mode discount to the nearest 0.05: 108.03 × 20 = 2160.6,
                // rounded to 2161, then / 20 = 108.05.
                Discount = Math.Round(CalcDiscount(baseGross, renewalLength) * 20) / 20;
            }
            
            
            GrossLicenseFee.Value = Gross;
            DiscountEditor.Value = Discount;
            NettLicenseFee.Value = Net;
            
            // Payment needs an open renewal window and a positive amount due.
            PayWithStripe.IsEnabled = CanRenew && Net > 0;
        }

        //This is the site's Publishable key
        private const string api_key = @"<STRIPE_PUBLISHABLE_KEY>";


        /// <summary>
        /// The user and time percentages each apply to the full amount and are added, not
        /// compounded: 1000 at 5% and 10% gives 150.
        /// </summary>
        private double CalcDiscount(double amount, int months)
        {
            return amount * (LicenseUtils.GetUserDiscount(Licenses) / 100.0) +
                   amount * (LicenseUtils.GetTimeDiscount(months) / 100.0);
        }

        /// <summary>
        /// Order matters: ping, confirm registration details (cancel aborts), save them, snapshot
        /// the request, then charge, renew and save the license. Each step runs only if the one
        /// before succeeded.
        /// </summary>
        private void PayNowClick(object sender, RoutedEventArgs e)
        {
            if (!LicenseClient.Ping("ping"))
            {
                MessageBox.Show("The PRS server is not available right now. Please try again later.");
                return;
            }

            if (new LicenseRegistrationGrid().EditItems(new[] { _licenseRegistrationDetails }) is false)
                return;
            
            _config.Save(_licenseRegistrationDetails);

            // Starts as an error, so leaving the dialog before any step completes reports
            // "Incomplete".
            Result<string, string> result = Result.Error("Incomplete");

            // Built before the dialog opens, so it captures the pricing shown at the moment of the
            // click.
            var renewalRequest = CreateRenewal();

            Progress.ShowModal("Processing", progress =>
            {
                if (renewalRequest.Net > 0)
                {
                    progress?.Report("Processing Payment");
                    result = ProcessStripePayment();
                    if (result.IsOK is false)
                        return;
                }
                else
                {
                    // With nothing due, this text is passed on as the transaction ID.
                    result = Result.Ok("no payment required");
                }

                progress?.Report("Creating Renewal");

                // transactionID is either the charge ID or the no-payment text.
                if (result.Get(out var transactionID, out var _))
                {
                    result = RenewLicense(renewalRequest, transactionID);
                }

                // After RenewLicense the OK value is the license key returned by the server.
                if (result.Get(out var license, out var _))
                {
                    progress?.Report("Saving License");
                    
                    SaveLicense(license);
                }
            });
            
            
            // Any error from any step is shown and the window stays open; success closes it.
            if (result.Get(out var _, out var error) == false)
            {
                MessageWindow.ShowMessage(error, "Error");
                return;
            }
            
            MessageWindow.ShowMessage("License Updated Successfully!", "Success");
            Close();
        }

        /// <summary>
        /// Call stripe to process payment for invoice
        /// </summary>
        /// <returns>the charge id on success, or the error message on failure</returns>
        private Result<string, string> ProcessStripePayment()
        {
            var paymentMessage = "";

            var error = "";
            
            try
            {
                //set Stripe Api key for application
                StripeConfiguration.ApiKey = api_key;

                // Card details come from the saved registration; spaces are removed from the
                // number before the card is turned into a token for the charge.
                var options = new TokenCreateOptions()
                {
                    Card = new TokenCardOptions
                    {
                        Number = _licenseRegistrationDetails.Card.CardNumber.Replace(" ", ""),
                        ExpMonth = _licenseRegistrationDetails.Card.Month,
                        ExpYear = _licenseRegistrationDetails.Card.Year,
                        Cvc = _licenseRegistrationDetails.Card.Cvv
                    }
                };

                var serviceToken = new TokenService();
                var stripeToken = serviceToken.Create(options);
                
                //create payment charge
                var chargeOptions = new ChargeCreateOptions()
                {
                    Amount = Convert.ToInt64(Gross*100.0), //Amount in cents
                    Currency = "AUD",
                    Description = "PRS Renewal",
                    Source = stripeToken.Id
                };
                
                var chargeService = new ChargeService();
                // The charge is made against the token ID, not the raw card details.
                var chargeResult = chargeService.Create(chargeOptions);
                
                // Only an explicit Paid of true counts; otherwise the failure code and message
                // become the error.
                if (chargeResult.Paid == true)
                {
                    //success
                    paymentMessage = chargeResult.Id;
                }
                else
                {
                    //fail
                    error = string.Format("{0}: {1}",
                        chargeResult.FailureCode,
                        chargeResult.FailureMessage);
                }
            }
            catch (Exception ex)
            {
                error = ex.Message ?? "";
            }

            // Any non-blank error wins; otherwise the charge ID is returned.
            if (!string.IsNullOrWhiteSpace(error))
                return Result.Error(error);

            return Result.Ok(paymentMessage);
        }

        /// <summary>
        /// Copies the company, dates, tracking rows, amounts, device fingerprint and file path into
        /// one request.
        /// </summary>
        private LicenseRenewalRequest CreateRenewal()
        {
            return new LicenseRenewalRequest
            {
                Company = _licenseRegistrationDetails.Company,
                DateRenewed = RenewalDate,
                OldLicense = CurrentLicense,
                NewExpiry = NewExpiration,
                LicenseTracking = LicenseItems.ToArray(),
                Gross = Gross,
                Discount = Discount,
                Net = Net,
                Fingerprint = DeviceID.Value(),
                FileName = FileName,
            };
        }

        /// <summary>
        /// Stamps the transaction ID onto the request before posting; request failures become an
        /// error with the exception message.
        /// </summary>
        private Result<string, string> RenewLicense(LicenseRenewalRequest renewalRequest, string transactionID)
        {
            renewalRequest.TransactionID = transactionID;

            try
            {
                var result =
                    LicenseClient.PostRequest<LicenseRenewalResult>(renewalRequest, "LicenseRenewalRequest");
                return Result.Ok(result.License);
            }
            catch (Exception e)
            {
                return Result.Error(e.Message);
            }
        }

        /// <summary>
        /// Only IDs are queried because the rows are only needed for deletion. Afterwards a single
        /// row holds the new key, which LoadCurrentLicense reads back as the first row.
        /// </summary>
        private void SaveLicense(string license)
        {
            using var client = new Client<License>();
            var allRows = client.Query(new Filter<License>().All(), Columns.None<License>().Add(x => x.ID))
                .Rows.Select(x => x.ToObject<License>()).ToList();
            // Should only be one license row "for the site", but this'll wipe all of them to make sure.
            client.Delete(allRows);
            client.Save(new License{Data = license});
        }
        
        
        
        /// <summary>
        /// Host members return nothing useful; the period combo receives its lookups through
        /// LoadLookups on the editor instead.
        /// </summary>
        public void LoadLookups(ILookupEditorControl editor)
        {
        }

        public BaseObject[] GetItems()
        {
            return Array.Empty<BaseObject>();
        }

        public Type GetEditorType()
        {
            return typeof(BaseObject);
        }

        public BaseEditor GetEditor(DynamicGridColumn column)
        {
            return new NullEditor();
        }
        
        /// <summary>
        /// A left click opens the button's context menu.
        /// </summary>
        private void EnterKey_Click(object sender, RoutedEventArgs e)
        {
            if (EnterKey?.ContextMenu is not null)
                EnterKey.ContextMenu.IsOpen = true;
        }
        
        /// <summary>
        /// Builds a request from the customer ID (empty without a license), device fingerprint,
        /// file path and dynamic flag, encrypts it through LicenseUtils and writes it where the
        /// user chooses.
        /// </summary>
        private void CreateManualRequest(object sender, RoutedEventArgs e)
        {
            var request = new LicenseRequest()
            {
                CustomerID = CurrentLicense?.CustomerID ?? Guid.Empty,
                Fingerprint = DeviceID.Value(),
                Path = FileName,
                IsDynamic = CurrentLicense?.IsDynamic ?? false,
            };
            
            var save = new SaveFileDialog {FileName = "license.request"};
            if (save.ShowDialog() == true)
            {
                File.WriteAllText(save.FileName, LicenseUtils.EncryptLicenseRequest(request));
                MessageWindow.ShowMessage("Please email this file to support@obsalin.com.au!", "Request Created");
            }
        }

        /// <summary>
        /// The key is accepted only if it decrypts and its Fingerprint and Path equal this device
        /// and FileName; it is then saved as the only license. Decryption failures and mismatches
        /// show different titles.
        /// </summary>
        private void LoadManualResponse(object sender, RoutedEventArgs e)
        {
            var open = new OpenFileDialog {FileName = "license.key", Filter = "License Files (*.key)|*.key"};
            if (open.ShowDialog() == true && File.Exists(open.FileName) && File.ReadAllText(open.FileName) is { } key)
            {
                if (LicenseUtils.TryDecryptLicense(key, out var license, out var error))
                {
                    if (DeviceID.Value().Equals(license.Fingerprint) && FileName.Equals(license.Path))
                    {
                        SaveLicense(key);
                        MessageWindow.ShowMessage("License Updated", "Success");
                        Close();
                    }
                    else
                        MessageWindow.ShowMessage("License Key is not valid!", "Invalid Key");
                }
                else
                    MessageWindow.ShowMessage("License Key is not valid!", "Bad Key");
            }
        }
    }
}
