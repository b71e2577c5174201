using System;
using System.Collections.Generic;
using System.Linq;

using ObmeLor.Core;

namespace PRSServer;

/// <summary>
/// Certificate service settings: the ACME directory, the names to certify and the account.
/// </summary>
public class CertificateEngineProperties : ServerProperties
{
    public override ServerType Type() => ServerType.Certificate;

    /// <summary>The ACME server's directory URL.</summary>
    [TextBoxEditor]
    [EditorSequence(1)]
    public string CaUrl { get; set; } = "";

    /// <summary>Comma-separated; the first is the certificate's subject.</summary>
    [TextBoxEditor]
    [EditorSequence(2)]
    public string DomainNames { get; set; } = "";

    /// <summary>Comma-separated addresses for the ACME account.</summary>
    [TextBoxEditor]
    [EditorSequence(3)]
    public string AccountContactEmails { get; set; } = "";

    [CheckBoxEditor]
    [EditorSequence(4)]
    public bool AcceptTermsOfService { get; set; }

    /// <summary>"rsa" or "ec".</summary>
    [TextBoxEditor]
    [EditorSequence(5)]
    public string CertificateKeyAlgor { get; set; } = "ec";

    /// <summary>Bits; blank takes 2048 for RSA and 256 for EC.</summary>
    [EditorSequence(6)]
    public int? CertificateKeySize { get; set; }

    /// <summary>Seconds.</summary>
    [IntegerEditor]
    [EditorSequence(7)]
    public int WaitForAuthorizations { get; set; } = 60;

    /// <summary>Seconds.</summary>
    [IntegerEditor]
    [EditorSequence(8)]
    public int WaitForCertificate { get; set; } = 30;

    public List<string> ParseDomainNames() =>
        DomainNames.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
}
