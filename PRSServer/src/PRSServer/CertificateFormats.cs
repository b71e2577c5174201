/*
 * Lists certificate archive and text encoding formats; PKCS12 is fixed at 3.
 */
namespace PRSServer;

public enum ArchiveFormat
{
    PKCS12 = 3
}

public enum EncodingFormat
{
    PRINT,
    PEM,
    DER
}
