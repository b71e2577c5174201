/*
 * Declares a product style entity with a code and description.
 */
using System;

using ObmeLor.Core;

namespace Selnoto.Classes
{
    public interface IProductStyle : IEntity
    {
        String Code { get; set; }
        
        String Description { get; set; }
    }
}
