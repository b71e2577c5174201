/*
 * Reads quote data from a V6 database through the MicrosoftSQLClient base and maps each result row
 * into a V6 model object. The constructor loads V6Settings, which supply the connection string,
 * optional query overrides and the measurement units used to scale lengths and sizes. GetProject
 * and GetProjects find quotes, while GetVariations, GetElevations, GetDrawingSet and the two
 * GetBOM overloads drill into one project, either by project number and variation or by quote item
 * numbers. Each fetch builds its SQL with V6QueryHelper, runs Query and converts rows through a
 * private DataRowTo… method. Every fetch except GetProject catches exceptions, logs them with the
 * SQL text, and returns whatever it had collected.
 */
#nullable enable
using System.Collections.Generic;
using ObmeLor.Core;
using ObmeLor.Clients;
using ObmeLor.Configuration;
using ObmeLor.Wpf;
using System.Data;
using System.Linq;
using System;
using Selnoto.Classes;
using PrivaTor.Integrations.V6;
using System.Diagnostics;

namespace PrivaTor
{
    public class V6Client : MicrosoftSQLClient, IV6Client
    {
        /// <summary>
        /// Set once in the constructor and read by GetConnectionString, GetProject and the row
        /// converters that scale measurements, so changes to the loaded settings take effect on the
        /// next query or conversion.
        /// </summary>
        public V6Settings Settings { get; private set; }
        public V6Client() : base()
        {
            Client.Save(new V6Usage(), "");
            
            // Settings must be assigned before anything calls Connect, because GetConnectionString
            // builds the connection string from it.
            Settings = new GlobalConfiguration<V6Settings>("").Load(true);
        }

        /// <summary>
        /// On failure this shows a message to the user as well as returning false, so it suits
        /// interactive paths rather than background checks.
        /// </summary>
        public bool CheckConnection()
        {
            if (!Connect())
            {
                MessageWindow.ShowMessage("Unable to connect to V6","Unable to connect");
                return false;
            }
            
            return true;
        }

        protected override string GetConnectionString()
        {
            return Settings.AsConnectionString();
        }
        
        /// <summary>
        /// Works out a positive project number, then returns the first matching quote row, or null
        /// when no number can be derived or no row matches. With UseV6QuoteNumber the number comes
        /// from the job number, otherwise from the reference. Unlike the list fetches, this method
        /// does not catch exceptions from Query, so they reach the caller.
        /// </summary>
        public V6Project? GetProject(string jobnumber, string reference)
        {
            V6Project? project = null;
            int projectnumber = 0;
            
            if (Settings.UseV6QuoteNumber)
            {
                // With a blank prefix the whole job number must parse, so "1234" gives 1234 and
                // "Q1234" gives 0. With prefix "Q", "Q1234" gives 1234, while "X1234" or a null
                // job number gives 0 because the StartsWith check fails.
                if (string.IsNullOrWhiteSpace(Settings.ProjectPrefix))
                    projectnumber = int.TryParse(jobnumber, out var number) ? number : 0;
                else if (jobnumber?.StartsWith(Settings.ProjectPrefix) == true)
                    projectnumber = int.TryParse(jobnumber.Substring(Settings.ProjectPrefix.Length), out var number) ? number : 0;
            }
            else
            {
                // A reference that ParseReference rejects leaves the number at 0, and the method
                // then returns null.
                projectnumber = V6Project.ParseReference(reference, out var number) ? number : 0;
            }

            // Zero and negative values both fall through to return null, so a job number of "-5"
            // is treated the same as one that does not parse.
            if (projectnumber > 0)
            {
                // The variation argument is the empty string here. Only the first returned row is
                // used, so any further rows for the same number are ignored.
                var SQL = V6QueryHelper.CheckQuoteQuery(V6Project.SQL, V6Project.SQL, projectnumber, "");
                
                var result = Query(SQL, "quote");
                if (result.Rows.Count <= 0)
                {
                    return null;
                }
                return DataRowToProject(result.Rows[0]);
            }

            return project;
        }

