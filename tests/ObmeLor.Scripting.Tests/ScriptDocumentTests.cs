using Xunit;

namespace ObmeLor.Scripting.Tests;

public class ScriptDocumentTests
{
    [Fact]
    public void ScriptCompilesRunsAndHandsBackItsProperties()
    {
        var script = new ScriptDocument("""
            public class Module
            {
                public int Count { get; set; }
                public bool Check(int step) { Count += step; return Count > 5; }
            }
            """);
        Assert.True(script.Compile(), script.Result);
        script.SetValue("Count", 1);
        // Count starts at 1 and the step adds 5; since 6 > 5, Check returns true.
        Assert.True(script.Execute("Module", "Check", [5]));
        Assert.Equal(6, script.GetValue("Count"));
    }

    [Fact]
    public void ScriptWithAnErrorReportsIt()
    {
        var script = new ScriptDocument("public class Module { public void Execute() { undefinedThing(); } }");
        Assert.False(script.Compile());
        Assert.Contains("undefinedThing", script.Result);
        // After a failed compile, Execute returns false instead of throwing.
        Assert.False(script.Execute());
    }
}
