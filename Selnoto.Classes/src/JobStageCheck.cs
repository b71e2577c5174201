/*
 * Records one check of a given type against a job stage, along with an EntityID Guid. Anyone who
 * can view Jobs can view these records, and both editing and deleting need Job edit rights.
 */
using System;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    [EntitySecurity(CanView = typeof(CanView<Job>), CanEdit = typeof(CanEdit<Job>), CanDelete = typeof(CanEdit<Job>))]
    public class JobStageCheck : Entity, IRemotable, IPersistent
    {
        public Guid EntityID
        {
            get => GetValue(() => EntityID);
            set => SetValue(() => EntityID, value);
        }

        public JobStageLink JobStage
        {
            get => GetValue(() => JobStage);
            set => SetValue(() => JobStage, value);
        }

        public JobStageCheckTypeLink CheckType
        {
            get => GetValue(() => CheckType);
            set => SetValue(() => CheckType, value);
        }
    }
}
