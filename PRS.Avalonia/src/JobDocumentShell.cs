/*
 * Document shell for job documents, with all behaviour inherited from EntityDocumentShell.
 */
using ObmeLor.Core;
using ObmeLor.Avalonia;
using Selnoto.Classes;

namespace PRS.Avalonia
{
    public class JobDocumentShell : EntityDocumentShell<JobDocumentModel, Job, JobLink, JobDocument>
    {
        
    }
    
    
}
