/*
 * Defines a data model whose Name is always "Empty".
 */
namespace ObmeLor.Core
{
    public class EmptyDataModel : DataModel
    {
        public override string Name
        {
            get
            {
                return "Empty";
            }
        }
    }
}
