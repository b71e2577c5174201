using ObmeLor.Core;

using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Selnoto.Classes
{
    /// <summary>
    /// States that a given employee must hold a given qualification.
    /// </summary>
    public interface IEmployeeRequiredQualification
    {
        /// <summary>
        /// The employee with the required qualification
        /// </summary>
        EmployeeLink Employee { get; set; }

        /// <summary>
        /// The qualification required
        /// </summary>
        QualificationLink Qualification { get; set; }
    }
}
