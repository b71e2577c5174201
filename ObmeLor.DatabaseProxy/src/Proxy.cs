/*
 * Builds SQL statements from dictionaries of column values and runs them on a remote query service
 * over HTTP, keeping the returned rows in Data. Assigning Server loads the URL and login from
 * configuration. A Create*SQL method then fills SQL, and Execute posts it with those credentials.
 * Subclasses supply SQLFormat, which writes each value as a literal in their dialect. Synchronise
 * chains these steps into an insert-or-update of one row.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Net;
using System.IO;
using ObmeLor.Core;

namespace ObmeLor.DatabaseProxy
{
    public abstract class Proxy
    {
        public Proxy()
        {
            Data = new List<List<object>>();
        }

        private string? server = null;
        public string? Server
        {
            get => server;
            // Setting the name also reloads URL, UserID and Password, so assign Server before
            // calling Execute.
            set => GetServerSettings(value);
        }
        public string? URL { get; private set; }
        public string? UserID { get; private set; }
        public string? Password { get; private set; }

        public string? SQL { get; set; }

        public List<List<object>> Data { get; }

        private void GetServerSettings(string? Name)
        {
            server = Name;
            URL = "";
            UserID = "";
            Password = "";
            
            // Configuration must already be set. The value stored under the server name in the
            // credentials section is split on commas, so "a,b,c" gives URL a, UserID b and
            // Password c, and any missing part stays empty.
            var serverSettings = ConfigurationManager.Configuration!.GetConfig("credentials", server!);

            var connection = serverSettings.Split(',');
            URL = connection.Length > 0 ? connection[0] : "";
            UserID = connection.Length > 1 ? connection[1] : "";
            Password = connection.Length > 2 ? connection[2] : "";
        }

        /// <summary>
        /// Values follow the dictionary's key order, which is the same order CreateInsertSQL uses
        /// for the column names, so columns and values line up.
        /// </summary>
        private List<string> BuildFieldValues(Dictionary<string, object> data)
        {
            List<string> fieldvalues = new List<string>();
            foreach (string key in data.Keys){
                fieldvalues.Add(SQLFormat(data[key]));
            }
            return fieldvalues;
        }

        public void CreateInsertSQL(string table, Dictionary<string, object> data)
        {
            List<string> fieldvalues = BuildFieldValues(data);
            SQL = string.Format("insert into {0} ({1}) values ({2})", table, string.Join(",", data.Keys), string.Join(",", fieldvalues));
        }

        public void CreateUpdateSQL(string table, Dictionary<string, object> data, Dictionary<string, object> criteria)
        {
            List<string> fieldvalues = new List<string>();

            foreach (string key in data.Keys)
            {
                fieldvalues.Add(string.Format("{0}={1}", key, SQLFormat(data[key])));
            }

            List<string> wherei = new List<string>();
            foreach (string key in criteria.Keys)
            {
                wherei.Add(string.Format("{0}={1}", key, SQLFormat(criteria[key])));
            }

            // Criteria are joined as where (a=1) and (b='x'). Every value goes through the
            // subclass's SQLFormat.
            SQL = string.Format("update {0} set {1} where ({2})", table, string.Join(", ", fieldvalues), 
                string.Join(") and (", wherei));
        }

        public void CreateSelectSQL(string table, List<string> fields, Dictionary<string, object>? criteria)
        {
            List<string> wherei = new List<string>();
            if (criteria != null)
            {
                foreach (string key in criteria.Keys)
                {
                    wherei.Add(string.Format("{0}={1}", key, SQLFormat(criteria[key])));
                }
            }
            else
            {
                // With no criteria, the condition 1=1 matches every row. Synchronise relies on
                // this to read max(seqfield)+1 across the whole table.
                wherei.Add("1=1");
            }

            SQL = string.Format("select {1} from {0} where ({2})", table, string.Join(", ", fields), string.Join(") and (", wherei));
        }

        public void CreateDeleteSQL(string table, Dictionary<string, object> criteria)
        {
            List<string> wherei = new List<string>();
            foreach (string key in criteria.Keys)
            {
                wherei.Add(string.Format("{0}={1}", key, SQLFormat(criteria[key])));
            }

            SQL = string.Format("delete from {0} where ({1})", table, string.Join(") and (", wherei));
        }

        public bool Execute()
        {
            // Data is cleared first, so a failed call leaves it empty rather than holding the
            // previous statement's rows.
            Data.Clear();

            string request = Serialization.Serialize(new Request
            {
                Credentials = {UserID=UserID!, Password=Password!},
                SQL = SQL!
            }, true);

            byte[] data = System.Text.Encoding.ASCII.GetBytes(request);

            WebRequest httprequest = WebRequest.Create(string.Format("http://{0}/query?format=json", URL));
            httprequest.ContentType = "application/json";
            httprequest.Method = "POST";
            httprequest.ContentLength = data.Length;
            Stream newStream = httprequest.GetRequestStream();
            newStream.Write(data, 0, data.Length);
            newStream.Close();

            WebResponse httpresponse = httprequest.GetResponse();

            using (Stream respStr = httpresponse.GetResponseStream())
            {
                string Output = new StreamReader(respStr, System.Text.Encoding.UTF8).ReadToEnd();
                Logger.Send(ObmeLor.Core.LogType.Error, "", Output);

                try
                {
                    Response response = Serialization.Deserialize<Response>(Output, true);
                    // Only a status of exactly OK fills Data and returns true. Any other status
                    // returns false, as does a reply that fails to deserialize, which is logged as
                    // Fatal.
                    if (response.Status.Equals("OK"))
                    {
                        Data.Clear();
                        Data.AddRange(response.Data);
                        return true;
                    }
                }
                catch (Exception e)
                {
                    Logger.Send(ObmeLor.Core.LogType.Fatal, "", $"{e.Message}\n{e.StackTrace}");
                }
                return false;
            }
        }

        /// <summary>
        /// Gives the empty value of a value's type: null stays null, strings give "", and other
        /// types give a new default instance, for example 0 for int or false for bool.
        /// </summary>
        private object? BlankValue(object? value)
        {
            if (value == null)
                return value;
            else if (value is string)
                return "";
            else
                return Activator.CreateInstance(value.GetType());
        }

        abstract protected string SQLFormat(object value);

        /// <summary>
        /// Inserts or updates one row so that it holds fields, and returns whether that final
        /// statement succeeded. criteria holds the row's old key values, and fields must contain
        /// each of those keys, possibly with new values. fallbackcriteria is an optional second way
        /// to find the row. seqfield, if given, numbers a newly inserted row.
        /// </summary>
        public bool Synchronise(string table, Dictionary<string, object> criteria, Dictionary<string, object>? fallbackcriteria, Dictionary<string, object> fields, string seqfield)
        {
            bool differs = false;
            bool blanks = false;
            bool fallback = false;

            Dictionary<string, object> crit = new Dictionary<string, object>();

            // blanks marks a key holding its type's empty value, such as id 0; in that case the
            // old key is never looked up. differs marks a key whose value changes. crit collects
            // the new key values.
            foreach (string key in criteria.Keys)
            {
                if (Equals(criteria[key], BlankValue(criteria[key])))
                    blanks = true;
                if (!fields[key].Equals(criteria[key]))
                    differs = true;

                crit[key] = fields[key];
            }

            this.CreateSelectSQL(table, fields.Keys.ToList(), crit);
            bool found = Execute() && Data.Count > 0;

            if (!found)
            {
                if (fallbackcriteria != null)
                {
                    this.CreateSelectSQL(table, fields.Keys.ToList(), fallbackcriteria);
                    found = Execute() && Data.Count > 0;
                    fallback = found;
                }
            }

            bool found2 = false;

            // Only a changed old key needs its own lookup; when nothing changes, the first result
            // is reused. Example: with criteria {id=5} and fields {id=7}, select where (id=7)
            // misses, select where (id=5) finds the row, and it is updated where (id=5) to id=7.
            if (!blanks)
            {
                if (differs)
                {
                    this.CreateSelectSQL(table, fields.Keys.ToList(), criteria);
                    found2 = Execute() && Data.Count > 0;
                }
                else
                {
                    found2 = found;
                }
            }

            if (!found)
            {
                if (!found2)
                {
                    if (!string.IsNullOrEmpty(seqfield))
                    {
                        // The next sequence number is max+1 over the whole table, and it is stored
                        // into fields before the insert.
                        this.CreateSelectSQL(table, new List<string> { "max(" + seqfield + ")+1" }, null);
                        if (Execute())
                        {
                            fields[seqfield] = Data.First()[0];
                        }
                    }

                    this.CreateInsertSQL(table, fields);
                }
                else
                {
                    // Here the row exists only under the old key, so it is updated there and moved
                    // to the new values.
                    this.CreateUpdateSQL(table, fields, fallback ? fallbackcriteria! : criteria);
                }
            }
            else
            {
                // The row exists either under the new key values or, when only that lookup
                // matched, under fallbackcriteria.
                this.CreateUpdateSQL(table, fields, fallback ? fallbackcriteria! : crit);
            }

            return Execute();
        }
    }
}
