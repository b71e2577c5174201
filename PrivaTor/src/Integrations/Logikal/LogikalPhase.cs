/*
 * Holds a Logikal phase's ID and title. ID has no editor and Title a text box, and ValidateQuery
 * accepts any query.
 */
namespace PrivaTor.Integrations.Logikal
{
    using ObmeLor.Core;
    using ObmeLor.Integration.Quaravel;
    using ObmeLor.Integration.Logikal;
    using System.Collections.Generic;
    public class LogikalPhase : LogikalItem, ILogikalPhase
    {
        [NullEditor]
        public string ID { get; set; }
        
        [TextBoxEditor]
        public string Title { get; set; }
        
        public override void ValidateQuery(string sql, List<string> errors)
        {

        }
    }
}
