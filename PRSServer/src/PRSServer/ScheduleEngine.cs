/*
 * Runs a Scheduler as a server engine. Run refuses to start when the configured server is blank;
 * otherwise it connects to that server as the Scheduler platform and then starts the scheduler.
 * Stop stops the same scheduler instance.
 */
using System;

using Selnoto.TaskScheduler.Shared;

using ObmeLor.Core;
using ObmeLor.Server;

using PRSServices;

namespace PRSServer;

internal class ScheduleEngine : Engine<ScheduleServerProperties>
{
    private readonly Scheduler scheduler = new();

    public override void Run()
    {
        try
        {
            if (string.IsNullOrWhiteSpace(Properties.Server))
            {
                Logger.Send(LogType.Error, "", $"Server is blank!");
                return;
            }
            InitialiseConnection(Properties.Server, Platform.Scheduler);
            Logger.Send(LogType.Information, "", $"Starting Scheduler: ");
            scheduler.Start();
        }
        catch (Exception e)
        {
            Logger.Send(LogType.Error, "", "Error: " + e.Message + "\n" + e.StackTrace);
            // The error is logged with its stack trace and then rethrown, so the host still sees
            // the failed start.
            throw;
        }
    }

    public override void Stop()
    {
        scheduler.Stop();
    }
}
