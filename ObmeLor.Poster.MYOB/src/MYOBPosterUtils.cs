/*
 * Wraps MYOB AccountRight SDK service calls so they return Result values instead of throwing.
 * Query builds a query string from an optional filter, top and skip; Save inserts or updates
 * depending on whether the entity has a UID; Get fetches one entity by ID. Each turns an
 * ApiCommunicationException into an exception whose message lists the API's errors through
 * FormatApiException. GetUID, the tax-code helpers and WrapScript build on these to look up IDs
 * and run optional script hooks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using ObmeLor.Core;
using ObmeLor.Core.Postable;
using MYOB.AccountRight.SDK;
using MYOB.AccountRight.SDK.Contracts.Version2;
using MYOB.AccountRight.SDK.Contracts.Version2.GeneralLedger;
using MYOB.AccountRight.SDK.Services;
using MYOB.AccountRight.SDK.Services.GeneralLedger;

namespace ObmeLor.Poster.MYOB;

public static partial class MYOBPosterUtils
{
    /// <summary>
    /// A named result type for paged queries, with Ok and Error factories and the element type
    /// fixed.
    /// </summary>
    public class QueryResult<T> : Result<PagedCollection<T>, Exception>
    {
        public QueryResult(PagedCollection<T> value) : base(value)
        {
        }

        public QueryResult(Exception error) : base(error)
        {
        }

        public static QueryResult<T> Ok(PagedCollection<T> collection)
        {
            return new QueryResult<T>(collection);
        }

        public static QueryResult<T> Error(Exception e)
        {
            return new QueryResult<T>(e);
        }
    }

    public class GetResult<T> : Result<T, Exception>
    {
        public GetResult(T value) : base(value)
        {
        }

        public GetResult(Exception error) : base(error)
        {
        }

        public static GetResult<T> Ok(T value)
        {
            return new GetResult<T>(value);
        }

        public static GetResult<T> Error(Exception e)
        {
            return new GetResult<T>(e);
        }
    }

    public static Result<PagedCollection<T>, Exception> Query<T>(this MutableService<T> service, MYOBConnectionData data, Filter<T>? filter, int? top = null, int? skip = null)
        where T : BaseEntity
    {
        // Parameters are joined with '&' and no leading '?'; with no filter, top or skip the
        // string is empty. For example, top 1 and skip 20 give "$top=1&$skip=20".
        var parameters = new List<string>();

        if (filter is not null)
        {
            // Only the filter text is escaped, because OData expressions contain spaces and
            // quotes; top and skip are plain integers.
            parameters.Add($"$filter={Uri.EscapeDataString(filter.AsOData())}");
        }

        if (top is not null)
        {
            parameters.Add($"$top={top}");
        }

        if (skip is not null)
        {
            parameters.Add($"$skip={skip}");
        }

        try
        {
            // CompanyFile is expected to have been bound by LoadConnectionData before any query
            // runs.
            var collection = service.GetRange(data.CompanyFile!, string.Join('&', parameters),
                                              data.CompanyFileCredentials);
            return QueryResult<T>.Ok(collection);
        }
        catch (ApiCommunicationException e)
        {
            return QueryResult<T>.Error(new Exception(FormatApiException(e), e));
        }
        catch (Exception e)
        {
            return QueryResult<T>.Error(e);
        }
    }

    public static Result<T, Exception> Save<T>(this MutableService<T> service, MYOBConnectionData data, T entity)
        where T : BaseEntity
    {
        try
        {
            // An entity with no UID has not been stored in MYOB yet, so it is inserted; otherwise
            // the existing record is updated. In both cases the returned entity becomes the Ok
            // value.
            if (entity.UID == Guid.Empty)
            {
                return Result.Ok(service.InsertEx(data.CompanyFile!, entity, data.CompanyFileCredentials));
            }
            else
            {
                return Result.Ok(service.UpdateEx(data.CompanyFile!, entity, data.CompanyFileCredentials));
            }
        }
        catch (ApiCommunicationException e)
        {
            return Result.Error<Exception>(new Exception(FormatApiException(e), e));
        }
        catch (Exception e)
        {
            return Result.Error<Exception>(e);
        }
    }

    public static GetResult<T> Get<T>(this MutableService<T> service, MYOBConnectionData data, Guid id)
        where T : BaseEntity
    {
        try
        {
            var obj =
                service.Get(data.CompanyFile, id, data.CompanyFileCredentials, null, null);
            return GetResult<T>.Ok(obj);
        }
        catch (ApiCommunicationException e)
        {
            return GetResult<T>.Error(new Exception(FormatApiException(e), e));
        }
        catch (Exception e)
        {
            return GetResult<T>.Error(e);
        }
    }

    public static Result<Guid, Exception> GetUID<TService, TEntity>(this MYOBConnectionData data, Filter<TEntity> filter)
        where TService: MutableService<TEntity>
        where TEntity: BaseEntity
    {
        // At most one match is requested. No match gives Ok(Guid.Empty) rather than an error, so
        // callers must test for Guid.Empty themselves.
        var result = CreateService<TService, TEntity>(data)
                          .Query(data, filter, top: 1);
        if (!result.Get(out var value, out var e))
            return Result.Error(e);
        
        if (value.Items.Length == 0)
            return Result.Ok(Guid.Empty);

        return Result.Ok(value.Items[0].UID);
    }

    /// <summary>
    /// Each API error becomes one line, "Name: Message (AdditionalDetails)", and two errors give
    /// two newline-separated lines; with no error entries the exception's own message is used.
    /// </summary>
    public static string FormatApiException(ApiCommunicationException e)
    {
        if (e.Errors is not null && e.Errors.Count > 0)
            return string.Join('\n', e.Errors.Select(x => $"{x.Name}: {x.Message} ({x.AdditionalDetails})"));
        else
            return e.Message;
    }
    
    /// <summary>
    /// Gets the ID of a tax code in MYOB using its code
    /// </summary>
    public static Result<Guid, Exception> GetMYOBTaxCodeUID(this MYOBConnectionData data, string code)
        => data.GetUID<TaxCodeService, TaxCode>(FilterBuilder.IsEqualTo<TaxCode,string>(Filter<TaxCode>.Where(x => x.Code), code));


    /// <summary>
    /// Gets the ID of a tax code in MYOB using its code as defined in the
    /// MYOBGlobalPosterSettings
    /// </summary>
    public static Result<Guid, Exception> GetDefaultTaxCode(MYOBConnectionData data, MYOBGlobalPosterSettings settings)
    {
        // A blank setting is a configuration fault, so it throws instead of returning an error
        // Result.
        if(settings.DefaultTaxCode.IsNullOrWhiteSpace())
            throw new MissingSettingException<MYOBGlobalPosterSettings>(x => x.DefaultTaxCode);
        if(data.GetMYOBTaxCodeUID(settings.DefaultTaxCode).Get(out var uid, out var uidException))
        {
            // A lookup that succeeded but matched nothing becomes an error that names the missing
            // code.
            if(uid == Guid.Empty)
                return Result.Error(new Exception("Failed to find TaxCode in MYOB with code '" + settings.DefaultTaxCode + "'"));
            else
                return Result.Ok(uid);
        }

        "".LogException(uidException, "Failed to find TaxCode in MYOB with code '" + settings.DefaultTaxCode + "'");
        // The lookup failure is logged and also returned, with the inner message added and the
        // original exception kept as the cause.
        return Result.Error(new Exception("Failed to find TaxCode in MYOB with code '" + settings.DefaultTaxCode + "': " + uidException.Message, uidException));
    }
    
    /// <summary>
    /// An overload that takes the connection and the global settings from the poster.
    /// </summary>
    public static Result<Guid, Exception> GetDefaultTaxCode<TPostable, TSettings>(this IMYOBPoster<TPostable, TSettings> poster)
        where TPostable : Entity, IPostable, IRemotable, IPersistent, new()
        where TSettings : MYOBPosterSettings 
        => GetDefaultTaxCode(poster.ConnectionData, poster.GlobalSettings);
    
    /// <summary>
    /// Calls a script method on the poster's script module if it exists, otherwise returns
    /// success.
    /// </summary>
    /// <returns>
    /// Ok if the script returned true; otherwise an error.
    /// </returns>
    public static Result<Exception> WrapScript<TPostable, TSettings>(this IMYOBPoster<TPostable, TSettings> poster, string methodname, params object?[] parameters)
        where TPostable : Entity, IPostable, IRemotable, IPersistent, new()
        where TSettings : MYOBPosterSettings
    {
        // With no script there is no hook to run, so every call counts as success.
        if (poster.Script is null)
            return Result.Ok();
        try
        {
            // A false return from the script counts as a cancellation. The throw is caught just
            // below, so callers get it as an error Result, not an exception.
            if (poster.Script.Execute("Module", methodname, parameters, false))
                return Result.Ok();
            else
                throw new PostCancelledException();
        }
        catch (TargetInvocationException e)
        {
            // A TargetInvocationException is unwrapped so the caller sees the error raised inside
            // the script method; without an inner exception the wrapper itself is returned.
            if (e.InnerException is not null)
                return Result.Error(e.InnerException);
            return Result.Error<Exception>(e);
        }
        catch (Exception e)
        {
            return Result.Error(e);
        }
    } 
}
