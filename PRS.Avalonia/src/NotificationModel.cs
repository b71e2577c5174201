/*
 * Wraps Notification entities for display. NotificationModel loads them through its base
 * repository, and each NotificationShell exposes one row's mapped columns as properties.
 * ConfigureColumns ties each property name to an entity column, and Get and Set read and write the
 * value stored under that name. The description is held raw under a private name and only leaves
 * the shell with its HTML stripped, so text search and bindings see plain text.
 */
using System;
using System.Reactive.Linq;
using ObmeLor.Avalonia;
using ObmeLor.Core;
using Selnoto.Classes;

namespace PRS.Avalonia
{
    public class NotificationModel : CoreRepository<NotificationModel, NotificationShell, Notification>
    {
        public NotificationModel(IModelHost host, Func<Filter<Notification>>? filter) : base(host, filter)
        {
        }
    }
    public class NotificationShell : Shell<NotificationModel, Notification>
    {
        public DateTime Created => Get<DateTime>();
        public string Sender
        {
            get => Get<string>();
            set => Set(value);
        }

        public Guid SenderID
        {
            get => Get<Guid>();
            set => Set(value);
        }

        public string Title
        {
            get => Get<string>();
            set => Set(value);
        }

        /// <summary>
        /// Private, so the raw text with its markup is reachable only through Description; its name
        /// is the key that ConfigureColumns maps to the entity's Description column.
        /// </summary>
        private string _description
        {
            get => Get<string>();
            set => Set(value);
        }

        public string Description
        {
            // Stripping happens on every read, so a value set with markup reads back without it.
            get => _description.StripHTML();
            set => _description = value;
        }

        public string EntityType => Get<string>();
        public Guid EntityID => Get<Guid>();
        public int Attachments => Get<int>();

        public DateTime Closed
        {
            get => Get<DateTime>();
            set => Set(value);
        }

        protected override void ConfigureColumns(ShellColumns<NotificationModel, Notification> columns)
        {
            columns
                .Map(nameof(Created), x => x.Created)
                .Map(nameof(Sender), x => x.Sender.Name)
                .Map(nameof(SenderID), x => x.Sender.ID)
                .Map(nameof(Title), x => x.Title)
                .Map(nameof(_description), x => x.Description)
                .Map(nameof(EntityType), x => x.EntityType)
                .Map(nameof(EntityID), x => x.EntityID)
                .Map(nameof(Attachments), x => x.DocumentCount)
                .Map(nameof(Closed), x => x.Closed);
        }

        public override string[] TextSearchValues()
        {
            return new string[] { Title, Description, Sender };
        }
    }
}
