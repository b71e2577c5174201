/*
 * Describes a named project centre that holds a sequence of projects and is identified by its own
 * ID and a ParentID.
 */
using System;
using System.Collections.Generic;

namespace ObmeLor.Integration.Logikal;

public interface ILogikalProjectCentre<TProject> where TProject: ILogikalProject
{
    public Guid ParentID { get; set; }
    public Guid ID { get; set; }
    public string Name { get; set; }
    public IEnumerable<TProject> Projects { get; set; }
}
