/*
 * A hierarchy of exceptions for posting and pulling, with BasePosterException at the root. It has
 * branches for missing settings, post failures and pull failures. Catching BasePosterException
 * catches all of them, while PostException and PullException each catch one branch. Several of
 * these types fix their message in the constructor and carry the type or setting involved as
 * properties.
 */
using System;

namespace ObmeLor.Core.Postable;

public class BasePosterException: Exception
{
    public BasePosterException()
    {
    }
    
    public BasePosterException(String message): base(message)
    {
    }
}

public class MissingSettingException: BasePosterException
{
    public Type SettingsType { get; }
    public String Setting { get; set; }

    /// <summary>
    /// The message always reads "Missing setting" plus the name passed here. Setting has a public
    /// setter, so it can change later without the message changing.
    /// </summary>
    public MissingSettingException(Type settingsType, String setting) : base($"Missing setting '{setting}'")
    {
        SettingsType = settingsType;
        Setting = setting;
    }
}

public class MissingSettingException<T>: MissingSettingException
{
    /// <summary>
    /// Builds the setting name by passing the lambda to CoreUtils.GetFullPropertyName with "." as
    /// the separator, and passes typeof(T) as the settings type.
    /// </summary>
    public MissingSettingException(System.Linq.Expressions.Expression<Func<T, Object>> setting): base(typeof(T), CoreUtils.GetFullPropertyName(setting, "."))
    {
    }
}

public class MissingSettingsException: BasePosterException
{
    public Type PostableType { get; }

    public MissingSettingsException(Type postableType): base($"No PostableSettings for ${postableType}")
    {
        PostableType = postableType;
    }
}

#region Post Exceptions

public class PostException : BasePosterException
{
    public PostException()
    {
    }

    public PostException(string message) : base(message)
    {
    }
}

public class EmptyPostException : PostException
{
    /// <summary>
    /// Has no message constructor, so Message is the default Exception text.
    /// </summary>
    public EmptyPostException()
    {
    }
}

public class PostFailedMessageException : PostException
{
    public PostFailedMessageException(string message) : base(message)
    {
    }
}

public class RepostedException : PostException
{
    /// <summary>
    /// The message is fixed, and no constructor takes custom text.
    /// </summary>
    public RepostedException() : base("Cannot process an item twice.")
    {
    }
}

public class PostCancelledException : PostException
{
    public PostCancelledException() : base("Processing cancelled")
    {
    }
}

#endregion

#region Pull Exceptions

public class PullException: BasePosterException
{
    public PullException()
    {
    }

    public PullException(string message) : base(message)
    {
    }
}

public class PullCancelledException : PullException
{
    public PullCancelledException() : base("Import cancelled")
    {
    }
}

public class PullFailedMessageException : PullException
{
    public PullFailedMessageException(string message) : base(message)
    {
    }
}

public class InvalidPullerException : PullException
{
    public Type? PostableType { get; set; }

    public Type? PosterType { get; set; }
    
    public InvalidPullerException(Type postableType) : base($"Cannot import {postableType.Name}")
    {
        PostableType = postableType;
        PosterType = null;
    }
    
    /// <summary>
    /// Uses the poster type's caption from CoreUtils.GetCaptionOrNull when that returns one, and
    /// otherwise uses the type's Name.
    /// </summary>
    public InvalidPullerException(Type postableType, Type posterType) : base($"Cannot import {postableType.Name} with {CoreUtils.GetCaptionOrNull(posterType, true) ?? posterType.Name}")
    {
        PostableType = postableType;
        PosterType = posterType;
    }
}


#endregion
