/*
 * Declares job scope status flags, scope kinds and a contract for items tied to a job and a job
 * scope.
 */
using System;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public interface IJobScopeStatus: IEntity
    {
        String Description { get; set; }
        bool Approved { get; set; }
        bool Rejected { get; set; }

    }

    public enum JobScopeType
    {
        Contract,
        Variation,
        Adjustment,
        ContractWork,
        Cost,
        /// <summary>
        /// Estimate, Base and Original all equal Contract, zero.
        /// </summary>
        Estimate = Contract, Base = Contract, Original = Contract, Scope = Variation, ProVariation = Variation
    }
    
    public interface IJobScopedItem
    {
        JobLink Job { get; set; }
        JobScopeLink JobScope { get; set; }
    }
}
