/*
 * Obtains and renews a TLS certificate over the ACME protocol, keeping each stage's state as
 * numbered files in a "certs" folder next to the entry assembly. Run starts a timer whose
 * callback, CheckForRefresh, loads the stored PKCS#12 file and calls RefreshCertificateFile when
 * it is missing, not yet valid, near expiry or lacking a configured domain name. A refresh starts
 * a GenHTTP host on port 80 and then drives the ACME steps in order: directory, terms, account,
 * clearing old authorizations, order, http-01 challenges passed to Handler, waiting for
 * authorizations, then finalizing and writing the archive. The steps share the engine's private
 * fields, and each step reads what the previous one set and saves its result to disk.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

using Microsoft.Extensions.Logging;

using GenHTTP.Api.Infrastructure;
using GenHTTP.Engine;
using GenHTTP.Modules.IO;
using GenHTTP.Modules.Practices;

using ACMESharp.Protocol;
using ACMESharp.Protocol.Resources;
using ACMESharp.Crypto;
using ACMESharp.Crypto.JOSE;


using ObmeLor.Core;

using PRSServices;
using ACMESharp.Authorizations;
using Authorization = ACMESharp.Protocol.Resources.Authorization;

namespace PRSServer
{
    public class CertificateEngine : Engine<CertificateEngineProperties>
    {
        /// <summary>
        /// If no directory name can be obtained, the "" fallbacks leave a relative "certs" path
        /// that is resolved against the process working directory.
        /// </summary>
        public static String CertificateFolder { get; } = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly()?.Location ?? "") ?? "", "certs");

        /// <summary>
        /// The numeric prefixes make a folder listing follow the order in which the ACME steps
        /// write these files.
        /// </summary>
        private String ServiceDirectoryFile { get => Path.Combine(CertificateFolder, "00-ServiceDirectory.json"); }
        private String TermsOfServiceFile { get => Path.Combine(CertificateFolder, "05-TermsOfService"); }

        private String AccountFile { get => Path.Combine(CertificateFolder, "10-Account.json"); }
        private String AccountKeyFile { get => Path.Combine(CertificateFolder, "15-AccountKey.json"); }

        private String OrderFile { get => Path.Combine(CertificateFolder, "50-Order.json"); }
        private String AuthorizationsFile { get => Path.Combine(CertificateFolder, "52-Authorizations.json"); }

        private String CertificateKeysFile { get => Path.Combine(CertificateFolder, "70-CertificateKeys.pem"); }
        private String CertificateRequestFile { get => Path.Combine(CertificateFolder, "72-CertificateRequest.der"); }
        private String CertificateChainFile { get => Path.Combine(CertificateFolder, "74-CertificateChain.pem"); }

        /// <summary>
        /// The PKCS#12 archive that ResolveCertificate writes last and that RefreshCertificateFile
        /// and CheckForRefresh load into Certificate.
        /// </summary>
        public static String CertificateFile { get => Path.Combine(CertificateFolder, "80-Certificate.pfx"); }

        private readonly DateTime _scheduleTime;

        /// <summary>
        /// ResolveChallenges calls AddChallengeHandling on this without a null check, so it must be
        /// assigned before a pending order is processed.
        /// </summary>
        public CertificateHandler? Handler;
        /// <summary>
        /// Held in a field so that Stop can also shut down a host that a refresh started.
        /// </summary>
        private IServerHost? host;

        /// <summary>
        /// Only challenges of this type are answered; the IsNullOrEmpty test in ResolveChallenges
        /// would accept every type if this were empty.
        /// </summary>
        private static string ChallengeType = "http-01";

        /// <summary>
        /// Returns default (null for reference types) when the file is absent; a Stream comes back
        /// as an open FileStream that the caller owns, byte[] is read raw, and any other type is
        /// deserialized as JSON.
        /// </summary>
        private static T? Load<T>(string path)
        {
            if (!File.Exists(path))
                return default(T?);

            if (typeof(T) == typeof(Stream))
            {
                return (T)(Object)new FileStream(path, FileMode.Open);
            }
            
            if (typeof(T) == typeof(byte[]))
            {
                return (T)(Object)File.ReadAllBytes(path);
            }

            var t = Serialization.Deserialize<T>(File.ReadAllText(path));
            return t is not null ? t : default(T?);
        }
        
        /// <summary>
        /// Mirrors Load: streams are copied from their current position, so callers reset Position
        /// to 0 first; byte arrays are written raw; everything else is written as indented JSON.
        /// FileMode.Create and the WriteAll calls overwrite any existing file.
        /// </summary>
        protected static void Save<T>(string path, T value)
        {
            if (typeof(Stream).IsAssignableFrom(typeof(T)))
            {
                var stream = (Stream)(Object)value!;
                using var fs = new FileStream(path, FileMode.Create);
                stream.CopyTo(fs);
            }
            else if (typeof(T) == typeof(byte[]))
            {
                var bytes = (byte[])(Object)value!;
                File.WriteAllBytes(path, bytes);
            }
            else
            {
                File.WriteAllText(path, Serialization.Serialize(value, indented: true));
            }
        }

        /// <summary>
        /// Any exception is swallowed so that a locked file does not abort a refresh; File.Delete
        /// already does nothing for a file that does not exist.
        /// </summary>
        public void DeleteFile(String filename)
        {
            try
            {
                File.Delete(filename);
            }
            catch(Exception)
            {
                
            }
        }

        /// <summary>
        /// Forces a new certificate while reusing the stored ACME account, key and directory. Runs
        /// synchronously on the caller's thread, which is the timer thread when reached through
        /// CheckForRefresh.
        /// </summary>
        public void RefreshCertificateFile(CancellationToken cancellationToken)
        {
            Logger.Send(LogType.Information, "", "Updating HTTPS certificate...");

            if (!Directory.Exists(CertificateFolder))
            {
                Logger.Send(LogType.Information, "", "Creating certificate folder...");
                Directory.CreateDirectory(CertificateFolder);
            }

            // With these two files removed, the loads below normally find no order and no
            // certificate, so ResolveOrder creates a new order and ResolveCertificate does not
            // return early on the old certificate.
            DeleteFile(OrderFile);
            DeleteFile(CertificateFile);
            Certificate = null;

            ServiceDirectory = Load<ServiceDirectory>(ServiceDirectoryFile);
            Account = Load<AccountDetails>(AccountFile);
            AccountKey = Load<ExamplesAccountKey>(AccountKeyFile);
            Order = Load<OrderDetails>(OrderFile);
            Authorizations = Load<Dictionary<String, Authorization>>(AuthorizationsFile);
            var bytes = Load<byte[]>(CertificateFile);
            if (bytes is not null && bytes.Length > 0)
            {
                Certificate = new X509Certificate2(bytes);
            }

            // DnsNames feeds both the new order and the CSR; the split email list is used only
            // when a new account has to be created.
            DnsNames = Properties.ParseDomainNames();
            AccountContactEmails = Properties.AccountContactEmails.Split(',');

            Logger.Send(LogType.Information, "", "Initializing HTTP Handler");
            // The CA fetches http-01 challenge responses from this host on port 80 while
            // authorizations are validated, so it is started before any challenge is answered and
            // stopped once the flow finishes.
            host = Host
                .Create()
                .Handler(new CertificateHandlerBuilder(this))
                .Defaults()
                .Port(80)
                .Start();

            Task.Delay(5000, cancellationToken);

            // The result is only logged. On failure, Certificate stays null and the PFX stays
            // deleted, so the next timer tick in CheckForRefresh starts another refresh.
            if (DoTheWork())
            {
                Logger.Send(LogType.Information, "", "HTTPS Refresh Complete!");
            }
            else
            {
                Logger.Send(LogType.Information, "", "HTTPS Refresh Failed");
            }

            host.Stop();
        }

        /// <summary>
        /// Blocks the calling thread on the async ACME flow. Any exception, including the
        /// AggregateException that Wait raises, is logged and reported as false. The client is
        /// disposed when this method returns.
        /// </summary>
        private Boolean DoTheWork()
        {
            try
            {
                Logger.Send(LogType.Information, "", "** DOING WORKING *****************************************");

                Logger.Send(LogType.Information, "", $"DNS Names:  {Properties.DomainNames}");

                // A malformed CaUrl throws here and is handled by the catch below, like any
                // failure in the flow.
                using var acme = new AcmeProtocolClient(new Uri(Properties.CaUrl));

                var task = DoTheWorkAsync(acme);
                task.Wait();
                return task.Result;
            }
            catch (Exception ex)
            {
                Logger.Send(LogType.Error, "", CoreUtils.FormatException(ex));
                return false;
            }
        }

        public CertificateEngine() {}

        /// <summary>
        /// Deactivates each stored authorization that is not already valid, logs failures and
        /// continues past them, then empties the dictionary and saves it empty. After this, the
        /// dictionary holds only what ResolveChallenges fetches during this run. When nothing was
        /// loaded, it just starts an empty dictionary.
        /// </summary>
        private async Task ClearAuthorizations(AcmeProtocolClient acme)
        {
            if (Authorizations is not null)
            {
                foreach (var (authzUrl, authz) in Authorizations)
                {
                    if (authz.Status == "valid")
                        continue;

                    try
                    {
                        await acme.DeactivateAuthorizationAsync(authzUrl);
                    }
                    catch (Exception ex)
                    {
                        Logger.Send(LogType.Error, "", "Could not deactivate authorization: " + CoreUtils.FormatException(ex));
                    }
                }
                Authorizations.Clear();
                Save(AuthorizationsFile, Authorizations);
            }
            else
                Authorizations = new Dictionary<String, Authorization>();
        }

        /// <summary>
        /// Each step depends on fields set by the steps before it, and the first one to return
        /// false ends the flow with false.
        /// </summary>
        private async Task<Boolean> DoTheWorkAsync(AcmeProtocolClient acme)
        {
            // This endpoint serves metadata about the directory such as its terms of service,
            // the hostname to use for account management queries, etc.
            ServiceDirectory = await acme.GetDirectoryAsync();
            // This freshly fetched directory always replaces the one loaded from file in
            // RefreshCertificateFile.
            Save(ServiceDirectoryFile, ServiceDirectory);

            // Later client calls take their endpoint URLs from this directory, so it is assigned
            // before any of them are made.
            acme.Directory = ServiceDirectory;

            //  Fetch the latest TOS.
            var tos =
                await acme.GetTermsOfServiceAsync(); ;
            Save(TermsOfServiceFile, tos);

            // if I don't have an updated directory the server will return a "badNonce" error
            // for my (new) next request.
            await acme.GetNonceAsync();

            //  Register AccountContactEmails with the service (and indicate your agreement with
            //  the terms of service)
            if (!await ResolveAccount(acme)) return false;

            //  Existing Authorizations
            ClearAuthorizations(acme).Wait();

            //  Figure out for which domains I need to ask for certificate authorization
            if (!await ResolveOrder(acme)) return false;

            //  Satisfy any authorization requests
            if (!await ResolveChallenges(acme)) return false;

            if (! await ResolveAuthorizations(acme)) return false;

            if (! await ResolveCertificate(acme)) return false;

            return true;
        }
        /// <summary>
        /// Reuses the stored account only when both the account and its key were loaded; if either
        /// is missing, a new account is registered and both files are overwritten.
        /// </summary>
        private async Task<Boolean> ResolveAccount(AcmeProtocolClient acme)
        {
            if (Account is null || AccountKey is null)
            {
                var accountEmails = AccountContactEmails
                        .Where(x => !String.IsNullOrEmpty(x))
                        .Select(x => $"mailto:{x}");
                Logger.Send(LogType.Information, "", "Creating ACME Account");
                var newAcct = await acme.CreateAccountAsync(accountEmails, termsOfServiceAgreed: Properties.AcceptTermsOfService);

                // even if the returned object is null, we can still construct a local object
                // so we can save the key that was generated by default
                Account = newAcct;
                // KeyType holds the signer's JWS algorithm name, such as "ES256", and KeyExport
                // holds the key in a form that Signer.Import and GenerateTool can read back.
                AccountKey = new ExamplesAccountKey
                {
                    KeyType = acme.Signer.JwsAlg,
                    KeyExport = acme.Signer.Export()
                };
                Save(AccountFile, Account);
                Save(AccountKeyFile, AccountKey);

                acme.Account = Account;

            }
            else
            {
                acme.Account = Account;
                // The key must be imported before any signed request, so that later requests and
                // challenge key authorizations use the key the stored account was registered with.
                acme.Signer.Import(AccountKey.KeyExport);
            }
            return true;
        }

        /// <summary>
        /// Keeps a stored order only if, after a refresh, it has no error, is not invalid, has a
        /// parsable Expires value still in the future, and has no NotAfter in the past; otherwise
        /// it creates a new order for DnsNames. Because RefreshCertificateFile deletes the order
        /// file, a refresh usually creates a new order.
        /// </summary>
        private async Task<Boolean> ResolveOrder(AcmeProtocolClient acme)
        {
            var now = DateTime.Now;

            //  Locate or create the challenges to match the requested certificate

            //  First, load and check an existing order
            if (!String.IsNullOrEmpty(Order?.OrderUrl))
            {
                Logger.Send(LogType.Information, "", "Existing Order found; refreshing");
                //  Reload order to get latest for status
                Order = await acme.GetOrderDetailsAsync(Order.OrderUrl, Order);
            }

            //  If the order has errors reset it
            if (Order?.Payload?.Error is not null)
            {
                Logger.Send(LogType.Information, "", "Existing Order reported an Error:");
                Logger.Send(LogType.Information, "", Serialization.Serialize(Order.Payload.Error));
                Logger.Send(LogType.Information, "", "Resetting existing order");
                Order = null;
            }
            if ("invalid" == Order?.Payload.Status)
            {
                Logger.Send(LogType.Information, "", "Existing Order is INVALID; resetting");
                Order = null;
            }

            // TryParse fails when there is no order or no usable Expires value, so such an order
            // counts as expired and is reset.
            if (!DateTime.TryParse(Order?.Payload?.Expires, out DateTime expires) || expires < now)
            {
                Logger.Send(LogType.Information, "", "Existing Order is EXPIRED; resetting");
                Order = null;
            }

            // NotAfter is checked only when it parses; an order without one passes this test.
            if (DateTime.TryParse(Order?.Payload?.NotAfter, out DateTime expireAfter)
                    && expireAfter < now)
            {
                Logger.Send(LogType.Information, "", "Existing Order is OUT-OF-DATE; resetting");
                Order = null;
            }
            
            //  If no active order, create one for the first time
            if (Order?.Payload is null)
            {
                Logger.Send(LogType.Information, "", "Creating NEW Order");
                Order = await acme.CreateOrderAsync(DnsNames);
            }

            // The order is saved whether it was reused or newly created.
            Save(OrderFile, Order);
            return true;
        }
        /// <summary>
        /// Acts only on a pending order. For each authorization it fetches the details, and while
        /// the authorization is pending it tries each challenge of ChallengeType. A challenge is
        /// registered with Handler so the port-80 host can answer it, and it is answered to the CA
        /// only when the handler reports a change. The authorization is then re-fetched, and other
        /// challenges are skipped once it is no longer pending.
        /// </summary>
        private async Task<Boolean> ResolveChallenges(AcmeProtocolClient acme)
        {
            //  OK, assuming we have an active order at this point, proceed to ensure 
            //  relevant authorizations are set

            if ("pending" == Order?.Payload?.Status)
            {
                Logger.Send(LogType.Information, "", "Order is pending, resolving Authorizations");

                if (null == Authorizations)
                    Authorizations = new Dictionary<String, Authorization>();

                // These order URLs become the dictionary keys that ResolveAuthorizations uses
                // later when it refreshes pending entries.
                foreach (var authzUrl in Order.Payload.Authorizations)
                {
                    var authz = await acme.GetAuthorizationDetailsAsync(authzUrl);
                    Authorizations[authzUrl] = authz;

                    //  Confirm we rsv'd ok
                    if ("pending" == authz.Status)
                    {
                        //  Invoke the challenge handler for the authorization
                        //  to try and satisfy one of the challenges

                        foreach (var challenge in authz.Challenges)
                        {
                            if (String.IsNullOrEmpty(ChallengeType) || ChallengeType == challenge.Type)
                            {
                                // The decoded validation is derived from the challenge and the
                                // account key held by acme.Signer, which is why ResolveAccount
                                // imports the key first.
                                var cvd = AuthorizationDecoder.DecodeChallengeValidation(authz,
                                        challenge.Type, acme.Signer);

                                // When the handler reports no change, the challenge is not
                                // answered again, but the authorization is still re-fetched below.
                                var changed = Handler.AddChallengeHandling(cvd);

                                if (changed)
                                {
                                    Logger.Send(LogType.Information, "", "Challenge Handler has handled challenge:");
                                    Logger.Send(LogType.Information, "", Serialization.Serialize(cvd, indented: true));

                                    //  Answer the challenge to tell the server to make sure it is prepared to
                                    //  validate our challenge response handling
                                    var chlngAns = await acme.AnswerChallengeAsync(challenge.Url);

                                    //  Check for an error response to challenge response
                                    if (chlngAns.Error is not null)
                                    {
                                        Logger.Send(LogType.Error, "", "Submitting Challenge Answer reported an error:");
                                        Logger.Send(LogType.Error, "", Serialization.Serialize(chlngAns.Error));
                                    }
                                }

                                //  Refreshing the authz to see if it is now valid
                                Logger.Send(LogType.Information, "",
                                        $"Refreshing Authorization status");
                                // An authorization that is still pending here is left for
                                // ResolveAuthorizations to poll.
                                authz = await acme.GetAuthorizationDetailsAsync(authzUrl);
                                Authorizations[authzUrl] = authz;

                                if ("pending" != authz.Status)
                                    //  Stop considering other challenges for this authz if we are
                                    //  now either valid or invalid
                                    break;
                            }
                        }
                    }
                }

                Save(AuthorizationsFile, Authorizations);

                //  Refresh Order status too
                Logger.Send(LogType.Information, "", "Refreshing Order status");
                // The order is refreshed so that ResolveAuthorizations and ResolveCertificate
                // start from its current status.
                Order = await acme.GetOrderDetailsAsync(Order.OrderUrl, Order);

                Save(OrderFile, Order);
            }
            return true;
        }

        /// <summary>
        /// An invalid order aborts and a valid one skips the wait. Otherwise it polls every five
        /// seconds until every stored authorization is valid, any is invalid, or
        /// WaitForAuthorizations seconds have passed; with 60, that is about a dozen rounds.
        /// </summary>
        private async Task<Boolean> ResolveAuthorizations(AcmeProtocolClient acme)
        {
            //  Ok, now wait for all our (pending) authorizations to complete so we can finalize
            //  the order / request a cert:

            if ("invalid" == Order?.Payload?.Status)
            {
                Logger.Send(LogType.Information, "", "Current Order is INVALID; aborting");
                return false;
            }
            if ("valid" == Order?.Payload?.Status)
            {
                //  All done...
                Logger.Send(LogType.Information, "", "Current Order is already VALID; skipping");
                return true;
            }
            
            // Marks when waiting began; the timeout check below adds WaitForAuthorizations seconds
            // to it.
            var endTime = DateTime.Now;

            while (true)
            {
                if (null == Authorizations)
                    Authorizations = new Dictionary<String, Authorization>();

                //  Find the count of authorizations that are in a valid state:
                var validCount = 0;
                var invalidCount = 0;

                foreach (var authz in Authorizations)
                {
                    switch (authz.Value.Status)
                    {
                        case "valid":
                            ++validCount;
                            break;
                        case "invalid":
                            ++invalidCount;
                            break;
                    }
                }

                // An empty dictionary also passes, because 0 equals 0; this happens when the order
                // was not pending, so ResolveChallenges fetched nothing after ClearAuthorizations
                // emptied the dictionary.
                if (validCount == Authorizations.Count)
                {
                    //  All are valid!
                    Logger.Send(LogType.Information, "", $"All Authorizations ({validCount}) are valid");
                    break;
                }
            
                if (invalidCount > 0)
                {
                    Logger.Send(LogType.Error, "", $"Found {invalidCount} invalid Authorization(s): (" +
                            $"{String.Join(',', Authorizations.Where(x => x.Value.Status == "invalid").Select(x => x.Key))
                            }); ABORTING");
                    return false;
                }

                //  Some are still pending
                Logger.Send(LogType.Information, "", $"Found {Authorizations.Count - validCount
                        } Authorization(s) NOT YET valid");

                // The limit is checked before each delay, so the total wait can exceed
                // WaitForAuthorizations by up to one five-second delay plus the time spent on
                // requests.
                if (endTime.AddSeconds(Properties.WaitForAuthorizations) < DateTime.Now)
                {
                    Logger.Send(LogType.Error, "", "Timed out waiting for Authorizations; ABORTING");
                    Logger.Send(LogType.Error, "", $"The following authorisations are not valid: ({
                            String.Join(',', Authorizations.Where(x => x.Value.Status != "valid").Select(x => x.Key))
                            })");
                    return false;
                }

                //  Wait for a small bit
                await Task.Delay(5000);

                //  Refresh pending (or whatever) authorizations
                foreach (var authzUrl in Order.Payload.Authorizations)
                {
                    // Each order URL is expected to be a key already, since ResolveChallenges adds
                    // every one; a missing key throws KeyNotFoundException, which DoTheWork
                    // catches and reports as failure.
                    if ("pending" == Authorizations[authzUrl].Status)
                    {
                        Authorizations[authzUrl] = await acme.GetAuthorizationDetailsAsync(authzUrl);
                    }
                }
            }
            // Reached only when every authorization is valid; the abort paths return without
            // saving.
            Save(AuthorizationsFile, Authorizations);         

            return true;           
        }

        /// <summary>
        /// Returns at once if a certificate is already loaded. Otherwise, for a pending or ready
        /// order, it generates a new key and CSR and finalizes the order, then polls until the
        /// order carries a certificate URL. It requires the order to be valid, downloads the PEM
        /// chain, combines it with the private key into a PKCS#12 file, and loads that file as the
        /// active certificate.
        /// </summary>
        private async Task<Boolean> ResolveCertificate(AcmeProtocolClient acme)
        {
            if (Certificate is not null)
            {
                Logger.Send(LogType.Information, "", "Certificate is already resolved");
                return true;
            }

            CertPrivateKey? key = null;

            Logger.Send(LogType.Information, "", "Refreshing Order status");
            Order = await acme.GetOrderDetailsAsync(Order.OrderUrl, Order);
            Save(OrderFile, Order);

            if ("pending" == Order.Payload.Status || "ready" == Order.Payload.Status)
            {

                Logger.Send(LogType.Information, "", "Generating CSR");
                byte[] csr;
                // "rsa" uses 2048 bits and "ec" uses 256 unless CertificateKeySize is set; any
                // other value throws, and DoTheWork turns that into a failed refresh.
                switch (Properties.CertificateKeyAlgor)
                {
                    case "rsa":
                        key = CertHelper.GenerateRsaPrivateKey(Properties.CertificateKeySize ?? 2048);
                        csr = CertHelper.GenerateRsaCsr(DnsNames, key);
                        break;
                    case "ec":
                        key = CertHelper.GenerateEcPrivateKey(Properties.CertificateKeySize ?? 256);
                        csr = CertHelper.GenerateEcCsr(DnsNames, key);
                        break;
                    default:
                        throw new Exception("Unknown Certificate Key Algorithm: " + Properties.CertificateKeyAlgor);
                }

                using var ms = new MemoryStream();
                // The key is exported to memory and rewound, because Save copies a stream from its
                // current position.
                CertHelper.ExportPrivateKey(key, EncodingFormat.PEM, ms);
                ms.Position = 0;
                Save(CertificateKeysFile, ms);
                Save(CertificateRequestFile, csr);

                Logger.Send(LogType.Information, "", "Finalizing Order");
                Order = await acme.FinalizeOrderAsync(Order.Payload.Finalize, csr);
                Save(OrderFile, Order);
            }

            // Polls every five seconds for up to WaitForCertificate seconds and saves the order on
            // each round; with 30, that is about six refreshes before timing out.
            if (String.IsNullOrEmpty(Order.Payload.Certificate))
            {
                Logger.Send(LogType.Information, "", "Order Certificate is NOT READY YET");
                var endTime = DateTime.Now;
                while (true)
                {

                    Logger.Send(LogType.Information, "", "Waiting...");
                    await Task.Delay(5000);

                    Order = await acme.GetOrderDetailsAsync(Order.OrderUrl, Order);
                    Save(OrderFile, Order);
                    if (!String.IsNullOrEmpty(Order.Payload.Certificate))
                        break;

                    if (DateTime.Now >= endTime.AddSeconds(Properties.WaitForCertificate))
                    {
                        Logger.Send(LogType.Information, "", "Timed Out!");
                        return false;
                    }

                }
            }
            if ("valid" != Order.Payload.Status)
            {
                Logger.Send(LogType.Information, "", "Order is NOT VALID");
                return false;
            }

            Logger.Send(LogType.Information, "", "Retreiving Certificate");
            var certs = await acme.GetOrderCertificateAsync(Order);
            Save(CertificateChainFile, certs);    

            // The key is still null when the order was already past pending or ready on entry, so
            // no CSR was made in this run; the PEM key saved by the run that finalized the order
            // is read back instead.
            if (key is null)
            {
                Logger.Send(LogType.Information, "", "Loading private key");
                key = CertHelper.ImportPrivateKey(EncodingFormat.PEM, Load<Stream>(CertificateKeysFile));
            }

            using (var certMs = new MemoryStream(certs))
            using (var pfxMs = new MemoryStream())
            {
                Logger.Send(LogType.Information, "", "Reading in Certificate chain (PEM)");
                var cert = CertHelper.ImportCertificate(EncodingFormat.PEM, certMs);

                Logger.Send(LogType.Information, "", "Writing out Certificate archive (PKCS12)");
                // The archive is built from the key and the single certificate object read from
                // the PEM chain.
                CertHelper.ExportArchive(key, new[] { cert }, ArchiveFormat.PKCS12, pfxMs);
                pfxMs.Position = 0;

                Save(CertificateFile, pfxMs);
            }
            Logger.Send(LogType.Information, "", "Loading PKCS12 archive as active certificate");
            // Loading from the file just written means Certificate matches what is on disk for
            // later checks.
            Certificate = new X509Certificate2(Load<Byte[]>(CertificateFile)!);

            return true;
        }
        
        /// <summary>
        /// Called by the timer in Run. It loads the stored archive and calls RefreshCertificateFile
        /// when there is no certificate, when it is not yet valid or has less than 30 days left, or
        /// when a configured domain name is missing from it.
        /// </summary>
        private void CheckForRefresh()
        {
            Logger.Send(LogType.Information, "", "Checking for refresh...");

            if (!Directory.Exists(CertificateFolder))
            {
                Logger.Send(LogType.Information, "", "Creating certificate folder...");
                Directory.CreateDirectory(CertificateFolder);
            }
            // A missing file leaves Certificate as it was, so the outcome depends on whatever the
            // field held from earlier runs.
            var bytes = Load<byte[]>(CertificateFile);
            if (bytes is not null && bytes.Length > 0)
            {
                Certificate = new X509Certificate2(bytes);
            }

            if (Certificate is null)
            {
                RefreshCertificateFile(CancellationToken.None);
                return;
            }

            // check dates
            var now = DateTime.Now;
            // daysvalid is the time since NotBefore and dayssincestart is the time left until
            // NotAfter; for example, a NotAfter 20 days away gives 20 days, which is under 30, so
            // a refresh runs.
            var daysvalid = now - Certificate.NotBefore;
            var dayssincestart = Certificate.NotAfter - now;
            if (daysvalid < TimeSpan.Zero || dayssincestart < TimeSpan.FromDays(30))
            {
                RefreshCertificateFile(CancellationToken.None);
                return;
            }
            
            //  Check dns names
            var names = new HashSet<String>(GetDnsNames(Certificate));

            // Only configured names that the certificate lacks trigger a refresh; extra names on
            // the certificate do not.
            if (Properties.ParseDomainNames().Any(x => !names.Contains(x)))
            {
                RefreshCertificateFile(CancellationToken.None);
                return;
            }

            Logger.Send(LogType.Information, "", "Refresh not required!");
        }

        public override void Run()
        {
            // The callback first runs after 3000 ms and then every 86,400,000 ms (one day), on a
            // thread-pool thread.
            var timer = new System.Threading.Timer(o => CheckForRefresh(), null, 3000, (int)TimeSpan.FromDays(1).TotalMilliseconds);
            // Sleeping forever keeps Run from returning, and KeepAlive keeps the timer reachable
            // so it is not collected while this thread sleeps.
            Thread.Sleep(-1);
            GC.KeepAlive(timer);
        }
    
        public override void Stop()
        {
            host?.Stop();
        }

        /// <summary>
        /// Shared state of the ACME steps; each field is loaded from its numbered file and saved
        /// back as the steps progress.
        /// </summary>
        ServiceDirectory? ServiceDirectory;
        AccountDetails? Account;
        ExamplesAccountKey? AccountKey;
        OrderDetails? Order;
        Dictionary<String, Authorization>? Authorizations;

        X509Certificate2? Certificate;

        IEnumerable<String>? DnsNames;
        IEnumerable<String>? AccountContactEmails;

    }

    /// <summary>
    /// Stores the ACME account key as a JWS algorithm name plus an exported key. GenerateTool
    /// rebuilds a signer from it: "ES256" gives an ESJwsTool and "RS256" an RSJwsTool, each with
    /// HashSize 256. Any other prefix throws, and a null KeyType throws when StartsWith is called.
    /// </summary>
    public class ExamplesAccountKey
    {
        public String? KeyType { get; set; }

        public String? KeyExport { get; set; }
        
        public IJwsTool GenerateTool()
        {
            if (KeyType!.StartsWith("ES"))
            {
                var tool = new ACMESharp.Crypto.JOSE.Impl.ESJwsTool
                {
                    HashSize = Int32.Parse(KeyType.Substring(2))
                };
                // Init is called before Import so the tool is set up before the exported key is
                // loaded into it.
                tool.Init();
                tool.Import(KeyExport!);
                return tool;
            }
            else if (KeyType.StartsWith("RS"))
            {
                var tool = new ACMESharp.Crypto.JOSE.Impl.RSJwsTool
                {
                    HashSize = Int32.Parse(KeyType.Substring(2))
                };
                tool.Init();
                tool.Import(KeyExport!);
                return tool;
            }
            else
            {
                throw new Exception("Unknown or unsupported KeyType [" + KeyType + "]");
            }
        }
    }
}
