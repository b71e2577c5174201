using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Selnoto.Classes;
using Selnoto.Stores;
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.Database;
using ObmeLor.Database.SQLite;

namespace PrivaTor;

/// <summary>
/// Starts the embedded database of a Server-type profile in this process. It touches no WPF type,
/// so it runs wherever the database does.
/// </summary>
public static class LocalDatabase
{
    public static void Start(DatabaseSettings settings, IProgress<string> progress)
    {
        // Create a folder on disk to host the database if it does not already exist
        var directory = Path.GetDirectoryName(settings.FileName);
        // GetDirectoryName returns null for a root path, in which case no directory is created.
        if (!Directory.Exists(directory) && directory is not null)
            Directory.CreateDirectory(directory);

        // Start the default database
        progress.Report("Configuring Stores");
        // Every concrete, non-generic class implementing IStore in the two assemblies is
        // registered; other entities fall back to the default store.
        DbFactory.Stores = CoreUtils
            .TypeList(new List<Assembly> { typeof(Store<>).Assembly, typeof(EquipmentStore).Assembly }, myType =>
                myType is { IsClass: true, IsAbstract: false, IsGenericType: false } &&
                CoreUtils.Contains(myType.GetInterfaces(), typeof(IStore))).ToArray();
        DbFactory.DefaultStore = typeof(BaseStore<>);
        DbFactory.ProviderFactory = new SQLiteProviderFactory(settings.FileName);
        DbFactory.ColorScheme = settings.ColorScheme;
        DbFactory.Logo = settings.Logo;

        progress.Report("Starting Local Database");
        DbFactory.Start();
        // The ID is only read after Start, which is the step that sets it.
        ClientFactory.DatabaseID = DbFactory.ID;

        progress.Report("Checking Database");

        // An ADMIN user, linked to an ADMIN employee, is created only when the database has no
        // users at all; an existing ADMIN employee is reused and relinked.
        if (!DbFactory.NewProvider(Logger.Main).Load<ObmeLor.Core.User>().Any())
        {
            var user = new ObmeLor.Core.User { UserID = "ADMIN", Password = "admin" };
            DbFactory.NewProvider(Logger.Main).Save(user);

            var admin = DbFactory.NewProvider(Logger.Main).Load<Employee>(FilterBuilder.IsEqualTo<Employee, string>(Filter<Employee>.Where(x => x.Code), "ADMIN")).FirstOrDefault();
            if (admin == null)
            {
                admin = new Employee { Code = "ADMIN", Name = "Administrator Account" };
            }
            // The user is saved first so that it has an ID for the employee to point at.
            admin.User.ID = user.ID;
            DbFactory.NewProvider(Logger.Main).Save(admin);
        }
        CoreUtils.GoogleAPIKey = settings.GoogleAPIKey;
        Job.JobNumberPrefix = settings.JobPrefix;
        PurchaseOrder.PONumberPrefix = settings.PurchaseOrderPrefix;
    }
}
