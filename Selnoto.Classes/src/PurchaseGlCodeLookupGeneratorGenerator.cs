/*
 * Purchase variant of the GL code lookup. Its filter keeps codes with Expense set, and the base
 * adds the Hidden check.
 */
using System;
using System.Linq.Expressions;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public class PurchaseGlCodeLookupGeneratorGenerator : BaseGLCodeLookupGenerator
    {
        public PurchaseGlCodeLookupGeneratorGenerator(Object[] items) : base(items)
        {
        }

        protected override Filter<GLCode> CreateFilter()
        {
            return FilterBuilder.IsEqualTo(Filter<GLCode>.Where(x => x.Expense), true);
        }
    }
}
