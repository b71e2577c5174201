using System;
using System.Linq;
using Avalonia.Controls;
using ObmeLor.Avalonia;
using ObmeLor.Core;
using Selnoto.Classes;

namespace PRS.Avalonia
{
    /// <summary>
    /// A Model for dealing with meeting items (agenda and minute components) of a meeting.
    /// </summary>
    public class MeetingItemModel : CoreRepository<MeetingItemModel, MeetingItemShell, MeetingItem>
    {
        /// <summary>
        /// Meetingitems for an agenda
        /// </summary>
        public CoreTreeNodes<Guid> Agenda { get; private set; }

        /// <summary>
        /// Constructs a MeetingItemModel.
        /// </summary>
        /// <param name="host">The view model that "owns" this model.</param>
        /// <param name="filter">Used to filter the models.</param>
        public MeetingItemModel(IModelHost host, Func<Filter<MeetingItem>>? filter) : base(host, filter)
        {
        }

        /// <summary>
        /// Initializes some additional fields
        /// </summary>
        protected override void Initialize()
        {
            // The tree is rooted at Guid.Empty, so items whose Parent.ID is empty become top-level
            // agenda entries.
            base.Initialize();
            // Created here rather than in the constructor so that AfterLoad always finds a tree to
            // fill.
            Agenda = new CoreTreeNodes<Guid>(Guid.Empty);
        }

        /// <summary>
        /// After the data is loaded, builds the agenda tree from the parent-child relationships
        /// of the meeting items.
        /// </summary>
        /// <param name="query"></param>
        protected override void AfterLoad(MultiQuery query)
        {
            // The base load runs first so the shells exist before the agenda tree is rebuilt from
            // the same query.
            base.AfterLoad(query);
            // Each item is keyed by its own ID and hung under its Parent.ID, giving the nested
            // order of agenda items.
            Agenda.Load<MeetingItem>(query.Get<MeetingItem>(),x => x.ID, x => x.Parent.ID);
        }

        
    }

    /// <summary>
    /// Read-only view of one agenda or minute item; only the mapped columns are loaded.
    /// </summary>
    public class MeetingItemShell : Shell<MeetingItemModel, MeetingItem>
    {
        public Guid ParentID => Get<Guid>();
        public string Title => Get<string>();
        public string Notes => Get<string>();
        public string Minutes => Get<string>();
        public MeetingItemShell() : base()
        {
        }

        /// <summary>
        /// Configures how columns in the MeetingItemModel map to the properties in the MeetingItemShell
        /// </summary>
        /// <param name="columns">The column maps to configure</param>
        protected override void ConfigureColumns(ShellColumns<MeetingItemModel, MeetingItem> columns)
        {
            // ParentID must stay mapped, because the agenda tree and any nesting on screen depend
            // on it.
            columns
               .Map(nameof(ParentID), x => x.Parent.ID)
               .Map(nameof(Title), x => x.Title)
               .Map(nameof(Notes), x => x.Notes)
               .Map(nameof(Minutes), x => x.Minutes);
        }

        
    }
}
