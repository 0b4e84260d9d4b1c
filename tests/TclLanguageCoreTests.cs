/*
 * Drives TclLanguageCore through the ILanguageCore contract in the same way the console host does.
 * Scripts are turned into C, compiled through cc by ConsoleHost, and run with redirected stdin and
 * stdout. Each test then compares the exit code and output. The syntax-error tests check only the
 * thrown LanguageSyntaxException. The highlighting, completion and manual tests run nothing and
 * inspect the returned data directly.
 */
using System.Text.RegularExpressions;
using Example;
using LanguageCore;
using TclCore;

namespace TclCore.Tests;

/// <summary>Goes through TclLanguageCore as the host calls it, and runs the C it generates.</summary>
public class TclLanguageCoreTests
{
    private static readonly ILanguageCore Core = new TclLanguageCore();

    /// <summary>
    /// Compiles and runs a script with the given stdin and returns its exit code and stdout; stderr
    /// is not captured.
    /// </summary>
    private static (int ExitCode, string Output) Run(string script, string input = "")
    {
        var program = ConsoleHost.Compile(Core.GenerateC(script));
        try
        {
            using var process = ConsoleHost.Start(program, true);
            // Reading stdout starts before stdin is written, so a program that fills the output
            // pipe cannot stall while the test is still writing input.
            var output = process.StandardOutput.ReadToEndAsync();
            process.StandardInput.Write(input);
            // Closing stdin gives the program end-of-file, which gets relies on to return an empty
            // line.
            process.StandardInput.Close();
            // A hung program is killed after 20 seconds instead of blocking the test run.
            if (!process.WaitForExit(20_000)) { process.Kill(); throw new TimeoutException("the program did not end"); }
            return (process.ExitCode, output.Result);
        }
        finally { ConsoleHost.Delete(program); }
    }

    [Fact]
    public void TranslatesAndRunsAScript()
    {
        const string script = """
            proc fib {n} {
                if {$n < 2} { return $n }
                set a [fib [expr {$n - 1}]]
                set b [fib [expr {$n - 2}]]
                return [expr {$a + $b}]
            }
            puts [fib 10]
            set total 0
            for {set i 0} {$i < 10} {set i [expr {$i + 1}]} {
                if {$i == 2} { continue } elseif {$i > 5} { break } else { set total [expr {$total + $i}] }
            }
            puts stdout $total
            set n 3
            while {$n > 0} {
                puts -nonewline $n
                set n [expr {$n - 1}]
            }
            puts ""
            foreach word {
                alpha beta
                gamma
            } {
                if {$word eq "beta"} { continue }
                puts [string toupper $word]
            }
            puts [string length "hello"]
            puts [string range "hello" 1 3]
            puts [expr {7 / 2.0}]
            puts "n=$n, [string length $word] \$n"
            """;
        // fib 10 is 55; the for loop adds 0+1+3+4+5 = 13, skipping 2 and breaking at 6; the while
        // loop prints "321" with no newline until puts "" ends the line; $n is 0 and $word keeps
        // "gamma" after its loop, which gives length 5; \$n prints a literal $n.
        Assert.Equal((0, "55\n13\n321\nALPHA\nGAMMA\n5\nell\n3.5\nn=0, 5 $n\n"), Run(script));
    }

    [Fact]
    public void GetsReadsLinesFromStdinAndGivesEmptyAtEnd()
    {
        // Only two input lines exist, so the third gets reaches end of input and sets third to
        // empty, which gives length 0; plain gets and gets stdin read the same stream.
        var (exitCode, output) = Run("gets first\ngets stdin second\ngets third\nputs $second\nputs $first\nputs [string length $third]", "one\ntwo\n");
        Assert.Equal(0, exitCode);
        Assert.Equal("two\none\n0\n", output);
    }

    [Fact]
    public void BadScriptThrowsDiagnosticWithLineAndColumn()
    {
        var error = Assert.Throws<LanguageSyntaxException>(() => Core.GenerateC("set x 1\n  set y\n"));
        Assert.Equal("Expected set name value.", error.Message);
        Assert.Equal((2, 3), (error.Diagnostic.Line, error.Diagnostic.Column));
    }

    [Fact]
    public void RulesColourALineAndEveryCompletionWord()
    {
        var matches = Core.HighlightingRules.SelectMany(rule => Regex.Matches("puts \"hi\" 42 # note", rule.Pattern).Select(match => (rule.Category, match.Value))).ToList();
        Assert.Contains((SyntaxTokenCategory.Keyword, "puts"), matches);
        Assert.Contains((SyntaxTokenCategory.String, "\"hi\""), matches);
        Assert.Contains((SyntaxTokenCategory.Number, "42"), matches);
        Assert.Contains((SyntaxTokenCategory.Comment, "# note"), matches);
        var keyword = Core.HighlightingRules.Single(rule => rule.Category == SyntaxTokenCategory.Keyword).Pattern;
        // The first match of the keyword pattern must span the whole word, so every completion
        // word is coloured as a keyword in full.
        Assert.All(Core.CompletionWords, word => Assert.Equal(word, Regex.Match(word, keyword).Value));
    }

