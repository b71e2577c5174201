/*
 * Declares a milestone type with code, description and a SiteVisible flag.
 */
using System;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public interface IJobDocumentSetMileStoneType
    {
        String Code { get; set; }
        
        String Description { get; set; }
        
        bool SiteVisible { get; set; }
    }
}
