/*
 * Sets up the User lookup: it adds UserID and Description to the base columns, keeps only users
 * whose Disabled flag is false, and sorts by UserID.
 */
namespace ObmeLor.Core
{
    public class UserLookups : EntityLookup<ObmeLor.Core.User>
    {
        public override Columns<User> DefineColumns()
        {
            return base.DefineColumns().Add(x => x.UserID).Add(x => x.Description);
        }

        public override Filter<User> DefineFilter()
        {
            return Filter<User>.Where(x => x.Disabled).IsEqualTo(false);
        }

        public override SortOrder<User> DefineSortOrder()
        {
            return new SortOrder<User>(x => x.UserID);
        }
    }
}
