/*
 * Digital form instance repository for job forms. It adds nothing beyond passing host, filter and
 * optional file name to the base.
 */
using System;
using System.Linq.Expressions;

using ObmeLor.Core;
using ObmeLor.Avalonia;
using Selnoto.Classes;

namespace PRS.Avalonia
{
    public class JobFormModel : DigitalFormInstanceModel<JobFormModel, JobFormShell, JobForm>
    {
        public JobFormModel(IModelHost host, Func<Filter<JobForm>> filter, Func<string>? filename = null) : base(host, filter, filename)
        {
            
        }
    }
}
