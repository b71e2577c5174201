/*
 * Database server properties: adds a database name, stored in its own field and exposed as
 * Database, and reports the Database type.
 */
using System;

using ObmeLor.Core;

namespace PRSServer;

public class DatabaseServerProperties : ServerProperties
{
    private string _dbname;

    [TextBoxEditor]
    public string Database
    {
        get => GetValue<string>(typeof(string), ref _dbname);
        set => SetValue<string>(typeof(string), ref _dbname, nameof(Database), value);
    }

    public override ServerType Type()
    {
        return ServerType.Database;
    }
}
