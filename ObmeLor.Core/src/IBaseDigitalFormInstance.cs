/*
 * Describes a form instance entity that links to its form, with timestamps for its stages and a
 * TimeSpan for the time it was open.
 */
using System;

namespace ObmeLor.Core;

public interface IBaseDigitalFormInstance : IEntity
{
    DigitalFormLink Form { get; }
    DateTime FormStarted { get; set; }
    TimeSpan FormOpen { get; set; }
    DateTime FormCompleted { get; set; }
    DateTime FormProcessed { get; set; }
    DateTime FormCancelled { get; set; }
}
