/*
 * Project kinds numbered 0 to 3; Solo aliases Project, value 2.
 */
namespace Selnoto.Classes;

public enum V6ProjectType
{
    None = 0,
    Quote = 1,
    Project = 2,
    JobAndScope = 3, Solo = Project
}
