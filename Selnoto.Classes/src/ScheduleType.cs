/*
 * Schedule kinds numbered 0 to 2; DateBased aliases Job, StockLevel aliases Task.
 */
using ObmeLor.Core;
using System.Threading.Tasks;

namespace Selnoto.Classes
{
    public enum ScheduleType
    {
        None = 0,
        Job = 1,
        Task = 2,
        DateBased = Job, StockLevel = Task
    }
}
