/*
 * Loads data-entry tags and exposes only each tag's name, which is read-only.
 */
using System;
using Selnoto.Classes;
using ObmeLor.Avalonia;
using ObmeLor.Core;

namespace PRS.Avalonia
{
    public class DataEntryTagModel : CoreRepository<DataEntryTagModel, DataEntryTagShell, Selnoto.Classes.DataEntryTag>
    {
        public DataEntryTagModel(IModelHost host, Func<Filter<DataEntryTag>> baseFilter, Func<string>? filename = null) : base(host, baseFilter, filename)
        {
        }
        
    }
    
    public class DataEntryTagShell : Shell<DataEntryTagModel, DataEntryTag>
    {
        /// <summary>
        /// Name is expression-bodied with no setter, so this shell can display a tag's name but
        /// cannot rename it.
        /// </summary>
        public string Name => Get<string>();

        protected override void ConfigureColumns(ShellColumns<DataEntryTagModel, DataEntryTag> columns)
        {
            columns.Map(nameof(Name), x => x.Name);
        }
    }
}
