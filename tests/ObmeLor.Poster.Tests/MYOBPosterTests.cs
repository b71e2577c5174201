using ObmeLor.Core;
using ObmeLor.Core.Postable;
using ObmeLor.Poster.MYOB;
using ObmeLor.Scripting;
using Xunit;

namespace ObmeLor.Poster.Tests;

/// <summary>
/// The smallest poster that reaches WrapScript; BeforePost and Process do nothing.
/// </summary>
public class CsvRowMYOBPoster : IMYOBPoster<CsvRow, MYOBPosterSettings>
{
    public ScriptDocument? Script { get; set; }
    public MYOBConnectionData ConnectionData { get; set; } = null!;
    public MYOBPosterSettings Settings { get; set; } = new();
    public MYOBGlobalPosterSettings? GlobalSettings { get; set; }
    public bool BeforePost(IDataModel<CsvRow> model) => true;
    public IPostResult<CsvRow> Process(IDataModel<CsvRow> model) => new PostResult<CsvRow>();
}

public class MYOBPosterTests
{
    [Fact]
    public void ScriptHookPassesFailsWithTheScriptsOwnErrorOrCancelsWhenMissing()
    {
        var poster = new CsvRowMYOBPoster();
        // Without a script, every hook passes.
        Assert.True(poster.WrapScript("ProcessLine", null, "good").Get(out _));

        poster.Script = new ScriptDocument(
            "public class Module { public void ProcessLine(object model, string line) { if (line == \"bad\") throw new System.Exception(\"Line refused\"); } }");
        // Result carries the compile errors as the failure message.
        Assert.True(poster.Script.Compile(), poster.Script.Result);

        Assert.True(poster.WrapScript("ProcessLine", null, "good").Get(out _));
        Assert.False(poster.WrapScript("ProcessLine", null, "bad").Get(out var refused));
        Assert.Equal("Line refused", refused.Message);
        // A hook the script lacks cancels the post rather than passing.
        Assert.False(poster.WrapScript("ProcessHeader", null).Get(out var missing));
        Assert.IsType<PostCancelledException>(missing);
    }

    [Fact]
    public void TickingNoCredentialsClearsTheStoredLogin()
    {
        var settings = new MYOBGlobalPosterSettings { CompanyFileUserID = "admin", CompanyFilePassword = "secret" };
        // This is set after the initializer, so both stored values are already there when they are
        // cleared to empty strings.
        settings.NoCredentials = true;
        Assert.Equal(("", ""), (settings.CompanyFileUserID, settings.CompanyFilePassword));
    }
}
