/*
 * Pairs a repository for Qualification records with a shell that exposes just the Description
 * column; the model passes its host and filter factory straight to CoreRepository and adds nothing
 * else.
 */
using Selnoto.Classes;
using ObmeLor.Avalonia;
using ObmeLor.Core;
using System;

namespace PRS.Avalonia
{
    public class QualificationModel : CoreRepository<QualificationModel, QualificationShell, Qualification>
    {
        public QualificationModel(IModelHost host, Func<Filter<Qualification>> filter) : base(host, filter)
        {
        }
    }

    public class QualificationShell : ObmeLor.Avalonia.Shell<QualificationModel, Qualification>
    {

        public String Description => Get<String>("Description");

        protected override void ConfigureColumns(ShellColumns<QualificationModel, Qualification> columns)
        {
            columns.Map("Description", x => x.Description);
        }
    }
}
