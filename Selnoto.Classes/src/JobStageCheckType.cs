/*
 * Defines the kinds of check a job stage can have. Each kind has a unique code, a description and
 * an entity type picked from a fixed combo list, and there is a link that selects a kind by code.
 * The combo offers four entries; each stores the name CoreUtils.EntityName gives for the type and
 * shows a readable label. Viewing follows Job view rights, and both editing and deleting need Job
 * edit rights.
 */
using ObmeLor.Core;
using System;

namespace Selnoto.Classes
{
    [EntitySecurity(CanView = typeof(CanView<Job>), CanEdit = typeof(CanEdit<Job>), CanDelete = typeof(CanEdit<Job>))]
    public class JobStageCheckType : Entity, IRemotable, IPersistent
    {
        [UniqueCodeEditor]
        [EditorSequence(1)]
        public string Code
        {
            get => GetValue(() => Code);
            set => SetValue(() => Code, value);
        }

        [EditorSequence(2)]
        public string Description
        {
            get => GetValue(() => Description);
            set => SetValue(() => Description, value);
        }

        [ComboLookupEditor(typeof(JobStageCheckTypeEntityTypes))]
        [EditorSequence(3)]
        public string EntityType
        {
            get => GetValue(() => EntityType);
            set => SetValue(() => EntityType, value);
        }

        /// <summary>
        /// Runs once for the type before first use, making Code and Description the columns shown
        /// by default.
        /// </summary>
        static JobStageCheckType()
        {
            DefaultColumns.Add<JobStageCheckType>(x => x.Code);
            DefaultColumns.Add<JobStageCheckType>(x => x.Description);
        }
    }

    public class JobStageCheckTypeLink : EntityLink<JobStageCheckType>
    {
        [CodePopupEditor(typeof(JobStageCheckType))]
        public override Guid ID 
        { 
            get => GetValue(() => ID); 
            set => SetValue(() => ID, value); 
        }
    }

    public class JobStageCheckTypeEntityTypes : LookupGenerator<object>
    {
        public JobStageCheckTypeEntityTypes(object[] items) : base(items)
        {
            // The first argument is the stored value and the second is the label shown, so a
            // Kanban entry appears as "Task".
            AddValue(CoreUtils.EntityName(typeof(JobRequisition)), "Requisition");
            AddValue(CoreUtils.EntityName(typeof(PurchaseOrder)), "Purchase Order");
            AddValue(CoreUtils.EntityName(typeof(Delivery)), "Delivery");
            AddValue(CoreUtils.EntityName(typeof(Kanban)), "Task");
        }
    }
}
