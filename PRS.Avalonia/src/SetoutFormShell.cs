/*
 * Model and shell for digital forms attached to setouts, plus a helper that builds a filter
 * selecting those forms by job.
 */
using System;

using ObmeLor.Avalonia;
using ObmeLor.Core;
using ObmeLor.Clients;

using Selnoto.Classes;

namespace PRS.Avalonia
{
    public class SetoutFormModel : DigitalFormInstanceModel<SetoutFormModel, SetoutFormShell, SetoutForm>
    {
        public SetoutFormModel(IModelHost host, Func<Filter<SetoutForm>> filter, Func<String>? filename = null) : base(host, filter, filename)
        {
        }

        /// <summary>
        /// Matches forms whose Parent's Job ID equals jobID, reaching the job through the form's
        /// parent rather than through a direct link.
        /// </summary>
        public static Filter<SetoutForm> JobFilter(Guid? jobID) => Filter<SetoutForm>.Where(x => x.Parent.Job.ID).IsEqualTo(jobID);
    }
    public class SetoutFormShell : DigitalFormInstanceShell<SetoutFormModel, Setout, SetoutLink, SetoutForm>
    {
    }
}
