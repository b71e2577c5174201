using System;
using MYOB.AccountRight.SDK.Contracts.Version2;
using MYOB.AccountRight.SDK.Services;

namespace ObmeLor.Poster.MYOB;

public static partial class MYOBPosterUtils
{
    /// <summary>
    /// Creates a service of type TService on the connection's configuration and sign-in tokens.
    /// </summary>
    public static TService CreateService<TService, TEntity>(MYOBConnectionData data)
        where TService : MutableService<TEntity>
        where TEntity : BaseEntity
        => (TService)Activator.CreateInstance(typeof(TService), data.Configuration, null, data.AuthKey)!;
}
