/*
 * Holds one material line of a job design: a code, a linked product, a quantity and a flag for
 * inclusion.
 */
using Selnoto.Classes;
using ObmeLor.Core;

namespace PrivaTor.Panels.Jobs
{
    public class JobDesignMaterialItem : BaseObject
    {
        public JobDesignMaterialItem() : base()
        {
        }
        
        public string Code { get; set; }
        
        private ProductLink _product;
        public ProductLink Product => InitializeField(ref _product, nameof(Product));
        
        public double Quantity { get; set; }
        
        /// <summary>
        /// New items start included until the flag is cleared.
        /// </summary>
        public bool Included { get; set; } = true;
    }
}
