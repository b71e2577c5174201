/*
 * Digital form instance shell for forms attached to job ITP records.
 */
using ObmeLor.Avalonia;
using Selnoto.Classes;
using ObmeLor.Core;

namespace PRS.Avalonia;

public class JobITPFormShell : DigitalFormInstanceShell<JobITPFormModel, JobITP, JobITPLink, JobITPForm>
{
}
