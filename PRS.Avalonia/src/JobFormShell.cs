/*
 * Digital form instance shell tying job forms to their job through JobLink.
 */
using ObmeLor.Core;

using ObmeLor.Avalonia;
using Selnoto.Classes;

namespace PRS.Avalonia
{ 
    public class JobFormShell : DigitalFormInstanceShell<JobFormModel, Job, JobLink, JobForm>
    {
        
        
    }
}
