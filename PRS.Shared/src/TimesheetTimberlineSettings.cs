/*
 * Holds the posting settings for timesheets: one enum choice of how activities are calculated,
 * plus the starting script text that the override below returns. That script is C# source for a
 * Module class with empty hook methods, whose comments place them in pipeline order: BeforePost,
 * ProcessRawData, ProcessActivityBlocks, ProcessTimeBlocks, ProcessItem, then AfterPost.
 */
using PRS.Shared;
using ObmeLor.Core;
using PRS.Shared.TimeSheetTimberline;
using Selnoto.Classes;
using ObmeLor.Poster.Timberline;

namespace PRS.Shared;

public class TimesheetTimberlineSettings : TimberlinePosterSettings<TimeSheet>
{
    /// <summary>
    /// The property has no initializer, so a new settings object starts at the enum's zero value
    /// until the lookup editor sets it.
    /// </summary>
    [EnumLookupEditor(typeof(TimesheetTimberlineActivityCalculation), LookupWidth = 200)]
    public TimesheetTimberlineActivityCalculation ActivityCalculation { get; set; }

    /// <summary>
    /// Builds the template as one string literal chain, so the text is identical on every call and
    /// holds no settings values.
    /// </summary>
    protected override string DefaultScript()
    {
        // The leading empty string lets every source line start with the same plus sign; each line
        // ends in a carriage return and line feed, except the closing brace, which has no trailing
        // newline.
        return ""
        + "using PRS.Shared;\r\n"
        + "using PRS.Shared.TimeSheetTimberline;\r\n"
        + "using ObmeLor.Core;\r\n"
        + "using System.Collections.Generic;\r\n"
        + "\r\n"
        + "public class Module\r\n"
        + "{\r\n"
        + "    /* A number of classes are present under the PRS.Shared.TimeSheetTimberline namespace to represent the data:\r\n"
        + "       - ActivityBlock: a block of time with an activity, taken from a timesheet or an assignment.\r\n"
        + "       - IBlock: base interface for blocks of time used by 'ProcessTimeBlocks'; this is either a\r\n"
        + "         - PaidWorkBlock: representing time that the employee was working, or\r\n"
        + "         - LeaveBlock: representing time the employee was on leave.\r\n"
        + "    */\r\n"
        + "\r\n"
        + "    public void BeforePost(IDataModel<TimeSheet> model)\r\n"
        + "    {\r\n"
        + "        // Perform pre-processing\r\n"
        + "    }\r\n"
        + "    \r\n"
        + "    public void ProcessRawData(ProcessRawDataArgs args)\r\n"
        + "    {\r\n"
        + "        // Before PRS calculates anything, you can edit the list of timesheets and assignments it is working with here.\r\n"
        + "    }\r\n"
        + "\r\n"
        + "    public void ProcessActivityBlocks(ProcessActivityBlocksArgs args)\r\n"
        + "    {\r\n"
        + "        // Once PRS has aggregated the list of timesheets and assignments into a list of time blocks with given activities, you can edit these time blocks here.\r\n"
        + "    }\r\n"
        + "\r\n"
        + "    public void ProcessTimeBlocks(ProcessTimeBlocksArgs args)\r\n"
        + "    {\r\n"
        + "        // This function is called after PRS has determined the length, duration and overtime rules for all the blocks of time. Here, you can edit\r\n"
        + "        // this data before it is collated into the export.\r\n"
        + "    }\r\n"
        + "\r\n"
        + "    public void ProcessItem(ProcessItemArgs args)\r\n"
        + "    {\r\n"
        + "        // This is the final function before PRS exports each item. You can edit the data as you wish.\r\n"
        + "    }\r\n"
        + "\r\n"
        + "    public void AfterPost(IDataModel<TimeSheet> model)\r\n"
        + "    {\r\n"
        + "        // Perform post-processing\r\n"
        + "    }\r\n"
        + "}";
    }
}
