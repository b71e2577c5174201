/*
 * Site module view model whose only addition is its fixed display title.
 */
using ObmeLor.Avalonia;
using PRS.Avalonia.Components;

namespace PRS.Avalonia.Modules
{
    public partial class SiteTasksViewModel : SiteModuleViewModel
    {
        public override string Title => "Site Tasks";
    }
}
