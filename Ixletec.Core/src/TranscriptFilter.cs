/*
 * Declares two two-valued enums; declaration order gives their values 0 and 1.
 */
namespace Ixletec.Core;

public enum TurnState
{
    Provisional,
    Final
}

public enum VerbatimSupport
{
    None,
    Native
}
