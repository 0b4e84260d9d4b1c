using System.Collections.Generic;

namespace TclCore;

/// <summary>Represents a parsed Tcl program.</summary>
internal sealed record TclProgram(
    IReadOnlyList<TclStatement> Statements,
    IReadOnlyList<TclProcedure> Procedures);

/// <summary>Represents a Tcl procedure definition.</summary>
internal sealed record TclProcedure(
    string Name,
    IReadOnlyList<string> Parameters,
    IReadOnlyList<TclStatement> Body);
