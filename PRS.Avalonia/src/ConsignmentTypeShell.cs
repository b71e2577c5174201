/*
 * Loads consignment types and exposes each one's code read-only and its description as editable,
 * mapping both straight from the entity.
 */
using System;
using Selnoto.Classes;
using ObmeLor.Avalonia;
using ObmeLor.Core;

namespace PRS.Avalonia
{
    public class ConsignmentTypeModel : CoreRepository<ConsignmentTypeModel, ConsignmentTypeShell, ConsignmentType>
    {
        public ConsignmentTypeModel(IModelHost host, Func<Filter<ConsignmentType>> filter) : base(host, filter)
        {
        }

    }
    
    public class ConsignmentTypeShell : Shell<ConsignmentTypeModel, ConsignmentType>
    {
        /// <summary>
        /// Code has no setter, so it is loaded through the mapping but cannot be changed through
        /// this shell.
        /// </summary>
        public string Code
        {
            get => Get<string>();
        }
        public string Description
        {
            get => Get<string>();
            set => Set(value);
        }
        protected override void ConfigureColumns(ShellColumns<ConsignmentTypeModel, ConsignmentType> columns)
        {
            columns
                .Map(nameof(Code), x => x.Code)
                .Map(nameof(Description), x => x.Description);
        }

    }
}
