// Stand-in for RoslynPad.Roslyn.Windows (RoslynPad's WPF Roslyn services, not served here). The
// programs load this assembly by name and hand it to ScriptDocument as a default reference; no
// script calls into it, so it holds no types.
