/*
 * Event action that sends an email whose To, CC, BCC, Subject and Message are expression strings
 * evaluated against the event's data model. Each string property has a matching expression
 * property that caches a parsed CoreExpression and rebuilds it when the source string changes.
 * Execute gets the mailer from DbFactory, connects, evaluates each expression, turns recipient
 * results into address lists and sends the message. It returns null in every case.
 */
using ObmeLor.Core;
using System.Collections.Generic;
using System.Linq;
using ObmeLor.Mail;
using ObmeLor.Database;
using PRS.Shared.Events;
using System.Collections;
using System.Text.RegularExpressions;

namespace PRSStores.Events;

[Caption("Send Email")]
public partial class SendEmailEventAction<TEvent> : IStandardEventAction<TEvent>, IPolymorphicallySerialisable
    where TEvent : IEvent
{
    public string To { get; set; } = "";

    public string CC { get; set; } = "";

    public string BCC { get; set; } = "";

    public string Subject { get; set; } = "";

    public string Message { get; set; } = "";
    
    private CoreExpression? _toExpression;
    /// <summary>
    /// The cached expression is rebuilt lazily whenever To no longer equals its ExpressionString,
    /// so assigning To needs no explicit cache reset.
    /// </summary>
    public CoreExpression ToExpression
    {
        get
        {
            if (_toExpression == null || _toExpression.ExpressionString != To)
            {
                _toExpression = new CoreExpression(To);
            }
            return _toExpression;
        }
    }
    
    private CoreExpression? _ccExpression;
    public CoreExpression CCExpression
    {
        get
        {
            if (_ccExpression == null || _ccExpression.ExpressionString != CC)
            {
                _ccExpression = new CoreExpression(CC);
            }
            return _ccExpression;
        }
    }
    
    private CoreExpression? _bccExpression;
    public CoreExpression BCCExpression
    {
        get
        {
            if (_bccExpression == null || _bccExpression.ExpressionString != BCC)
            {
                _bccExpression = new CoreExpression(BCC);
            }
            return _bccExpression;
        }
    }

    private CoreExpression? _subjectExpression;
    /// <summary>
    /// Subject and Message are parsed with a string result type, unlike the recipient expressions,
    /// which may yield a list or a single string.
    /// </summary>
    public CoreExpression SubjectExpression
    {
        get
        {
            if (_subjectExpression == null || _subjectExpression.ExpressionString != Subject)
            {
                _subjectExpression = new CoreExpression(Subject, typeof(string));
            }
            return _subjectExpression;
        }
    }
    
    private CoreExpression? _messageExpression;
    public CoreExpression MessageExpression
    {
        get
        {
            if (_messageExpression == null || _messageExpression.ExpressionString != Message)
            {
                _messageExpression = new CoreExpression(Message, typeof(string));
            }
            return _messageExpression;
        }
    }

    /// <summary>
    /// Concatenates the variables of all five expressions without removing duplicates; reading it
    /// re-parses any expression whose string has changed.
    /// </summary>
    public IEnumerable<string> ReferencedVariables => 
        ToExpression.ReferencedVariables
            .Concat(CCExpression.ReferencedVariables)
            .Concat(BCCExpression.ReferencedVariables)
            .Concat(SubjectExpression.ReferencedVariables)
            .Concat(MessageExpression.ReferencedVariables);

    public string Description => "Create Email";

    public object? Execute(IEventDataModel dataModel)
    {
        var mailer = DbFactory.Mailer;

        // When there is no mailer or Connect returns false, nothing is sent and no error is
        // raised.
        if (mailer is not null && mailer.Connect())
        {
            var email = mailer.CreateMessage();
            
            email.To = ConvertAddressList(ToExpression.Evaluate(dataModel));
            email.CC = ConvertAddressList(CCExpression.Evaluate(dataModel));
            email.BCC = ConvertAddressList(BCCExpression.Evaluate(dataModel));
            // A null subject or body becomes an empty string.
            email.Subject = SubjectExpression.Evaluate<string>(dataModel) ?? "";
            email.Body = MessageExpression.Evaluate<string>(dataModel) ?? "";

            mailer.SendMessage(email);
        }

        return null;
    }
    
    private IEnumerable<string> ConvertAddressList(object? value) =>
        value switch
        {
            IEnumerable<string> enumerableString => enumerableString,
            IEnumerable enumerable when value is not string => enumerable.Cast<object>().Select(x => x.ToString()).OfType<string>().ToList(),
            _ => AddressListRegex().Matches(value?.ToString() ?? "").Select(x => x.Value)
        };
    
    [GeneratedRegex("[^\\s,;]+")]
    private static partial Regex AddressListRegex();
}
