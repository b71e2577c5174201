/*
 * Declares a meeting with title, description and activity, and a meeting instance adding a date
 * and TimeBlock.
 */
using System;
using System.ComponentModel.DataAnnotations;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public interface IMeeting
    {
        public String Title { get; set; }

        public String Description { get; set; }
        
        
        public ActivityLink Activity { get; set; }
    }

    public interface IMeetingInstance : IMeeting
    {
        public DateTime Date { get; set; }

        public TimeBlock Time { get; set; }
    }
}
