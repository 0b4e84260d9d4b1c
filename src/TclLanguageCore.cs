/*
 * Exposes a Tcl-to-C11 translator through the ILanguageCore contract. GenerateC hands each source
 * to a new TclCommandTranslator, the manual comes from an embedded UTF-8 resource, and static
 * arrays supply completion words and highlighting patterns. The records at the end describe tokens
 * and a statement tree in which TclIf and TclWhile nest statement lists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using LanguageCore;

namespace TclCore;

/// <summary>
/// LanguageCore plugin that translates a bounded Tcl string subset into C11.
/// </summary>
public sealed class TclLanguageCore : ILanguageCore
{
    public string Id => "tcl-procedural-c11";
    public string Name => "Tcl (bounded procedural string subset)";
    public IReadOnlyList<string> SourceExtensions => [".tcl"];
    public IReadOnlyList<string> CompletionWords => Words;
    public IReadOnlyList<SyntaxHighlightingRule> HighlightingRules => Rules;

    public string GenerateC(string source)
    {
        // A null source fails here, before any translator is built.
        ArgumentNullException.ThrowIfNull(source);
        // A fresh translator per call means no state carries over between translations.
        return new TclCommandTranslator(source).Translate();
    }

    /// <summary>
    /// Reads the whole embedded manual each call and fails with InvalidOperationException if the
    /// resource name is not found.
    /// </summary>
    public string GetManualMarkdown()
    {
        using Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("TclCore.Manual.md")
            ?? throw new InvalidOperationException("The Tcl language manual resource is missing.");
        using StreamReader reader = new(stream, Encoding.UTF8);
        return reader.ReadToEnd();
    }

    private static readonly string[] Words =
    [
        "set", "puts", "gets", "expr", "if", "elseif", "else", "while", "for",
        "foreach", "proc", "return", "break", "continue", "string"
    ];

    /// <summary>
    /// The function pattern uses a lookahead, so in "string [x]" the bracket is not highlighted,
    /// only the name and any spaces before it.
    /// </summary>
    private static readonly SyntaxHighlightingRule[] Rules =
    [
        new(@"\b(set|puts|gets|expr|if|elseif|else|while|for|foreach|proc|return|break|continue|string)\b", SyntaxTokenCategory.Keyword),
        new(@"\b[A-Za-z_][A-Za-z0-9_]*\s*(?=\[)", SyntaxTokenCategory.Function),
        new(@"\b\d+(?:\.\d*)?(?:[eE][+-]?\d+)?", SyntaxTokenCategory.Number),
        new("\"(?:\\\\.|[^\"\\\\])*\"", SyntaxTokenCategory.String),
        new("#.*$", SyntaxTokenCategory.Comment),
    ];
}

internal sealed record TclToken(string Text, TclTokenKind Kind, int Line, int Column);
internal abstract record TclStatement;
internal sealed record TclSet(string Name, string Value, TclValueKind Kind) : TclStatement;
internal sealed record TclPuts(string Value, TclValueKind Kind) : TclStatement;
/// <summary>
/// Yes holds the statements run when Condition holds and No the statements run otherwise.
/// </summary>
internal sealed record TclIf(string Condition, IReadOnlyList<TclStatement> Yes, IReadOnlyList<TclStatement> No) : TclStatement;
internal sealed record TclWhile(string Condition, IReadOnlyList<TclStatement> Body) : TclStatement;
internal sealed record TclReturn(string Value) : TclStatement;
internal sealed record TclFlow(string Keyword) : TclStatement;
internal sealed record TclCall(string Name, IReadOnlyList<string> Arguments) : TclStatement;