        /// <summary>
        /// A failure partway through the rows is logged and still returns the projects added before
        /// it. This log entry records the stack trace rather than the SQL.
        /// </summary>
        public IEnumerable<V6Project> GetProjects()
        {
            var list = new List<V6Project>();
            try
            {
                var result = Query(V6Project.SQL, "quotes");

                // IsConnected is checked after Query has run, so a failed connection yields an
                // empty list instead of reading the result.
                if (!IsConnected)
                    return list;
                
                foreach (DataRow row in result.Rows)
                {
                    list.Add(DataRowToProject(row));
                }
            }
            catch (Exception ex)
            {
                Logger.Send(LogType.Error, "", ex.Message + "\n" + ex.StackTrace);
            }
            return list;
        }

        /// <summary>
        /// Each column read passes its own fallback value, 0, 0.0 or an empty string, as the third
        /// argument to the base helper.
        /// </summary>
        private V6Project DataRowToProject(DataRow row)
        {
            return new V6Project()
            {
                ID = GetInteger(row, "ID", 0),
                Revision = GetInteger(row, "Revision", 0),
                Number = GetInteger(row, "Number", 0),
                ClientID = GetString(row, "ClientID", ""),
                ClientName = GetString(row, "ClientName", ""),
                Title = GetString(row, "Title", ""),
                SellPrice = GetDouble(row, "SellPrice", 0.0),
                Street = GetString(row, "Street", ""),
                City = GetString(row, "City", ""),
                State = GetString(row, "State", ""),
                PostCode = GetString(row, "PostCode", ""),
            };
        }

        /// <summary>
        /// The returned list always starts with a synthetic "Main Project" entry priced at the
        /// project's SellPrice. If the query fails, that entry is still returned on its own.
        /// </summary>
        public List<V6Variation> GetVariations(V6Project project)
        {
            List<V6Variation> list = new List<V6Variation>()
            {
                new ()
                {
                    // The empty ID matches the empty variation string that GetProject passes to
                    // CheckQuoteQuery.
                    ID = "",
                    Description = "Main Project",
                    SellPrice = project.SellPrice
                }
            };

            var sql = V6QueryHelper.CheckVariationQuery(V6Variation.SQL, V6Variation.SQL, project.Number);

            try
            {
                var result = Query(sql, "items");
                // OfType<DataRow> turns the untyped DataRowCollection into a sequence that LINQ's
                // Select can map with DataRowToVariation.
                list.AddRange(result.Rows.OfType<DataRow>().Select(DataRowToVariation));
            }
            catch (Exception ex)
            {
                Logger.Send(LogType.Error, "", ex.Message + "\n" + sql);
            }

            return list;
        }

        private V6Variation DataRowToVariation(DataRow row)
        {
            return new V6Variation()
            {
                ID = GetString(row, "ID", ""),
                Description = GetString(row, "Description", ""),
                SellPrice = GetDouble(row, "SellPrice", 0.0)
            };
        }

        /// <summary>
        /// Filters elevations by the project number and the given variation ID. A query failure is
        /// logged and returns an empty list.
        /// </summary>
        public List<V6Elevation> GetElevations(V6Project project, string variationid)
        {
            var list = new List<V6Elevation>();
            
            var sql = V6QueryHelper.CheckQuoteQuery(V6Elevation.SQL, V6Elevation.SQL, project.Number, variationid);

            try
            {
                var result = Query(sql, "items");

                list.AddRange(result.Rows.OfType<DataRow>().Select(DataRowToElevation));
            }
            catch (Exception ex)
            {
                Logger.Send(LogType.Error, "", ex.Message + "\n" + sql);
            }
            return list;
        }
        
        /// <summary>
        /// The Quantity column is read as a double and cast to int, which truncates toward zero, so
        /// 2.7 becomes 2.
        /// </summary>
        private V6Elevation DataRowToElevation(DataRow row)
        {
            return new V6Elevation()
            {
                ID = GetInteger(row, "ID", 0),
                Description = GetString(row, "Description", ""),
                Quantity = (int)GetDouble(row, "Quantity", 0.0),
                Drawings = GetInteger(row, "Drawings", 0)
            };
        }

