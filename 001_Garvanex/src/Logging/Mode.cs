/*
 * Logging levels that the configuration's Mode attribute must name exactly.
 */
namespace Garvanex.Logging
{
    public enum Mode
    {
        ExceptionOnly,
        Verbose
    }
}
