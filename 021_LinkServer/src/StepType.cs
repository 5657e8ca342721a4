/*
 * Numbers the debugger step modes: none, then statement and instruction step in, over and out.
 */
namespace LinkServer
{
    public enum StepType
    {
        None = 0,
        StatementStepIn = 1,
        StatementStepOver = 2,
        StatementStepOut = 3,
        InstructionStepIn = 4,
        InstructionStepOver = 5,
        InstructionStepOut = 6,
    }
}
