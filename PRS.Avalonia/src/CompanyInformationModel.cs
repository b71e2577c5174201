/*
 * Loads company information records, taking the host, a filter and an optional file name. It names
 * the logo's ID as its image column, which CompanyInformationShell's Logo reads through the
 * parent's GetImageSource.
 */
using System;
using System.Linq.Expressions;
using ObmeLor.Avalonia;
using Selnoto.Classes;
using ObmeLor.Core;

namespace PRS.Avalonia
{
    public class CompanyInformationModel : CoreRepository<CompanyInformationModel, CompanyInformationShell, CompanyInformation>
    {
        public CompanyInformationModel(IModelHost host, Func<Filter<CompanyInformation>> filter, Func<String>? filename = null) : base(host, filter, filename)
        {
        }

        protected override Expression<Func<CompanyInformation, Guid>> ImageColumn => x => x.Logo.ID;
    }
}
