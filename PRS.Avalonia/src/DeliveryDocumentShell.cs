/*
 * Loads documents attached to deliveries. The shell builds on the generic entity-document shell
 * for Delivery and DeliveryLink and adds an editable Notes column. Searching matches the file name
 * and the notes.
 */
using System;
using Selnoto.Classes;
using ObmeLor.Avalonia;
using ObmeLor.Core;

namespace PRS.Avalonia
{
    public class DeliveryDocumentModel : CoreRepository<DeliveryDocumentModel, DeliveryDocumentShell, Selnoto.Classes.DeliveryDocument>
    {
        public DeliveryDocumentModel(IModelHost host, Func<Filter<DeliveryDocument>> filter) : base(host, filter)
        {
        }
    }
    
    public class DeliveryDocumentShell : EntityDocumentShell<DeliveryDocumentModel, Delivery, DeliveryLink, DeliveryDocument>
    {
        /// <summary>
        /// The new modifier hides an inherited static Filter. Each access returns a freshly
        /// constructed, empty Filter.
        /// </summary>
        public new static Filter<DeliveryDocumentModel> Filter => new Filter<DeliveryDocumentModel>();

        public string Notes
        {
            get => Get<string>();
            set => Set(value);
        }

        protected override void ConfigureColumns(ShellColumns<DeliveryDocumentModel, DeliveryDocument> columns)
        {
            // The base mappings must run first. FileName, used in TextSearchValues, comes from the
            // inherited columns, and only Notes is added here.
            base.ConfigureColumns(columns);
            
            columns.Map(nameof(Notes), x => x.Notes);
        }

        /// <summary>
        /// FileName is not declared in this class; it is inherited from EntityDocumentShell.
        /// </summary>
        public override string[] TextSearchValues() => [FileName, Notes];
    }

    
}
