/*
 * Lists the part groups for mapping. SQL derives group names from article types and adds Glass,
 * and ValidateQuery checks its three columns.
 */
namespace PrivaTor.Integrations.Logikal
{
    using ObmeLor.Integration.Logikal;
    using System.Collections.Generic;

    public class LogikalGroup : LogikalItem, ILogikalGroup
    {
        /// <summary>
        /// Several article types share a group, so types 5 and 7 both become 'Gasket' with Code
        /// 'GASKET'; union and distinct leave one row per group. Parent is always empty here, so
        /// the groups form a flat list.
        /// </summary>
        public static string SQL = @"select distinct 
    upper([group]) as [Code], 
    [group] as [Description], 
    '' as [Parent] 
from (
    select case [ArticleType] when 1 then 'Profiles' when 2 then 'Profiles' when 5 then 'Gasket' when 7 then 'Gasket' when 8 then 'Components' when 16 then 'Components' when 18 then 'Components' when 30 then 'Fills' else '???' end as 'group' from articles 
    union 
    select case [ArticleType] when 1 then 'Profiles' when 2 then 'Profiles' when 5 then 'Gasket' when 7 then 'Gasket' when 8 then 'Components' when 16 then 'Components' when 18 then 'Components' when 30 then 'Fills' else '???' end as 'group' from profilebars 
    union
    select 'Glass' as 'group' from glass
)";

        public string Code { get; set; }
        public string Description { get; set; }
        public string Parent { get; set; }

        public override void ValidateQuery(string sql, List<string> errors)
        {
            ValidateField(sql, nameof(Code), errors);
            ValidateField(sql, nameof(Description), errors);
            ValidateField(sql, nameof(Parent), errors);
        }
    }
}
