/*
 * Outcome of checking a number: Valid, which is zero, or one error kind.
 */
namespace EvmeDex.Server.Engine
{
    public enum NumberValidationResult
    {
        Valid,
        ErrorNotANumber,
        ErrorTooBig,
        ErrorTooSmall,
        ErrorOutOfRange
    }
}
