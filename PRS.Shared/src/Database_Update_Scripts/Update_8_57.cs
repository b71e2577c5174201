/*
 * Database update for version 8.57. It marks older setouts and manufacturing packets as approved,
 * then turns staging setouts that still need work into real Setout records, each with its
 * documents, forms, components, manufacturing packets, stages and treatments. Update runs three
 * passes in a fixed order on one provider. For SQLite, each approval pass is a single raw SQL
 * update; other providers load the matching rows and save them in batches of 100. The conversion
 * sends staging setouts to ProcessStagingSetouts 100 at a time, builds the new entities in memory,
 * and saves them parent first so that each child can take its parent's ID.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.Database;
using ObmeLor.Database.SQLite;
using ObmeLor.Scripting;


namespace PRS.Shared.Database_Update_Scripts
{
    /// <summary>
    /// Update script picked up through DatabaseUpdateScript; its Version says which schema step it
    /// belongs to, and Update does the data changes.
    /// </summary>
    class Update_8_57 : DatabaseUpdateScript
    {
        /// <summary>
        /// A new VersionNumber is built on every read; the script is tied to version 8.57.
        /// </summary>
        public override VersionNumber Version => new VersionNumber(8, 57);
        
        /// <summary>
        /// Sets setouts to Approved. On SQLite one statement does it; on other providers only
        /// InProgress setouts that are not tied to a staging setout still needing work are changed.
        /// </summary>
        private void ApproveOldSetouts(IProvider provider)
        {
            Logger.Send(LogType.Information, "", $"Approving all old setouts");
            
            // The SQLite branch returns straight away, so the query-and-batch path below runs only
            // for other providers.
            if (provider is SQLiteProvider sqLiteProvider)
            {
                //We can do this via fast raw SQL
                string query = "update setout set [status]='Approved'";
            
                // This raw update has no WHERE clause, so it sets every setout row to 'Approved'
                // whatever its current status, unlike the filtered path used for other providers.
                sqLiteProvider.Update(query);
                return;
            }
            
            // Read from the inside out, the builder asks for staging setouts with a non-empty
            // Setout.ID where either a task is linked or UnapprovedDocuments is above 0.
            // ExtractValues then turns the result into the list of those setouts' IDs.
            var setoutsWithUnapprovedDocs = provider.Query<StagingSetout>(
                FilterBuilder.IsNotEqualTo<StagingSetout, Guid>(Filter<StagingSetout>.Where(x => x.Setout.ID), Guid.Empty)
                    .And(FilterBuilder.IsGreaterThan(FilterBuilder.IsNotEqualTo<StagingSetout, Guid>(Filter<StagingSetout>.Where(x => x.Task.ID), Guid.Empty).Or(x => x.UnapprovedDocuments), 0)),
                Columns.None<StagingSetout>().Add(x => x.ID)
            ).ExtractValues<StagingSetout, Guid>(x => x.Setout.ID); 
            
            // Loads InProgress setouts whose ID is not in the list above. Only ID and Status are
            // requested, which is all the batch loop reads or changes. For example, a setout
            // linked to a staging setout with 2 unapproved documents is left InProgress here.
            Queue<Setout> setouts = provider.Query<Setout>(
                FilterBuilder.NotInList<Setout, Guid>(
                    FilterBuilder.IsEqualTo(
                        Filter<Setout>.Where(x => x.Status),
                        SetoutStatus.InProgress
                    ).And(x => x.ID),
                    setoutsWithUnapprovedDocs), 
                Columns.None<Setout>()
                    .Add(x => x.ID)
                    .Add(x => x.Status)
            ).ToArray<Setout>().ToQueue();

            // totalCount is fixed before the loop drains the queue, so the log line can show
            // progress as updated out of the original total.
            var totalCount = setouts.Count;
            var countUpdated = 0;

            // Each pass takes up to 100 setouts off the queue, so 250 setouts are saved in batches
            // of 100, 100 and 50, and the loop ends when the queue is empty.
            while (setouts.Count > 0)
            {
                Logger.Send(LogType.Information, "", $"Updating {setouts.Count} staging setouts; {countUpdated}/{totalCount}");

                // Dequeue(100) returns fewer items when fewer remain; ToArray fixes the batch
                // before it is changed and saved.
                var stagingSetouts = setouts.Dequeue(100).ToArray();

                foreach(var stagingSetout in stagingSetouts)
                    stagingSetout.Status = SetoutStatus.Approved;
                
                // One Save call per batch; countUpdated grows only after that save returns.
                provider.Save(stagingSetouts);
                
                countUpdated += stagingSetouts.Length;
            }
        }

        /// <summary>
        /// Gives every manufacturing packet that has no approval date an approval date equal to its
        /// creation date. Raw SQL is used on SQLite; other providers use batched entity saves.
        /// </summary>
        private static void ApproveAllManufacturingPackets(IProvider provider)
        {
            Logger.Send(LogType.Information, "", $"Approving all old manufacturing packets");
            
            // The SQLite check and early return mirror ApproveOldSetouts: the raw update replaces
            // the queue-and-save path entirely.
            if (provider is SQLiteProvider sqLiteProvider)
            {
                //We can do this via fast raw SQL
                string query = "update manufacturingpacket set [approved]=[created] where [approved] is null";
            
                // Only rows where approved is null change, and each takes its own created value,
                // so packets that were already approved keep their date.
                sqLiteProvider.Update(query);
                return;
            }
            
            // On other providers an unset Approved is matched as DateTime.MinValue. Created is
            // loaded because it is copied into Approved below, and ID is loaded so the save
            // targets the existing rows.
            Queue<ManufacturingPacket> packets = provider.Query<ManufacturingPacket>(
                FilterBuilder.IsEqualTo(Filter<ManufacturingPacket>.Where(x => x.Approved), DateTime.MinValue),
                Columns.None<ManufacturingPacket>()
                    .Add(x => x.ID)
                    .Add(x => x.Approved)
                    .Add(x => x.Created)
            ).ToArray<ManufacturingPacket>().ToQueue();

            var totalCount = packets.Count;
            var countUpdated = 0;

            while (packets.Count > 0)
            {
                Logger.Send(LogType.Information, "", $"Updating {packets.Count} staging setouts; {countUpdated}/{totalCount}");

                // Batches of at most 100 packets, taken off the queue in the order the query
                // returned them.
                var manufacturingPackets = packets.Dequeue(100).ToArray();

                foreach(var manufacturingPacket in manufacturingPackets)
                    manufacturingPacket.Approved = manufacturingPacket.Created;
                
                // Saves the whole batch of packets in one call, after every Approved value in it
                // has been set.
                provider.Save(manufacturingPackets);
                
                countUpdated += manufacturingPackets.Length;
            }
        }
        
        /// <summary>
        /// Runs the passes in order on one provider and reports success by returning true.
        /// </summary>
        public override bool Update()
        {
            // One provider is created here and passed to all three passes, so they all go through
            // the same connection setup.
            var provider = DbFactory.NewProvider(Logger.Main);
            
            // Approval runs before conversion, so setouts created by ConvertStagingSetouts
            // (InProgress or HasProblems) are not swept to Approved in this run.
            ApproveOldSetouts(provider);
            ApproveAllManufacturingPackets(provider);
            // Conversion runs last and deals with the staging setouts that the approval filter
            // left out.
            ConvertStagingSetouts(provider);

            return true;
        }

        /// <summary>
        /// Finds the staging setouts to convert and feeds them to ProcessStagingSetouts in batches
        /// of 100, logging progress between batches.
        /// </summary>
        private void ConvertStagingSetouts(IProvider provider)
        {
            // The filter reads as: Setout.ID is empty, or Task.ID is not empty, or
            // UnapprovedDocuments is above 0. It loads every column that ProcessStagingSetouts
            // copies or checks, including Setout.ID, which is written back after conversion.
            var stagingSetouts = provider.Query<StagingSetout>(FilterBuilder.IsGreaterThan(
                    FilterBuilder.IsNotEqualTo(
                            FilterBuilder.IsEqualTo(
                                Filter<StagingSetout>.Where(x => x.Setout.ID), Guid.Empty)
                                .Or(x => x.Task.ID),
                        Guid.Empty).Or(x => x.UnapprovedDocuments),
                    0),
                Columns.None<StagingSetout>()
                    .Add(x => x.ID)
                    .Add(x => x.Created)
                    .Add(x => x.CreatedBy)
                    .Add(x => x.Number)
                    .Add(x => x.JobLink.ID)
                    .Add(x => x.Group.ID)
                    .Add(x => x.OriginalPath)
                    .Add(x => x.OriginalCRC)
                    .Add(x => x.SavePath)
                    .Add(x => x.Archived)
                    .Add(x => x.LockedBy.ID)
                    .Add(x => x.Task.ID)
                    .Add(x => x.Task.EmployeeLink.ID)
                    .Add(x => x.Task.Title)
                    .Add(x => x.Task.Description)
                    .Add(x => x.Task.Notes)
                    .Add(x => x.Task.Completed)
                    .Add(x => x.JobScope.ID)
                    .Add(x => x.Setout.ID)
            ).ToArray<StagingSetout>().ToQueue();

            // Logs the total found once before batching; the loop below logs again at the start of
            // each batch.
            Logger.Send(LogType.Information, "", $"Updating {stagingSetouts.Count} staging setouts");

            var totalCount = stagingSetouts.Count;
            var countUpdated = 0;
            
            // With 0 staging setouts the loop body never runs and nothing is saved.
            while (stagingSetouts.Count > 0)
            {
                Logger.Send(LogType.Information, "", $"Updating {stagingSetouts.Count} staging setouts; {countUpdated}/{totalCount}");

                // Each batch is at most 100 staging setouts, which also limits the size of the
                // InList ID filters built in ProcessStagingSetouts.
                var dequeued = stagingSetouts.Dequeue(100).ToArray();

                // Each call loads, builds and saves everything for its batch before the next batch
                // is taken from the queue.
                ProcessStagingSetouts(provider, dequeued);

                countUpdated += dequeued.Length;
            }
        }

        /// <summary>
        /// Converts one batch. It bulk-loads all related staging rows keyed by parent ID, builds
        /// new Setout, document, form, component, packet, stage and treatment objects keyed by the
        /// in-memory Setout or ManufacturingPacket they belong to, then saves in dependency order,
        /// copying each parent's ID onto its children between saves.
        /// </summary>
        private void ProcessStagingSetouts(IProvider provider, StagingSetout[] stagingSetouts)
        {
            // These staging setout IDs are the key set for every child query below.
            var ids = stagingSetouts.ToArray(x => x.ID);

            // Documents of the batch, grouped by EntityLink.ID (the staging setout they belong
            // to), so the loop can find a staging setout's documents with one lookup.
            var stagingSetoutDocumentDict = provider.Query<StagingSetoutDocument>(FilterBuilder.InList(Filter<StagingSetoutDocument>.Where(x => x.EntityLink.ID), ids),
                    Columns.None<StagingSetoutDocument>()
                        .Add(x => x.Approved)
                        .Add(x => x.Notes)
                        .Add(x => x.Superceded)
                        .Add(x => x.Thumbnail)
                        .Add(x => x.Type.ID)
                        .Add(x => x.EntityLink.ID)
                        .Add(x => x.DocumentLink.ID)
                    ).ToObjects<StagingSetoutDocument>()
                    .GroupByDictionary(x => x.EntityLink.ID);

            // Forms grouped by Parent.ID. Location fields are loaded separately because they are
            // copied with Location.CopyFrom below.
            var stagingSetoutFormsDict = provider.Query<StagingSetoutForm>(
                    FilterBuilder.InList(Filter<StagingSetoutForm>.Where(x => x.Parent.ID),
                        ids),
                    Columns.None<StagingSetoutForm>()
                        .Add(x => x.Parent.ID)
                        .Add(x => x.Number)
                        .Add(x => x.Description)
                        .Add(x => x.Form.ID)
                        .Add(x => x.FormData)
                        .Add(x => x.BlobData)
                        .Add(x => x.FormStarted)
                        .Add(x => x.FormCompleted)
                        .Add(x => x.FormProcessed)
                        .Add(x => x.FormCancelled)
                        .Add(x => x.FormCompletedBy.ID)
                        .Add(x => x.Location.Address)
                        .Add(x => x.Location.Latitude)
                        .Add(x => x.Location.Longitude)
                        .Add(x => x.Location.Timestamp)
                        .Add(x => x.FormOpen)
                        .Add(x => x.Sequence)
                ).ToObjects<StagingSetoutForm>()
                .GroupByDictionary(x => x.Parent.ID);

            // Setout-level components only: the filter keeps rows whose
            // StagingManufacturingPacketComponent.ID is empty. Dimension columns are added through
            // Dimensions.AddDimensionsColumns so that Dimensions.CopyFrom has data to copy.
            var stagingSetoutComponentsDict = provider.Query<StagingSetoutComponent>(
                    FilterBuilder.IsEqualTo(FilterBuilder.InList(Filter<StagingSetoutComponent>.Where(x => x.StagingSetout.ID),
                            ids)
                        .And(x => x.StagingManufacturingPacketComponent.ID), Guid.Empty),
                    Dimensions.AddDimensionsColumns(
                        Columns.None<StagingSetoutComponent>()
                            .Add(x => x.StagingSetout.ID)
                            .Add(x => x.Product.ID)
                            .Add(x => x.Description),
                        x => x.Dimensions,
                        Dimensions.ColumnsType.Local
                        )
                        .Add(x => x.Quantity)
                        .Add(x => x.Sequence)
                ).ToObjects<StagingSetoutComponent>()
                .GroupByDictionary(x => x.StagingSetout.ID);
            
            // Staging packets grouped by staging setout. ManufacturingPacket.ID is loaded to tell
            // packets that already exist from ones that must be created.
            var stagingPacketDict = provider.Query<StagingManufacturingPacket>(
                FilterBuilder.InList(Filter<StagingManufacturingPacket>.Where(x => x.StagingSetout.ID), ids),
                Columns.None<StagingManufacturingPacket>()
                .Add(x => x.ID)
                .Add(x => x.Title)
                .Add(x => x.Serial)
                .Add(x => x.ITP.ID)
                .Add(x => x.StagingSetout.ID)
                .Add(x => x.Watermark)
                .Add(x => x.Location)
                .Add(x => x.Quantity)
                .Add(x => x.BarcodeQuantity)
                .Add(x => x.Group.ID)
                .Add(x => x.Group.Watermark)
                .Add(x => x.Template.ID)
                .Add(x => x.ManufacturingPacket.ID)
                ).ToObjects<StagingManufacturingPacket>()
                .GroupByDictionary(x => x.StagingSetout.ID);

            // Existing manufacturing packets with no setout link whose ID is referenced by a
            // staging packet of this batch (InQuery through
            // StagingManufacturingPacket.ManufacturingPacket.ID). Packets that already have a
            // SetoutLink are not loaded, so the lookup below misses them.
            var manufacturingPacketsDict = provider.Query<ManufacturingPacket>(
                FilterBuilder.InQuery(
                    FilterBuilder.IsEqualTo(Filter<ManufacturingPacket>.Where(x => x.SetoutLink.ID), Guid.Empty)
                        .And(x => x.ID),
                    FilterBuilder.InList(
                        Filter<StagingManufacturingPacket>.Where(x => x.StagingSetout.ID), 
                        ids), 
                    x => x.ManufacturingPacket.ID
                ),
                Columns.None<ManufacturingPacket>()
                    .Add(x => x.ID)
                    .Add(x => x.SetoutLink.ID)
                ).ToObjects<ManufacturingPacket>()
                .ToDictionary(x => x.ID);

            // Packet components whose Packet.ID belongs to one of this batch's staging packets,
            // grouped by that staging packet ID.
            var packetComponentsDict = provider.Query<StagingManufacturingPacketComponent>(
                FilterBuilder.InQuery(
                    Filter<StagingManufacturingPacketComponent>.Where(x => x.Packet.ID),
                    FilterBuilder.InList(Filter<StagingManufacturingPacket>.Where(x => x.StagingSetout.ID), ids), x => x.ID),
                Dimensions.AddDimensionsColumns(
                    Columns.None<StagingManufacturingPacketComponent>()
                        .Add(x => x.Packet.ID)
                        .Add(x => x.Description)
                        .Add(x => x.Product.ID)
                        .Add(x => x.Quantity),
                    x => x.Dimensions,
                    Dimensions.ColumnsType.Local
                    )
            ).ToObjects<StagingManufacturingPacketComponent>()
                .GroupByDictionary(x => x.Packet.ID);
            
            // Stages loaded with the same staging-packet subquery as the components, grouped by
            // staging packet ID.
            var packetStagesDict = provider.Query<StagingManufacturingPacketStage>(
                FilterBuilder.InQuery(
                    Filter<StagingManufacturingPacketStage>.Where(x => x.Packet.ID),
                    FilterBuilder.InList(Filter<StagingManufacturingPacket>.Where(x => x.StagingSetout.ID), ids), x => x.ID),
                Columns.None<StagingManufacturingPacketStage>()
                .Add(x => x.Packet.ID)
                .Add(x => x.Time)
                .Add(x => x.Sequence)
                .Add(x => x.SequenceType)
                .Add(x => x.QualityChecks)
                .Add(x => x.Section.ID)
                ).ToObjects<StagingManufacturingPacketStage>()
                .GroupByDictionary(x => x.Packet.ID);
            
            // Treatments use the same subquery and grouping; only product and parameter are
            // carried over.
            var packetTreatmentsDict = provider.Query<StagingManufacturingPacketTreatment>(
                FilterBuilder.InQuery(
                    Filter<StagingManufacturingPacketTreatment>.Where(x => x.Packet.ID),
                    FilterBuilder.InList(Filter<StagingManufacturingPacket>.Where(x => x.StagingSetout.ID), ids), x => x.ID),
                Columns.None<StagingManufacturingPacketTreatment>()
                    .Add(x => x.Packet.ID)
                    .Add(x => x.Product.ID)
                    .Add(x => x.Parameter)
                    ).ToObjects<StagingManufacturingPacketTreatment>()
                .GroupByDictionary(x => x.Packet.ID);
            
            // Setout IDs named by the staging setouts that already exist in the setout table. An
            // empty or missing ID gives no entry, and the loop then builds a new Setout.
            var existingSetoutsDict = provider.Query<Setout>(
                        FilterBuilder.InList(Filter<Setout>.Where(x => x.ID), stagingSetouts.ToArray(x => x.Setout.ID)),
                        Columns.None<Setout>().Add(x => x.ID))
                    .ToObjects<Setout>()
                    .ToDictionary(x => x.ID);
            
            // Maps each target Setout object to the staging setout that produced it, so that after
            // saving, the setout's ID can be written back onto the staging row.
            var staging2Real = new Dictionary<Setout, StagingSetout>();
            // Every Setout object the batch will save, both freshly built and existing ones, each
            // listed once.
            var newSetouts = new List<Setout>();

            // Documents and forms are held per Setout object because the setout's ID may not exist
            // until newSetouts is saved.
            var setoutDocuments = new Dictionary<Setout, List<SetoutDocument>>();
            var setoutForms = new Dictionary<Setout, List<SetoutForm>>();

            // Setout-level components keyed by setout; their Setout.ID is filled in after the
            // setout save.
            var packetComponents = new Dictionary<Setout, List<ManufacturingPacketComponent>>();
            // All packets per setout, whether reused existing packets or newly built ones.
            var manufacturingPackets = new Dictionary<Setout, List<ManufacturingPacket>>();
            // Per setout, each newly built packet mapped to its components; these need both the
            // setout ID and the packet ID, so they are linked only after packets are saved.
            var packetPackets = new Dictionary<Setout, Dictionary<ManufacturingPacket, List<ManufacturingPacketComponent>>>();
            // Stages and treatments are keyed by packet object alone, since they only need the
            // packet's ID.
            var packetStages  = new Dictionary<ManufacturingPacket, List<ManufacturingPacketStage>>();
            var packetTreatments = new Dictionary<ManufacturingPacket, List<ManufacturingTreatment>>();
            
            // Builds every entity in memory first; nothing is saved until the loop ends.
            foreach(var stagingSetout in stagingSetouts)
            {
                // Uses the existing setout when its ID is set and was found. Otherwise a new one
                // is built from the staging fields and starts InProgress.
                if (stagingSetout.Setout.ID == Guid.Empty || !existingSetoutsDict.TryGetValue(stagingSetout.Setout.ID, out var setout))
                {
                    setout = new Setout()
                    {
                        Created = stagingSetout.Created,
                        CreatedBy = stagingSetout.CreatedBy,
                        Number = stagingSetout.Number,
                        
                        JobLink =
                        {
                            ID = stagingSetout.JobLink.ID
                        },
                        
                        Group =
                        {
                            ID = stagingSetout.Group.ID
                        },

                        Status = SetoutStatus.InProgress,

                        JobScope =
                        {
                            ID = stagingSetout.JobScope.ID
                        },
                    };
                }

                // TryAdd fails when the same Setout object is met again, for example two staging
                // setouts naming the same existing setout, so the setout is listed once and stays
                // paired with the first staging setout.
                if (staging2Real.TryAdd(setout, stagingSetout))
                {
                    newSetouts.Add(setout);
                }

                // Each staging document becomes a SetoutDocument that carries the document link,
                // type and notes, plus the parent staging setout's path, CRC and lock copied into
                // Staging.
                if (stagingSetoutDocumentDict.TryGetValue(stagingSetout.ID, out var stagingDocs))
                {
                    // GetValueOrAdd makes the list on first use, so a setout with no documents
                    // gets no entry and nothing is saved for it.
                    var docs = setoutDocuments.GetValueOrAdd(setout);

                    foreach (var tdoc in stagingDocs)
                    {
                        var tvpm = new SetoutDocument()
                        {
                            DocumentLink =
                            {
                                ID = tdoc.DocumentLink.ID
                            },
                            Type =
                            {
                                ID = tdoc.Type.ID
                            },
                            Thumbnail = tdoc.Thumbnail,
                            Superceded = tdoc.Superceded,
                            Notes = tdoc.Notes,
                            Staging =
                            {
                                OriginalCRC = stagingSetout.OriginalCRC,
                                OriginalPath = stagingSetout.OriginalPath,
                                SavePath = stagingSetout.SavePath,
                                LockedBy =
                                {
                                    ID = stagingSetout.LockedBy.ID
                                }
                            },
                        };
                        docs.Add(tvpm);
                    }
                }

                // A linked task turns the setout into HasProblems. For example, task title "T",
                // description "D" and notes ["n1"] give Problem.Notes ["T","D","n1"], and
                // Problem.Resolved takes the task's Completed value.
                if (stagingSetout.Task.ID != Guid.Empty)
                {
                    setout.Status = SetoutStatus.HasProblems;
                    setout.Problem.AssignedTo.ID = stagingSetout.Task.EmployeeLink.ID;
                    List<string> notes = new List<string> { stagingSetout.Task.Title, stagingSetout.Task.Description };
                    // Null task notes add nothing, leaving just the title and description.
                    if (stagingSetout.Task.Notes != null) notes.AddRange(stagingSetout.Task.Notes);
                    setout.Problem.Notes = notes.ToArray();
                    setout.Problem.Resolved = stagingSetout.Task.Completed;
                }
                
                // Forms are copied field by field into new SetoutForm items; Parent is set only
                // after the setout has an ID.
                if(stagingSetoutFormsDict.TryGetValue(stagingSetout.ID, out var setoutForm))
                {
                    var setoutFormsList = setoutForms.GetValueOrAdd(setout);
                    foreach (var form in setoutForm)
                    {
                        var setoutFormItem = new SetoutForm()
                        {
                            Number = form.Number,
                            Description = form.Description,
                            Form =
                            {
                                ID = form.Form.ID,
                            },
                            FormData = form.FormData,
                            BlobData = form.BlobData,
                            FormStarted = form.FormStarted,
                            FormCompleted = form.FormCompleted,
                            FormProcessed = form.FormProcessed,
                            FormCancelled = form.FormCancelled,
                            FormCompletedBy =
                            {
                                ID = form.FormCompletedBy.ID,
                            },
                            FormOpen = form.FormOpen,
                            Sequence = form.Sequence,
                        };
                        // Location is copied with CopyFrom rather than assigned in the
                        // initializer.
                        setoutFormItem.Location.CopyFrom(form.Location);
                        setoutFormsList.Add(setoutFormItem);
                    }
                }

                // Setout-level components become ManufacturingPacketComponent rows with no packet;
                // only Setout.ID is set on them later.
                if (stagingSetoutComponentsDict.TryGetValue(stagingSetout.ID, out var setoutComponents))
                {
                    var setoutComponentList = packetComponents.GetValueOrAdd(setout);
                    foreach (var component in setoutComponents)
                    {
                        var setoutComponent = new ManufacturingPacketComponent()
                        {
                            Product =
                            {
                                ID = component.Product.ID
                            },
                            Description = component.Description,
                            Quantity = component.Quantity,
                            Sequence = component.Sequence
                        };
                        // Dimensions are copied with CopyFrom after construction, as in the packet
                        // component copy further down.
                        setoutComponent.Dimensions.CopyFrom(component.Dimensions, false);
                        
                        setoutComponentList.Add(setoutComponent);
                    }
                }

                // Packets of this staging setout: a linked packet is reused, and any other is
                // built from the staging fields together with its components, stages and
                // treatments.
                if (stagingPacketDict.TryGetValue(stagingSetout.ID, out var stagingPackets))
                {
                    var packetList = manufacturingPackets.GetValueOrAdd(setout);
                    var packetPacketList = packetPackets.GetValueOrAdd(setout);

                    foreach (var stagingPacket in stagingPackets)
                    {
                        // A staging packet that names an existing packet is reused only if that
                        // packet was loaded above, meaning it has no setout yet; otherwise it is
                        // skipped and none of its children are copied.
                        if (stagingPacket.ManufacturingPacket.ID != Guid.Empty)
                        {
                            if (manufacturingPacketsDict.TryGetValue(stagingPacket.ManufacturingPacket.ID, out var manPacket))
                            {
                                packetList.Add(manPacket);
                            }
                        }
                        else
                        {
                            // Watermark falls back to the group watermark when blank. BarcodeQty
                            // takes Quantity when BarcodeQuantity is blank, else the parsed
                            // number: "12" gives 12, while text that int.Parse rejects throws and
                            // ends this batch before anything in it is saved.
                            var packet = new ManufacturingPacket()
                            {
                                Title = stagingPacket.Title,
                                Serial = stagingPacket.Serial,
                                ITP =
                                {
                                    ID = stagingPacket.ITP.ID
                                },
                                WaterMark = stagingPacket.Watermark.NotWhiteSpaceOr(stagingPacket.Group.Watermark),
                                Location = stagingPacket.Location,
                                Quantity = stagingPacket.Quantity,
                                BarcodeQty = stagingPacket.BarcodeQuantity.IsNullOrWhiteSpace()
                                    ? stagingPacket.Quantity
                                    : int.Parse(stagingPacket.BarcodeQuantity!),
                                TemplateGroup =
                                {
                                    ID = stagingPacket.Group.ID,
                                },
                                ManufacturingTemplateLink =
                                {
                                    ID = stagingPacket.Template.ID,
                                },
                            };
                            // The new packet joins packetList, whose non-empty SetoutLink entries
                            // are saved before the component, stage and treatment links are set.
                            packetList.Add(packet);

                            // Packet components go into packetPackets under this packet so they
                            // can later get both the packet's ID and the setout's ID.
                            if (packetComponentsDict.TryGetValue(stagingPacket.ID, out var components))
                            {
                                var packetComponentList = new List<ManufacturingPacketComponent>();
                                // Dictionary.Add would throw on a duplicate key, but each new
                                // packet object is added here once.
                                packetPacketList.Add(packet, packetComponentList);

                                foreach (var component in components)
                                {
                                    var setoutComponent = new ManufacturingPacketComponent()
                                    {
                                        Description = component.Description,
                                        Product =
                                        {
                                            ID = component.Product.ID
                                        },
                                        Quantity = component.Quantity,
                                    };
                                    setoutComponent.Dimensions.CopyFrom(component.Dimensions, false);

                                    packetComponentList.Add(setoutComponent);
                                }
                            }

                            // Stages are copied with their timing and sequencing; progress fields
                            // start cleared (DateTime.MinValue, 0 percent, QualityStatus.None,
                            // empty notes).
                            if (packetStagesDict.TryGetValue(stagingPacket.ID, out var packetsStages))
                            {
                                var packetStageList = new List<ManufacturingPacketStage>();
                                packetStages.Add(packet, packetStageList);

                                foreach (var stage in packetsStages)
                                {
                                    var packetStage = new ManufacturingPacketStage()
                                    {
                                        Time = stage.Time,
                                        Sequence = stage.Sequence,
                                        SequenceType = stage.SequenceType,
                                        ManufacturingSectionLink =
                                        {
                                            ID = stage.Section.ID
                                        },
                                        Started = DateTime.MinValue,
                                        PercentageComplete = 0,
                                        Completed = DateTime.MinValue,
                                        QualityChecks = stage.QualityChecks,
                                        QualityStatus = QualityStatus.None,
                                        QualityNotes = "",
                                    };
                                    packetStageList.Add(packetStage);
                                }
                            }

                            // Treatments keep only product and parameter; Packet.ID is set after
                            // the packet save.
                            if (packetTreatmentsDict.TryGetValue(stagingPacket.ID, out var treatments))
                            {
                                var treatmentList = new List<ManufacturingTreatment>();
                                packetTreatments.Add(packet, treatmentList);

                                foreach (var treatment in treatments)
                                {
                                    var packetTreatment = new ManufacturingTreatment()
                                    {
                                        Product =
                                        {
                                            ID = treatment.Product.ID
                                        },
                                        Parameter = treatment.Parameter,
                                    };
                                    treatmentList.Add(packetTreatment);
                                }
                            }
                        }
                    }
                }
            }
            
            // Saving setouts first gives the newly built ones the IDs the loop below copies onto
            // staging rows, documents, forms, components and packets.
            provider.Save(newSetouts);
            
            // Copies each saved setout's ID onto everything keyed by that setout object.
            foreach (var newSetout in newSetouts)
            {
                // Links the staging setout to its real setout so the staging save below records
                // the link.
                if (staging2Real.TryGetValue(newSetout, out var stagingSetout))
                {
                    stagingSetout.Setout.ID = newSetout.ID;
                }

                // Documents get EntityLink.ID, forms get Parent.ID, components get Setout.ID, and
                // packets get SetoutLink.ID from the saved setout.
                if (setoutDocuments.TryGetValue(newSetout, out var docList))
                {
                    foreach (var doc in docList)
                    {
                        doc.EntityLink.ID = newSetout.ID;
                    }
                }

                if (setoutForms.TryGetValue(newSetout, out var formList))
                {
                    foreach (var formItem in formList)
                    {
                        formItem.Parent.ID = newSetout.ID;
                    }
                }

                if (packetComponents.TryGetValue(newSetout, out var packetComponentList))
                {
                    foreach (var component in packetComponentList)
                    {
                        component.Setout.ID = newSetout.ID;
                    }
                }

                if (manufacturingPackets.TryGetValue(newSetout, out var packetList))
                {
                    packetPackets.GetValueOrDefault(newSetout);
                    foreach (var packet in packetList)
                    {
                        // Reused existing packets also get their SetoutLink set here, which
                        // attaches them to this setout when the packets are saved.
                        packet.SetoutLink.ID = newSetout.ID;
                    }
                }
            }
            
            // Writes back the Setout.ID links. Documents, forms and packets follow, each saved
            // only when its link is non-empty.
            provider.Save(stagingSetouts);
            
            // ReSharper disable twice PossibleMultipleEnumeration
            provider.Save(setoutDocuments.SelectMany(x => x.Value).Where(x => x.EntityLink.ID != Guid.Empty));
            // The Where filters drop items whose parent ID is still empty, so no row is saved
            // without a parent.
            provider.Save(setoutForms.SelectMany(x => x.Value).Where(x => x.Parent.ID != Guid.Empty));
            // Packets are saved before the loop below, which needs their IDs for components,
            // stages and treatments.
            provider.Save(manufacturingPackets.SelectMany(x => x.Value).Where(x => x.SetoutLink.ID != Guid.Empty));
            
            // Walks each setout's packets and copies packet and setout IDs onto the children that
            // were built for new packets.
            foreach(var applyMpLink in manufacturingPackets)
            {
                // Deconstructs the KeyValuePair into the setout object and its packet list.
                var (setout, packets) = applyMpLink;

                // GetValueOrDefault gives null when the setout has no packet-component map, hence
                // the null check below.
                var innerPacket = packetPackets.GetValueOrDefault(setout);
                foreach (var packet in packets)
                {
                    // A packet still without a setout link was not saved, so its children are left
                    // unlinked and the final save filters drop them.
                    if (packet.SetoutLink.ID == Guid.Empty) continue;
                    
                    // Only new packets have component lists; reused packets have no entry and are
                    // skipped.
                    if (innerPacket is not null && innerPacket.TryGetValue(packet, out var components))
                    {
                        foreach (var component in components)
                        {
                            component.Setout.ID = setout.ID;
                            component.Packet.ID = packet.ID;
                        }
                    }

                    // Stage and treatment lists exist only for newly built packets, keyed by the
                    // same object.
                    if (packetStages.TryGetValue(packet, out var stages))
                    {
                        foreach (var stage in stages)
                        {
                            stage.Parent.ID = packet.ID;
                        }
                    }

                    if (packetTreatments.TryGetValue(packet, out var treatments))
                    {
                        foreach (var treatment in treatments)
                        {
                            treatment.Packet.ID = packet.ID;
                        }
                    }
                }
            }
            
            // Saves setout-level components that have a Setout.ID together with packet components
            // that have both a Packet.ID and a Setout.ID, in one call.
            provider.Save(packetComponents.Values.SelectMany(x => x).Where(x => x.Setout.ID != Guid.Empty).Concat(
                packetPackets.Values.SelectMany(x => x.Values).SelectMany(x => x).Where(x => x.Packet.ID != Guid.Empty && x.Setout.ID != Guid.Empty)));
            
            // Stages are saved only once their Parent.ID is set, that is, when their packet was
            // saved.
            provider.Save(packetStages.Values.SelectMany(x => x).Where(x => x.Parent.ID != Guid.Empty));
            // Treatments follow the same rule, keyed on Packet.ID; this is the last save of the
            // batch.
            provider.Save(packetTreatments.Values.SelectMany(x => x).Where(x => x.Packet.ID != Guid.Empty));
        }


    }
}
