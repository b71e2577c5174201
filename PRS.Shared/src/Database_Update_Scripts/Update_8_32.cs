/*
 * Runs two data fixes, each with its own provider. DoKanbanNotes splits each kanban's notes on
 * separator lines into separate multi-line notes and saves the changed kanbans in chunks of 1000,
 * logging percentage progress. DoEventEnabled then sets Enabled and Visible on every event.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using ObmeLor.Core;
using ObmeLor.Database;

using Selnoto.Classes;

namespace PRS.Shared.Database_Update_Scripts;

internal class Update_8_32 : DatabaseUpdateScript
{
    public override VersionNumber Version => new VersionNumber(8, 32);

    static void DoKanbanNotes()
    {
        var provider = DbFactory.NewProvider(Logger.Main);
        Logger.Send(LogType.Information, "", "Process Kanban Notes...");

        var kanbans = provider.Query<Kanban>(null, Columns.None<Kanban>()
                .Add(x => x.ID)
                .Add(x => x.Notes)).ToArray<Kanban>();
        
        Utils.Utils.ProcessInChunks(kanbans, chunk => {
            foreach (var k in chunk)
            {
                if (k.Notes != null)
                {
                    // A kanban is rewritten when any line contains the separator or is null,
                    // because the null-conditional check falls back to true for a null line.
                    if (k.Notes.Any(x => x?.Contains("===================================") ?? true))
                    {
                        // Lines are grouped into blocks. A line exactly equal to the separator
                        // starts a new block, a null line adds an empty string, and any other line
                        // joins the current block.
                        List<List<string>> notes = [[]];
                        foreach (var l in k.Notes)
                        {
                            if (l != null)
                            {
                                if (l.Equals("==================================="))
                                {
                                    notes.Add([]);
                                }
                                else
                                {
                                    notes[notes.Count - 1].Add(l);
                                }
                            }
                            else
                            {
                                notes[notes.Count - 1].Add("");
                            }
                        }
                        // Each block becomes one note joined with newlines, and blank notes are
                        // dropped. For example, ["a", "b", <separator>, "c"] becomes ["a\nb",
                        // "c"].
                        k.Notes = notes.Select(x => string.Join('\n', x)).Where(x => !x.IsNullOrWhiteSpace()).ToArray();
                    }
                }
            }
            // Within each chunk, only kanbans whose notes actually changed are saved.
            provider.Save(chunk.Where(x => x.IsChanged()));
        }, 1000, percent => {
            Logger.Send(LogType.Information, "", $"Processing Kanban Notes: {percent:F2}%");
        });

        Logger.Send(LogType.Information, "", "Processing Kanban Notes complete");
    }

    static void DoEventEnabled()
    {
        var provider = DbFactory.NewProvider(Logger.Main);
        Logger.Send(LogType.Information, "", "Initialising Event.Enabled to true...");
        Event[] events = provider.Query<Event>(null, Columns.None<Event>()
            .Add(x => x.ID)
            .Add(x => x.Enabled),
            null, null, false, false).ToArray<Event>();
        // No filter is applied, so every event loaded is set enabled and visible whatever its
        // current values, then all are saved in one call.
        foreach (var e in events)
        {
            e.Enabled = true;
            e.Visible = true;
        }
        provider.Save(events);
        Logger.Send(LogType.Information, "", "Initialised Event.Enabled to true");
    }

    public override bool Update()
    {
        DoKanbanNotes();
        DoEventEnabled();
        return true;
    }
}
