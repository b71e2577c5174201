/*
 * View model over a job's documents that also remembers a scroll offset for the document list.
 */
using Avalonia.Markup.Xaml;
using ObmeLor.Avalonia;
using ObmeLor.Avalonia.Components;
using CommunityToolkit.Mvvm.Input;
using ObmeLor.Core;

namespace PRS.Avalonia.Modules;

public class SiteDocumentsViewModel : SimpleModuleViewModelBase<JobDocumentModel, JobDocumentShell, PRSClasses.Job>
{
    public double ScrollOffset { get; set; }
}
