/*
 * Declares a contact type contract holding only a description string.
 */
using System;

using System.ComponentModel;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public interface IContactType
    {
        String Description { get; set; }
    }
}
