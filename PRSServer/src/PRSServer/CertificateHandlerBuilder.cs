/*
 * Builds a GenHTTP handler that wraps a new CertificateHandler in the added concerns and publishes
 * that handler through the supplied CertificateEngine's Handler property. CertPrivateKey only
 * carries a BouncyCastle key pair.
 */
using System.Collections.Generic;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;

using Selnoto.Classes;

using GenHTTP.Api.Content;
using GenHTTP.Engine;
using GenHTTP.Modules.IO;
using GenHTTP.Modules.Practices;

using ObmeLor.Core;

using PRSServices;
using PRSServer;

namespace PRSServer
{
    public class CertPrivateKey
    {
        public Org.BouncyCastle.Crypto.AsymmetricCipherKeyPair KeyPair { get; set; }
    }

    public class CertificateHandlerBuilder: IHandlerBuilder<CertificateHandlerBuilder>
    {
        public CertificateHandlerBuilder(CertificateEngine engine)
        {
            Engine = engine;
        }
        
        private CertificateEngine Engine { get; }
        
        private readonly System.Collections.Generic.List<IConcernBuilder> _Concerns = new System.Collections.Generic.List<IConcernBuilder>();
        /// <summary>
        /// Returns the builder so several Add calls can be chained before Build.
        /// </summary>
        public CertificateHandlerBuilder Add(IConcernBuilder concern)
        {
            _Concerns.Add(concern);
            return this;
        }
        
        public IHandler Build(IHandler parent)
        {
            // The factory makes the innermost handler inside the concern chain, and each Build
            // call overwrites Engine.Handler with the newest one.
            return GenHTTP.Api.Content.Concerns.Chain(parent, _Concerns, p =>
            {
                Engine.Handler = new CertificateHandler(p);
                return Engine.Handler;
            });
        }
    }
}
