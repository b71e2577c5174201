/*
 * Holds one shared AcmeState instance and the string constants for ACME status values and
 * challenge type names, which are compared against protocol responses.
 */
using ObmeLor.Core;
using System.Security.Cryptography.X509Certificates;
using ACMESharp;
using ACMESharp.Protocol;
namespace PRSServer
{
    public class AcmeState
    {
        public static AcmeState Instance { get; } = new AcmeState();

        public const string PendingStatus = "pending";
        public const string ValidStatus = "valid";
        public const string ReadyStatus = "ready";
        public const string InvalidStatus = "invalid";

        public const string Http01ChallengeType = "http-01";
        public const string Dns01ChallengeType = "dns-01";
    }
}
