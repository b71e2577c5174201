/*
 * Declares the ID, code and description carried by an employee group reference.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;

using ObmeLor.Core;

namespace Selnoto.Classes
{
    public interface IEmployeeGroupLink
    {
        Guid ID { get; set; }

        String Code { get; set; }

        String Description { get; set; }
    }
}
