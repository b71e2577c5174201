/*
 * Repository and shell for staging setouts; the model forwards its host, filter and optional
 * filename to CoreRepository.
 */
using Selnoto.Classes;
using ObmeLor.Avalonia;
using ObmeLor.Core;
using System;

namespace PRS.Avalonia
{
    public class StagingSetoutModel : CoreRepository<StagingSetoutModel, StagingSetoutShell, StagingSetout>
    {
        public StagingSetoutModel(IModelHost host, Func<Filter<StagingSetout>> filter, Func<String>? filename = null) : base(host, filter, filename)
        {
        }
    }
    public class StagingSetoutShell : ObmeLor.Avalonia.Shell<StagingSetoutModel, StagingSetout>
    {
        /// <summary>
        /// Maps no columns, and the shell declares no properties of its own.
        /// </summary>
        protected override void ConfigureColumns(ShellColumns<StagingSetoutModel, StagingSetout> columns)
        {
        }
    }
}
