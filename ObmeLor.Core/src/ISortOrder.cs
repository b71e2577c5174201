/*
 * Describes a sort on one expression in a direction, chained to further sorts through ThenBy and
 * Thens. It can list the column names it uses, render itself as OData, and serialize in binary.
 */
using System.Collections.Generic;
using System.Linq.Expressions;
using ObmeLor.Configuration;

namespace ObmeLor.Core
{
    public interface ISortOrder : ISerializeBinary
    {
        SortDirection Direction { get; set; }
        
        Expression Expression { get; set; }
        
        IEnumerable<ISortOrder> Thens { get; }

        ISortOrder ThenBy(ISortOrder sortOrder);
        
        IEnumerable<string> ColumnNames();

        #pragma warning disable CA1716
        string AsOData();
        
        /// <summary>
        /// Redeclares the ISerializeBinary members on this interface.
        /// </summary>
        void SerializeBinary(CoreBinaryWriter writer);
        
        void DeserializeBinary(CoreBinaryReader reader);
    }
}
