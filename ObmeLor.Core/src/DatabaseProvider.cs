/*
 * Lists database providers. SQLite is the only value, so a default DatabaseProvider is SQLite.
 */
namespace ObmeLor.Core;

public enum DatabaseProvider
{
    SQLite,
}
