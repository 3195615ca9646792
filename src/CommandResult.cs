/*
 * Pairs an integer code with an output string returned together.
 */
namespace Quaratra
{
    public sealed class CommandResult
    {
        public int Code;
        public string Output;
    }
}
