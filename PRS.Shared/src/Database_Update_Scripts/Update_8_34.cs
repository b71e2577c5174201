/*
 * Sets NotificationsEnabled to true on every event. It loads only ID and that flag, then saves all
 * events in a single call.
 */
using System;
using System.Linq;

using ObmeLor.Core;
using ObmeLor.Database;

using Selnoto.Classes;

namespace PRS.Shared.Database_Update_Scripts;

internal class Update_8_34 : DatabaseUpdateScript
{
    public override VersionNumber Version => new VersionNumber(8, 34);

    static void DoEventNotificationsEnabled()
    {
        var provider = DbFactory.NewProvider(Logger.Main);
        Logger.Send(LogType.Information, "", "Initialising Event.NotificationsEnabled to true...");
        Event[] events = provider.Query<Event>(null, Columns.None<Event>()
            .Add(x => x.ID)
            .Add(x => x.NotificationsEnabled),
            null, null, false, false).ToArray<Event>();
        // With no filter, events that are already enabled are set and saved again too.
        foreach (var e in events)
        {
            e.NotificationsEnabled = true;
        }
        provider.Save(events);
        Logger.Send(LogType.Information, "", "Initialised Event.NotificationsEnabled to true");
    }
    
    public override bool Update()
    {
        DoEventNotificationsEnabled();
        return true;
    }

}
