/*
 * Summarises a locality with a Guid ID and parent ID, a type, and code and name pairs for the
 * country, state and locality and for the entry itself.
 */
using System;

namespace ObmeLor.Core;

public interface ILocalitySummary
{
    Guid ID { get; set; }
    Guid ParentID { get; set; }
    LocalityType Type { get; set; }
    string CountryCode { get; set; }
    string CountryName { get; set; }
    string StateCode { get; set; }
    string StateName { get; set; }
    string LocalityCode { get; set; }
    string LocalityName { get; set; }
    string Name { get; set; }
    string Code { get; set; }
}
