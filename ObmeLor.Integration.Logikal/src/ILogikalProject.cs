/*
 * Adds a Guid identity to the Quaravel and integration project contracts, along with the person in
 * charge, a path, creation and update times, and job and offer numbers.
 */
using System;
using ObmeLor.Integration.Quaravel;

namespace ObmeLor.Integration.Logikal;

public interface ILogikalProject : IQuaravelProject, IIntegrationProject
{
    public Guid ID { get; set; }
    public string PersonInCharge { get; set; }
    public string Path { get; set; }
    public DateTime Created { get; set; }
    public DateTime LastUpdated { get; set; }

    public string JobNumber { get; set; }
    
    public string OfferNumber { get; set; }
}
