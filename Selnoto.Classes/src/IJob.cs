/*
 * Declares a numbered job entity and a richer job link, adding name, colour and status, whose
 * JobNumber hides the base one.
 */
using System;

using ObmeLor.Core;

namespace Selnoto.Classes
{
    public interface IJob : IEntity
    {
        String JobNumber { get; set; }
    }

    public interface IJobLink : IJob
    {
        String Name { get; set; }

        new String JobNumber { get; set; }

        String Color { get; set; }

        JobStatusLink JobStatus { get; set; }
    }
}
