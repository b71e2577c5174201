/*
 * Chooses whether a custom report object is shown as a grid or a list.
 */
namespace ObmeLor.Wpf.Reports.CustomObjects;

public enum DisplayType
{
    Grid,
    List
}
