/*
 * Exception signalling that the database is read-only because its licence has expired.
 */
using System;

namespace ObmeLor.Database;

public class DbLockedException : Exception
{
    public DbLockedException() : base("Database is read-only due to PRS license expiry.")
    {
    }
}
