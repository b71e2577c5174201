using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.Wpf;
using PrivaTor;
using System;
using System.Windows;
using ObmeLor.Rpc;

namespace PrivaTor.Forms.Issues
{
    public partial class IssuesWindow : Window
    {
        /// <summary>
        /// Opens the support tickets. They are kept by the maker's support desk, a host this
        /// program does not reach (as MainWindow.CheckSupportTicketStatus), so this plain stand-in
        /// says so instead of opening the tickets.
        /// </summary>
        public static void Execute()
        {
            MessageWindow.ShowMessage("The support desk cannot be reached from this installation.", "Issues");
        }

        /// <summary>
        /// Builds an RPC query provider for any entity type, all sharing the one transport passed
        /// in.
        /// </summary>
        private partial class _Factory : IQueryProviderFactory
        {
            private readonly IRpcClientTransport Transport;

            public _Factory(IRpcClientTransport transport)
            {
                Transport = transport;
            }

            /// <summary>
            /// Always true, and copied onto every provider this factory creates.
            /// </summary>
            public bool ExcludeCustomProperties => true;

            public ObmeLor.Core.IQueryProvider Create(Type T)
            {
                // MakeGenericType builds RpcClient<T> at runtime. CreateInstance throws if there
                // is no constructor taking the transport, and the later casts throw if the client
                // does not implement IQueryProvider.
                var client = (IClient)Activator.CreateInstance(typeof(RpcClient<>).MakeGenericType(T), Transport)!;
                ((ObmeLor.Core.IQueryProvider)client).ExcludeCustomProperties = ExcludeCustomProperties;
                return (ObmeLor.Core.IQueryProvider)client;
            }
        }
    }
}
