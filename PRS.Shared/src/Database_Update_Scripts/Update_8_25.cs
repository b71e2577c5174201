/*
 * Clears Problem.Notes on nine entity types where the notes array holds nothing meaningful. For
 * each type, CheckProblemNotes loads ID and Problem.Notes for rows whose notes are not an empty
 * array. It picks the entities whose notes have at most one entry, with that entry null, empty or
 * whitespace. It sets their notes to null and saves them in batches of 100.
 */
using ObmeLor.Core;
using ObmeLor.Database;
using System;
using System.Collections.Generic;
using System.Linq;
using Selnoto.Classes;

namespace PRS.Shared.Database_Update_Scripts;

internal class Update_8_25 : DatabaseUpdateScript
{
    public override VersionNumber Version => new VersionNumber(8, 25);

    private static readonly int CHUNK_SIZE = 500;

    private static readonly bool DESTRUCTIVE = false;

    public override bool Update()
    {
        var provider = DbFactory.NewProvider(Logger.Main);
        
        CheckProblemNotes<Bill>(provider);
        CheckProblemNotes<Activity>(provider);
        CheckProblemNotes<ProductStyle>(provider);
        CheckProblemNotes<Product>(provider);
        CheckProblemNotes<CostSheet>(provider);
        CheckProblemNotes<Kit>(provider);
        CheckProblemNotes<JobBillOfMaterialsItem>(provider);
        CheckProblemNotes<JobRequisitionItem>(provider);
        CheckProblemNotes<ManufacturingPacket>(provider);

        return true;
    }

    private void CheckProblemNotes<T>(IProvider provider) where T : Entity, IProblems<ManagedProblem>, new()
    {
        var entityQueue = new Queue<T>();

        Logger.Send(LogType.Information, "", $"Checking {CoreUtils.EntityName(typeof(T)).Split('.').Last()} Problem Notes");

        var managedProblems = provider.Query<T>(
            Filter<T>
                .Where(x => x.Problem.Notes)
                .IsNotEqualTo(Array.Empty<string>()),
            Columns.None<T>()
                .Add(x => x.ID)
                .Add(x => x.Problem.Notes)
        );

        //Fix notes containing no notes
        foreach (var entity in managedProblems.ToObjects<T>())
        {
            var notes = entity.Problem.Notes;
            // Only arrays of length 0 or 1 qualify. So [] and ["  "] are cleared, since
            // FirstOrDefault gives null or whitespace for them, while ["a"] and ["", "b"] are
            // kept.
            if (notes != null && notes.Length <= 1 && string.IsNullOrWhiteSpace(notes.FirstOrDefault()))
            {
                entity.Problem.Notes = null;
                entityQueue.Enqueue(entity);
            }
        }

        while (entityQueue.Any())
        {
            // The queue holds only entities already changed above, so each batch is saved as is,
            // with the remaining count logged.
            var batch = entityQueue.Dequeue(100).ToArray();
            Logger.Send(LogType.Information, "", $"- Updating {batch.Length} {CoreUtils.EntityName(typeof(T)).Split('.').Last()} Problems ({entityQueue.Count} remaining)");
            provider.Save(batch);
        }
    }
}
