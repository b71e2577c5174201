/*
 * Email account kinds. None is value 0 and is the default.
 */
#nullable enable

using ObmeLor.Core;

namespace ObmeLor.Core;

public enum EmailType
{
    None,
    Exchange,
    IMAP,
}
