/*
 * Declares a motion with description and outcome, and a vote record linking one employee's Vote to
 * a motion.
 */
using System;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public interface IMeetingMotion
    {
        String Description { get; set; }
        
        MeetingMotionOutcome Outcome { get; set; }
    }

    public interface IMeetingMotionVote
    {
        MeetingMotionLink Motion { get; set; }
        EmployeeLink Employee { get; set; }
        
        Vote Vote { get; set; }
    }
}
