/*
 * Declares a named data entry tag with an AppliesTo string, and a join assigning tags to
 * employees.
 */
using System;

using ObmeLor.Core;

namespace Selnoto.Classes
{
    public interface IDataEntryTag
    {
        Guid ID { get; set; }

        String Name { get; set; }
        
        String AppliesTo { get; set; }
    }

    public interface IDataEntryTagDistributionEmployee
    {
        EmployeeLink Employee { get; set; }

        DataEntryTagLink Tag { get; set; }
    }
}
