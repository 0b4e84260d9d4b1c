// Stand-in for the host program's plug-in contract (namespace LanguageCore), which can't be had
// here. It holds only the members that TclCore uses.
namespace LanguageCore;

/// <summary>The plug-in contract that the host calls for each language it offers.</summary>
public interface ILanguageCore
{
    string Id { get; }
    string Name { get; }
    IReadOnlyList<string> SourceExtensions { get; }
    IReadOnlyList<string> CompletionWords { get; }
    IReadOnlyList<SyntaxHighlightingRule> HighlightingRules { get; }
    string GenerateC(string source);
    string GetManualMarkdown();
}

public enum SyntaxTokenCategory { Keyword, Function, Number, String, Comment }

/// <summary>A regular expression that the editor applies to each line, and the colour class of its matches.</summary>
public sealed record SyntaxHighlightingRule(string Pattern, SyntaxTokenCategory Category);

public sealed record LanguageDiagnostic(string Message, int Line = 1, int Column = 1, string Severity = "Error");

public sealed class LanguageSyntaxException(LanguageDiagnostic diagnostic) : Exception(diagnostic.Message)
{
    public LanguageDiagnostic Diagnostic { get; } = diagnostic;
}
