/*
 * Global task-panel settings, holding only the flag that requires a task type on every task.
 */
using ObmeLor.Core;
using ObmeLor.Configuration;

namespace PrivaTor
{
    public class TaskPanelProperties : BaseObject, IGlobalConfigurationSettings
    {
        [Comment("Require that all tasks are given a task type.")]
        public bool RequireTaskTypes { get; set; }
    }
}
