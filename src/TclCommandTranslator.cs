/*
 * Translates a small Tcl subset into one self-contained C program. TclLexer splits text into
 * tokens, and ParseScript and ParseCommand turn them into statement records while checking
 * argument shapes and registering every variable name. EmitStatements then walks those records and
 * writes C. Procedures may only be declared at top level and become static C functions, while
 * top-level statements go into main. Each variable name gets one dense slot number shared by all
 * procedures, and the emitted runtime keeps a stack of frames that each hold every slot, with
 * string values copied into a fixed bump arena. Parsing must finish before emitting, because the
 * slot count is written into the runtime header.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using LanguageCore;

namespace TclCore;

/// <summary>A static-storage TCL subset, procedure, and control-flow frontend.</summary>
internal sealed class TclCommandTranslator
{
    /// <summary>
    /// Depth of the emitted frame stack. main takes one frame, so at most 255 procedure calls can
    /// be active at once before tcl_frame_push fails.
    /// </summary>
    private const int StackCapacity = 256;
    /// <summary>
    /// Bytes in the emitted string arena. Every stored value, terminator included, is carved from
    /// it, and nothing in the runtime lowers tcl_arena_used, so this bounds all text a run
    /// produces.
    /// </summary>
    private const int ArenaCapacity = 64 * 1024;
    /// <summary>
    /// Size of the line buffer handed to rb_console_read_line for each gets, terminator included.
    /// </summary>
    private const int InputCapacity = 4096;
    private readonly string _source;
    /// <summary>
    /// Declared procedures in source order. A procedure is added before its body is parsed, so the
    /// body can call itself.
    /// </summary>
    private readonly List<TclProcedureNode> _procedures = new();
    /// <summary>
    /// Names checked by ParseCommand and BracketValue at parse time. A call is accepted only if its
    /// proc came earlier in the source or the call sits in that procedure's own body.
    /// </summary>
    private readonly HashSet<string> _procedureNames = new(StringComparer.Ordinal);
    /// <summary>
    /// Every variable name seen anywhere, in procedures and at top level. The ordinal sort fixes
    /// the order in which Translate numbers names that have no slot yet.
    /// </summary>
    private readonly SortedSet<string> _variables = new(StringComparer.Ordinal);
    /// <summary>
    /// Maps a name to its slot index, numbered from zero in first-request order. The count becomes
    /// TCL_VARIABLE_COUNT, so one slot per name serves every frame.
    /// </summary>
    private readonly Dictionary<string,int> _variableIds = new(StringComparer.Ordinal);

    public TclCommandTranslator(string source) => _source = source;

    /// <summary>
    /// Runs the phases in order: parse (which also fills procedures and names), validate loop
    /// keywords, number the remaining variables, then write the runtime, prototypes, procedure
    /// bodies and main. Syntax errors are thrown as LanguageSyntaxException, including a return
    /// outside a procedure, which is only found while emitting.
    /// </summary>
    public string Translate()
    {
        // Top-level parsing leaves proc commands out of the returned statements and records them
        // in _procedures instead.
        var root = ParseScript(_source,true);
        // Each body is validated from loop depth zero, so a break or continue must sit inside a
        // loop of its own procedure. A C break cannot leave a function.
        foreach(var procedure in _procedures) ValidateCalls(procedure.Body);
        ValidateCalls(root.Statements);
        // All slots must exist before EmitRuntime writes TCL_VARIABLE_COUNT. The snapshot keeps
        // the loop off the set that VariableId also adds to. Example: a script of only set b 1 and
        // set a 2 gets a in slot 0 and b in slot 1, by sorted order.
        foreach(var variable in _variables.ToList()) VariableId(variable);
        var output = new StringBuilder();
        EmitRuntime(output);
        // Prototypes come first, so any procedure body or main can call any procedure whatever the
        // order of the definitions.
        foreach(var procedure in _procedures) output.Append("static const char *tcl_proc_").Append(procedure.Name).Append('(').Append(ParameterList(procedure)).AppendLine(");");
        if(_procedures.Count > 0) output.AppendLine();
        foreach(var procedure in _procedures)
        {
            output.Append("static const char *tcl_proc_").Append(procedure.Name).Append('(').Append(ParameterList(procedure)).AppendLine(")");
            output.AppendLine("{");
            // Each call opens a fresh frame with every slot empty, so procedure variables never
            // see the caller's values. A full stack ends the program in tcl_fail.
            output.AppendLine("    if (!tcl_frame_push()) return \"\";");
            for(var index = 0; index < procedure.Parameters.Count; index++)
                output.Append("    tcl_frame_set(").Append(VariableId(procedure.Parameters[index])).Append(", tcl_arg_").Append(index).AppendLine(");");
            // This stays empty unless a return assigns it, so running off the end of a body yields
            // an empty string.
            output.AppendLine("    const char *tcl_return_value = \"\";");
            EmitStatements(output,procedure.Body,1,null,true);
            // Every return jumps to this label, so the frame is popped on each exit path.
            output.AppendLine("tcl_proc_done:");
            output.AppendLine("    tcl_frame_pop();");
            output.AppendLine("    return tcl_return_value;");
            output.AppendLine("}");
            output.AppendLine();
        }
        output.AppendLine("int main(void)");
        output.AppendLine("{");
        // main holds the first frame, where top-level variables live. Its failure status 2 matches
        // the status tcl_fail exits with.
        output.AppendLine("    if (!tcl_frame_push()) return 2;");
        EmitStatements(output,root.Statements,1,null,false);
        output.AppendLine("    tcl_frame_pop();");
        output.AppendLine("    return 0;");
        output.AppendLine("}");
        return output.ToString();
    }

    /// <summary>
    /// Writes the fixed C support code. The three rb_console functions are only declared, not
    /// defined, in the output. This must run after every slot is numbered, since TCL_VARIABLE_COUNT
    /// is read from _variableIds.
    /// </summary>
    private void EmitRuntime(StringBuilder output)
    {
        output.AppendLine("#include <ctype.h>");
        output.AppendLine("#include <errno.h>");
        output.AppendLine("#include <stddef.h>");
        output.AppendLine("#include <stdio.h>");
        output.AppendLine("#include <stdlib.h>");
        output.AppendLine("#include <string.h>");
        output.AppendLine();
        output.AppendLine("static void rb_console_write_text(const char *text);");
        output.AppendLine("static void rb_console_newline(void);");
        output.AppendLine("static int rb_console_read_line(char *buffer, size_t capacity);");
        output.AppendLine();
        output.Append("#define TCL_STACK_CAPACITY ").Append(StackCapacity).AppendLine();
        output.Append("#define TCL_ARENA_CAPACITY ").Append(ArenaCapacity).AppendLine();
        output.Append("#define TCL_INPUT_CAPACITY ").Append(InputCapacity).AppendLine();
        // Math.Max keeps the array dimension at least 1, since C allows no zero-length array. A
        // script without variables still gets one unused slot.
        output.Append("#define TCL_VARIABLE_COUNT ").Append(Math.Max(1,_variableIds.Count)).AppendLine();
        // Row d is the frame at depth d+1. Each row holds a pointer for every slot number, whether
        // or not the running procedure uses it.
        output.AppendLine("static const char *tcl_frames[TCL_STACK_CAPACITY][TCL_VARIABLE_COUNT];");
        output.AppendLine("static size_t tcl_frame_depth;");
        output.AppendLine("static char tcl_arena[TCL_ARENA_CAPACITY];");
        output.AppendLine("static size_t tcl_arena_used;");
        // Prints the message and exits with status 2, so no caller continues past a failure.
        output.AppendLine("static void tcl_fail(const char *message) { rb_console_write_text(message); rb_console_newline(); exit(2); }");
        // Copies a value and its terminator to the end of the arena and returns the copy; NULL is
        // stored as empty. Example: with 65530 bytes used, storing abcdef needs 7 bytes but only 6
        // remain, so the program stops.
        output.AppendLine("static const char *tcl_store(const char *value) {");
        output.AppendLine("    if (!value) value = \"\";");
        output.AppendLine("    size_t length = strlen(value) + 1;");
        output.AppendLine("    if (length > TCL_ARENA_CAPACITY - tcl_arena_used) tcl_fail(\"Tcl string arena exhausted\");");
        output.AppendLine("    char *stored = tcl_arena + tcl_arena_used; memcpy(stored, value, length); tcl_arena_used += length; return stored;");
        output.AppendLine("}");
        // The new row is reset to empty before the depth rises, so reading a slot that was never
        // set gives an empty string rather than a stale pointer.
        output.AppendLine("static int tcl_frame_push(void) {");
        output.AppendLine("    if (tcl_frame_depth == TCL_STACK_CAPACITY) { tcl_fail(\"Tcl procedure stack limit exceeded\"); return 0; }");
        output.AppendLine("    for (size_t i = 0; i < TCL_VARIABLE_COUNT; ++i) tcl_frames[tcl_frame_depth][i] = \"\";");
        output.AppendLine("    ++tcl_frame_depth; return 1;");
        output.AppendLine("}");
        output.AppendLine("static void tcl_frame_pop(void) { if (tcl_frame_depth) --tcl_frame_depth; }");
        // Out-of-range reads give an empty string instead of failing, whereas writes through
        // tcl_frame_set fail.
        output.AppendLine("static const char *tcl_frame_get(size_t slot) { return tcl_frame_depth && slot < TCL_VARIABLE_COUNT ? tcl_frames[tcl_frame_depth - 1][slot] : \"\"; }");
        output.AppendLine("static void tcl_frame_set(size_t slot, const char *value) { if (!tcl_frame_depth || slot >= TCL_VARIABLE_COUNT) tcl_fail(\"Invalid Tcl variable slot\"); tcl_frames[tcl_frame_depth - 1][slot] = tcl_store(value); }");
        // Numbers become text with up to 15 significant digits and trailing zeros dropped: 3.0
        // gives 3, and 0.1+0.2 gives 0.3.
        output.AppendLine("static const char *tcl_number(double value) { char buffer[64]; (void)snprintf(buffer, sizeof buffer, \"%.15g\", value); return tcl_store(buffer); }");
        // Text with no leading number, and values strtod reports as out of range, read as 0. A
        // numeric prefix is enough, so 12abc reads as 12.
        output.AppendLine("static double tcl_numeric(const char *value) { char *end = NULL; errno = 0; double number = strtod(value ? value : \"\", &end); return end == (value ? value : \"\") || errno == ERANGE ? 0.0 : number; }");
        // A position outside the string gives an empty string; index 1 of abc gives b.
        output.AppendLine("static const char *tcl_string_index(const char *value, long index) { size_t length = strlen(value); if (index < 0 || (unsigned long)index >= length) return tcl_store(\"\"); char buffer[2] = { value[index], 0 }; return tcl_store(buffer); }");
        // Clamps first to 0 and last to the final character, then copies through a temporary
        // buffer into the arena. Example: hello with 1 and 10 clamps last to 4 and gives ello; 3
        // and 1 gives an empty string.
        output.AppendLine("static const char *tcl_string_range(const char *value, long first, long last) { size_t length = strlen(value); if (first < 0) first = 0; if (last < 0 || (unsigned long)first >= length || first > last) return tcl_store(\"\"); if ((unsigned long)last >= length) last = (long)length - 1; size_t count = (size_t)(last - first + 1); char *buffer = (char *)malloc(count + 1); if (!buffer) tcl_fail(\"Tcl temporary allocation failed\"); memcpy(buffer, value + first, count); buffer[count] = 0; const char *result = tcl_store(buffer); free(buffer); return result; }");
        // Builds left followed by right in a heap buffer, stores it in the arena and frees the
        // buffer, so only the arena copy survives.
        output.AppendLine("static const char *tcl_concat(const char *left, const char *right) { size_t length = strlen(left); char *buffer = (char *)malloc(length + strlen(right) + 1); if (!buffer) tcl_fail(\"Tcl temporary allocation failed\"); memcpy(buffer, left, length); strcpy(buffer + length, right); const char *result = tcl_store(buffer); free(buffer); return result; }");
        // Each byte goes through toupper or tolower. The unsigned char cast keeps bytes above 127
        // within the range those functions accept.
        output.AppendLine("static const char *tcl_string_case(const char *value, int upper) { size_t length = strlen(value); char *buffer = (char *)malloc(length + 1); if (!buffer) tcl_fail(\"Tcl temporary allocation failed\"); for (size_t i = 0; i < length; ++i) buffer[i] = (char)(upper ? toupper((unsigned char)value[i]) : tolower((unsigned char)value[i])); buffer[length] = 0; const char *result = tcl_store(buffer); free(buffer); return result; }");
        // Mode 0 trims both ends, 1 only the left and 2 only the right; begin never exceeds length
        // because the right scan stops at first, where the left scan stopped.
        output.AppendLine("static const char *tcl_string_trim(const char *value, int mode) { const char *first = value; size_t length = strlen(value); if (mode != 2) while (*first && isspace((unsigned char)*first)) ++first; if (mode != 1) while (value + length > first && isspace((unsigned char)value[length - 1])) --length; size_t begin = (size_t)(first - value); char *buffer = (char *)malloc(length - begin + 1); if (!buffer) tcl_fail(\"Tcl temporary allocation failed\"); memcpy(buffer, first, length - begin); buffer[length - begin] = 0; const char *result = tcl_store(buffer); free(buffer); return result; }");
        // An empty needle matches at 0, or at the length when searching backwards. The backward
        // search moves one character past each match and keeps the last one, so overlapping
        // matches count: the last aa in aaa is at 1. No match gives -1.
        output.AppendLine("static long tcl_string_find(const char *value, const char *needle, int reverse) { if (!*needle) return reverse ? (long)strlen(value) : 0L; const char *found = NULL; if (!reverse) found = strstr(value, needle); else { const char *at = value; while ((at = strstr(at, needle)) != NULL) { found = at; ++at; } } return found ? (long)(found - value) : -1L; }");
        // Returns NULL when rb_console_read_line reports no line; the emitted gets code turns that
        // into an empty value.
        output.AppendLine("static const char *tcl_read_string(void) { char buffer[TCL_INPUT_CAPACITY]; if (!rb_console_read_line(buffer, sizeof buffer)) return NULL; return tcl_store(buffer); }");
        output.AppendLine();
    }

    /// <summary>
    /// Parses one script into statements, one command per run of tokens between separators. Nested
    /// scripts such as loop bodies are parsed by calling this again on a group's text with topLevel
    /// false, which makes proc an error there.
    /// </summary>
    private TclScriptNode ParseScript(string script,bool topLevel)
    {
        var tokens = TclLexer.Tokenize(script);
        var statements = new List<TclStatementNode>();
        var index = 0;
        while(index < tokens.Count && tokens[index].Kind != TclTokenKindNode.End)
        {
            while(tokens[index].Kind == TclTokenKindNode.Separator) index++;
            if(tokens[index].Kind == TclTokenKindNode.End) break;
            var command = tokens[index++];
            // The command name must be a plain word, so a quoted, braced, bracketed, numeric or $
            // token in first position is an error.
            if(command.Kind != TclTokenKindNode.Word) Error("Expected a Tcl command name.",command);
            var args = new List<TclTokenNode>();
            while(tokens[index].Kind != TclTokenKindNode.Separator && tokens[index].Kind != TclTokenKindNode.End) args.Add(tokens[index++]);
            // proc takes exactly a name, a braced parameter list and a braced body. Each parameter
            // must be a simple, unique name and gets its slot at once.
            if(command.Text == "proc")
            {
                if(!topLevel) Error("Procedures must be declared at top level.",command); RequireCount(args,3,command,"proc name {parameters} {body}");
                var name=Name(args[0]); if(!_procedureNames.Add(name)) Error("Duplicate procedure '"+name+"'.",args[0]);
                if(args[1].Kind!=TclTokenKindNode.Group||args[2].Kind!=TclTokenKindNode.Group) Error("proc parameters and body must be braced.",args[1]);
                var parameters=TclLexer.Tokenize(args[1].Text).Where(token=>token.Kind is not TclTokenKindNode.End and not TclTokenKindNode.Separator).Select(Name).ToList(); if(parameters.Distinct(StringComparer.Ordinal).Count()!=parameters.Count) Error("Duplicate procedure parameter.",args[1]);
                foreach(var parameter in parameters) {_variables.Add(parameter); VariableId(parameter);}
                // The procedure is registered before its body is parsed, so a recursive call
                // inside the body resolves, while a procedure declared later in the source is
                // still unknown here.
                var procedure=new TclProcedureNode(name,parameters,[]); _procedures.Add(procedure); procedure.Body.AddRange(ParseScript(args[2].Text,false).Statements);
            } else statements.Add(ParseCommand(command,args));
        }
        return new(statements);
    }

    /// <summary>
    /// Checks one command's argument shape, registers the variable names it reads or writes and
    /// builds its record. Values become C expressions here, while conditions are only compiled to
    /// validate them and are kept as Tcl text for EmitStatements to compile again.
    /// </summary>
    private TclStatementNode ParseCommand(TclTokenNode command,IReadOnlyList<TclTokenNode> args)
    {
        switch(command.Text)
        {
            case "set":
                RequireCount(args,2,command,"set name value");
                var name=Name(args[0]); _variables.Add(name); return new TclSetNode(name,Value(args[1]));
            case "puts":
                // Accepted forms are value, -nonewline value, stdout value and -nonewline stdout
                // value. With -nonewline stdout x, valueIndex goes from 1 to 2 and the count 3
                // matches. A lone puts stdout has one argument, so stdout is the text printed.
                var noNewline = args.Count>0 && args[0].Text=="-nonewline"; var valueIndex=noNewline?1:0;
                if(args.Count==valueIndex+2 && args[valueIndex].Text=="stdout") valueIndex++;
                if(args.Count!=valueIndex+1) Error("Expected puts ?-nonewline? ?stdout? value.",command);
                return new TclPutsNode(Value(args[valueIndex]),!noNewline);
            case "gets":
                string variable;
                // One argument names the variable; with two, the first must be stdin.
                if(args.Count==1) variable=Name(args[0]);
                else if(args.Count==2 && args[0].Text=="stdin") variable=Name(args[1]);
                else {Error("Expected gets ?stdin? variableName.",command); return null!;}
                _variables.Add(variable); return new TclGetsNode(variable);
            case "expr":
                // The value of a statement expr is discarded. Compiling here reports bad syntax
                // with the token's own position.
                RequireCount(args,1,command,"expr {expression}"); if(args[0].Kind!=TclTokenKindNode.Group) Error("expr requires one braced expression.",args[0]); CompileExpression(args[0].Text,args[0]); return new TclExprNode(args[0].Text);
            case "if": return ParseIf(command,args);
            case "while":
                RequireCount(args,2,command,"while {condition} {body}"); RequireGroups(args,command); CompileExpression(args[0].Text,args[0]); return new TclWhileNode(args[0].Text,ParseScript(args[1].Text,false).Statements);
            case "for":
                // Start, next and body are whole scripts and may hold several commands; only the
                // test is an expression.
                RequireCount(args,4,command,"for {start} {test} {next} {body}"); RequireGroups(args,command); CompileExpression(args[1].Text,args[1]);
                return new TclForNode(ParseScript(args[0].Text,false).Statements,args[1].Text,ParseScript(args[2].Text,false).Statements,ParseScript(args[3].Text,false).Statements);
            case "foreach":
                RequireCount(args,3,command,"foreach variable {list} {body}"); if(args[1].Kind!=TclTokenKindNode.Group||args[2].Kind!=TclTokenKindNode.Group) Error("foreach list and body must be braced.",command);
                // The list is split into words now and fixed at translation time. Quoted items are
                // unescaped and braced items kept as written, with no variable or command
                // substitution.
                var loopVariable=Name(args[0]); _variables.Add(loopVariable); var values=TclLexer.Tokenize(args[1].Text).Where(token=>token.Kind is not TclTokenKindNode.End and not TclTokenKindNode.Separator).Select(token=>LiteralValue(token)).ToList();
                return new TclForeachNode(loopVariable,values,ParseScript(args[2].Text,false).Statements);
            case "return":
                // A bare return yields the C literal for an empty string. A return outside any
                // procedure passes here and is rejected only during emission.
                if(args.Count>1) Error("return accepts at most one value.",command); return new TclReturnNode(args.Count==0?"\"\"":EmitValue(args[0]));
            case "break": case "continue": RequireCount(args,0,command,command.Text); return new TclFlowNode(command.Text);
            case "string":
                // Arguments after the subcommand are converted now only so their variables get
                // registered. The record keeps the raw tokens, and EmitStringCommand builds the C
                // call during emission.
                if(args.Count<2) Error("Expected string subcommand arguments.",command); foreach(var arg in args.Skip(1)) EmitValue(arg); return new TclStringCommandNode(args.ToList());
            default:
                if(_procedureNames.Contains(command.Text))
                {
                    // Arity must match the declaration exactly, and each argument becomes a C
                    // expression at this point.
                    var procedure=_procedures.First(item=>item.Name==command.Text); if(args.Count!=procedure.Parameters.Count) Error($"Procedure '{procedure.Name}' expects {procedure.Parameters.Count} argument(s).",command); return new TclCallNode(procedure.Name,args.Select(EmitValue).ToList());
                }
                // Unknown commands are rejected at every nesting level.
                Error("Unsupported Tcl command '"+command.Text+"'.",command); return null!;
        }
    }
    /// <summary>
    /// Accepts if {c} {b}, any number of elseif {c} {b} pairs, and an optional else {b} that must
    /// be the last two words. A then word falls into the malformed-clause error. Example: if {$a}
    /// {x} else {y} z fails, since else is not followed by exactly its body.
    /// </summary>
    private TclIfNode ParseIf(TclTokenNode command,IReadOnlyList<TclTokenNode> args)
    {
        if(args.Count<2 || args[0].Kind!=TclTokenKindNode.Group || args[1].Kind!=TclTokenKindNode.Group) Error("Expected if {condition} {body} with optional elseif/else clauses.",command); CompileExpression(args[0].Text,args[0]);
        var branches = new List<(string,List<TclStatementNode>)> { (args[0].Text,ParseScript(args[1].Text,false).Statements) }; var otherwise = new List<TclStatementNode>(); var index=2;
        while(index < args.Count)
        {
            if(args[index].Text == "elseif" && index + 2 < args.Count && args[index+1].Kind==TclTokenKindNode.Group && args[index+2].Kind==TclTokenKindNode.Group)
            {
                CompileExpression(args[index+1].Text,args[index+1]); branches.Add((args[index+1].Text,ParseScript(args[index+2].Text,false).Statements)); index += 3;
            }
            else if(args[index].Text == "else" && index + 1 < args.Count && args[index+1].Kind==TclTokenKindNode.Group && index + 2 == args.Count)
            {
                otherwise = ParseScript(args[index+1].Text,false).Statements; index += 2; break;
            }
            else Error("Malformed elseif/else clause.",args[index]);
        }
        return new(branches,otherwise);
    }

    /// <summary>
    /// Maps a token to a C expression of type const char pointer. Numbers and braced groups become
    /// C literals of their exact text, so braces suppress substitution. Quoted strings go through
    /// Substitute, variables read their slot, and bracketed commands go through BracketValue.
    /// </summary>
    private (string,bool) Value(TclTokenNode token)
    {
        switch(token.Kind)
        {
            case TclTokenKindNode.Number: return (CQuote(token.Text),true); case TclTokenKindNode.String: return (Substitute(token),true); case TclTokenKindNode.Group: return (CQuote(token.Text),true);
            case TclTokenKindNode.Variable: _variables.Add(token.Text); return ("tcl_frame_get("+VariableId(token.Text)+")",true); case TclTokenKindNode.Bracket: return (BracketValue(token),true);
            case TclTokenKindNode.Word:
                // A word of the form $name reads that variable; any other word is literal text, so
                // set x hello stores hello.
                if(Regex.IsMatch(token.Text,@"^\$[A-Za-z_][A-Za-z0-9_]*$")) {var variable=token.Text.Substring(1); _variables.Add(variable); return ("tcl_frame_get("+VariableId(variable)+")",true);}
                return (CQuote(token.Text),true);
            default: throw Syntax("Unsupported value syntax.",token);
        }
    }
    private string EmitValue(TclTokenNode token) => Value(token).Item1;
    /// <summary>
    /// $name and [command] in a quoted string are substituted; the text between them keeps its
    /// escapes for Unescape, and the pieces are joined with tcl_concat.
    /// </summary>
    private string Substitute(TclTokenNode token)
    {
        var text=token.Text; var pieces=new List<string>(); var literal=new StringBuilder(); var index=0;
        void Flush() {if(literal.Length>0) pieces.Add(CQuote(Unescape(literal.ToString()))); literal.Clear();}
        while(index<text.Length)
        {
            var start=index;
            // A backslash and the character after it stay together, so an escaped $ or [ is never
            // taken as a substitution.
            if(text[index]=='\\' && index+1<text.Length) {literal.Append(text,index,2); index+=2; continue;}
            if(text[index]=='$')
            {
                index++; while(index<text.Length && (char.IsLetterOrDigit(text[index]) || text[index]=='_')) index++;
                // A $ with no name after it stays literal text.
                if(index==start+1) {literal.Append('$'); continue;}
                Flush(); pieces.Add(EmitValue(new(text[(start+1)..index],TclTokenKindNode.Variable,token.Line,token.Column))); continue;
            }
            if(text[index]=='[')
            {
                // Nesting is counted as the lexer counts it for bracket tokens.
                var nesting=1; index++;
                // A backslash skips the next character, so an escaped bracket does not change the
                // count. index ends just past the closing bracket.
                while(index<text.Length && nesting>0) {var value=text[index++]; if(value=='\\' && index<text.Length) index++; else if(value=='[') nesting++; else if(value==']') nesting--;}
                if(nesting!=0) Error("Unterminated '[' group.",token);
                Flush(); pieces.Add(BracketValue(new(text[(start+1)..(index-1)],TclTokenKindNode.Bracket,token.Line,token.Column))); continue;
            }
            literal.Append(text[index++]);
        }
        Flush();
        // Pieces are folded from the left: a$x b gives tcl_concat(tcl_concat("a", slot read), "
        // b"), and an empty string gives the C literal for empty.
        return pieces.Count==0?"\"\"":pieces.Aggregate((left,right)=>"tcl_concat("+left+", "+right+")");
    }

    /// <summary>
    /// Only the three forms below are allowed inside brackets. The expr form needs exactly one
    /// braced argument, and its numeric C result goes through tcl_number, so [expr {1+2}] yields
    /// the string 3.
    /// </summary>
    private string BracketValue(TclTokenNode token)
    {
        var command = TclLexer.Tokenize(token.Text).Where(item=>item.Kind is not TclTokenKindNode.Separator and not TclTokenKindNode.End).ToList();
        if(command.Count == 0) Error("Empty command substitution.",token);
        if(command[0].Text=="expr" && command.Count==2 && command[1].Kind==TclTokenKindNode.Group)
            return "tcl_number((double)("+CompileExpression(command[1].Text,command[1])+"))";
        if(command[0].Text=="string") return EmitStringCommand(command.Skip(1).ToList(),token);
        // Arity is checked as for a statement call, and the call expression yields the procedure's
        // returned string.
        if(_procedureNames.Contains(command[0].Text))
        {var procedure=_procedures.First(item=>item.Name==command[0].Text); var values=command.Skip(1).ToList(); if(values.Count != procedure.Parameters.Count) Error($"Procedure '{procedure.Name}' expects {procedure.Parameters.Count} argument(s).",token); return "tcl_proc_"+procedure.Name+"("+string.Join(", ",values.Select(EmitValue))+")";}
        Error("Supported substitutions are [expr {...}], [string ...], and [procedure arguments].",token); return "\"\"";
    }
    /// <summary>
    /// Builds the C expression for one string subcommand from argument expressions converted by
    /// EmitValue. Every form yields an arena string, and numeric answers pass through tcl_number.
    /// </summary>
    private string EmitStringCommand(IReadOnlyList<TclTokenNode> args,TclTokenNode origin)
    {
        if(args.Count == 0) Error("Expected string subcommand arguments.",origin);
        var subcommand = args[0].Text; var values = args.Skip(1).Select(EmitValue).ToList();
        // Need checks the count and returns the first value. Error throws on a mismatch, so
        // values[0] is read only when the count is right.
        string Need(int count) {if(values.Count != count) Error($"string {subcommand} expects {count} argument(s).",origin); return values[0];}
        switch(subcommand)
        {
            case "length": return "tcl_number((double)strlen("+Need(1)+"))";
            // equal yields 1 or 0. compare passes strcmp's result through, and C defines only its
            // sign, so the text may be any negative or positive number.
            case "equal": if(values.Count!=2) Error("string equal expects two strings.",origin); return "tcl_number(strcmp("+values[0]+", "+values[1]+") == 0)";
            case "compare": if(values.Count!=2) Error("string compare expects two strings.",origin); return "tcl_number((double)strcmp("+values[0]+", "+values[1]+"))";
            // Tcl order is substring then string, while tcl_string_find takes the string first,
            // hence the swapped values.
            case "first": case "last": if(values.Count!=2) Error("string "+subcommand+" expects a substring and a string.",origin); return "tcl_number((double)tcl_string_find("+values[1]+", "+values[0]+", "+(subcommand=="last"?"1":"0")+"))";
            // The index is read as a number and truncated toward zero by the long cast, so 2.9
            // selects position 2. Text that is not a number reads as 0.
            case "index": if(values.Count!=2) Error("string index expects a string and index.",origin); return "tcl_string_index("+values[0]+", (long)tcl_numeric("+values[1]+"))";
            case "range": if(values.Count!=3) Error("string range expects a string and two indices.",origin); return "tcl_string_range("+values[0]+", (long)tcl_numeric("+values[1]+"), (long)tcl_numeric("+values[2]+"))";
            case "tolower": case "toupper": return "tcl_string_case("+Need(1)+", "+(subcommand=="toupper"?"1":"0")+")";
            // The flags match tcl_string_trim: 0 for both ends, 1 for left only, 2 for right only.
            case "trim": case "trimleft": case "trimright": return "tcl_string_trim("+Need(1)+", "+(subcommand=="trimleft"?"1":subcommand=="trimright"?"2":"0")+")";
            default: Error("Unsupported string subcommand '"+subcommand+"'.",args[0]); return "\"\"";
        }
    }
    /// <summary>
    /// Turns a Tcl expression into a C expression in four passes. First eq and ne become strcmp
    /// tests. Then $name outside quotes becomes a numeric slot read and the word operators become C
    /// operators. The result is checked against a character whitelist and a list of allowed
    /// identifiers, and finally % operands are cast to long.
    /// </summary>
    private string CompileExpression(string expression,TclTokenNode origin)
    {
        var text = expression.Trim();
        // Both operand patterns accept a $ variable, a double-quoted literal with escapes, a bare
        // word, or a signed decimal number; they differ only in the group name.
        const string operand=@"(?<left>\$[A-Za-z_][A-Za-z0-9_]*|""(?:\\.|[^""\\])*""|[A-Za-z_][A-Za-z0-9_]*|[-+]?(?:\d+(?:\.\d*)?|\.\d+))";
        const string rightOperand=@"(?<right>\$[A-Za-z_][A-Za-z0-9_]*|""(?:\\.|[^""\\])*""|[A-Za-z_][A-Za-z0-9_]*|[-+]?(?:\d+(?:\.\d*)?|\.\d+))";
        text=Regex.Replace(text,operand+@"\s+(?<op>eq|ne)\s+"+rightOperand,match=>
        {
            // text still holds the input here, because the assignment happens after Replace
            // returns, so match.Index lines up with it. Example: $a eq "yes" becomes
            // (strcmp(tcl_frame_get(n), "yes") == 0) for a's slot n.
            if(IsInsideQuotedLiteral(text,match.Index)) return match.Value;
            var operation=match.Groups["op"].Value.Equals("eq",StringComparison.OrdinalIgnoreCase)?"==":"!=";
            string Operand(string value)
            {
                if(value.StartsWith('$')) {var variable=value[1..]; _variables.Add(variable); return "tcl_frame_get("+VariableId(variable)+")";}
                // Literal operands are compared as text. A quoted one is unescaped and re-quoted,
                // and a bare word or number is quoted as written, so 1 eq 1.0 is false.
                return CQuote(value.StartsWith('"')?Unescape(value[1..^1]):value);
            }
            return "(strcmp("+Operand(match.Groups["left"].Value)+", "+Operand(match.Groups["right"].Value)+") "+operation+" 0)";
        },RegexOptions.IgnoreCase);
        // Tcl variables hold C string references. Convert to a signed number only
        // inside numeric contexts and avoid casting string-valued equality operands.
        text=ReplaceOutsideQuotes(text,segment=>
        {
            segment=Regex.Replace(segment,@"\$([A-Za-z_][A-Za-z0-9_]*)",match=>
                               {var variable=match.Groups[1].Value; _variables.Add(variable); return "tcl_numeric(tcl_frame_get("+VariableId(variable)+"))";});
            // and, or and not are rewritten only as whole words, in any letter case.
            segment=Regex.Replace(segment,@"\band\b","&&",RegexOptions.IgnoreCase);
            segment=Regex.Replace(segment,@"\bor\b","||",RegexOptions.IgnoreCase);
            return Regex.Replace(segment,@"\bnot\b","!",RegexOptions.IgnoreCase);
        });
        // Anything other than letters, digits, underscore, spaces, tabs, double quotes and the
        // listed operator characters is rejected, so a leftover $, bracket or brace fails here.
        // This check covers text inside quoted literals too.
        if(!Regex.IsMatch(text,@"^[A-Za-z0-9_+\-*/%().<>=!&|,"" \t]+$")) Error("Unsupported Tcl expression syntax.",origin);
        // Quoted literals are blanked before the identifier scan, so their words are not checked.
        // Every other word must be one the earlier passes produced, so true, abs or a bare x is
        // rejected.
        foreach(Match match in Regex.Matches(Regex.Replace(text,@"""(?:\\.|[^""\\])*""",@""""""),@"\b[A-Za-z_][A-Za-z0-9_]*\b"))
            if(match.Value != "strcmp" && match.Value != "tcl_frame_get" && match.Value != "tcl_numeric") Error("Unsupported Tcl expression syntax.",origin);
        // C's % takes integers, so a variable or number on either side of it is cast to long.
        return ReplaceOutsideQuotes(text,segment=>Regex.Replace(segment,@"(tcl_numeric\(tcl_frame_get\(\d+\)\)|\d+(?:\.\d*)?)\s*%\s*(?=tcl_numeric|\d)","(long)$1 % (long)"));
    }
    /// <summary>
    /// Counts unescaped double quotes before the position; an odd count means inside. A backslash
    /// escapes only while inside a literal, as in the literal pattern of CompileExpression.
    /// </summary>
    private static bool IsInsideQuotedLiteral(string source,int position)
    {
        var inside=false;
        for(var index=0; index<position; index++)
        {
            if(source[index]=='\\' && inside && index+1<position) index++;
            else if(source[index]=='"') inside=!inside;
        }
        return inside;
    }
    /// <summary>
    /// Applies replace to each stretch outside double-quoted literals and copies the literals, with
    /// their quotes and escapes, unchanged. Example: a "b" c calls replace on a followed by a
    /// space, then on a space followed by c. An unclosed quote copies the rest of the text as a
    /// literal.
    /// </summary>
    private static string ReplaceOutsideQuotes(string source,Func<string,string> replace)
    {
        var output=new StringBuilder(); var start=0; var index=0;
        while(index<source.Length)
        {
            if(source[index]!='"') {index++; continue;}
            output.Append(replace(source[start..index])); var literalStart=index++;
            while(index<source.Length)
            {
                // A backslash inside a literal skips the next character, so an escaped quote does
                // not end it.
                if(source[index]=='\\' && index+1<source.Length) index+=2;
                else if(source[index++]=='"') break;
            }
            output.Append(source[literalStart..index]); start=index;
        }
        output.Append(replace(source[start..])); return output.ToString();
    }

    /// <summary>
    /// Writes C for a list of statements at the given indentation. continueLabel, when set, is
    /// where a Tcl continue must jump to reach a for or foreach loop's next step. inProcedure
    /// decides whether return is allowed. Conditions are compiled again from their Tcl text with a
    /// placeholder position; parsing already checked them with the real one.
    /// </summary>
    private void EmitStatements(StringBuilder output,IReadOnlyList<TclStatementNode> statements,int indent,string? continueLabel,bool inProcedure)
    {
        string Pad(int level) => new(' ',level*4);
        foreach(var statement in statements)
        {
            var pad=Pad(indent);
            switch(statement)
            {
                case TclSetNode set: output.Append(pad).Append("tcl_frame_set(").Append(VariableId(set.Name)).Append(", ").Append(set.Value.Item1).AppendLine(");"); break;
                case TclPutsNode puts: output.Append(pad).Append("rb_console_write_text(").Append(puts.Value.Item1).AppendLine(");"); if(puts.Newline) {output.Append(pad).AppendLine("rb_console_newline();");} break;
                // gets keeps its line pointer in its own block, so several gets in one scope do
                // not clash. End of input stores an empty value.
                case TclGetsNode gets: output.Append(pad).AppendLine("{ const char *tcl_line = tcl_read_string();"); output.Append(pad).Append("    tcl_frame_set(").Append(VariableId(gets.Name)).AppendLine(", tcl_line ? tcl_line : \"\");"); output.Append(pad).AppendLine("}"); break;
                case TclExprNode expr: output.Append(pad).Append("(void)tcl_number((double)(").Append(CompileExpression(expr.Expression,new(expr.Expression,TclTokenKindNode.Group,1,1))).AppendLine("));"); break;
                case TclIfNode ifNode:
                    for(var index=0;index<ifNode.Branches.Count;index++)
                    {
                        output.Append(pad).Append(index==0?"if (":"else if (").Append(CompileExpression(ifNode.Branches[index].Item1,new(ifNode.Branches[index].Item1,TclTokenKindNode.Group,1,1))).AppendLine(")");
                        output.Append(pad).AppendLine("{"); EmitStatements(output,ifNode.Branches[index].Item2,indent+1,continueLabel,inProcedure); output.Append(pad).AppendLine("}");
                    }
                    // An else block is written only when it has statements.
                    if(ifNode.Otherwise.Count > 0) {output.Append(pad).AppendLine("else"); output.Append(pad).AppendLine("{"); EmitStatements(output,ifNode.Otherwise,indent+1,continueLabel,inProcedure); output.Append(pad).AppendLine("}");}
                    break;
                case TclWhileNode whileNode:
                    output.Append(pad).Append("while (").Append(CompileExpression(whileNode.Condition,new(whileNode.Condition,TclTokenKindNode.Group,1,1))).AppendLine(")");
                    // A while body gets no label: a plain C continue tests the condition again,
                    // which is all Tcl needs here.
                    output.Append(pad).AppendLine("{"); EmitStatements(output,whileNode.Body,indent+1,null,inProcedure); output.Append(pad).AppendLine("}"); break;
                case TclForNode forNode:
                    // Start statements run once before the loop at the current level, so a
                    // continue there belongs to the enclosing loop, as ValidateCalls also assumes.
                    EmitStatements(output,forNode.Start,indent,continueLabel,inProcedure);
                    output.Append(pad).AppendLine("while (1)"); output.Append(pad).AppendLine("{");
                    // The test sits at the top of an endless loop instead of in a C for header, so
                    // start and next can be whole statement lists.
                    output.Append(Pad(indent+1)).Append("if (!( ").Append(CompileExpression(forNode.Condition,new(forNode.Condition,TclTokenKindNode.Group,1,1))).AppendLine(")) break;");
                    // A label is made only when a continue exists at this loop's own level. A C
                    // continue would skip the next step, so continue becomes a goto to a label
                    // placed just before the next statements. The GUID suffix keeps labels unique
                    // within one function.
                    var loopContinue = ContainsLoopContinue(forNode.Body) ? "tcl_for_next_"+Guid.NewGuid().ToString("N") : null;
                    EmitStatements(output,forNode.Body,indent+1,loopContinue,inProcedure);
                    if(loopContinue!=null) output.Append(loopContinue).AppendLine(":;");
                    EmitStatements(output,forNode.Next,indent+1,continueLabel,inProcedure);
                    output.Append(pad).AppendLine("}");
                    break;
                case TclForeachNode foreachNode:
                    // GUID suffixes keep the names of nested foreach loops in one function from
                    // clashing.
                    var valuesName = "tcl_foreach_values_"+Guid.NewGuid().ToString("N");
                    var indexName = "tcl_foreach_index_"+Guid.NewGuid().ToString("N");
                    output.Append(pad).Append("{ static const char *const ").Append(valuesName).Append("[] = {");
                    output.Append(string.Join(", ",foreachNode.Values.Select(CQuote)));
                    // C needs at least one initializer, so an empty list gets a single empty
                    // string, which the zero loop bound never reads.
                    if(foreachNode.Values.Count == 0) output.Append("\"\"");
                    output.AppendLine("};");
                    output.Append(pad).Append("    for (size_t ").Append(indexName).Append(" = 0; ").Append(indexName).Append(" < ").Append(foreachNode.Values.Count).AppendLine("; ++"+indexName+")");
                    output.Append(pad).AppendLine("    {");
                    // Each pass stores the current item through tcl_frame_set, so after a
                    // non-empty list the slot keeps the last item.
                    output.Append(Pad(indent+2)).Append("tcl_frame_set(").Append(VariableId(foreachNode.Variable)).Append(", ").Append(valuesName).Append('[').Append(indexName).AppendLine("]); ");
                    var foreachContinue = ContainsLoopContinue(foreachNode.Body) ? "tcl_foreach_next_"+Guid.NewGuid().ToString("N") : null;
                    EmitStatements(output,foreachNode.Body,indent+2,foreachContinue,inProcedure);
                    if(foreachContinue!=null) output.Append(Pad(indent+2)).Append(foreachContinue).AppendLine(":;");
                    output.Append(pad).AppendLine("    }");
                    output.Append(pad).AppendLine("}");
                    break;
                case TclReturnNode returnNode:
                    // Only procedure bodies are emitted with inProcedure true, so a return at top
                    // level is rejected here, without a source position.
                    if(!inProcedure) throw new LanguageSyntaxException(new LanguageDiagnostic("return is valid only inside a procedure."));
                    output.Append(pad).Append("tcl_return_value = ").Append(returnNode.Value).AppendLine(";"); output.Append(pad).AppendLine("goto tcl_proc_done;"); break;
                // break maps to C break. continue becomes a goto when an enclosing for or foreach
                // supplied a label, and a C continue otherwise.
                case TclFlowNode flow: if(flow.Keyword=="continue"&&continueLabel!=null) output.Append(pad).Append("goto ").Append(continueLabel).AppendLine(";"); else output.Append(pad).Append(flow.Keyword).AppendLine(";"); break;
                // A call used as a statement discards the returned string.
                case TclCallNode call: output.Append(pad).Append("(void)tcl_proc_").Append(call.Name).Append('(').Append(string.Join(", ",call.Arguments)).AppendLine(");"); break;
                case TclStringCommandNode stringCommand: output.Append(pad).Append("(void)").Append(EmitStringCommand(stringCommand.Arguments,new("string",TclTokenKindNode.Word,1,1))).AppendLine(";"); break;
            }
        }
    }

    /// <summary>
    /// Looks for a continue at the loop's own level, through if branches but not into nested loops,
    /// whose continues belong to them. This matches how EmitStatements passes continueLabel down.
    /// </summary>
    private static bool ContainsLoopContinue(IEnumerable<TclStatementNode> statements) => statements.Any(statement => statement switch
    {
        TclFlowNode flow => flow.Keyword == "continue",
        TclIfNode ifNode => ifNode.Branches.Any(branch => ContainsLoopContinue(branch.Item2)) || ContainsLoopContinue(ifNode.Otherwise),
        _ => false,
    });
    /// <summary>
    /// Walks the statement tree with the current loop depth and throws on a call to an undeclared
    /// procedure or on break or continue outside every loop. The start and next of a for count as
    /// outside that loop, while bodies of while, for and foreach add one level.
    /// </summary>
    private void ValidateCalls(IEnumerable<TclStatementNode> statements,int loopDepth = 0)
    {
        foreach(var statement in statements)
            switch(statement)
            {
                case TclCallNode call when !_procedureNames.Contains(call.Name): throw new LanguageSyntaxException(new("Unknown procedure '"+call.Name+"'."));
                case TclFlowNode flow when loopDepth == 0: throw new LanguageSyntaxException(new(flow.Keyword+" is valid only inside a loop."));
                case TclIfNode ifNode: foreach(var branch in ifNode.Branches) ValidateCalls(branch.Item2,loopDepth); ValidateCalls(ifNode.Otherwise,loopDepth); break;
                case TclWhileNode whileNode: ValidateCalls(whileNode.Body,loopDepth+1); break;
                case TclForNode forNode: ValidateCalls(forNode.Start,loopDepth); ValidateCalls(forNode.Next,loopDepth); ValidateCalls(forNode.Body,loopDepth+1); break;
                case TclForeachNode foreachNode: ValidateCalls(foreachNode.Body,loopDepth+1); break;
            }
    }

    /// <summary>
    /// void states that the function takes no arguments, which empty parentheses do not state in C.
    /// Otherwise parameters are named tcl_arg_0, tcl_arg_1 and so on by position.
    /// </summary>
    private string ParameterList(TclProcedureNode procedure) => procedure.Parameters.Count==0?"void":string.Join(", ",procedure.Parameters.Select((_,index)=>"const char *tcl_arg_"+index));
    /// <summary>
    /// Returns a name's slot, giving a new name the next free number, and records the name in
    /// _variables. Ids stay dense from zero, so the count is also the frame width.
    /// </summary>
    private int VariableId(string name)
    {
        if(_variableIds.TryGetValue(name,out var id)) return id;
        id=_variableIds.Count; _variableIds.Add(name,id); _variables.Add(name); return id;
    }
    /// <summary>
    /// A name is a letter or underscore followed by letters, digits or underscores, so $x or 2x
    /// fails.
    /// </summary>
    private static string Name(TclTokenNode token) {if(!Regex.IsMatch(token.Text,@"^[A-Za-z_][A-Za-z0-9_]*$")) throw Syntax("Expected a simple variable or procedure name.",token); return token.Text;}
    private static string LiteralValue(TclTokenNode token) => token.Kind switch
    {
        TclTokenKindNode.String => Unescape(token.Text),
        TclTokenKindNode.Group => token.Text,
        _ => token.Text.TrimStart('$'),
    };
    /// <summary>
    /// Backslashes are doubled first, so the escapes added afterwards are not doubled again. A
    /// quote becomes backslash-quote and a newline becomes backslash-n; other control characters
    /// pass through unchanged.
    /// </summary>
    private static string CQuote(string text) => "\""+text.Replace("\\","\\\\",StringComparison.Ordinal).Replace("\"","\\\"",StringComparison.Ordinal).Replace("\r","\\r",StringComparison.Ordinal).Replace("\n","\\n",StringComparison.Ordinal).Replace("\t","\\t",StringComparison.Ordinal)+"\"";
    /// <summary>
    /// One pass from left to right, so the character after an escaped backslash is never read as
    /// an escape: \\n gives a backslash and n. \$, \[ and \] give the character itself.
    /// </summary>
    private static string Unescape(string text) => Regex.Replace(text,@"\\([nrt""\\$\[\]])",match=>match.Groups[1].Value switch {"n"=>"\n","r"=>"\r","t"=>"\t",var other=>other});
    private static void RequireCount(IReadOnlyList<TclTokenNode> args,int count,TclTokenNode command,string form) {if(args.Count!=count) throw Syntax("Expected "+form+".",command);}
    private static void RequireGroups(IReadOnlyList<TclTokenNode> args,TclTokenNode command) {if(args.Any(token=>token.Kind!=TclTokenKindNode.Group)) throw Syntax("Loop conditions and bodies must be braced.",command);}
    private static LanguageSyntaxException Syntax(string message,TclTokenNode token)=>new(new(message,token.Line,token.Column));
    /// <summary>
    /// Error always throws. Callers still write return null! after it only to satisfy the compiler.
    /// </summary>
    private static void Error(string message,TclTokenNode token) => throw Syntax(message,token);

    /// <summary>
    /// Separator stands for a newline, CR, CRLF or semicolon; End is appended once after the last
    /// token.
    /// </summary>
    private enum TclTokenKindNode {Word,Number,String,Variable,Group,Bracket,Separator,End}
    /// <summary>
    /// Line and column are 1-based and mark where the token starts. Group and Bracket text excludes
    /// the outer delimiters, Variable text excludes the $, and String text keeps its escapes.
    /// </summary>
    private sealed record TclTokenNode(string Text,TclTokenKindNode Kind,int Line,int Column);
    private sealed record TclScriptNode(List<TclStatementNode> Statements);
    private sealed record TclProcedureNode(string Name,List<string> Parameters,List<TclStatementNode> Body);
    private abstract record TclStatementNode;
    /// <summary>
    /// Value holds the C expression produced by Value.
    /// </summary>
    private sealed record TclSetNode(string Name,(string,bool) Value):TclStatementNode;
    private sealed record TclPutsNode((string,bool) Value,bool Newline):TclStatementNode;
    private sealed record TclGetsNode(string Name):TclStatementNode;
    private sealed record TclExprNode(string Expression):TclStatementNode;
    /// <summary>
    /// Each branch pairs a condition's Tcl text with its statements; Otherwise is empty when there
    /// is no else.
    /// </summary>
    private sealed record TclIfNode(List<(string,List<TclStatementNode>)> Branches,List<TclStatementNode> Otherwise):TclStatementNode;
    private sealed record TclWhileNode(string Condition,List<TclStatementNode> Body):TclStatementNode;
    private sealed record TclForNode(List<TclStatementNode> Start,string Condition,List<TclStatementNode> Next,List<TclStatementNode> Body):TclStatementNode;
    /// <summary>
    /// Values are the list items as plain strings, fixed when the script is translated.
    /// </summary>
    private sealed record TclForeachNode(string Variable,List<string> Values,List<TclStatementNode> Body):TclStatementNode;
    private sealed record TclReturnNode(string Value):TclStatementNode;
    private sealed record TclFlowNode(string Keyword):TclStatementNode;
    /// <summary>
    /// Arguments are C expressions built at parse time.
    /// </summary>
    private sealed record TclCallNode(string Name,List<string> Arguments):TclStatementNode;
    private sealed record TclStringCommandNode(List<TclTokenNode> Arguments):TclStatementNode;

    /// <summary>
    /// Splits text into tokens without any substitution. Nested scripts and expressions are lexed
    /// again later from a group's text.
    /// </summary>
    private static class TclLexer
    {
        public static List<TclTokenNode> Tokenize(string source)
        {
            var tokens=new List<TclTokenNode>(); var index=0; var line=1; var column=1;
            while(index < source.Length)
            {
                var character=source[index];
                // CRLF counts as one separator, and each separator, including those of blank
                // lines, becomes its own token.
                if(character == '\n' || character == '\r' || character == ';')
                {
                    var separatorLine=line;
                    var separatorColumn=column;
                    if(character == '\r' && index + 1 < source.Length && source[index + 1] == '\n') index++;
                    index++;
                    if(character == '\n' || character == '\r') {line++; column=1;} else column++;
                    tokens.Add(new(";",TclTokenKindNode.Separator,separatorLine,separatorColumn));
                    continue;
                }
                if(char.IsWhiteSpace(character)) {index++; column++; continue;}
                // A # at the start of any token begins a comment to the end of the line, even
                // after arguments on the same line. The newline itself is left to become a
                // separator.
                if(character == '#') {while(index<source.Length && source[index] is not '\n' and not '\r') {index++; column++;} continue;}
                var start=index; var tokenLine=line; var tokenColumn=column;
                // Braces and brackets nest only with their own kind: {a[b} closes at the brace. A
                // backslash skips the next character, so an escaped delimiter is not counted.
                if(character == '[' || character == '{')
                {
                    var opening=character; var closing=opening=='{'?'}':']'; var nesting=1; index++; column++;
                    while(index<source.Length && nesting>0)
                    {
                        var value=source[index++];
                        if(value == '\\' && index < source.Length) {index++; column+=2; continue;}
                        if(value == opening) nesting++; else if(value == closing) nesting--;
                        if(value == '\n') {line++; column=1;} else column++;
                    }
                    if(nesting!=0) throw new LanguageSyntaxException(new($"Unterminated '{opening}' group.",tokenLine,tokenColumn));
                    tokens.Add(new(source[(start+1)..(index-1)],opening=='{'?TclTokenKindNode.Group:TclTokenKindNode.Bracket,tokenLine,tokenColumn));
                    continue;
                }
                if(character == '"')
                {
                    index++; column++; var value=new StringBuilder(); var closed=false;
                    while(index<source.Length)
                    {
                        // Escapes are kept as a backslash plus its character for Unescape or
                        // Substitute to handle later. Newlines may appear inside the quotes.
                        var next=source[index++]; column++;
                        if(next == '"') {closed=true; break;}
                        if(next=='\\' && index<source.Length) {value.Append(next).Append(source[index++]); column++;}
                        else {if(next=='\n') {line++; column=1;} value.Append(next);}
                    }
                    if(!closed) throw new LanguageSyntaxException(new("Unterminated quoted string.",tokenLine,tokenColumn));
                    tokens.Add(new(value.ToString(),TclTokenKindNode.String,tokenLine,tokenColumn)); continue;
                }
                if(character == '$')
                {
                    // The name stops at the first character that is not a letter, digit or
                    // underscore, so $a.b gives variable a followed by the separate word .b.
                    index++; column++; while(index<source.Length && (char.IsLetterOrDigit(source[index]) || source[index]=='_')) {index++; column++;}
                    if(index==start+1) throw new LanguageSyntaxException(new("Expected variable name after '$'.",tokenLine,tokenColumn));
                    tokens.Add(new(source[(start+1)..index],TclTokenKindNode.Variable,tokenLine,tokenColumn)); continue;
                }
                // A word ends at whitespace, a semicolon or the start of a brace, bracket or
                // quote, but not at a closing brace, a closing bracket or $, so a$b is one word.
                while(index<source.Length && !char.IsWhiteSpace(source[index]) && source[index] is not ';' and not '{' and not '[' and not '"') {index++; column++;}
                var word=source[start..index];
                // Words that parse as invariant-culture floating-point numbers, such as 42, -2.5
                // or 1e3, are tagged Number. Both kinds reach C as string literals.
                tokens.Add(new(word,double.TryParse(word,NumberStyles.Float,CultureInfo.InvariantCulture,out _)?TclTokenKindNode.Number:TclTokenKindNode.Word,tokenLine,tokenColumn));
            }
            // The End token carries the position just past the input.
            tokens.Add(new("<end>",TclTokenKindNode.End,line,column)); return tokens;
        }
    }
}
