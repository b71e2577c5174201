/*
 * Declares a picking list entity with employee, filled and archived dates, job, number and title,
 * plus an obsolete IRequisition carrying the same members.
 */
using System;
using System.ComponentModel.DataAnnotations;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public interface IPickingList: IEntity
    {
        EmployeeLink Employee { get; set; }
        DateTime Filled { get; set; }
        DateTime Archived { get; set; }
        JobLink Job { get; set; }
        int Number { get; set; }
        String Title { get; set; }
    }
    /// <summary>
    /// Code referring to IRequisition gets an obsolete warning naming IPickingList as its
    /// replacement.
    /// </summary>
    [Obsolete("Replaced with IPickingList")]
    public interface IRequisition: IEntity
    {
        EmployeeLink Employee { get; set; }
        DateTime Filled { get; set; }
        DateTime Archived { get; set; }
        JobLink Job { get; set; }
        int Number { get; set; }
        String Title { get; set; }
    }
}
