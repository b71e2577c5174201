/*
 * Shows digital form instances on a dashboard, filtering and captioning the columns that the base
 * table grid produces. Init adds an action column at the end of each row that shows a map pin when
 * the row has a location timestamp; clicking it opens a modal MapForm at the stored latitude and
 * longitude. GenerateColumns hides identifier, link, form data and raw location columns and sizes
 * the fixed columns. It then takes captions from DigitalFormsDashboard.ParentColumns for
 * ParentType, from the JobLink and JobScopeLink paths, from Categories and from QuestionCodes, and
 * drops any column that none of these rules match. The link properties, Categories and
 * QuestionCodes must be filled before columns are generated for them to take effect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using Selnoto.Classes;
using PRS.Shared;

namespace PrivaTor
{
    public class DigitalFormsDashboardGrid: CoreTableGrid
    {

        /// <summary>
        /// This is the prefix of the job column path. GenerateColumns matches JobLink +
        /// ".JobNumber", so with JobLink "Parent.Job" the column "Parent.Job.JobNumber" gets the
        /// caption "Job No". A null JobLink yields ".JobNumber".
        /// </summary>
        public string? JobLink { get; set; }
        public string? JobScopeLink { get; set; }
        public Type? ParentType { get; set; }

        /// <summary>
        /// Compared with Item2 of each Categories tuple; the Item3 of the first match becomes the
        /// caption of the "Parent.Description" column.
        /// </summary>
        public Type? FormType { get; set; }

        /// <summary>
        /// Only Item2, a type, and Item3, a caption, are read here, and only when the
        /// Parent.Description column is captioned.
        /// </summary>
        public List<Tuple<string, Type, string>> Categories { get; set; } = new List<Tuple<string, Type, string>>();

        /// <summary>
        /// Maps a column name to its caption. Columns that no earlier rule in GenerateColumns
        /// catches are shown only if they have an entry here, and then at width 100.
        /// </summary>
        public readonly Dictionary<string, string> QuestionCodes = new Dictionary<string, string>();

        protected override void Init()
        {
            base.Init();

            ActionColumns.Add(new DynamicImageColumn(Location_Image, Location_Click)
            {
                Position = DynamicActionColumnPosition.End
            });
        }

        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);
            // These are set after base.DoReconfigure, so they override whatever the base applied
            // for column selection, row filtering, multi-select and record count.
            this.Options.SelectColumns = true;
            this.Options.FilterRows = true;
            this.Options.MultiSelect = true;
            this.Options.RecordCount = true;
        }

        private bool Location_Click(CoreRow? row)
        {
            if (row is null)
                return false;
            // A MinValue timestamp means no location was recorded, so the click opens nothing.
            // Every path returns false.
            var complete = row.Get<DateTime>("Location.Timestamp");
            if (complete == DateTime.MinValue)
                return false;
            var latitude = row.Get<double>("Location.Latitude");
            var longitude = row.Get<double>("Location.Longitude");

            // ShowDialog blocks until the map window is closed.
            PrivaTor.Forms.MapForm map = new Forms.MapForm(latitude, longitude, null, complete);
            map.ShowDialog();
            return false;
        }

        private ImageSource? Location_Image(CoreRow? row)
        {
            // A row whose location timestamp is MinValue gets no image, so the action cell stays
            // blank for forms without a recorded location.
            var complete = row?.Get<DateTime>("Location.Timestamp");
            if (complete != DateTime.MinValue)
                return Lucide.map_pin;
            return null;

        }

        public override DynamicGridColumns GenerateColumns()
        {
            var columns = base.GenerateColumns();

            var result = new DynamicGridColumns();
            foreach (var column in columns)
            {
                // Every column is centred first, including columns that are skipped later.
                // Description and Parent.Description override this with left alignment.
                column.Alignment = Alignment.MiddleCenter;
                // Identifiers, raw form data and coordinates are hidden from the grid; the
                // location is reached through the map action column instead.
                if(column.ColumnName == "ID") continue;
                if(column.ColumnName == "Form.ID") continue;
                if(column.ColumnName == "Parent.ID") continue;
                if(column.ColumnName == "FormData") continue;
                if(column.ColumnName == "Location.Latitude") continue;
                if(column.ColumnName == "Location.Longitude") continue;
                if (column.ColumnName == "Number")
                {
                    column.Width = 80;
                    column.Alignment = Alignment.MiddleCenter;
                    result.Add(column);
                    continue;
                }
                if (column.ColumnName == "Description")
                {
                    column.Width = 250;
                    column.Alignment = Alignment.MiddleLeft;
                    result.Add(column);
                    continue;
                }
                // The timestamp is hidden as well, but the map pin image still depends on its
                // value.
                if (column.ColumnName == "Location.Timestamp") continue;

                // attempt to use the categories of the parent type to set the caption

                if (ParentType != null && DigitalFormsDashboard.ParentColumns.TryGetValue(ParentType, out var pcolumns))
                {
                    var pcaption = pcolumns
                        .FirstOrDefault(x => x.Item1 == column.ColumnName)?.Item2;
                    if (pcaption != null)
                    {
                        column.Caption = pcaption;
                        result.Add(column);
                        continue;
                    }
                }


                // The job number and scope columns get narrow fixed widths; with a null link the
                // expected name becomes ".JobNumber" or ".Number".
                if (column.ColumnName == JobLink + ".JobNumber")
                {
                    column.Width = 60;
                    column.Caption = "Job No";
                    result.Add(column);

                }
                else if (column.ColumnName == JobScopeLink + ".Number")
                {
                    column.Width = 50;
                    column.Caption = "Scope";
                    result.Add(column);

                }
                else if (column.ColumnName == "Parent.Description")
                {
                    // locate the parent type name to set the caption:
                    column.Caption = Categories.FirstOrDefault(x => x.Item2 == FormType)?.Item3 ?? "Parent";
                    column.Alignment = Alignment.MiddleLeft;
                    column.Width = 250;
                    result.Add(column);
                }
                else if (column.ColumnName == "Completed")
                {
                    column.Width = 100;
                    // Uppercase HH is a 24-hour clock, so 14:30 displays as
                    // 14:30.
                    column.Format = "dd MMM yy HH:mm";
                    result.Add(column);
                }
                else if (column.ColumnName == "Completed By")
                {
                    column.Width = 100;
                    result.Add(column);
                }
                else if (column.ColumnName == "Processed")
                {
                    column.Width = 100;
                    result.Add(column);
                }
                else if (column.ColumnName == "Created By")
                {
                    column.Width = 100;
                    result.Add(column);
                }
                else if (column.ColumnName == "Created")
                {
                    column.Width = 100;
                    column.Format = "dd MMM yy HH:mm";
                    result.Add(column);
                }
                else
                {
                    // Any other column, including base columns with no rule above, is dropped
                    // unless QuestionCodes holds a caption for it.
                    if (QuestionCodes.TryGetValue(column.ColumnName, out var name))
                    {
                        column.Width = 100;
                        column.Caption = name;
                        result.Add(column);
                    }
                    else continue;
                }
            }
            // The result holds only the accepted columns, in the order the base grid generated
            // them.
            return result;
        }
    }
}
