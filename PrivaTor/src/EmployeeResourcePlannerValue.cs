/*
 * Holds what the planner shows in one cell: the related IDs, the assignments, the brushes and the
 * text, with both arrays starting empty rather than null.
 */
using System.Windows.Media;

namespace PrivaTor;

public class EmployeeResourcePlannerValue
{
    public Guid[] IDs { get; set; } = Array.Empty<Guid>();

    public AssignmentModel[] Assignments = Array.Empty<AssignmentModel>();
    
    public Brush? Background { get; set; }
    public Brush? Foreground { get; set; }
    
    public string Text { get; set; }
}
