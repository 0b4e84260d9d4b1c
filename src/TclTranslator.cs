/*
 * Translates a restricted Tcl script into C source in which every variable is a double. Lex splits
 * text into tokens, and ParseScript and ParseCommand build statement records, recursing into
 * braced bodies. ValidateCalls then checks statement-level calls against the full procedure list,
 * and EmitStatements writes main plus one C function per proc. Procedures accumulate in the shared
 * _procedures list and _procedureNames set during parsing, so a bracket call or an in-body call
 * resolves only against procs declared earlier or the one being parsed. Both collections persist,
 * so with any proc declared, a second Translate call reports duplicate procedures.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using LanguageCore;

namespace TclCore;

internal sealed class TclTranslator
{
    private readonly string _source;
    /// <summary>
    /// Procedures in declaration order; this order drives prototype and definition output, and
    /// ParseBracket and ValidateCalls look callees up here by name.
    /// </summary>
    private readonly List<TclProcedure> _procedures = new();
    /// <summary>
    /// Names of declared procedures, added as each proc header is read and before its body is
    /// parsed; ParseCommand and ParseBracket consult it to tell calls from unsupported commands.
    /// </summary>
    private readonly HashSet<string> _procedureNames = new(StringComparer.Ordinal);

    public TclTranslator(string source) => _source = source;

    public string Translate()
    {
        // Parsing fills _procedures as a side effect; the program's Statements hold only the
        // non-proc top-level commands.
        var program = ParseScript(_source, topLevel: true);
        // Runs only after the whole script is parsed because a top-level call may name a proc
        // declared further down; unknown names and arity mismatches in statement calls are found
        // here.
        foreach (var procedure in _procedures) ValidateCalls(procedure.Body, procedure.Name);
        ValidateCalls(program.Statements, null);
        var output = new StringBuilder();
        output.AppendLine("void rb_console_write_text(const char *text);");
        output.AppendLine("void rb_console_write_number(double value);");
        output.AppendLine("void rb_console_newline(void);");
        output.AppendLine();
        // Prototypes for every proc come before any definition, so a body can call a proc whose
        // definition appears later in the output.
        foreach (var procedure in _procedures) output.Append("double tcl_proc_").Append(procedure.Name).Append('(').Append(ParameterList(procedure.Parameters)).AppendLine(");");
        if (_procedures.Count > 0) output.AppendLine();
        foreach (var procedure in _procedures)
        {
            output.Append("double tcl_proc_").Append(procedure.Name).Append('(').Append(ParameterList(procedure.Parameters)).AppendLine(")");
            output.AppendLine("{");
            // Each name assigned by set anywhere in the body becomes a zero-initialised local,
            // sorted ordinally for stable output; parameters are skipped because the signature
            // already declares them.
            foreach (var variable in CollectVariables(procedure.Body).Except(procedure.Parameters, StringComparer.Ordinal).Order(StringComparer.Ordinal)) output.Append("    double tcl_var_").Append(variable).AppendLine(" = 0.0;");
            EmitStatements(output, procedure.Body, 1);
            // Fallback result when the body ends without a return, so the function still yields a
            // double.
            output.AppendLine("    return 0.0;");
            output.AppendLine("}");
            output.AppendLine();
        }
        output.AppendLine("int main(void)");
        output.AppendLine("{");
        // main declares only variables set by top-level statements, since proc bodies are not part
        // of program.Statements.
        foreach (var variable in CollectVariables(program.Statements).Order(StringComparer.Ordinal)) output.Append("    double tcl_var_").Append(variable).AppendLine(" = 0.0;");
        EmitStatements(output, program.Statements, 1);
        output.AppendLine("    return 0;");
        output.AppendLine("}");
        return output.ToString();
    }

    private TclProgram ParseScript(string script, bool topLevel)
    {
        // Lex ends the list with an End token, which every loop below stops at, so tokens[i] stays
        // in range.
        var tokens = Lex(script);
        var i = 0;
        var statements = new List<TclStatement>();
        while (tokens[i].Kind != TclTokenKind.End)
        {
            while (tokens[i].Kind == TclTokenKind.Separator) i++;
            if (tokens[i].Kind == TclTokenKind.End) break;
            var command = tokens[i++];
            // A command must start with a bare word; a leading number, variable, string or group
            // is rejected.
            if (command.Kind != TclTokenKind.Word) Fail("Expected a Tcl command name.", command);
            var args = new List<TclToken>();
            while (tokens[i].Kind is not TclTokenKind.Separator and not TclTokenKind.End) args.Add(tokens[i++]);
            if (command.Text == "proc")
            {
                if (!topLevel) Fail("Procedures must be declared at top level; nested procedures/closures are not supported.", command);
                RequireCount(args, 3, command, "proc name {parameters} {body}");
                var name = SimpleName(args[0], "Expected procedure name.");
                if (!_procedureNames.Add(name)) Fail($"Duplicate procedure '{name}'.", args[0]);
                if (args[1].Kind != TclTokenKind.Group || args[2].Kind != TclTokenKind.Group) Fail("proc parameters and body must be braced.", args[1]);
                // The braced parameter text is lexed again and its separators dropped, so
                // parameters may span lines; each remaining token must be a plain identifier.
                var parameters = Lex(args[1].Text).Where(t => t.Kind is not TclTokenKind.End and not TclTokenKind.Separator).Select(t => SimpleName(t, "Expected parameter name.")).ToList();
                if (parameters.Distinct(StringComparer.Ordinal).Count() != parameters.Count) Fail("Duplicate procedure parameter.", args[1]);
                // A placeholder with the final name and parameters is stored before the body is
                // parsed, so a recursive [name ...] substitution inside the body finds the
                // procedure and its parameter count; the parsed body replaces it at the same index
                // afterwards.
                var placeholder = _procedures.Count;
                _procedures.Add(new TclProcedure(name, parameters, Array.Empty<TclStatement>()));
                var body = ParseScript(args[2].Text, topLevel: false);
                _procedures[placeholder] = new TclProcedure(name, parameters, body.Statements);
                continue;
            }
            statements.Add(ParseCommand(command, args, topLevel));
        }
        return new TclProgram(statements, _procedures);
    }

    private TclStatement ParseCommand(TclToken command, IReadOnlyList<TclToken> args, bool topLevel)
    {
        switch (command.Text)
        {
            case "set":
                RequireCount(args, 2, command, "set name value");
                var variable = SimpleName(args[0], "Expected variable name.");
                var assignedValue = ParseValue(args[1]);
                // The value is kept with its kind and rendered only at emission, so a quoted
                // string given to set is reported then.
                return new TclSet(variable, assignedValue.Value, assignedValue.Kind);
            case "puts":
                RequireCount(args, 1, command, "puts value");
                var outputValue = ParseValue(args[0]);
                return new TclPuts(outputValue.Value, outputValue.Kind);
            case "if":
                // Accepts two arguments, or four with a literal else word; three arguments pass
                // this check and fail on the else check below.
                if (args.Count is < 2 or > 4 || args[0].Kind != TclTokenKind.Group || args[1].Kind != TclTokenKind.Group) Fail("Expected if {condition} {body} with optional else {body}.", command);
                IReadOnlyList<TclStatement> elseBody = Array.Empty<TclStatement>();
                if (args.Count > 2)
                {
                    if (args.Count != 4 || args[2].Text != "else" || args[3].Kind != TclTokenKind.Group) Fail("Expected else {body}.", args[2]);
                    elseBody = ParseScript(args[3].Text, false).Statements;
                }
                // The condition is converted to C text now; both branch bodies are parsed with
                // topLevel false.
                return new TclIf(RenderExpression(args[0].Text, args[0]), ParseScript(args[1].Text, false).Statements, elseBody);
            case "while":
                RequireCount(args, 2, command, "while {condition} {body}");
                if (args[0].Kind != TclTokenKind.Group || args[1].Kind != TclTokenKind.Group) Fail("while condition and body must be braced.", command);
                return new TclWhile(RenderExpression(args[0].Text, args[0]), ParseScript(args[1].Text, false).Statements);
            case "return":
                if (args.Count > 1) Fail("return accepts at most one numeric value.", command);
                // No value becomes null, emitted later as return 0.0; a quoted string is rejected
                // by RenderValue.
                return new TclReturn(args.Count == 0 ? null : RenderValue(ParseValue(args[0]), args[0]));
            case "break" or "continue":
                RequireCount(args, 0, command, command.Text);
                // The keyword is emitted unchanged, so in C it applies to the innermost enclosing
                // while.
                return new TclFlow(command.Text);
            case "expr":
                // The break after Fail only satisfies the switch rules.
                Fail("expr is an expression command and must appear in brackets, for example [expr {$x + 1}].", command);
                break;
        }
        // Inside bodies only known procs are accepted; at top level any other word is taken as a
        // call and left for ValidateCalls, which allows a call before the proc's declaration.
        if (_procedureNames.Contains(command.Text) || (topLevel && command.Text.Length > 0))
        {
            // With strings, groups and brackets rejected here and bare words rejected by
            // ParseValue, each argument ends up as a number or a variable.
            if (args.Any(arg => arg.Kind is TclTokenKind.String or TclTokenKind.Group or TclTokenKind.Bracket)) Fail("Procedure-call arguments must be simple numeric values or variables.", command);
            return new TclCall(command.Text, args.Select(arg => RenderValue(ParseValue(arg), arg)).ToArray());
        }
        Fail($"Unsupported Tcl command '{command.Text}'.", command);
        // Never reached because Fail throws; it lets the method compile as returning on every
        // path.
        throw new InvalidOperationException();
    }

    private (string Value, TclValueKind Kind) ParseValue(TclToken token)
    {
        switch (token.Kind)
        {
            case TclTokenKind.Number:
                return (token.Text, TclValueKind.Number);
            case TclTokenKind.Variable:
                return (Sanitize(token.Text), TclValueKind.Variable);
            case TclTokenKind.String:
                // The text still carries its surrounding quotes; CString strips them at emission.
                return (token.Text, TclValueKind.String);
            case TclTokenKind.Bracket:
                // A Bracket token holds the text between [ and ], returned as C text of kind
                // Expression or Call.
                return ParseBracket(token);
            default:
                throw Diagnostic("Only numeric literals, variables, quoted puts strings, [expr {...}], and procedure results are supported as values.", token);
        }
    }

    private (string Value, TclValueKind Kind) ParseBracket(TclToken token)
    {
        var text = token.Text.Trim();
        // For [expr {$x + 1}] the trimmed text is expr {$x + 1}; the greedy group takes everything
        // up to the last closing brace, here $x + 1, which becomes tcl_var_x + 1.
        var expression = Regex.Match(text, @"^expr\s*\{(.*)\}$", RegexOptions.Singleline);
        if (expression.Success) return (RenderExpression(expression.Groups[1].Value, token), TclValueKind.Expression);
        var call = Regex.Match(text, @"^([A-Za-z_][A-Za-z0-9_]*)(?:\s+(.*))?$", RegexOptions.Singleline);
        // Only an already declared proc qualifies, which while its own body is parsed includes the
        // proc itself.
        if (call.Success && _procedureNames.Contains(call.Groups[1].Value))
        {
            // Arguments are split on spaces only, so a tab does not separate them; each piece is
            // converted by RenderExpression.
            var arguments = call.Groups[2].Success ? call.Groups[2].Value.Split(' ', StringSplitOptions.RemoveEmptyEntries) : Array.Empty<string>();
            var procedure = _procedures.First(item => item.Name == call.Groups[1].Value);
            if (arguments.Length != procedure.Parameters.Count) throw Diagnostic($"Procedure '{procedure.Name}' expects {procedure.Parameters.Count} argument(s).", token);
            // For [f $a 2] this yields tcl_proc_f(tcl_var_a, 2 ); C ignores the space before the
            // closing parenthesis.
            return ($"tcl_proc_{call.Groups[1].Value}({string.Join(", ", arguments.Select(argument => RenderExpression(argument, token)))} )", TclValueKind.Call);
        }
        throw Diagnostic("Only [expr {...}] or a direct [procedure arg ...] substitution is supported.", token);
    }

    /// <summary>
    /// Turns a parsed value into a C operand: numbers as written, variables with the tcl_var_
    /// prefix, expressions and calls as already converted; strings throw, which is why puts handles
    /// them before reaching here.
    /// </summary>
    private string RenderValue((string Value, TclValueKind Kind) value, TclToken token) => value.Kind switch
    {
        TclValueKind.Number => value.Value,
        TclValueKind.Variable => "tcl_var_" + value.Value,
        TclValueKind.Expression or TclValueKind.Call => value.Value,
        _ => throw Diagnostic("Strings are supported only as direct puts arguments.", token),
    };

    private string RenderExpression(string expression, TclToken origin)
    {
        // Variables are prefixed first, so a Tcl variable named or becomes tcl_var_or and the
        // word-operator passes leave it alone: the underscore before it is a word character, so \b
        // does not match.
        var converted = Regex.Replace(expression, @"\$([A-Za-z_][A-Za-z0-9_]*)", match => "tcl_var_" + match.Groups[1].Value);
        // Word operators match case-insensitively, so EQ also becomes ==.
        converted = Regex.Replace(converted, @"\beq\b", "==", RegexOptions.IgnoreCase);
        converted = Regex.Replace(converted, @"\bne\b", "!=", RegexOptions.IgnoreCase);
        converted = Regex.Replace(converted, @"\band\b", "&&", RegexOptions.IgnoreCase);
        converted = Regex.Replace(converted, @"\bor\b", "||", RegexOptions.IgnoreCase);
        converted = Regex.Replace(converted, @"\bnot\b", "!", RegexOptions.IgnoreCase);
        // The allow-list runs after conversion and admits only identifiers, numbers, arithmetic,
        // comparison and logical operators, parentheses, spaces and tabs; a newline, quote,
        // bracket or leftover $ fails.
        if (!Regex.IsMatch(converted, @"^[A-Za-z0-9_+\-*/%().<>=!&| \t]+$")) throw Diagnostic("Unsupported Tcl expression syntax.", origin);
        // Variables are double and C's % takes integers, so a variable or number on either side of it
        // is cast to long.
        return Regex.Replace(converted, @"(tcl_var_[A-Za-z0-9_]+|\d+(?:\.\d*)?)\s*%\s*(?=tcl_var_|\d)", "(long)$1 % (long)");
    }

    private void EmitStatements(StringBuilder output, IReadOnlyList<TclStatement> statements, int indent)
    {
        // Four spaces per nesting level; nested bodies recurse with indent + 1.
        var padding = new string(' ', indent * 4);
        foreach (var statement in statements)
        {
            switch (statement)
            {
                case TclSet set:
                    output.Append(padding).Append("tcl_var_").Append(set.Name).Append(" = ").Append(RenderValue((set.Value, set.Kind), new TclToken("", TclTokenKind.Word, 1, 1))).AppendLine(";");
                    break;
                // Literal strings go to the text writer; every puts form ends with a newline call.
                case TclPuts puts when puts.Kind == TclValueKind.String:
                    output.Append(padding).Append("rb_console_write_text(").Append(CString(puts.Value)).AppendLine(");");
                    output.Append(padding).AppendLine("rb_console_newline();");
                    break;
                case TclPuts puts:
                    output.Append(padding).Append("rb_console_write_number(").Append(RenderValue((puts.Value, puts.Kind), new TclToken("", TclTokenKind.Word, 1, 1))).AppendLine(");");
                    output.Append(padding).AppendLine("rb_console_newline();");
                    break;
                case TclIf branch:
                    output.Append(padding).Append("if (").Append(branch.Condition).AppendLine(")");
                    output.Append(padding).AppendLine("{");
                    EmitStatements(output, branch.Yes, indent + 1);
                    output.Append(padding).AppendLine("}");
                    // An empty or absent else body emits no else block.
                    if (branch.No.Count > 0)
                    {
                        output.Append(padding).AppendLine("else");
                        output.Append(padding).AppendLine("{");
                        EmitStatements(output, branch.No, indent + 1);
                        output.Append(padding).AppendLine("}");
                    }
                    break;
                case TclWhile loop:
                    output.Append(padding).Append("while (").Append(loop.Condition).AppendLine(")");
                    output.Append(padding).AppendLine("{");
                    EmitStatements(output, loop.Body, indent + 1);
                    output.Append(padding).AppendLine("}");
                    break;
                case TclReturn ret:
                    // A bare return yields 0.0; inside main the double converts to main's int
                    // result.
                    output.Append(padding).Append("return ").Append(ret.Value ?? "0.0").AppendLine(";");
                    break;
                case TclFlow flow:
                    output.Append(padding).Append(flow.Keyword).AppendLine(";");
                    break;
                case TclCall call:
                    // A statement-level call discards the returned double.
                    output.Append(padding).Append("tcl_proc_").Append(call.Name).Append('(').Append(string.Join(", ", call.Arguments)).AppendLine(");");
                    break;
            }
        }
    }

    /// <summary>
    /// Recurses through if branches and while bodies; bracket calls are checked in ParseBracket, so
    /// only statement-level TclCall nodes are examined here.
    /// </summary>
    private void ValidateCalls(IEnumerable<TclStatement> statements, string? procedure)
    {
        foreach (var statement in statements)
        {
            // These errors have no source position, so they are reported at line 1, column 1.
            if (statement is TclCall call)
            {
                var callee = _procedures.FirstOrDefault(p => p.Name == call.Name) ?? throw new LanguageSyntaxException(new LanguageDiagnostic($"Unknown procedure '{call.Name}'.", 1, 1, "Error"));
                if (callee.Parameters.Count != call.Arguments.Count) throw new LanguageSyntaxException(new LanguageDiagnostic($"Procedure '{callee.Name}' expects {callee.Parameters.Count} argument(s).", 1, 1, "Error"));
            }
            if (statement is TclIf branch) { ValidateCalls(branch.Yes, procedure); ValidateCalls(branch.No, procedure); }
            if (statement is TclWhile loop) ValidateCalls(loop.Body, procedure);
        }
    }

    /// <summary>
    /// Gathers names assigned by set, descending into if and while bodies; a name set in several
    /// places appears once, so C declares it once.
    /// </summary>
    private HashSet<string> CollectVariables(IEnumerable<TclStatement> statements)
    {
        var variables = new HashSet<string>(StringComparer.Ordinal);
        foreach (var statement in statements)
        {
            if (statement is TclSet set) variables.Add(set.Name);
            if (statement is TclIf branch) { variables.UnionWith(CollectVariables(branch.Yes)); variables.UnionWith(CollectVariables(branch.No)); }
            if (statement is TclWhile loop) variables.UnionWith(CollectVariables(loop.Body));
        }
        return variables;
    }

    private string ParameterList(IReadOnlyList<string> parameters)
    {
        // An empty list gives void, C's form for a function taking no arguments; for parameters a
        // b the result is double tcl_var_a, double tcl_var_b.
        return parameters.Count == 0 ? "void" : string.Join(", ", parameters.Select(name => "double tcl_var_" + name));
    }

    private static string Sanitize(string value) => value.TrimStart('$');

    private static string CString(string value)
    {
        // The token still includes its surrounding quotes, which are stripped here; backslashes
        // are doubled, so "a\n" prints a backslash followed by n instead of a newline, and a line
        // break inside the string becomes \n, since C string literals cannot span lines.
        var content = value[1..^1].Replace("\\", "\\\\", StringComparison.Ordinal).Replace("\"", "\\\"", StringComparison.Ordinal).Replace("\r", "\\r", StringComparison.Ordinal).Replace("\n", "\\n", StringComparison.Ordinal);
        return '"' + content + '"';
    }

    private string SimpleName(TclToken token, string message)
    {
        // Accepts only a Word token that is an ASCII identifier; 3 is a Number token and fails.
        if (token.Kind != TclTokenKind.Word || !Regex.IsMatch(token.Text, "^[A-Za-z_][A-Za-z0-9_]*$")) throw Diagnostic(message, token);
        return token.Text;
    }

    private void RequireCount(IReadOnlyList<TclToken> args, int count, TclToken command, string form)
    {
        if (args.Count != count) throw Diagnostic($"Expected {form}.", command);
    }

    private LanguageSyntaxException Diagnostic(string message, TclToken token)
    {
        return new LanguageSyntaxException(new LanguageDiagnostic(message, token.Line, token.Column, "Error"));
    }

    /// <summary>
    /// Always throws, but callers that must return still need a break or throw after it because the
    /// compiler cannot see that.
    /// </summary>
    private void Fail(string message, TclToken token)
    {
        throw Diagnostic(message, token);
    }

    /// <summary>
    /// Scans the text once, tracking 1-based line and column for diagnostics, and ends the list
    /// with one End token.
    /// </summary>
    private static List<TclToken> Lex(string source)
    {
        var tokens = new List<TclToken>();
        var index = 0;
        int line = 1, column = 1;

        while (index < source.Length)
        {
            var ch = source[index];
            // Newline, carriage return and semicolon each end a command and become a Separator
            // token with text ;.
            if (ch is '\n' or '\r' or ';')
            {
                var tokenLine = line;
                var tokenColumn = column;
                // A CRLF pair is consumed together so it yields one separator and one line
                // increment.
                if (ch == '\r' && index + 1 < source.Length && source[index + 1] == '\n') index++;
                index++;
                if (ch is '\n' or '\r') { line++; column = 1; }
                else column++;
                tokens.Add(new TclToken(";", TclTokenKind.Separator, tokenLine, tokenColumn));
                continue;
            }

            // Other whitespace only separates tokens.
            if (char.IsWhiteSpace(ch)) { index++; column++; continue; }
            // A # at the start of any token skips to the end of the line; the line break itself is
            // left to produce a separator.
            if (ch == '#')
            {
                while (index < source.Length && source[index] is not ('\n' or '\r')) { index++; column++; }
                continue;
            }

            var start = index; var startLine = line; var startColumn = column;
            if (ch is '{' or '[')
            {
                var close = ch == '{' ? '}' : ']';
                // Only the same bracket kind nests: inside braces, [ and ] are not counted, and no
                // escape or quote is recognised, so a } inside quotes still closes a level.
                var depth = 1;
                index++; column++;
                while (index < source.Length && depth > 0)
                {
                    var inner = source[index++];
                    if (inner == ch) depth++;
                    else if (inner == close) depth--;
                    if (inner == '\n') { line++; column = 1; } else column++;
                }
                if (depth != 0) throw new LanguageSyntaxException(new LanguageDiagnostic($"Unterminated '{ch}' group.", startLine, startColumn, "Error"));
                // The token text excludes the outer delimiters: {a b} gives a Group with text a b.
                tokens.Add(new TclToken(source[(start + 1)..(index - 1)], ch == '{' ? TclTokenKind.Group : TclTokenKind.Bracket, startLine, startColumn));
                continue;
            }

            if (ch == '"')
            {
                index++; column++;
                var closed = false;
                while (index < source.Length)
                {
                    var inner = source[index++]; column++;
                    // A backslash skips the next character, so an escaped quote does not end the
                    // string.
                    if (inner == '\\' && index < source.Length) { index++; column++; continue; }
                    if (inner == '"') { closed = true; break; }
                    if (inner == '\n') { line++; column = 1; }
                }
                if (!closed) throw new LanguageSyntaxException(new LanguageDiagnostic("Unterminated quoted string.", startLine, startColumn, "Error"));
                // Unlike groups, the String token keeps both quotes.
                tokens.Add(new TclToken(source[start..index], TclTokenKind.String, startLine, startColumn));
                continue;
            }

            if (ch == '$')
            {
                index++; column++;
                // The name runs over letters, digits and underscores; $x+1 gives Variable x, then
                // +1 as a separate Number token.
                while (index < source.Length && (char.IsLetterOrDigit(source[index]) || source[index] == '_')) { index++; column++; }
                if (index == start + 1) throw new LanguageSyntaxException(new LanguageDiagnostic("Expected variable name after '$'.", startLine, startColumn, "Error"));
                tokens.Add(new TclToken(source[(start + 1)..index], TclTokenKind.Variable, startLine, startColumn));
                continue;
            }

            // A bare word ends at whitespace, ;, { or [, so a{b splits into a and a group, while
            // quotes, $ and closing brackets stay inside the word.
            while (index < source.Length && !char.IsWhiteSpace(source[index]) && source[index] is not (';' or '{' or '[')) { index++; column++; }
            var text = source[start..index];
            // Words that parse as invariant-culture doubles, such as 42, -2.5 or 1e3, become
            // Number tokens; others, such as x1, stay Words.
            tokens.Add(new TclToken(text, double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out _) ? TclTokenKind.Number : TclTokenKind.Word, startLine, startColumn));
        }
        // The End token carries the final position and bounds every scan in ParseScript.
        tokens.Add(new TclToken("<end>", TclTokenKind.End, line, column));
        return tokens;
    }
}
