/*
 * Runs the database server process on top of the Engine base. Configure derives the IPC and RPC
 * pipe names and copies newer update files, and Run must follow it because Start reads those
 * names. Run registers classes, points DbFactory at the SQLite file and at store types found by
 * reflection, seeds default records, sets up mail, SMS and the session cache, then calls Start.
 * Start opens the REST, RPC socket, RPC pipe and IPC listeners, hooks notification polling into
 * PushManager and starts a one-minute schedule timer. Certificate timers call Stop and then Start
 * to pick up a renewed or expiring HTTPS certificate, which rebuilds every listener.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Timers;
using Selnoto.Classes;
using ObmeLor.API;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.Database;
using ObmeLor.IPC;
using ObmeLor.Mail;
using ObmeLor.Rpc;
using ObmeLor.Server;
using PRS.Shared;
using PRS.Shared.Events;
using PRSServices;
using Timer = System.Timers.Timer;

#nullable enable

namespace PRSServer;

/// <summary>
/// Properties, AppDataFolder and LoadCertificate are not declared in this class, so they come from
/// the Engine base. Properties holds the DatabaseServerProperties the engine was configured with. A
/// port value of 0 in it means that listener is neither opened nor reported.
/// </summary>
public class DatabaseEngine : Engine<DatabaseServerProperties>
{
    #region Shutdown / Startup Handling
    
    /// <summary>
    /// Created by Start and stopped by Stop, which sets both RPC servers back to null, so the next
    /// Start builds fresh instances on new transports.
    /// </summary>
    private IRpcServer? _pipeserver;
    private IRpcServer? _socketserver;
    /// <summary>
    /// IPC listener on the pipe name chosen in Configure. Stop disposes it and Start always
    /// replaces it with a new instance.
    /// </summary>
    private IPCServer? _ipcServer;

    /// <summary>
    /// Daily timer that compares the certificate file on disk with the one the REST listener uses.
    /// It is only created and started when Start has loaded a certificate.
    /// </summary>
    private Timer? _certificateRefreshTimer;
    /// <summary>
    /// One-shot timer armed when less than a day of certificate validity remains. Its handler
    /// restarts the listeners at expiry.
    /// </summary>
    private Timer? _certificateHaltTimer;
    
    /// <summary>
    /// Ticks every minute to run scheduled events. Stop nulls it, so a restart creates a new timer.
    /// </summary>
    private Timer? _scheduleTimer;

    /// <summary>
    /// Calls the base first so Properties and the server key are in place. It then asks GetPipeName
    /// for two names from the same key: false gives the IPC pipe name and true gives the RPC pipe
    /// name.
    /// </summary>
    public override void Configure(Server server)
    {
        base.Configure(server);

        Logger.Send(LogType.Information, "", "Configuring...");
        _ipcPipeName = DatabaseServerProperties.GetPipeName(server.Key, false);
        _rpcPipeName = DatabaseServerProperties.GetPipeName(server.Key, true);
        
        // When we migrate to a new version, move the update files into common app data
        MoveUpdateFiles();
    }
    
    /// <summary>
    /// Set by Configure and read by Start when the IPC server and the RPC pipe transport are
    /// created, so Configure must run before Run.
    /// </summary>
    private string _ipcPipeName = "";
    private string _rpcPipeName = "";

    /// <summary>
    /// Builds the status list only from configured ports and skips any that is 0. The web port
    /// reports Secure when the REST listener holds a certificate and Available otherwise; the RPC
    /// port is always Available. For example, Port = 8000 with a certificate and RPCPort = 0 gives
    /// the single entry (8000, Web, Secure).
    /// </summary>
    public override PortStatus[] PortStatusList()
    {
        var result = new List<PortStatus>();
        if (Properties.Port != 0)
        {
            result.Add(RestListener.Certificate == null
                ? new PortStatus(Properties.Port, PortType.Web, PortState.Available)
                : new PortStatus(Properties.Port, PortType.Web, PortState.Secure));
        }

        if (Properties.RPCPort != 0)
        {
            result.Add(new PortStatus(Properties.RPCPort, PortType.RPC, PortState.Available));
        }
        return result.ToArray();
    }

    /// <summary>
    /// Registers one SMS provider with CredentialsCache for each configured entry. A null
    /// dictionary returns quietly and an empty one logs and registers nothing. An entry whose
    /// converted properties match none of the four cases is skipped without a log.
    /// </summary>
    private void ConfigureSmsProviders()
    {
        if (Properties.SMSProviderProperties == null)
        {
            return;
        }

        if (Properties.SMSProviderProperties.Count == 0)
        {
            Logger.Send(LogType.Information, "", "No SMS Providers to initialise");
        }

        foreach (var (id, properties) in Properties.SMSProviderProperties)
        {
            // ToProperties turns each stored (id, properties) pair into a typed properties object,
            // and the switch below picks the provider class from that runtime type.
            var config = SMSProviderProperties.ToProperties(id, properties);

            switch (config)
            {
                case ExchangeProviderProperties ep:
                    Logger.Send(LogType.Information, "", "Initializing Exchange Mailer");
                    CredentialsCache.AddSMSProvider(new ExchangeProvider(ep.Host, ep.Port, ep.EmailAddress, ep.Password));
                    break;
                case IMAPProviderProperties ip:
                    Logger.Send(LogType.Information, "", "Initializing IMAP Mailer");
                    CredentialsCache.AddSMSProvider(new IMAPProvider(ip.Host, ip.Port, ip.EmailAddress, ip.Password));
                    break;
                case ASPSMSProviderProperties asp:
                    Logger.Send(LogType.Information, "", "Initializing ASPSMS");
                    CredentialsCache.AddSMSProvider(new ASPSMSProvider(asp.Userkey, asp.APIPassword));
                    break;
                case TwilioProviderProperties tp:
                    Logger.Send(LogType.Information, "", "Initializing Twilio");
                    CredentialsCache.AddSMSProvider(new TwilioSMSProvider(tp.AccountSID, tp.AuthToken, tp.Number));
                    break;
            }
        }
    }

    /// <summary>
    /// Poll handler that Start registers with PushManager for Notification. A session that
    /// CredentialsCache.Validate rejects (returns null) yields an empty sequence. Otherwise it
    /// opens a Notification store as that user and returns the open notifications addressed to any
    /// employee whose linked user ID equals the credential's ID.
    /// </summary>
    private IEnumerable<Notification> PollNotifications(Guid session)
    {
        var cred = CredentialsCache.Validate(session);
        if (cred == null) return [];

        var db = DbFactory.FindStore<Notification>(cred.ID, cred.UserID, Platform.Service, "", Logger.New());

        // A Closed value equal to DateTime.MinValue is how an open notification is matched here.
        // Only the listed columns are fetched, so every other property on the returned
        // Notification objects keeps its default value. Any property a consumer needs must be
        // added to this column list.
        var notifications = db.Query(Filter<Notification>
                .Where(x => x.Employee.User.ID).IsEqualTo(cred.ID)
                .And(x => x.Closed).IsEqualTo(DateTime.MinValue),
            Columns
                .None<Notification>()
                .Add(x => x.ID)
                .Add(x => x.Title)
                .Add(x => x.Created)
                .Add(x => x.Sender.ID)
                .Add(x => x.Sender.Name)
                .Add(x => x.Job.ID)
                .Add(x => x.Job.Deleted)
                .Add(x => x.Job.JobNumber)
                .Add(x => x.Employee.ID)
                .Add(x => x.EntityType)
                .Add(x => x.EntityID)
                .Add(x => x.Closed)
        );

        // Select is lazy, so each row becomes a Notification only as the caller enumerates. The
        // query itself has already run by this point.
        return notifications.Rows.Select(x => x.ToObject<Notification>());
    }

    /// <summary>
    /// Sets DbFactory.Mailer from the stored email settings. Blank settings return early, and a
    /// settings type that matches neither case leaves the mailer as it was. Both cases copy host,
    /// domain, user name, password and port into the mailer's own property names.
    /// </summary>
    private void ConfigureMailer()
    {
        if (CoreUtils.IsNullOrWhiteSpace(Properties.EmailProperties)) return;

        switch (Properties.GetEmailProperties())
        {
            case ServerEmailIMAPProperties e:
                DbFactory.Mailer = new IMAPMailer()
                {
                    SMTPHost = e.Host,
                    SMTPDomain = e.Domain,
                    SMTPUserName = e.UserName,
                    SMTPPassword = e.Password,
                    SMTPPort = e.Port
                };
                break;
            case ServerEmailExchangeProperties e:
                DbFactory.Mailer = new ExchangeMailer()
                {
                    MailboxHost = e.Host,
                    MailboxDomain = e.Domain,
                    MailboxUserName = e.UserName,
                    MailboxPassword = e.Password,
                    MailboxPort = e.Port
                };
                break;
        }
    }

    /// <summary>
    /// The order matters. Classes and update scripts are registered before DbFactory.Start, the
    /// database is started before records are seeded, and mail, SMS and session settings are
    /// applied before Start opens the listeners. A missing file name throws before anything is
    /// registered.
    /// </summary>
    public override void Run()
    {
        Logger.Send(LogType.Information, "", "Starting..");

        if (string.IsNullOrEmpty(Properties.FileName))
            throw new Exception("Error: Filename not Specified\n");

        Logger.Send(LogType.Information, "", "Registering Classes: " + Properties.FileName);
        Selnoto.Stores.StoreUtils.RegisterClasses();
        CoreUtils.RegisterClasses();
        SelnotoUtils.RegisterClasses();
        PRSSharedUtils.RegisterClasses();
        // Report printers and designer objects are WPF's, which only Windows has.
        if (OperatingSystem.IsWindows())
            ObmeLor.Wpf.Reports.ReportUtils.RegisterClasses();
        ConfigurationUtils.RegisterClasses();

        DatabaseUpdateScripts.RegisterScripts();

        Logger.Send(LogType.Information, "", "Starting Database: " + Properties.FileName);

        // Every non-abstract, non-generic class in the currently loaded assemblies that implements
        // IStore becomes a store type. Only assemblies already loaded at this point are scanned.
        DbFactory.Stores = CoreUtils.TypeList(AppDomain.CurrentDomain.GetAssemblies(),
            myType => myType is { IsClass: true, IsAbstract: false, IsGenericType: false } &&
                      myType.GetInterfaces().Contains(typeof(IStore))).ToArray();
        // BaseStore<> is passed as an open generic type and set as DbFactory's default store type.
        DbFactory.DefaultStore = typeof(Selnoto.Stores.BaseStore<>);
        DbFactory.ProviderFactory = new ObmeLor.Database.SQLite.SQLiteProviderFactory(Properties.FileName);
        DbFactory.ColorScheme = Properties.ColorScheme;
        DbFactory.Logo = Properties.Logo;
        DbFactory.RestPort = Properties.Port;
        DbFactory.RPCPort = Properties.RPCPort;
        // Subscribed before DbFactory.Start. If the database opens read-only, DoDBInitialisation
        // can still run later when OnLicenseValid is raised.
        DbFactory.OnLicenseValid += DbFactory_OnLicenseValid;
        DbFactory.Start();

        // PasswordExpiryTime is in days. For example, 90 gives a 90-day expiration time. A value
        // of 0 gives a zero expiration time and also turns the password expiration check off.
        UserStore.PasswordExpirationTime = TimeSpan.FromDays(Properties.PasswordExpiryTime);
        RestService.CheckPasswordExpiration = Properties.PasswordExpiryTime > 0;

        // Seeding writes records, so it is skipped while the database is read-only and left to the
        // OnLicenseValid handler subscribed above.
        if (DbFactory.IsReadOnly)
        {
            Logger.Send(LogType.Warning, "", "Unable to create ADMIN user at this time.");
        }
        else
        {
            DoDBInitialisation();
        }

        CoreUtils.GoogleAPIKey = Properties.GoogleAPIKey;

        // The numbering prefixes are static members of the entity classes, so they apply to the
        // whole process.
        Selnoto.Classes.PurchaseOrder.PONumberPrefix = Properties.PurchaseOrderPrefix;
        Selnoto.Classes.Job.JobNumberPrefix = Properties.JobPrefix;
        
        ConfigureMailer();
        ConfigureSmsProviders();

        // Sessions cache
        CredentialsCache.SetCacheFile(Path.Combine(AppDataFolder, "session_cache.json"));
        // The cache file is set first so the load reads saved sessions from the engine's
        // application data folder. Stop writes them back with SaveSessionCache. SessionExpiryTime
        // is in minutes.
        CredentialsCache.LoadSessionCache();
        CredentialsCache.SetSessionExpiryTime(TimeSpan.FromMinutes(Properties.SessionExpiryTime));

        Start();
    }

    /// <summary>
    /// Runs seeding when the license becomes valid. The existence checks inside DoDBInitialisation
    /// stop a second run from duplicating records.
    /// </summary>
    private void DbFactory_OnLicenseValid()
    {
        DoDBInitialisation();
    }

    /// <summary>
    /// Each step checks for existing data first, so it can run from Run and again from
    /// OnLicenseValid. The ADMIN user is created only when the User table has no rows at all. An
    /// employee with code ADMIN is reused if one exists, otherwise a new one is built, and either
    /// way it is linked to the new user.
    /// </summary>
    private void DoDBInitialisation()
    {
        // Ensure ADMIN user exists
        if (!DbFactory.NewProvider(Logger.Main).Load<User>().Any())
        {
            var user = new User { UserID = "ADMIN", Password = "admin" };
            DbFactory.NewProvider(Logger.Main).Save(user);

            var employee = DbFactory.NewProvider(Logger.Main).Load<Employee>(Filter<Employee>.Where(x => x.Code)
                .IsEqualTo("ADMIN")).FirstOrDefault() ?? new Employee
            {
                Code = "ADMIN",
                Name = "Administrator Account"
            };
            // Reads user.ID after the Save above, so the user must be saved before the employee is
            // linked to it.
            employee.User.ID = user.ID;
            DbFactory.NewProvider(Logger.Main).Save(employee);
        }


        CreateDefaultEntities();

        CheckImportProfiles();
    }

    /// <summary>
    /// Adds one DEFAULT kanban priority and one DEFAULT purchase order category, each only when its
    /// table has no rows. A table with any records, default or not, is left untouched.
    /// </summary>
    private void CreateDefaultEntities()
    {
        if (!DbFactory.NewProvider(Logger.Main).Load<KanbanPriority>().Any())
        {
            var priority = new KanbanPriority
            {
                Code = "DEFAULT",
                Description = "Default priority",
                IsDefault = true,
                Colour = "transparent"
            };
            DbFactory.NewProvider(Logger.Main).Save(priority);
        }

        if (!DbFactory.NewProvider(Logger.Main).Load<PurchaseOrderCategory>().Any())
        {
            var category = new PurchaseOrderCategory
            {
                Code = "DEFAULT",
                Description = "Default category",
                IsDefault = true
            };
            DbFactory.NewProvider(Logger.Main).Save(category);
        }
    }

    /// <summary>
    /// Seeds the standard spreadsheet import profiles. definitions maps each entity type to its
    /// column mappings, and importers wraps each serialised list into an Importer record. Only
    /// profiles whose exact description is not already stored are saved.
    /// </summary>
    private void CheckImportProfiles()
    {
        // Each mapping pairs a Property path on the entity with a sheet Field name. Key = true
        // flags the key column, Lookup marks paths into related entities, and Constant supplies a
        // fixed value in place of a Field.
        var definitions = new Dictionary<Type, List<ImportMapping>>
        {
            {
                typeof(User), new List<ImportMapping>
                {
                    new()
                    {
                        // The key column is read from the heading User.Code, built as
                        // $"{nameof(User)}.Code", and written to UserID, so the sheet heading
                        // differs from the property name.
                        Property = nameof(User.UserID),
                        Field = $"{nameof(User)}.Code",
                        Key = true
                    },
                    new()
                    {
                        Property = nameof(User.Description),
                        Field = "Description"
                    },
                    new()
                    {
                        Property = nameof(User.Password),
                        Field = nameof(User.Password)
                    },
                    new()
                    {
                        Property = $"{nameof(User.SecurityGroup)}.{nameof(User.SecurityGroup.Code)}",
                        Field = $"{nameof(User.SecurityGroup)}.{nameof(User.SecurityGroup.Code)}",
                        Lookup = ImportLookupType.ByCode
                    }
                }
            },
            {
                typeof(Employee), new List<ImportMapping>
                {
                    new()
                    {
                        // Keyed on Code. The employee's user link reads the heading User.Code,
                        // which matches the key heading of the user import, and resolves it with a
                        // ByID lookup.
                        Property = nameof(Employee.Code),
                        Field = nameof(Employee.Code),
                        Key = true
                    },
                    new()
                    {
                        Property = $"{nameof(Employee.User)}.{nameof(Employee.User.UserID)}",
                        Field = $"{nameof(Employee.User)}.Code",
                        Lookup = ImportLookupType.ByID
                    },
                    new()
                    {
                        Property = nameof(Employee.Name),
                        Field = nameof(Employee.Name)
                    },
                    new()
                    {
                        Property = nameof(Employee.DateOfBirth),
                        Field = nameof(Employee.DateOfBirth)
                    },
                    new()
                    {
                        Property = $"{nameof(Employee.Address)}.{nameof(Employee.Address.Street)}",
                        Field = $"{nameof(Employee.Address)}.{nameof(Employee.Address.Street)}"
                    },
                    new()
                    {
                        Property = $"{nameof(Employee.Address)}.{nameof(Employee.Address.City)}",
                        Field = $"{nameof(Employee.Address)}.{nameof(Employee.Address.City)}"
                    },
                    new()
                    {
                        Property = $"{nameof(Employee.Address)}.{nameof(Employee.Address.State)}",
                        Field = $"{nameof(Employee.Address)}.{nameof(Employee.Address.State)}"
                    },
                    new()
                    {
                        Property = $"{nameof(Employee.Address)}.{nameof(Employee.Address.PostCode)}",
                        Field = $"{nameof(Employee.Address)}.{nameof(Employee.Address.PostCode)}"
                    },
                    new()
                    {
                        Property = $"{nameof(Employee.Mobile)}",
                        Field = $"{nameof(Employee.Mobile)}"
                    },
                    new()
                    {
                        Property = $"{nameof(Employee.Email)}",
                        Field = $"{nameof(Employee.Email)}"
                    },
                    new()
                    {
                        Property = $"{nameof(Employee.StartDate)}",
                        Field = $"{nameof(Employee.StartDate)}"
                    }
                }
            },
            {
                typeof(Customer), new List<ImportMapping>
                {
                    new()
                    {
                        // Customer rows are keyed on Code. The address mappings go through the
                        // Delivery address; for example, the street heading is Delivery.Street.
                        Property = nameof(Customer.Code),
                        Field = nameof(Customer.Code),
                        Key = true
                    },
                    new()
                    {
                        Property = $"{nameof(Customer.Name)}",
                        Field = $"{nameof(Customer.Name)}"
                    },
                    new()
                    {
                        Property = $"{nameof(Customer.Delivery)}.{nameof(Customer.Delivery.Street)}",
                        Field = $"{nameof(Customer.Delivery)}.{nameof(Customer.Delivery.Street)}"
                    },
                    new()
                    {
                        Property = $"{nameof(Customer.Delivery)}.{nameof(Customer.Delivery.City)}",
                        Field = $"{nameof(Customer.Delivery)}.{nameof(Customer.Delivery.City)}"
                    },
                    new()
                    {
                        Property = $"{nameof(Customer.Delivery)}.{nameof(Customer.Delivery.State)}",
                        Field = $"{nameof(Customer.Delivery)}.{nameof(Customer.Delivery.State)}"
                    },
                    new()
                    {
                        Property = $"{nameof(Customer.Delivery)}.{nameof(Customer.Delivery.PostCode)}",
                        Field = $"{nameof(Customer.Delivery)}.{nameof(Customer.Delivery.PostCode)}"
                    },
                    new()
                    {
                        Property = $"{nameof(Customer.Email)}",
                        Field = $"{nameof(Customer.Email)}"
                    },
                    new()
                    {
                        Property = $"{nameof(Customer.ABN)}",
                        Field = $"{nameof(Customer.ABN)}"
                    }
                }
            },
            {
                typeof(Job), new List<ImportMapping>
                {
                    new()
                    {
                        // Keyed on JobNumber. The customer link reads the same Customer.Code
                        // heading as the client import's key and uses ByID. The last mapping reads
                        // a column headed Status and writes JobStatus.Code by a code lookup.
                        Property = nameof(Job.JobNumber),
                        Field = nameof(Job.JobNumber),
                        Key = true
                    },
                    new()
                    {
                        Property = $"{nameof(Job.Name)}",
                        Field = $"{nameof(Job.Name)}"
                    },
                    new()
                    {
                        Property = $"{nameof(Job.Date)}",
                        Field = $"{nameof(Job.Date)}"
                    },
                    new()
                    {
                        Property = $"{nameof(Job.Customer)}.{nameof(Customer.Code)}",
                        Field = $"{nameof(Job.Customer)}.{nameof(Customer.Code)}",
                        Lookup = ImportLookupType.ByID
                    },
                    new()
                    {
                        Property = $"{nameof(Job.SiteAddress)}.{nameof(Job.SiteAddress.Street)}",
                        Field = $"{nameof(Job.SiteAddress)}.{nameof(Job.SiteAddress.Street)}"
                    },
                    new()
                    {
                        Property = $"{nameof(Job.SiteAddress)}.{nameof(Job.SiteAddress.City)}",
                        Field = $"{nameof(Job.SiteAddress)}.{nameof(Job.SiteAddress.City)}"
                    },
                    new()
                    {
                        Property = $"{nameof(Job.SiteAddress)}.{nameof(Job.SiteAddress.State)}",
                        Field = $"{nameof(Job.SiteAddress)}.{nameof(Job.SiteAddress.State)}"
                    },
                    new()
                    {
                        Property = $"{nameof(Job.SiteAddress)}.{nameof(Job.SiteAddress.PostCode)}",
                        Field = $"{nameof(Job.SiteAddress)}.{nameof(Job.SiteAddress.PostCode)}"
                    },
                    new()
                    {
                        Property = $"{nameof(Job.JobStatus)}.{nameof(Job.JobStatus.Code)}",
                        Field = $"Status",
                        Lookup = ImportLookupType.ByCode
                    }
                }
            },
            {
                typeof(Supplier), new List<ImportMapping>
                {
                    new()
                    {
                        // Keyed on Code. Addresses use the Delivery address as the customer import
                        // does, and Telephone is mapped as well.
                        Property = nameof(Supplier.Code),
                        Field = nameof(Supplier.Code),
                        Key = true
                    },
                    new()
                    {
                        Property = $"{nameof(Supplier.Name)}",
                        Field = $"{nameof(Supplier.Name)}"
                    },
                    new()
                    {
                        Property = $"{nameof(Supplier.ABN)}",
                        Field = $"{nameof(Supplier.ABN)}"
                    },
                    new()
                    {
                        Property = $"{nameof(Supplier.Email)}",
                        Field = $"{nameof(Supplier.Email)}"
                    },
                    new()
                    {
                        Property = $"{nameof(Supplier.Telephone)}",
                        Field = $"{nameof(Supplier.Telephone)}"
                    },
                    new()
                    {
                        Property = $"{nameof(Supplier.Delivery)}.{nameof(Supplier.Delivery.Street)}",
                        Field = $"{nameof(Supplier.Delivery)}.{nameof(Supplier.Delivery.Street)}"
                    },
                    new()
                    {
                        Property = $"{nameof(Supplier.Delivery)}.{nameof(Supplier.Delivery.City)}",
                        Field = $"{nameof(Supplier.Delivery)}.{nameof(Supplier.Delivery.City)}"
                    },
                    new()
                    {
                        Property = $"{nameof(Supplier.Delivery)}.{nameof(Supplier.Delivery.State)}",
                        Field = $"{nameof(Supplier.Delivery)}.{nameof(Supplier.Delivery.State)}"
                    },
                    new()
                    {
                        Property = $"{nameof(Supplier.Delivery)}.{nameof(Supplier.Delivery.PostCode)}",
                        Field = $"{nameof(Supplier.Delivery)}.{nameof(Supplier.Delivery.PostCode)}"
                    }
                }
            },
            {
                typeof(StockArea), new List<ImportMapping>
                {
                    new()
                    {
                        // nameof returns only the last identifier, so
                        // $"{nameof(StockArea.Warehouse)}.{nameof(StockArea.Code)}" below yields
                        // Warehouse.Code.
                        Property = nameof(StockArea.Code),
                        Field = nameof(StockArea.Code),
                        Key = true
                    },
                    new()
                    {
                        Property = $"{nameof(StockArea.Description)}",
                        Field = $"{nameof(StockArea.Description)}"
                    },
                    new()
                    {
                        Property = $"{nameof(StockArea.Warehouse)}.{nameof(StockArea.Code)}",
                        Field = $"{nameof(StockArea.Warehouse)}.{nameof(StockArea.Code)}",
                        Lookup = ImportLookupType.ByCode
                    }
                }
            },
            {
                typeof(Product), new List<ImportMapping>
                {
                    new()
                    {
                        // Keyed on Code. Group and UnitOfMeasure are looked up by code, and
                        // NonStock is mapped directly.
                        Property = nameof(Product.Code),
                        Field = nameof(Product.Code),
                        Key = true
                    },
                    new()
                    {
                        Property = $"{nameof(Product.Name)}",
                        Field = $"{nameof(Product.Name)}"
                    },
                    new()
                    {
                        Property = $"{nameof(Product.Group)}.{nameof(Product.Group.Code)}",
                        Field = $"{nameof(Product.Group)}.{nameof(Product.Group.Code)}",
                        Lookup = ImportLookupType.ByCode
                    },
                    new()
                    {
                        Property = $"{nameof(Product.UnitOfMeasure)}.{nameof(Product.UnitOfMeasure.Code)}",
                        Field = $"{nameof(Product.UnitOfMeasure)}.{nameof(Product.UnitOfMeasure.Code)}",
                        Lookup = ImportLookupType.ByCode
                    },
                    new()
                    {
                        Property = nameof(Product.NonStock),
                        Field = nameof(Product.NonStock)
                    }
                }
            },
            {
                typeof(StockLocation), new List<ImportMapping>
                {
                    new()
                    {
                        // The same nameof rule gives Warehouse.Code for the warehouse path.
                        // Warehouse and area both use ByID here, unlike the ByCode warehouse
                        // lookup in the area import.
                        Property = nameof(StockLocation.Code),
                        Field = nameof(StockLocation.Code),
                        Key = true
                    },
                    new()
                    {
                        Property = nameof(StockLocation.Description),
                        Field = nameof(StockLocation.Description)
                    },
                    new()
                    {
                        Property = $"{nameof(StockLocation.Warehouse)}.{nameof(StockLocation.Code)}",
                        Field = $"{nameof(StockLocation.Warehouse)}.{nameof(StockLocation.Code)}",
                        Lookup = ImportLookupType.ByID
                    },
                    new()
                    {
                        Property = $"{nameof(StockLocation.Area)}.{nameof(StockLocation.Area.Code)}",
                        Field = $"{nameof(StockLocation.Area)}.{nameof(StockLocation.Area.Code)}",
                        Lookup = ImportLookupType.ByID
                    }
                }
            },
            {
                typeof(StockMovement), new List<ImportMapping>
                {
                    new()
                    {
                        // This list has no Key mapping. The unit column heading is built from
                        // Product.UnitOfMeasure and gives UnitOfMeasure.Code, the same heading as
                        // the product import, while the property path is Dimensions.Unit.Code.
                        // Type gets the Constant "Receive", taken from
                        // nameof(StockMovementType.Receive), and has no Field.
                        Property = $"{nameof(StockMovement.Product)}.{nameof(StockMovement.Product.Code)}",
                        Field = $"{nameof(StockMovement.Product)}.{nameof(StockMovement.Product.Code)}",
                        Lookup = ImportLookupType.ByID
                    },
                    new()
                    {
                        Property = $"{nameof(StockMovement.Location)}.{nameof(StockMovement.Location.Code)}",
                        Field = $"{nameof(StockMovement.Location)}.{nameof(StockMovement.Location.Code)}",
                        Lookup = ImportLookupType.ByID
                    },
                    new()
                    {
                        Property = nameof(StockMovement.Date),
                        Field = nameof(StockMovement.Date)
                    },
                    new()
                    {
                        Property = nameof(StockMovement.Received),
                        Field = nameof(StockMovement.Received)
                    },
                    new()
                    {
                        Property = $"{nameof(StockMovement.Dimensions)}.{nameof(StockMovement.Dimensions.Unit)}.{nameof(StockMovement.Dimensions.Unit.Code)}",
                        Field = $"{nameof(Product.UnitOfMeasure)}.{nameof(StockMovement.Dimensions.Unit.Code)}",
                        Lookup = ImportLookupType.ByCode
                    },
                    new()
                    {
                        Property = $"{nameof(StockMovement.Dimensions)}.{nameof(StockMovement.Dimensions.Quantity)}",
                        Field = $"{nameof(StockMovement.Dimensions)}.{nameof(StockMovement.Dimensions.Quantity)}"
                    },
                    new()
                    {
                        Property = $"{nameof(StockMovement.Dimensions)}.{nameof(StockMovement.Dimensions.Height)}",
                        Field = $"{nameof(StockMovement.Dimensions)}.{nameof(StockMovement.Dimensions.Height)}"
                    },
                    new()
                    {
                        Property = $"{nameof(StockMovement.Dimensions)}.{nameof(StockMovement.Dimensions.Width)}",
                        Field = $"{nameof(StockMovement.Dimensions)}.{nameof(StockMovement.Dimensions.Width)}"
                    },
                    new()
                    {
                        Property = $"{nameof(StockMovement.Dimensions)}.{nameof(StockMovement.Dimensions.Length)}",
                        Field = $"{nameof(StockMovement.Dimensions)}.{nameof(StockMovement.Dimensions.Length)}"
                    },
                    new()
                    {
                        Property = $"{nameof(StockMovement.Style)}.{nameof(StockMovement.Style.Code)}",
                        Field = $"{nameof(StockMovement.Style)}.{nameof(StockMovement.Style.Code)}",
                        Lookup = ImportLookupType.ByCode
                    },
                    new()
                    {
                        Property = nameof(StockMovement.Type),
                        Constant = nameof(StockMovementType.Receive)
                    },
                    new()
                    {
                        Property = nameof(StockMovement.Notes),
                        Field = nameof(StockMovement.Notes)
                    }
                }
            }
        };

        // Indexes definitions by the same types, so a type added here needs a matching definitions
        // entry or the indexer throws KeyNotFoundException. Every importer has HasHeader = true, a
        // default file name and its serialised mapping list as Definition.
        var importers = new Dictionary<Type, Importer>
        {
            {
                typeof(User), new Importer
                {
                    FileName = "E110_User.xlsx",
                    Description = "E110 User Import Default",
                    HasHeader = true,
                    EntityName = CoreUtils.EntityName(typeof(User)),
                    Definition = Serialization.Serialize(definitions[typeof(User)]),
                    ImporterDescription = "Excel File"
                }
            },
            {
                typeof(Employee), new Importer()
                {
                    FileName = "E120_Employee.xlsx",
                    ImporterDescription = "Excel File",
                    Description = "E120 Employee Import Default",
                    HasHeader = true,
                    EntityName = CoreUtils.EntityName(typeof(Employee)),
                    Definition = Serialization.Serialize(definitions[typeof(Employee)])
                }
            },
            {
                typeof(Customer), new Importer
                {
                    FileName = "C110_Clients.xlsx",
                    ImporterDescription = "Excel File",
                    Description = "C110 Client Import Default",
                    HasHeader = true,
                    EntityName = CoreUtils.EntityName(typeof(Customer)),
                    Definition = Serialization.Serialize(definitions[typeof(Customer)])
                }
            },
            {
                typeof(Job), new Importer
                {
                    FileName = "C120_Projects.xlsx",
                    ImporterDescription = "Excel File",
                    Description = "C120 Project Import Default",
                    HasHeader = true,
                    EntityName = CoreUtils.EntityName(typeof(Job)),
                    Definition = Serialization.Serialize(definitions[typeof(Job)])
                }
            },
            {
                typeof(Supplier), new Importer
                {
                    FileName = "S110_Suppliers.xlsx",
                    ImporterDescription = "Excel File",
                    Description = "S110 Supplier Import Default",
                    HasHeader = true,
                    EntityName = CoreUtils.EntityName(typeof(Supplier)),
                    Definition = Serialization.Serialize(definitions[typeof(Supplier)])
                }
            },
            {
                typeof(StockArea), new Importer
                {
                    FileName = "W110_Areas.xlsx",
                    ImporterDescription = "Excel File",
                    Description = "W110 Areas Import Default",
                    HasHeader = true,
                    EntityName = CoreUtils.EntityName(typeof(StockArea)),
                    Definition = Serialization.Serialize(definitions[typeof(StockArea)])
                }
            },
            {
                typeof(Product), new Importer
                {
                    FileName = "W120_Products.xlsx",
                    ImporterDescription = "Excel File",
                    Description = "W120 Products Import Default",
                    HasHeader = true,
                    EntityName = CoreUtils.EntityName(typeof(Product)),
                    Definition = Serialization.Serialize(definitions[typeof(Product)])
                }
            },
            {
                typeof(StockLocation), new Importer
                {
                    FileName = "W130_Stock_Locations.xlsx",
                    ImporterDescription = "Excel File",
                    Description = "W130 Stock Locations Import Default",
                    HasHeader = true,
                    EntityName = CoreUtils.EntityName(typeof(StockLocation)),
                    Definition = Serialization.Serialize(definitions[typeof(StockLocation)])
                }
            },
            {
                typeof(StockMovement), new Importer
                {
                    FileName = "W140_Stock_Holding.xlsx",
                    ImporterDescription = "Excel File",
                    Description = "W140 Stock Holding Import Default",
                    HasHeader = true,
                    EntityName = CoreUtils.EntityName(typeof(StockMovement)),
                    Definition = Serialization.Serialize(definitions[typeof(StockMovement)])
                }
            }
        };
        

        Logger.Send(LogType.Information, "", "Creating default import profiles");

        // Loads every importer whose description contains "Import Default", then saves each
        // default only when no loaded record has exactly its description. A default that was
        // deleted or renamed is therefore created again on the next initialisation.
        var existing = DbFactory.NewProvider(Logger.Main).Load<Importer>(Filter<Importer>.Where(x => x.Description)
            .Contains("Import Default"));
        // These description literals must match the Description values in importers above. If they
        // differ, the check never finds the stored record and saves another copy on every run.
        if (!existing.Any(d => d.Description == "E110 User Import Default"))
        {
            DbFactory.NewProvider(Logger.Main).Save(importers[typeof(User)]);
        }

        if (!existing.Any(d => d.Description == "E120 Employee Import Default"))
        {
            DbFactory.NewProvider(Logger.Main).Save(importers[typeof(Employee)]);
        }

        if (!existing.Any(d => d.Description == "C110 Client Import Default"))
        {
            DbFactory.NewProvider(Logger.Main).Save(importers[typeof(Customer)]);
        }

        if (!existing.Any(d => d.Description == "C120 Project Import Default"))
        {
            DbFactory.NewProvider(Logger.Main).Save(importers[typeof(Job)]);
        }

        if (!existing.Any(d => d.Description == "S110 Supplier Import Default"))
        {
            DbFactory.NewProvider(Logger.Main).Save(importers[typeof(Supplier)]);
        }

        if (!existing.Any(d => d.Description == "W110 Areas Import Default"))
        {
            DbFactory.NewProvider(Logger.Main).Save(importers[typeof(StockArea)]);
        }

        if (!existing.Any(d => d.Description == "W120 Products Import Default"))
        {
            DbFactory.NewProvider(Logger.Main).Save(importers[typeof(Product)]);
        }

        if (!existing.Any(d => d.Description == "W130 Stock Locations Import Default"))
        {
            DbFactory.NewProvider(Logger.Main).Save(importers[typeof(StockLocation)]);
        }

        if (!existing.Any(d => d.Description == "W140 Stock Holding Import Default"))
        {
            DbFactory.NewProvider(Logger.Main).Save(importers[typeof(StockMovement)]);
        }
    }

    /// <summary>
    /// The certificate is loaded first so the REST listener can be initialised with it. With no
    /// certificate the refresh timer is not started and the listener is initialised with null,
    /// which PortStatusList reports as Available.
    /// </summary>
    private void Start()
    {
        var certificate = LoadCertificate(CertificateFileName());
        if (certificate != null)
        {
            // The timer is created once and reused. Stop nulls it, so a new one is created here
            // after a certificate-driven restart.
            if (_certificateRefreshTimer == null)
            {
                _certificateRefreshTimer = new Timer(TimeSpan.FromDays(1).TotalMilliseconds);
                _certificateRefreshTimer.Elapsed += CertificateTimer_Elapsed;
                _certificateRefreshTimer.AutoReset = true;
            }

            _certificateRefreshTimer.Start();
        }

        if (Properties.Port != 0)
        {
            // Port is cast to ushort for Init. A start failure is logged as a warning, and startup
            // carries on to the other listeners.
            RestListener.Init((ushort)Properties.Port, certificate);
            try
            {
                RestListener.Start();
            }
            catch (Exception exception)
            {
                Logger.Send(LogType.Warning, "", $"Failed to connect on port {Properties.Port}: {exception.Message}");
            }
            Logger.Send(LogType.Information, "", $"- Rest Listener Started: Port={Properties.Port}");
        }

        if (Properties.RPCPort != 0)
        {
            // The transport is shared by the RPC server and PushManager, and it is registered as a
            // pusher whether or not Start threw. Log lines from this server get the [S] prefix.
            var transport = new RpcServerSocketTransport(Properties.RPCPort);
            _socketserver = new RpcServer<RpcServerSocketTransport>(transport);
            _socketserver.OnLog += (type, userid, message, parameters) =>
            { Logger.Send(type, userid, "[S] " + message, parameters); };
            try
            {
                _socketserver.Start();
            }
            catch (Exception exception)
            {
                Logger.Send(LogType.Warning, "", $"Failed to connect on Port {Properties.RPCPort}: {exception.Message}");
            }
            PushManager.AddPusher(transport);
            Logger.Send(LogType.Information, "", $"- RPC Listener Started: Port={Properties.RPCPort}");
        }

        // Unlike the two port listeners, the IPC pipe and RPC pipe servers start without a
        // try/catch, so a failure here ends Start with an exception.
        _ipcServer = new IPCServer(_ipcPipeName);
        _ipcServer.Start();
        Logger.Send(LogType.Information, "", $"- IPC Pipe Listener started: Name=[{_ipcPipeName}]");

        // Pipe log lines are prefixed [P] to tell them apart from socket log lines.
        var pipe = new RpcServerPipeTransport(_rpcPipeName);
        PushManager.AddPusher(pipe);
        _pipeserver = new RpcServer<RpcServerPipeTransport>(pipe);
        _pipeserver.OnLog += (type, userid, message, parameters) =>
        { Logger.Send(type, userid, "[P] " + message, parameters); };
        _pipeserver.Start();
        
        Logger.Send(LogType.Information, "", $"- RPC Pipe Listener started: Name=[{_rpcPipeName}]");

        // Polls for Notification are answered by PollNotifications for the caller's session.
        PushManager.AddPollHandler<Notification>(PollNotifications);
        Logger.Send(LogType.Information, "", $"- Push Notifications Configured");


        // Uses the same create-once pattern as the certificate timer, with one-minute ticks and
        // AutoReset so it keeps repeating.
        if (_scheduleTimer == null)
        {
            _scheduleTimer = new Timer(TimeSpan.FromMinutes(1).TotalMilliseconds);
            _scheduleTimer.Elapsed += _scheduleTimer_Elapsed;
            _scheduleTimer.AutoReset = true;
        }
        _scheduleTimer.Start();
        Logger.Send(LogType.Information, "", $"Schedule timer started");
    }

    /// <summary>
    /// System.Timers.Timer raises Elapsed on a thread-pool thread, so CheckScheduledEvents runs off
    /// the thread that called Start.
    /// </summary>
    private void _scheduleTimer_Elapsed(object? sender, ElapsedEventArgs e)
    {
        EventUtils.CheckScheduledEvents();
    }

    /// <summary>
    /// Also runs from the certificate handlers just before Start. A certificate restart therefore
    /// shuts down every listener and timer and saves the session cache, not only the HTTPS side.
    /// The timers are nulled so Start creates new ones.
    /// </summary>
    public override void Stop()
    {
        Logger.Send(LogType.Information, "", "Stopping..");
        
        _socketserver?.Stop();
        _socketserver = null;
        
        _pipeserver?.Stop();
        _pipeserver = null;

        _scheduleTimer?.Stop();
        _scheduleTimer = null;
        
        _ipcServer?.Dispose();

        RestListener.Stop();
        CredentialsCache.SaveSessionCache();

        _certificateRefreshTimer?.Stop();
        _certificateRefreshTimer = null;
        
        _certificateHaltTimer?.Stop();
        _certificateHaltTimer = null;
    }

    /// <summary>
    /// Uses the configured certificate file unless it is blank, in which case the certificate
    /// engine's default file is used.
    /// </summary>
    private string CertificateFileName()
    {
        return CoreUtils.NotWhiteSpaceOr(Properties.CertificateFile, CertificateEngine.CertificateFile);
    }

    /// <summary>
    /// Logs the expiry message and, when a subscriber user ID is configured, saves it as a
    /// Notification for that user's employee. For an expiry later today the message gives only the
    /// time. Otherwise it gives whole days remaining, so 3 days 20 hours prints 3.
    /// </summary>
    private void SendCertificateExpiryNotification(DateTime expiry)
    {
        var msg = expiry.Date == DateTime.Now.Date ?
            $"HTTPS Certificate for Database Engine will expire today at {expiry.TimeOfDay:hh\\:mm}" : 
            $"HTTPS Certificate for Database Engine will expire in {(expiry - DateTime.Now).Days} at {expiry:dd/MM/yyyy hh:mm}";
        
        Logger.Send(LogType.Information, "DATABASE", msg);
        
        if (!string.IsNullOrWhiteSpace(Properties.CertificateExpirationSubscriber))
        {
            // Finds the employee whose linked user has the subscriber's UserID and takes the first
            // match. It fetches only the IDs needed to address the notification and to open the
            // store as that user.
            var employee = DbFactory.NewProvider(Logger.Main).Query<Employee>(
                    Filter<Employee>
                        .Where(x => x.User.UserID)
                        .IsEqualTo(Properties.CertificateExpirationSubscriber),
                    Columns
                        .None<Employee>()
                        .Add(x => x.ID)
                        .Add(x => x.User.ID)
                        .Add(x => x.User.UserID))
                .Rows
                .FirstOrDefault()
                ?.ToObject<Employee>();
            if (employee != null)
            {
                var notification = new Notification();
                notification.Employee.ID = employee.ID;
                notification.Title = "HTTPS Certificate expires soon";
                notification.Description = msg;

                // The store is opened with the subscriber's own user ID and UserID, so the
                // notification is saved as that user.
                DbFactory.FindStore<Notification>(employee.User.ID, employee.User.UserID, Platform.Service, "", Logger.New()).Save(notification, "");
            }
            else
            {
                Logger.Send(LogType.Information, "DATABASE", "Certificate expiration subscriber " + Properties.CertificateExpirationSubscriber + " employee doesn't exist");
            }
        }
    }
    
    /// <summary>
    /// Runs daily and does nothing unless the REST listener has a certificate. A certificate file
    /// that expires later than the current one and is still valid triggers a full restart. Then,
    /// while 7 days or fewer remain, a notification is sent on each tick.
    /// </summary>
    private void CertificateTimer_Elapsed(object? sender, ElapsedEventArgs e)
    {
        if (RestListener.Certificate != null)
        {
            X509Certificate2? file = null;
            
            if (File.Exists(CertificateFileName()))
            {
                file = new X509Certificate2(CertificateFileName());
            }
            // Both date checks are needed. For example, if the current certificate expired
            // yesterday and the file's certificate expired earlier today, the file is later but
            // already past, so it is rejected.
            if (file != null && file.NotAfter > RestListener.Certificate.NotAfter && file.NotAfter > DateTime.Now)
            {
                Logger.Send(LogType.Information, "DATABASE",
                    "HTTPS Certificate with greater expiry date found; restarting HTTPS listener...");
                Stop();
                Start();
            }

            // Read after any restart above, so these checks use the certificate the listener now
            // holds. For example, 5 days left sends a notice, and 0.5 days sends a notice and arms
            // the halt timer for 12 hours.
            var expiry = RestListener.Certificate.NotAfter;
            var timeRemaining = expiry - DateTime.Now;
            
            if (timeRemaining.TotalDays <= 7)
            {
                SendCertificateExpiryNotification(expiry);
                
                if (timeRemaining.TotalDays <= 1)
                {
                    _certificateRefreshTimer?.Stop();
                    // The halt timer fires when the certificate's NotAfter is reached; with under
                    // a day left the daily refresh timer is stopped so the restart happens at
                    // expiry rather than up to a day later. An already-expired certificate gets
                    // the smallest interval so the restart runs at once, since System.Timers.Timer
                    // requires a positive interval.
                    _certificateHaltTimer = new Timer(Math.Max(timeRemaining.TotalMilliseconds, 1));
                    // AutoReset false makes it fire only once, and its handler disposes it.
                    _certificateHaltTimer.Elapsed += HTTPS_Halt_Elapsed;
                    _certificateHaltTimer.AutoReset = false;
                    _certificateHaltTimer.Start();
                }
                
            }
        }
    }
    /// <summary>
    /// Clears the halt timer before calling Stop. Stop and Start then reload the certificate from
    /// CertificateFileName and restart every listener.
    /// </summary>
    private void HTTPS_Halt_Elapsed(object? sender, ElapsedEventArgs e)
    {
        _certificateHaltTimer?.Dispose();
        _certificateHaltTimer = null;
        
        Logger.Send(LogType.Information, "", "Expiry of certificate reached; restarting HTTPS listener...");
        Stop();
        Start();
    }

    /// <summary>
    /// Returns true when the install copy under BaseDirectory/update is newer than the common app
    /// data copy, or when no common copy exists. It returns false when there is no install copy,
    /// and also when both UTC write times are equal.
    /// </summary>
    private static bool CheckNewer(string filename)
    {
        var installPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "update", filename);
        var commonAppDataPath = Path.Combine(CoreUtils.GetCommonAppData("PRSServer"), "update", filename);

        // This check comes first, so when neither copy exists the result is true. The CopyFile
        // that follows then throws, and MoveUpdateFiles catches and logs the exception.
        if (!File.Exists(commonAppDataPath)) return true;
        if (!File.Exists(installPath)) return false;

        var installTime = File.GetLastWriteTimeUtc(installPath);
        var commonAppDataTime = File.GetLastWriteTimeUtc(commonAppDataPath);

        return installTime > commonAppDataTime;
    }

    /// <summary>
    /// Creates the common app data update folder if needed and overwrites any existing copy there.
    /// </summary>
    private static void CopyFile(string filename)
    {
        var installPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "update", filename);
        var commonAppDataDir = Path.Combine(CoreUtils.GetCommonAppData("PRSServer"), "update");
        if (!Directory.Exists(commonAppDataDir)) Directory.CreateDirectory(commonAppDataDir);
        var commonAppDataPath = Path.Combine(commonAppDataDir, filename);

        File.Copy(installPath, commonAppDataPath, true);
    }

    /// <summary>
    /// If any of the three files is newer in the install folder, all three are copied so the set
    /// stays together; || stops at the first true check. Exceptions are logged as a warning and not
    /// rethrown, so Configure continues. A failure partway leaves the earlier files copied.
    /// </summary>
    public static void MoveUpdateFiles()
    {
        try
        {
            if (CheckNewer("version.txt") || CheckNewer("Release Notes.txt") || CheckNewer("PrivaTorSetup.exe"))
            {
                CopyFile("version.txt");
                CopyFile("Release Notes.txt");
                CopyFile("PrivaTorSetup.exe");
            }
        }
        catch (Exception ex)
        {
            Logger.Send(LogType.Warning, "", "Could not copy desktop update files: " + ex.Message);
        }
    }

    #endregion
}
