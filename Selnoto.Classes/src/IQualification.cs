/*
 * Declares a qualification with description, an integer Period and a renewal setting.
 */
using System;

namespace Selnoto.Classes
{
    public interface IQualification
    {
        String Description { get; set; }
        
        int Period { get; set; }
        
        QualificationRenewal Renewal { get; set; }
    }
}
