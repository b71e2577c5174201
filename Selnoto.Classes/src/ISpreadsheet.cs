/*
 * Declares a stored spreadsheet entity with code, description and raw bytes, and a generic form
 * adding a typed parent link.
 */
using System;

using ObmeLor.Core;

namespace Selnoto.Classes
{
    public interface ISpreadsheet : IEntity
    {
        String Code { get; set; }
        
        String Description { get; set; }

        Byte[] Data { get; set; }
    }
    
    public interface ISpreadsheet<TEntity, TEntityLink>: ISpreadsheet where TEntityLink : IEntityLink<TEntity>
    {
        TEntityLink Parent { get; set; }
    }
}
