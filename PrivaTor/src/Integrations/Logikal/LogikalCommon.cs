/*
 * Holds shared Logikal helpers; CheckSettings returns true for any settings without reading them.
 */
using Selnoto.Classes;
using ObmeLor.Core;
using ObmeLor.Logging;

namespace PrivaTor.Integrations.Logikal
{
    public static class LogikalCommon
    {
        public static bool CheckSettings(LogikalSettings settings)
        {
            return true;
        }
        
    }
}
