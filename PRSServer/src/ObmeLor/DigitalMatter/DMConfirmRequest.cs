namespace ObmeLor.DigitalMatter;

/// <summary>
/// Sent by the device after its data, with no payload, asking the server to commit what it sent.
/// </summary>
public class DMConfirmRequest : DMMessage
{
}
