/*
 * Builds query providers for element types chosen at run time by constructing an RpcClient<T> over
 * the transport given to the constructor, so every provider made by one factory shares that
 * transport.
 */
using System;
using ObmeLor.Clients;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.Logging;
using ObmeLor.Mobile;
using ObmeLor.Rpc;
using ObmeLor.Rpc.Direct;
using ObmeLor.Wpf;
using PRSClasses;
using System.Windows;

namespace PrivaTor.Forms.Issues
{
    public partial class IssuesWindow
    {
        private partial class _Factory : IQueryProviderFactory
        {
            public _Factory(IRpcClientTransport transport)
            {
                Transport = transport;
            }

            public bool ExcludeCustomProperties { get; } = true;

            public IQueryProvider Create(Type T)
            {

                // Reflection is needed because T is known only at run time; the transport is the
                // sole constructor argument, so CreateInstance throws if RpcClient<T> has no
                // matching constructor.
                var item = (IQueryProvider)Activator.CreateInstance(typeof(RpcClient<>).MakeGenericType(T), Transport)!;
                // The property is get-only and initialized true, so every created provider
                // excludes custom properties.
                item.ExcludeCustomProperties = ExcludeCustomProperties;
                return item;
            }
        }
    }
}
