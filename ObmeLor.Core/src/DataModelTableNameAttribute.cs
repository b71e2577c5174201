/*
 * Marks an entity-link property with a name that AutoDataModel uses in place of the target type's
 * table name in the lookup alias.
 */
using System;

namespace ObmeLor.Core
{
    [AttributeUsage(AttributeTargets.Property, Inherited = true, AllowMultiple = false)]
    public sealed class DataModelTableNameAttribute : Attribute
    {
        public string TableName { get; set; }
        public DataModelTableNameAttribute(string tableName)
        {
            TableName = tableName;
        }
    }
}
