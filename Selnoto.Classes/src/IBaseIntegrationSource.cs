/*
 * Declares integration source kinds and a coded source contract whose Entity link is read-only;
 * Excel is an alias of File.
 */
using System;

using ObmeLor.Core;

namespace Selnoto.Classes
{
    public enum IntegrationSourceType
    {
        Logikal,
        V6,
        File,
        Excel = File
    }
    
    public interface IBaseIntegrationSource
    {
        String Code { get; set; }
        
        String Description { get; set; }

        IEntityLink Entity { get; }
        
        IntegrationSourceType Source { get; set; }
    }
}
