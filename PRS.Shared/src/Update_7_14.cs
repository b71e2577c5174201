/*
 * Copies per-user version strings from two custom properties into the User.Platform fields. It
 * registers the "Wpf" and "TimeBench" custom property definitions with the schema, then reads
 * every user with only its ID and those two values. It copies each value onto Platform and saves
 * the whole list back.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using ObmeLor.Clients;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Database;
using System.Linq.Expressions;
using ObmeLor.Wpf;

namespace PRS.Shared
{
    public class Update_7_14 : DatabaseUpdateScript
    {
        public override VersionNumber Version => new VersionNumber(7, 14);

        public override bool Update()
        {
            Logger.Send(LogType.Message, "", "Converting User.Wpf, User.Timebench -> User.Platform.DesktopVersion, User.Platform.MobileVersion");
            
            Logger.Send(LogType.Message, "", "Loading Wpf, Timebench properties");

            Columns<User> columns;
            
            var provider = DbFactory.NewProvider(Logger.Main);
            
            // Loads the CustomProperty records with either name into DatabaseSchema before the
            // User query below, which asks for them by name as columns.
            DatabaseSchema.Load(provider.Query<CustomProperty>(Filter<CustomProperty>.Where(x => x.Name).InList(new[] { "Wpf", "TimeBench" }), null, null, null, false, false).Rows.Select(x => x.ToObject<CustomProperty>()).ToArray());

            columns = Columns.None<User>().Add(x => x.ID).Add("Wpf", "TimeBench");
            var users = DbFactory.NewProvider(Logger.Main).Query<User>(new Filter<User>().All(), columns, null, null, false, false).ToObjects<User>().ToList();

            foreach (var user in users)
            {
                // A user without the key keeps its current DesktopVersion, while a present key
                // with a null value writes an empty string.
                if (user.UserProperties.Dictionary.TryGetValue("Wpf", out var property))
                {
                    user.Platform.DesktopVersion = property?.Value?.ToString() ?? "";
                }

                if (user.UserProperties.Dictionary.TryGetValue("TimeBench", out property))
                {
                    user.Platform.MobileVersion = property?.Value?.ToString() ?? "";
                }
            }

            // Every loaded user is saved, including those that have neither property.
            DbFactory.NewProvider(Logger.Main).Save(users);
            
            Logger.Send(LogType.Message, "", "Finished updating user versions");
            return true;
        }
    }
    
}
