/*
 * Sales variant of the GL code lookup. Its filter keeps codes with Income set, and the base adds
 * the Hidden check.
 */
using System;
using System.Linq.Expressions;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public class SalesGlCodeLookupGeneratorGenerator : BaseGLCodeLookupGenerator
    {
        public SalesGlCodeLookupGeneratorGenerator(Object[] items) : base(items)
        {
        }

        protected override Filter<GLCode> CreateFilter()
        {
            return FilterBuilder.IsEqualTo(Filter<GLCode>.Where(x => x.Income), true);
        }
    }
}
