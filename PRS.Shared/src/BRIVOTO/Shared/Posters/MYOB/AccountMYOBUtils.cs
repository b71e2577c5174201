/*
 * Resolves an MYOB general-ledger account's unique ID from its display code, and returns a Result
 * error instead of throwing when the account cannot be found.
 */
using System;
using System.Linq;
using ObmeLor.Core;
using ObmeLor.Poster.MYOB;

namespace PRS.Shared.Posters.MYOB;


public static class AccountMYOBUtils
{
    public static Result<Guid,Exception> GetAccount(MYOBConnectionData data, string glCode)
    {
        var uid = Guid.Empty;
        Exception? ex = null;
        // Looks up the account whose DisplayID equals glCode; if the lookup itself fails, its
        // exception is kept as the inner exception.
        if (!MYOBPosterUtils.GetUID<global::MYOB.AccountRight.SDK.Services.GeneralLedger.AccountService, global::MYOB.AccountRight.SDK.Contracts.Version2.GeneralLedger.Account>(data, 
                FilterBuilder.IsEqualTo<global::MYOB.AccountRight.SDK.Contracts.Version2.GeneralLedger.Account, string>(Filter<global::MYOB.AccountRight.SDK.Contracts.Version2.GeneralLedger.Account>.Where(x => x.DisplayID), glCode)).
                Get(out uid, out ex))
            return Result.Error(new Exception("Failed to find Account in MYOB with code " + glCode,ex));
        // A lookup that succeeds can still return an empty Guid, which is treated as not found.
        if (uid == Guid.Empty)
            return Result.Error(new Exception("Failed to find Account in MYOB with code " + glCode));
        return Result.Ok(uid);        
    }
}
