namespace ObmeLor.Mail
{
    /// <summary>
    /// Adds no members and only marks the type as a mail summary for the generic mailer.
    /// </summary>
    public class ExchangeMailSummary : ICoreMailSummary
    {
    }
}
