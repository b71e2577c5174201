/*
 * Loads delivery types and exposes each one's description as an editable value.
 */
using System;
using Selnoto.Classes;
using ObmeLor.Avalonia;
using ObmeLor.Core;

namespace PRS.Avalonia
{
    public class DeliveryTypeModel : CoreRepository<DeliveryTypeModel, DeliveryTypeShell, Selnoto.Classes.DeliveryType>
    {
        public DeliveryTypeModel(IModelHost host, Func<Filter<DeliveryType>> filter) : base(host, filter)
        {
        }
    }
    
    public class DeliveryTypeShell : Shell<DeliveryTypeModel, DeliveryType>
    {
        public string Description
        {
            get => Get<string>();
            set => Set(value);
        }
        
        /// <summary>
        /// Description is the only mapped column, so the ID and any other type fields are not
        /// reachable through this shell.
        /// </summary>
        protected override void ConfigureColumns(ShellColumns<DeliveryTypeModel, DeliveryType> columns)
        {
            columns.Map(nameof(Description), x => x.Description);
        }
    }
}
