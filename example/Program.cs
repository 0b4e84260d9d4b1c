// One short console program doing the host's part: it loads TclLanguageCore through the
// LanguageCore contract, compiles the C that it generates with the console runtime, and runs it.
using System.Text.RegularExpressions;
using Example;
using LanguageCore;
using TclCore;

// Every mode below reads from this one instance, and only through the ILanguageCore contract.
ILanguageCore core = new TclLanguageCore();

// The list patterns match exact argument counts, so "--complete" with no prefix, or a file
// followed by an extra argument, falls to the usage message and exit code 1.
switch (args)
{
    case ["--manual"]:
        Console.Write(core.GetManualMarkdown());
        return 0;
    case ["--complete", var prefix]:
        // The ordinal comparison is case-sensitive, so "P" does not match "puts", and an empty
        // prefix lists every completion word.
        foreach (var word in core.CompletionWords.Where(word => word.StartsWith(prefix, StringComparison.Ordinal))) Console.WriteLine(word);
        return 0;
    case ["--highlight", var file]:
        var lines = Load(file).Split('\n');
        for (var line = 0; line < lines.Length; line++)
            foreach (var rule in core.HighlightingRules)
                foreach (Match match in Regex.Matches(lines[line].TrimEnd('\r'), rule.Pattern))
                    Console.WriteLine($"{line + 1}:{match.Index + 1} {rule.Category} {match.Value}");
        return 0;
    case ["--c", var file]:
        if (!Translate(file, out var c)) return 1;
        Console.Write(c);
        return 0;
    // The guard keeps an unknown option such as "--help" from being read as a file name.
    case [var file] when !file.StartsWith("--"):
        if (!Translate(file, out var generated)) return 1;
        string program;
        try { program = ConsoleHost.Compile(generated); }
        catch (InvalidOperationException error) { Console.Error.Write(error.Message); return 1; }
        // When Compile throws, it has already removed its folder, so the Delete in the finally
        // block is needed only once a program exists; the child's exit code becomes this program's
        // exit code.
        try
        {
            using var process = ConsoleHost.Start(program, false);
            process.WaitForExit();
            return process.ExitCode;
        }
        finally { ConsoleHost.Delete(program); }
    default:
        Console.Error.WriteLine("usage: example FILE.tcl | --c FILE | --manual | --highlight FILE | --complete PREFIX");
        return 1;
}

// The host opens only files whose extension the language core names.
string Load(string file)
{
    // Path.GetExtension includes the dot, as in ".tcl", and Contains compares exactly, so the case
    // must match too; Environment.Exit ends the process here instead of returning to the caller.
    if (!core.SourceExtensions.Contains(Path.GetExtension(file)))
    {
        Console.Error.WriteLine($"{file}: not a {core.Name} file ({string.Join(", ", core.SourceExtensions)})");
        Environment.Exit(1);
    }
    return File.ReadAllText(file);
}

bool Translate(string file, out string c)
{
    try
    {
        c = core.GenerateC(Load(file));
        return true;
    }
    catch (LanguageSyntaxException error)
    {
        Console.Error.WriteLine($"{file}:{error.Diagnostic.Line}:{error.Diagnostic.Column}: {error.Message}");
        // An out parameter must be assigned on every path, even when the result is discarded.
        c = "";
        return false;
    }
}
