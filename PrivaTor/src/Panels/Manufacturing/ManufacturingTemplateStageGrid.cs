/*
 * Edits the stages of a manufacturing template and adds an "Add All" button that appends one new
 * stage for each section in the template's factory.
 */
using System;
using System.Linq;
using System.Windows.Controls;
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using PRS.Shared;

namespace PrivaTor.Panels.Manufacturing
{
    internal class ManufacturingTemplateStageGrid : DynamicOneToManyGrid<ManufacturingTemplate, ManufacturingTemplateStage>
    {
        public ManufacturingTemplateStageGrid() : base()
        {
            AddEditButton("Add All", Lucide.circle_plus, AddAll);
        }

        bool AddAll(Button arg1, CoreRow[] arg2)
        {
            var template = Item;
            // Sections are filtered by the template's factory ID, so they all share one factory,
            // and ordering by factory name leaves Sequence to set the order.
            foreach (var section in Client.Query<ManufacturingSection>(Filter<ManufacturingSection>.Where(x => x.Factory.ID).IsEqualTo(template.Factory.ID)).ToObjects<ManufacturingSection>().OrderBy(x => x.Factory.Name).ThenBy(x => x.Sequence))
            {
                var stage = new ManufacturingTemplateStage();
                stage.Section.ID = section.ID;
                stage.Section.Synchronise(section);
                
                stage.Template.ID = template.ID;
                stage.Template.Synchronise(template);
                
                // Each new stage starts with zero time and the plain Sequence type.
                stage.Time = TimeSpan.Zero;
                stage.SequenceType = SequenceType.Sequence;
                
                // Existing items are not checked, so pressing the button again appends another
                // full set.
                Items.Add(stage);
            }

            return true;
        }
    }
}
