/*
 * Grid for manufacturing templates that lists only active ones until a button switches to all of
 * them. When the editor's factory changes, it builds one stage per section of that factory and
 * passes them to the editor's template stage page.
 */
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;

namespace PrivaTor
{
    public class ManufacturingTemplateGrid : DynamicDataGrid<ManufacturingTemplate>
    {

        /// <summary>
        /// False loads only active templates; the button flips it and Reload reads it.
        /// </summary>
        private bool bShowAll;

        public ManufacturingTemplateGrid()
        {
            AddButton("Show All", null, ShowAllClick);
        }

        private bool ShowAllClick(Button arg1, CoreRow[] arg2)
        {
            bShowAll = !bShowAll;
            // The caption names the mode the next click switches to, so it reads Active Only while
            // all are shown.
            UpdateButton(arg1, null, bShowAll ? "Active Only" : "Show All", null);
            Refresh();
            return true;
        }

        protected override void Reload(
                                Filters<ManufacturingTemplate> criteria,
                                Columns<ManufacturingTemplate> columns,
                                ref SortOrder<ManufacturingTemplate> sort,
                                System.Threading.CancellationToken token,
                                Action<CoreTable, Exception?> action)
        {
            if (!bShowAll)
            {
                criteria.Add(
                    FilterBuilder.IsEqualTo<ManufacturingTemplate, bool>(Filter<ManufacturingTemplate>.Where(x => x.Active), true)
                );
            }
            base.Reload(criteria, columns, ref sort, token, action);

        }

        protected override Dictionary<string, object>? EditorValueChanged(IDynamicEditorForm editor, ManufacturingTemplate[]? items, string name, object? value)
        {
            var result = base.EditorValueChanged(editor, items, name, value);
            
            // The factory change arrives under the dotted name Factory.ID, and only a Guid value
            // builds stages.
            if (name == nameof(ManufacturingTemplate.Factory) + "." + nameof(ManufacturingFactoryLink.ID) && value is Guid ID)
            {
                // A generic type's Name, such as IDynamicOneToManyGrid`2, leaves out its type
                // arguments, so the page is matched by interface name alone, and the first match
                // is used.
                var typeName = typeof(IDynamicOneToManyGrid<,>).MakeGenericType( typeof(ManufacturingTemplate), typeof(ManufacturingTemplateStage)).Name;

                var grid = editor.Pages.FirstOrDefault(x => x.GetType().GetInterface(typeName) != null);

                if (grid != null)
                {
                    // Sections are loaded again on each factory change; with none, an empty array
                    // is still passed on.
                    var sections = new Client<ManufacturingSection>().Load(FilterBuilder.IsEqualTo<ManufacturingSection, Guid>(Filter<ManufacturingSection>.Where(x => x.Factory.ID), ID));

                    var stages = new List<ManufacturingTemplateStage>();
                    foreach (var section in sections)
                    {
                        // Each stage copies its section's sequence and starts with zero time and
                        // no quality checks.
                        var stage = new ManufacturingTemplateStage()
                        {
                            SequenceType = SequenceType.Positive,
                            Time = TimeSpan.Zero,
                            QualityChecks = "",
                            Sequence = section.Sequence
                        };
                        stage.Section.ID = section.ID;
                        stage.Section.Synchronise(section);
                        stages.Add(stage);                    
                    }

                    // The page is only known as an object here, so LoadItems is found by name
                    // through reflection.
                    grid.GetType().GetMethod(nameof(IDynamicOneToManyGrid<ManufacturingTemplate, ManufacturingTemplateStage>.LoadItems)).Invoke(grid, new object[] { stages.ToArray() });
                }
            }
            

            return result;
        }

    }
}
