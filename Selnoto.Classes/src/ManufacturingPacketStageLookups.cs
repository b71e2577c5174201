/*
 * Defines how ManufacturingPacketStage rows are listed when one is picked: ID, section ID and
 * name, and parent serial and title as columns, with no filter and ordered by Sequence.
 */
using System.Linq.Expressions;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public class ManufacturingPacketStageLookups : EntityLookup<ManufacturingPacketStage>
    {
        public override Columns<ManufacturingPacketStage> DefineColumns()
        {
            // Starts from an empty column set, so only the five listed paths are requested,
            // including those reached through Parent and ManufacturingSection.
            return Columns.None<ManufacturingPacketStage>().Add(
                x => x.ID,
                x => x.ManufacturingSection.ID,
                x => x.Parent.Serial,
                x => x.Parent.Title,
                x => x.ManufacturingSection.Name
            );
        }

        /// <summary>
        /// Returning null supplies no Filter object for these lookups.
        /// </summary>
        public override Filter<ManufacturingPacketStage>? DefineFilter()
        {
            return null;
        }
        
        public override SortOrder<ManufacturingPacketStage> DefineSortOrder()
        {
            return new SortOrder<ManufacturingPacketStage>(x=>x.Sequence);
        }
    }
}