    [Fact]
    public void ManualNamesEveryAcceptedCommand()
    {
        var manual = Core.GetManualMarkdown();
        string[] commands = ["set", "puts", "gets", "expr", "if", "elseif", "else", "while", "for", "foreach", "proc", "return", "break", "continue",
            "string length", "string equal", "string compare", "string first", "string last", "string index", "string range",
            "string tolower", "string toupper", "string trim", "string trimleft", "string trimright"];
        // The \b boundaries stop "set" from counting inside a longer word such as "reset";
        // multi-word entries need the single space as written.
        Assert.All(commands, command => Assert.Matches($@"\b{command}\b", manual));
    }

    /// <summary>
    /// Each script is plain Tcl that lies outside the accepted subset, and only the message is
    /// compared; continue in for's start clause and break inside a proc body both count as outside
    /// a loop.
    /// </summary>
    [Theory]
    [InlineData("break", "break is valid only inside a loop.")]
    [InlineData("for {continue} {0} {} {}", "continue is valid only inside a loop.")]
    [InlineData("proc f {} { break }", "break is valid only inside a loop.")]
    [InlineData("return 1", "return is valid only inside a procedure.")]
    [InlineData("frobnicate 1", "Unsupported Tcl command 'frobnicate'.")]
    [InlineData("proc f {a} { return $a }\nf 1 2", "Procedure 'f' expects 1 argument(s).")]
    [InlineData("proc f {} {}\nproc f {} {}", "Duplicate procedure 'f'.")]
    [InlineData("puts [string index \"abc\"]", "string index expects a string and index.")]
    [InlineData("puts [expr {$a + foo}]", "Unsupported Tcl expression syntax.")]
    public void RefusesScriptsOutsideTheSubset(string script, string message) =>
        Assert.Equal(message, Assert.Throws<LanguageSyntaxException>(() => Core.GenerateC(script)).Message);

    [Fact]
    public void StringSubcommandsClampIndicesAndSearch()
    {
        const string script = """
            puts [string index "abc" -1]
            puts [string index "abc" 3]
            puts [string index "abc" 1]
            puts [string range "hello" -5 99]
            puts [string range "hello" 3 1]
            puts [string first "l" "hello"]
            puts [string last "l" "hello"]
            puts [string last "aa" "aaa"]
            puts [string first "z" "hello"]
            puts [string equal "a" "a"]
            puts [string length [string trim " x  "]]
            puts [string length [string trimleft " x  "]]
            puts [string length [string trimright " x  "]]
            puts [string length [string trim "   "]]
            puts [string length [string trimleft "   "]]
            puts [string length [string trimright "   "]]
            """;
        // Indexes -1 and 3 are out of range and print empty; range -5 99 clamps to "hello"; range
        // 3 1 is empty; "l" is found at 2 first and 3 last; "aa" is found last in "aaa" at 1, an
        // overlapping match; a missing "z" gives -1; " x  " trims to lengths 1, 3 and 2; all-space
        // strings trim to 0.
        Assert.Equal((0, "\n\nb\nhello\n\n2\n3\n1\n-1\n1\n1\n3\n2\n0\n0\n0\n"), Run(script));
    }

    [Fact]
    public void StringCompareGivesTheSignOfStrcmp()
    {
        var lines = Run("puts [string compare \"a\" \"b\"]\nputs [string compare \"b\" \"b\"]\nputs [string compare \"c\" \"b\"]").Output.Split('\n');
        // Only the sign is compared because strcmp does not fix its magnitude; lines[..3] drops
        // the empty piece after the final newline.
        Assert.Equal([-1, 0, 1], lines[..3].Select(line => Math.Sign(int.Parse(line))));
    }

    [Fact]
    public void ExpressionsTakeRemaindersAndWordOperators()
    {
        const string script = """
            set i 7
            set a 9
            set b 4
            puts [expr {$i % 2}]
            puts [expr {$a % $b}]
            puts [expr {17 % $b + 1}]
            if {$a > 5 and not ($b > 5)} { puts and }
            if {$a eq "9" or $b ne "4"} { puts eq }
            """;
        // 7 % 2 and 9 % 4 are both 1; 17 % 4 + 1 is 2, so % binds tighter than +; eq compares
        // text, so $a set to 9 equals "9".
        Assert.Equal((0, "1\n1\n2\nand\neq\n"), Run(script));
    }

    /// <summary>
    /// Runaway recursion and endless reassignment of a 40-character string must each stop with
    /// status 2, with the message expected on stdout, which is the only stream Run reads.
    /// </summary>
    [Theory]
    [InlineData("proc down {} { down }\ndown", "Tcl procedure stack limit exceeded\n")]
    [InlineData("set s \"1234567890123456789012345678901234567890\"\nwhile {1} { set s $s }", "Tcl string arena exhausted\n")]
    public void LimitsEndTheProgramWithStatusTwo(string script, string message) => Assert.Equal((2, message), Run(script));
}
