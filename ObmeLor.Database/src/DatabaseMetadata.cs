/*
 * Global settings record holding a database identifier, generated fresh on creation.
 */
using System;
using ObmeLor.Configuration;
using ObmeLor.Core;

namespace ObmeLor.Database;

public class DatabaseMetadata : BaseObject, IGlobalConfigurationSettings
{
    public Guid DatabaseID { get; set; } = Guid.NewGuid();
}