        /// <summary>
        /// Looks up drawings for a single quote item by wrapping the item number in a one-element
        /// array. It has three outcomes: the first row's drawings, null when no row matches, or an
        /// empty V6Drawings when the query throws.
        /// </summary>
        public V6Drawings GetDrawingSet(V6Project project, int itemnumber)
        {
            var sql = V6QueryHelper.CheckItemQuery(V6Drawings.SQL, V6Drawings.SQL, new[] { itemnumber });
            
            try
            {
                var result = Query(sql, "drawings");
                // The null-forgiving operator lets a null pass the non-nullable return type, so
                // callers must check for null even though the signature does not say so.
                return result.Rows.Count > 0 ? DataRowToDrawings(result.Rows[0]) : null!;
            }
            catch (Exception ex)
            {
                Logger.Send(LogType.Error, "", ex.Message + "\n" + sql);
            }

            return new V6Drawings();
        }
        
        private V6Drawings DataRowToDrawings(DataRow row)
        {
            return new V6Drawings()
            {
                BinaryData = GetBinary(row, "BinaryData")
            };
        }

        /// <summary>
        /// Builds the bill of materials for specific quote items. Each section runs its own query
        /// in turn, so a failing section comes back as an empty list while the others are still
        /// filled. Profiles uses the int[] overload, which selects the design profile SQL.
        /// </summary>
        public V6BOM GetBOM(V6Project project, int[] quoteitems)
        {
            return new V6BOM()
            {
                Styles = GetStyles(project, (q,f) => V6QueryHelper.CheckItemQuery(q, f, quoteitems)),
                Profiles = GetProfiles(project, quoteitems),
                Gaskets = GetGaskets(project, (q,f) => V6QueryHelper.CheckItemQuery(q, f, quoteitems)),
                Components = GetComponents(project, (q,f) => V6QueryHelper.CheckItemQuery(q, f, quoteitems)),
                Glass = GetGlass(project, (q,f) => V6QueryHelper.CheckItemQuery(q, f, quoteitems)),
                Labour = GetLabour(project, (q,f) => V6QueryHelper.CheckItemQuery(q, f, quoteitems))
            };
        }

        /// <summary>
        /// Builds the same six sections filtered by project number and variation. Profiles uses the
        /// string overload, which selects the bill-of-materials profile SQL.
        /// </summary>
        public V6BOM GetBOM(V6Project project, string variation, int[] elevations)
        {
            return new V6BOM()
            {
                Styles = GetStyles(project, (q,f) => V6QueryHelper.CheckQuoteQuery(q, f, project.Number, variation)),
                Profiles = GetProfiles(project, variation),
                Gaskets = GetGaskets(project, (q,f) => V6QueryHelper.CheckQuoteQuery(q, f, project.Number, variation)),
                Components = GetComponents(project, (q,f) => V6QueryHelper.CheckQuoteQuery(q, f, project.Number, variation)),
                Glass = GetGlass(project, (q,f) => V6QueryHelper.CheckQuoteQuery(q, f, project.Number, variation)),
                Labour = GetLabour(project, (q,f) => V6QueryHelper.CheckQuoteQuery(q, f, project.Number, variation))
            };
        }
        
        /// <summary>
        /// getSql receives the Settings query first and the type's built-in SQL second, and returns
        /// the final query text. The GetBOM lambdas plug in either item filtering or
        /// project-and-variation filtering.
        /// </summary>
        public List<V6Labour> GetLabour(V6Project project, Func<string, string, string> getSql)
        {
            var list = new List<V6Labour>();
            var sql = getSql(Settings.LabourSQL, V6Labour.SQL);
            
            try
            {
                var result = Query(sql, "labour");

                foreach (DataRow row in result.Rows)
                {
                    var V6Labour = DataRowToLabour(row);
                    list.Add(V6Labour);
                }

                return list;
            }
            catch (Exception ex)
            {
                Logger.Send(LogType.Error, "", ex.Message + "\n" + sql);
            }
            return list;
        }
        
        private V6Labour DataRowToLabour(DataRow row)
        {
            return new V6Labour()
            {
                Code = GetString(row, "Code", ""),
                Description = GetString(row, "Description", ""),
                Quantity = GetDouble(row, "Quantity", 0.0),
                Cost = GetDouble(row, "Cost", 0.0)
            };
        }

        /// <summary>
        /// Runs the same pattern as the other section getters, but passes V6Group.SQL in both
        /// slots, so no Settings override is used.
        /// </summary>
        public List<V6Group> GetGroups(V6Project project, Func<string, string, string> getSql)
        {
            var list = new List<V6Group>();
            var sql = getSql(V6Group.SQL, V6Group.SQL);
            
            try
            {
                var result = Query(sql, "group");
                foreach (DataRow row in result.Rows)
                {
                    var group = DataRowToGroup(row);
                    list.Add(group);
                }

            }
            catch (Exception ex)
            {
                Logger.Send(LogType.Error, "", ex.Message + "\n" + sql);
            }
            return list;
        }
        
