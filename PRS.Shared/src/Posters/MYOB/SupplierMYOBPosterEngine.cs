/*
 * Pulls suppliers from MYOB: connection data is loaded first, then the poster performs the pull
 * and its result is returned.
 */
using Selnoto.Classes;

using ObmeLor.Core;
using ObmeLor.Poster.MYOB;

namespace PRS.Shared.Posters.MYOB
{
    public class SupplierMYOBPosterEngine<T> : MYOBPosterEngine<Supplier, SupplierMYOBPoster, SupplierMYOBPosterSettings>, IPullerEngine<Supplier, SupplierMYOBPoster>
    {

        public IPullResult<Supplier> DoPull()
        {
            LoadConnectionData();
            return Poster.Pull();
        }

        
    }
}
