/*
 * Supplies GL code lookups for sales by limiting the base lookup generator's GLCode filter to
 * codes whose Income flag is true.
 */
using Selnoto.Classes;


using ObmeLor.Core;

using System.Linq;

namespace Selnoto.Classes
{
    public class SalesGlCodeLookupGeneratorGenerator : BaseGLCodeLookupGenerator
    {
        public SalesGlCodeLookupGeneratorGenerator(object[] items) : base(items) { }

        protected override Filter<GLCode> CreateFilter()
        {
            return FilterBuilder.IsEqualTo(Filter<GLCode>.Where(x => x.Income), true);
        }            
    }
}