        private V6Group DataRowToGroup(DataRow row)
        {
            return new V6Group()
            {
                Code = GetString(row, "Code", ""),
                Description = GetString(row, "Description", ""),
            };
        }

        /// <summary>
        /// Like GetGroups, this passes V6Style.SQL in both getSql slots, so styles never use a
        /// query from Settings.
        /// </summary>
        public List<V6Style> GetStyles(V6Project project, Func<string, string, string> getSql)
        {
            var list = new List<V6Style>();
            
            var sql = getSql(V6Style.SQL, V6Style.SQL);
            try
            {
                var result = Query(sql, "style");

                foreach (DataRow row in result.Rows)
                {
                    var style = DataRowToStyle(row);
                    list.Add(style);
                }
            }
            catch (Exception ex)
            {
                Logger.Send(LogType.Error, "", ex.Message + "\n" + sql);
            }
            return list;
        }
        
        private V6Style DataRowToStyle(DataRow row)
        {
            return new V6Style()
            {
                Code = GetString(row, "Code", ""),
                Description = GetString(row, "Description", ""),
                Cost = GetDouble(row, "Cost", 0.0),
            };
        }
        
        /// <summary>
        /// Combines Settings.BOMProfilesSQL with the built-in bill-of-materials query, filtered by
        /// project number and variation.
        /// </summary>
        public List<V6Profile> GetProfiles(V6Project project, string variation)
        {
            var list = new List<V6Profile>();
            
            var SQL = V6QueryHelper.CheckQuoteQuery(Settings.BOMProfilesSQL, V6Profile.BillOfMaterialsSQL, project.Number, variation);

            try
            {
                var result = Query(SQL, "profile");
                
                foreach (DataRow row in result.Rows)
                {
                    var profile = DataRowToProfile(row);
                    list.Add(profile);
                }

                return list;
            }
            catch (Exception ex)
            {
                Logger.Send(LogType.Error, "", ex.Message + "\n" + SQL);
            }
            return list;
        }
        
        /// <summary>
        /// Combines Settings.DesignProfilesSQL with the design query, filtered by quote item
        /// numbers instead of project and variation.
        /// </summary>
        public List<V6Profile> GetProfiles(V6Project project, int[] quoteitems)
        {
            var list = new List<V6Profile>();
            
            var SQL = V6QueryHelper.CheckItemQuery(Settings.DesignProfilesSQL, V6Profile.DesignSQL, quoteitems);
            
            try
            {
                var result = Query(SQL, "profile");
                
                foreach (DataRow row in result.Rows)
                {
                    var profile = DataRowToProfile(row);
                    list.Add(profile);
                }

                return list;
            }
            catch (Exception ex)
            {
                Logger.Send(LogType.Error, "", ex.Message + "\n" + SQL);
            }
            return list;
        }
        
        /// <summary>
        /// Length is scaled by ProfileMeasurement, so 100 with MILLIMETRES becomes 2540. Quantity
        /// is rounded up to a whole number, so 2.1 becomes 3, while Cost is left unscaled.
        /// </summary>
        private V6Profile DataRowToProfile(DataRow row)
        {
            return new V6Profile()
            {
                Code = GetString(row, "Code", ""),
                Description = GetString(row, "Description", ""),
                Length = GetDouble(row, "Length", 0.0) * GetScale(Settings.ProfileMeasurement),
                Quantity = Math.Ceiling(GetDouble(row, "Quantity", 0.0)),
                Cost = GetDouble(row, "Cost", 0.0),
                Finish = GetString(row, "Finish", "")
            };
        }

        /// <summary>
        /// Reads Settings.GasketSQL and V6Gasket.SQL through getSql. A failure is logged and
        /// returns the rows collected so far.
        /// </summary>
        public List<V6Gasket> GetGaskets(V6Project project, Func<string, string, string> getSql)
        {
            var list = new List<V6Gasket>();
            var sql = getSql(Settings.GasketSQL, V6Gasket.SQL);
            
            try
            {
                var result = Query(sql, "gasket");
                foreach (DataRow row in result.Rows)
                {
                    var V6Gasket = DataRowToGasket(row);
                    list.Add(V6Gasket);
                }

                return list;
            }
            catch (Exception ex)
            {
                Logger.Send(LogType.Error, "", ex.Message + "\n" + sql);
            }
            return list;
        }
        
