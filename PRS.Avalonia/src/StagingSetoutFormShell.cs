/*
 * Both types are marked Obsolete, so code that references this form model or shell gets a build
 * warning. Both rest entirely on the digital form base classes, typed on StagingSetout and its
 * link.
 */
using System;

using ObmeLor.Avalonia;
using ObmeLor.Core;
using ObmeLor.Clients;

using Selnoto.Classes;

namespace PRS.Avalonia
{
    [Obsolete]
    public class StagingSetoutFormModel : DigitalFormInstanceModel<StagingSetoutFormModel, StagingSetoutFormShell, StagingSetoutForm>
    {
		public StagingSetoutFormModel(IModelHost host, Func<Filter<StagingSetoutForm>> filter, Func<String>? filename = null) : base(host, filter, filename)
		{
		}
    }

    [Obsolete]
    public class StagingSetoutFormShell : DigitalFormInstanceShell<StagingSetoutFormModel, StagingSetout, StagingSetoutLink, StagingSetoutForm>
    {
    }
}
