/*
 * Configures the DeliveryType lookup with two columns (ID and Description), no filter, and
 * ascending order by Description, the same three overrides the Delivery lookup supplies.
 */
using System;
using System.Linq.Expressions;

using ObmeLor.Core;

namespace Selnoto.Classes
{
    public class DeliveryTypeLookUps : EntityLookup<DeliveryType>
    {
        public override Columns<DeliveryType> DefineColumns()
        {
            // Starts from an empty column set, so the lookup carries only ID and Description.
            return Columns.None<DeliveryType>().Add([
                x => x.ID,
                x => x.Description
                ]);
        }

        /// <summary>
        /// No filter: every delivery type is offered for lookup.
        /// </summary>
        public override Filter<DeliveryType> DefineFilter()
        {
            return null;
        }

        public override SortOrder<DeliveryType> DefineSortOrder()
        {
            // Alphabetical by Description.
            return new SortOrder<DeliveryType>(x => x.Description, SortDirection.Ascending);
        }
    }
}