        /// <summary>
        /// Quantity is multiplied and Cost divided by the same factor, so their product is
        /// unchanged. For example, 10 at 2.0 with MILLIMETRES becomes 254 at about 0.0787, still 20
        /// in total.
        /// </summary>
        private V6Gasket DataRowToGasket(DataRow row)
        {
            return new V6Gasket()
            {
                Code = GetString(row, "Code", ""),
                Description = GetString(row, "Description", ""),
                Quantity = GetDouble(row, "Quantity", 0.0) * GetScale(Settings.GasketMeasurement),
                Cost = GetDouble(row, "Cost", 0.0) / GetScale(Settings.GasketMeasurement)
            };
        }

        public List<V6Component> GetComponents(V6Project project, Func<string, string, string> getSql)
        {
            var list = new List<V6Component>();
            
            var sql = getSql(Settings.ComponentSQL, V6Component.SQL);
            
            try
            {
                var result = Query(sql, "sundries");

                foreach (DataRow row in result.Rows)
                {
                    var V6Component = DataRowToComponent(row);
                    list.Add(V6Component);
                }
            }
            catch (Exception ex)
            {
                Logger.Send(LogType.Error, "", ex.Message + "\n" + sql);
            }
            return list;
        }
        
        /// <summary>
        /// Unlike profiles, gaskets and glass, no component value is scaled by a measurement
        /// setting.
        /// </summary>
        private V6Component DataRowToComponent(DataRow row)
        {
            return new V6Component()
            {
                Code = GetString(row, "Code", ""),
                Description = GetString(row, "Description", ""),
                PackSize = GetDouble(row, "PackSize", 0.0),
                Quantity = GetDouble(row, "Quantity", 0.0),
                Cost = GetDouble(row, "Cost", 0.0)
            };
        }

        /// <summary>
        /// Uses the Settings.GlassSQL and V6Glass.SQL pair. Each row is converted by
        /// DataRowToGlass.
        /// </summary>
        public List<V6Glass> GetGlass(V6Project project, Func<string, string, string> getSql)
        {
            var list = new List<V6Glass>();
            
            var sql = getSql(Settings.GlassSQL, V6Glass.SQL);
            try
            {
                var result = Query(sql, "glass");

                foreach (DataRow row in result.Rows)
                {
                    list.Add(DataRowToGlass(row));
                }
            }
            catch (Exception ex)
            {
                Logger.Send(LogType.Error, "", ex.Message + "\n" + sql);
            }
            return list;
        }

        /// <summary>
        /// Height and Width are both scaled by GlassMeasurement, while Quantity and Cost stay as
        /// read. A 100 by 50 pane with MILLIMETRES becomes 2540 by 1270.
        /// </summary>
        private V6Glass DataRowToGlass(DataRow row)
        {
            return new V6Glass()
            {
                Code = GetString(row, "Code", ""),
                Description = GetString(row, "Description", ""),
                Treatment = GetString(row, "Treatment", ""),
                Height = GetDouble(row, "Height", 0.0) * GetScale(Settings.GlassMeasurement),
                Width = GetDouble(row, "Width", 0.0) * GetScale(Settings.GlassMeasurement),
                Location = GetString(row, "Location", ""),
                Quantity = GetDouble(row, "Quantity", 0.0),
                Cost = GetDouble(row, "Cost", 0.0)
            };
        }
        
        /// <summary>
        /// Returns the factor a raw length is multiplied by. With scale INCHES it is always 0.0254,
        /// so 100 becomes 2.54. Otherwise it is 25.4 when the passed scale is
        /// MILLIMETRES (100 becomes 2540), and 1.0 in every other case.
        /// </summary>
        private double GetScale(V6Measurement scale)
        {
            if (scale != V6Measurement.INCHES)
            {
                if (scale != V6Measurement.MILLIMETRES)
                    return 1.0;
                
                return 25.4;
            }
            return 0.0254;
        }
    }
}
