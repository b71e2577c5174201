/*
 * Declares a kit entity identified by code and description.
 */
using System;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public interface IKit : IEntity
    {
        String Code { get; set; }

        String Description { get; set; }
    }
}
