/*
 * Team ID and name pair, with a comparer that treats two summaries as equal when they share a
 * runtime type and ID, ignoring the name.
 */
using System;
using System.Collections.Generic;

namespace PRS.Avalonia;

public class EmployeeTeamSummary
{
    public EmployeeTeamSummary(Guid id, string name)
    {
        ID = id;
        Name = name;
    }

    public Guid ID { get; }
    public string Name { get; private set; }
}

public class EmployeeTeamSummaryEqualityComparer : IEqualityComparer<EmployeeTeamSummary>
{
    public bool Equals(EmployeeTeamSummary? x, EmployeeTeamSummary? y)
    {
        if (ReferenceEquals(x, y)) return true;
        if (ReferenceEquals(x, null)) return false;
        if (ReferenceEquals(y, null)) return false;
        // A subclass instance never equals a base instance with the same ID.
        if (x.GetType() != y.GetType()) return false;
        return x.ID == y.ID;
    }

    public int GetHashCode(EmployeeTeamSummary obj)
    {
        // Hashing on ID alone matches Equals, so equal summaries always share a hash.
        return obj.ID.GetHashCode();
    }
}
