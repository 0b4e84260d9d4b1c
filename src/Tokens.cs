/*
 * Kinds of lexer tokens and parsed values used by TclTranslator.
 */
namespace TclCore;

internal enum TclTokenKind { Word, Number, String, Variable, Group, Bracket, Separator, End }
internal enum TclValueKind { Number, Variable, String, Expression, Call }
