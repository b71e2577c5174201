/*
 * Enumerates the scopes a security token can apply at: global, group or user.
 */
using ObmeLor.Configuration;
using ObmeLor.Core;

namespace PrivaTor
{
    public enum SecurityTokenType
    {
        Global,
        Group,
        User,
    }

    
}
