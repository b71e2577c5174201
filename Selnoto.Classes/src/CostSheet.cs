/*
 * Declares three code-and-description entity contracts, for cost sheets, their brands and their
 * types, each extending IEntity from ObmeLor.Core.
 */
using System;

using ObmeLor.Core;

namespace Selnoto.Classes
{
    public interface ICostSheet : IEntity
    {
        String Code { get; set; }
        
        String Description { get; set; }
    }
    
    public interface ICostSheetBrand : IEntity
    {
        String Code { get; set; }
        
        String Description { get; set; }
    }
    
    public interface ICostSheetType : IEntity
    {
        String Code { get; set; }
        
        String Description { get; set; }
    }
}
