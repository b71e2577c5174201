/*
 * Summarises tasks per job for display: Aggregate groups tasks by JobID, totals their estimated
 * time and splits them into red, yellow and green shares by due date, and Rebuild refills an
 * observable list from it.
 */
using System.Collections.ObjectModel;
using ObmeLor.Core;

namespace PrivaTor;

public class TaskProjectModel
{
    public Guid JobID { get; set; }
    public string JobNumber { get; set; } = "";
    public string JobName { get; set; } = "";
    public int NumTasks { get; set; }
    public TimeSpan TotalTime { get; set; }
    /// <summary>
    /// Whole hours are truncated and minutes padded, so 27.5 hours gives "27:30".
    /// </summary>
    public string TimeRequired => $"{(int)TotalTime.TotalHours}:{TotalTime.Minutes:D2}";
    
    public double PercentRed { get; set; }
    public double PercentYellow { get; set; }
    public double PercentGreen { get; set; }

    public TaskProjectModel()
    {
    }

    public static IEnumerable<TaskProjectModel> Aggregate(IEnumerable<TaskModel> tasks)
    {
        // Groups are ordered by the job number of their first task, so unequal numbers within one
        // job do not affect order.
        foreach(var grp in tasks.GroupBy(x => x.JobID).OrderBy(x => x.First().JobNumber))
        {
            var task = grp.First();
            var project = new TaskProjectModel
            {
                JobID = grp.Key,
                JobNumber = task.JobNumber.NotWhiteSpaceOr("(No Project)"),
                JobName = task.JobName ?? "",
                NumTasks = grp.Count(),
                TotalTime = TimeSpan.FromTicks(grp.Sum(x => x.EstimatedTime.Ticks))
            };

            int red = 0;
            int yellow = 0;
            int green = 0;
            
            foreach (TaskModel subtask in grp)
            {
                // A completed task is judged against its completion date rather than today.
                var today = subtask.CompletedDate.IsEmpty()
                    ? DateTime.Today
                    : subtask.CompletedDate.Date;
                
                // With a reference date of the 10th, a task due the 9th is red, one due the 16th
                // is yellow and one due the 17th is green.
                if (subtask.DueDate < today)
                    red++;
                else if (subtask.DueDate < today.AddDays(7))
                    yellow++;
                else
                    green++;
            }

            if (project.NumTasks > 0)
            {
                // The three shares add up to 100, since each task lands in exactly one bucket.
                project.PercentRed =  (double)red / project.NumTasks * 100;
                project.PercentYellow = (double)yellow / project.NumTasks * 100;
                project.PercentGreen =  (double)green / project.NumTasks * 100;
            }
            
            // Results are yielded lazily, so tasks are read only while the caller enumerates.
            yield return project;
        }
    }

    public static void Rebuild(ObservableCollection<TaskProjectModel> target, IEnumerable<TaskModel> tasks)
    {
        // Clearing and then adding raises one change event per item on the target.
        target.Clear();
        foreach (var p in Aggregate(tasks))
        {
            target.Add(p);
        }
    }
}
