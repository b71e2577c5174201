/*
 * Declares the basic contact fields, name, telephone, mobile and email, all as plain strings.
 */
using System;

using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

using ObmeLor.Core;

namespace Selnoto.Classes
{
    public interface IContact
    {
        String Name { get; set; }
        String Telephone { get; set; }
        String Mobile { get; set; }
        String Email { get; set; }
    }
}
