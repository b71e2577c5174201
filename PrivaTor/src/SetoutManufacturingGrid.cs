/*
 * Edits the manufacturing packets of a setout as a one-to-many grid. When a packet's template
 * changes in the editor, it loads that template and sets each edited packet's group to the
 * template's factory name. It then fills the editor's stage page with fresh stages built from the
 * template's stages. Template stages are loaded once when the grid is constructed and filtered in
 * memory, while the template itself is loaded again on each change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Windows;
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;

namespace PrivaTor
{
    internal class SetoutManufacturingGrid : DynamicOneToManyGrid<Setout, ManufacturingPacket>
    {
        private readonly ManufacturingSection[] Sections = new Client<ManufacturingSection>().Load();
        /// <summary>
        /// Loaded when the grid is created, so template stages added later are not seen by this
        /// instance.
        /// </summary>
        private readonly ManufacturingTemplateStage[] Stages = new Client<ManufacturingTemplateStage>().Load();
        
        protected override Dictionary<string, object?> EditorValueChanged(IDynamicEditorForm editor, ManufacturingPacket[] items,
            string name, object? value)
        {
            var values = base.EditorValueChanged(editor, items, name, value);
            // Only a change of template ID whose value is a Guid triggers the rebuild. Other
            // fields return just the base changes.
            if (name == "ManufacturingTemplate.ID" && value is Guid)
            {
                var guid = (Guid)value;
                {
                    var template = new Client<ManufacturingTemplate>().Load(
                        Filter<ManufacturingTemplate>.Where(x => x.ID).IsEqualTo(guid)).FirstOrDefault();

                    if (template is not null)
                    {
                        foreach (var packet in items)
                            packet.Group = template.Factory.Name;
                        
                        // Group is added to the returned changes along with the base ones.
                        values["Group"] = template.Factory.Name;
                    }
                    
                    // Finds the stage page by its closed generic one-to-many interface type,
                    // because the page's concrete type is not known here.
                    Type stagetype = typeof(IDynamicOneToManyGrid<,>).MakeGenericType(typeof(ManufacturingPacket), typeof(ManufacturingPacketStage));
                    IDynamicEditorPage? editorPage = editor.Pages.FirstOrDefault(x => stagetype.IsInstanceOfType(x));
                    if (editorPage != null)
                    {
                        // value is the boxed Guid, which Guid.Equals(object) matches by value.
                        // Stages keep their template sequence order.
                        var tstages = Stages.Where(x => x.Template.ID.Equals(value)).OrderBy(x => x.Sequence);
                        List<ManufacturingPacketStage> stages = new List<ManufacturingPacketStage>();
                        foreach (var tstage in tstages)
                        {
                            // Each stage copies its time, sequence and quality checks from the
                            // template but starts with no progress: no start or completion time,
                            // 0% complete and an incomplete quality status.
                            var stage = new ManufacturingPacketStage
                            {
                                Time = tstage.Time,
                                Sequence = tstage.Sequence,
                                SequenceType = tstage.SequenceType,
                                Started = DateTime.MinValue,
                                PercentageComplete = 0,
                                Completed = DateTime.MinValue,
                                QualityChecks = tstage.QualityChecks,
                                QualityStatus = QualityStatus.Incomplete,
                                QualityNotes = "",
                            };
                            stage.ManufacturingSection.ID = tstage.Section.ID;
                            stage.ManufacturingSection.Name = tstage.Section.Name;
                            stages.Add(stage);
                        }

                        // A page that is not ready yet is loaded for the first edited packet
                        // before its items are replaced.
                        if (!editorPage.Ready)
                            editorPage.Load(items.First(), null!);
                        
                        // LoadItems is called by reflection because the page is known only by its
                        // interface. If the page's type has no such method, no stages are applied.
                        editorPage.GetType().GetMethod("LoadItems")?.Invoke(editorPage, new object[] { stages.ToArray() });
                    }
                }
            }

            return values;
        }
    }
}
