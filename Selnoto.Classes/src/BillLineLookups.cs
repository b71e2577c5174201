using System.Collections.Generic;
using ObmeLor.Core;




namespace Selnoto.Classes
{
    /// <summary>
    /// Lookup settings for bill lines: no filter or sort order is supplied, and the columns extend
    /// the base set with the parent bill's number and the line description.
    /// </summary>
    class BillLineLookups: EntityLookup<BillLine>
	{
		public override Filter<BillLine> DefineFilter()
		{
				return null;
		}

		public override SortOrder<BillLine> DefineSortOrder()
		{
				return null;
		}

		public override Columns<BillLine> DefineColumns()
		{
				return base.DefineColumns()
						    .Add(x => x.Bill.Number)
						    .Add(x => x.Description);
		}

		public override string FormatLookup(Dictionary<string, object> values, IEnumerable<string> exclude)
		{
				// Formatting is left entirely to the base behaviour.
				return base.FormatLookup(values, exclude);
		}		    
	}
}
