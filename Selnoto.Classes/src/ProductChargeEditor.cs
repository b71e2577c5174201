/*
 * Editor type with no settings; cloning returns a new instance, and the constructor only calls the
 * base one.
 */
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public class ProductChargeEditor : BaseEditor
    {
        protected override BaseEditor DoClone()
        {
            return new ProductChargeEditor();
        }

        public ProductChargeEditor() : base()
        {

        }
    }
}
