/*
 * Resolves a tax code's MYOB UID. A PostedReference that parses as a GUID is returned at once,
 * with no MYOB call. Otherwise it falls back to a lookup by the tax code's Code.
 */
using System;

using MYOB.AccountRight.SDK.Contracts.Version2.GeneralLedger;
using MYOB.AccountRight.SDK.Services.GeneralLedger;

using ObmeLor.Poster.MYOB;
using Selnoto.Classes;
using ObmeLor.Core;

namespace PRS.Shared.Posters.MYOB
{
    public static class PRSMYOBPosterUtils
    {
        public static Result<Guid, Exception> GetMYOBTaxCodeUID(this MYOBConnectionData data, ITaxCode code)
        {
            if (Guid.TryParse(code.PostedReference, out var uid))
                return Result.Ok(uid);

            return MYOBPosterUtils.GetMYOBTaxCodeUID(data, code.Code);
        }
    }
}
