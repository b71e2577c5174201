// Plain stand-in for MPXJ (a Java library for project-planning files, not served here): the called
// members of its reader and its task model. Reading a file always fails, as no project file format
// can be read on these machines.
using System;
using System.Collections.Generic;
using System.Linq;

namespace java.lang
{
    public class Integer
    {
        private readonly long _value;
        public Integer(long value) { _value = value; }
        public long longValue() => _value;
    }
}

namespace java.time
{
    public class LocalDateTime
    {
        internal DateTime Value { get; }
        public LocalDateTime(DateTime value) { Value = value; }
    }
}

namespace java.util
{
    public class List : List<object>
    {
        public bool isEmpty() => Count == 0;
    }
}

namespace net.sf.mpxj
{
    public enum RelationType { FINISH_FINISH, FINISH_START, START_FINISH, START_START }

    /// <summary>
    /// Holds only the amount: MPXJ's Duration also carries its time unit, which this stub drops.
    /// </summary>
    public class Duration
    {
        private readonly double _duration;
        public Duration(double duration) { _duration = duration; }
        public double getDuration() => _duration;
    }

    public class Relation
    {
        public Task SourceTask { get; set; } = new();
        public Task TargetTask { get; set; } = new();
        public RelationType Type { get; set; }
        public Duration Lag { get; set; } = new(0);

        public Task getSourceTask() => SourceTask;
        public Task getTargetTask() => TargetTask;
        public RelationType getType() => Type;
        public Duration getLag() => Lag;
    }

    public class Task
    {
        public string Name { get; set; } = "";
        public DateTime Start { get; set; }
        public DateTime Finish { get; set; }
        public long ID { get; set; }
        public Task? ParentTask { get; set; }
        public List<Task> ChildTasks { get; } = new();
        public double Work { get; set; }
        public java.util.List Predecessors { get; } = new();

        public string getName() => Name;
        public java.time.LocalDateTime getStart() => new(Start);
        public java.time.LocalDateTime getFinish() => new(Finish);
        public java.lang.Integer getID() => new(ID);
        public Task? getParentTask() => ParentTask;
        public bool hasChildTasks() => ChildTasks.Any();
        public Duration getWork() => new(Work);
        public java.util.List getPredecessors() => Predecessors;
    }

    public class ProjectFile
    {
        public List<Task> Tasks { get; } = new();
        public List<Task> getTasks() => Tasks;
    }
}

namespace net.sf.mpxj.reader
{
    public class UniversalProjectReader
    {
        /// <summary>Always fails: no project file format can be read here.</summary>
        public ProjectFile read(string name) =>
            throw new NotSupportedException($"{name} cannot be read: project files need MPXJ, which is not available on this machine.");
    }
}

namespace net.sf.mpxj.MpxjUtilities
{
    public static class Extensions
    {
        public static DateTime ToDateTime(this java.time.LocalDateTime value) => value.Value;
        public static IEnumerable<T> ToIEnumerable<T>(this java.util.List list) => list.Cast<T>();
    }
}
