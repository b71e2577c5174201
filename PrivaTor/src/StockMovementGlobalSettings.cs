/*
 * Global configuration object holding the stock movement page size, which is 5000 on construction.
 */
using ObmeLor.Configuration;
using ObmeLor.Core;

namespace PrivaTor
{

    public class StockMovementGlobalSettings : BaseObject, IGlobalConfigurationSettings
    {
        public int PageSize { get; set; } = 5000;
        public StockMovementGlobalSettings() : base()
        {
            
        }
    }
}
