/*
 * Global configuration settings object holding one flag for enabling custom proposal values.
 */
using Selnoto.Classes;
using ObmeLor.Core;
using ObmeLor.Configuration;

namespace PrivaTor
{
    public class QuoteContractsSettings : BaseObject, IGlobalConfigurationSettings
    {
        public bool EnableCustomProposalValues { get; set; }
    }
}
