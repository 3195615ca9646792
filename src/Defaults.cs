/*
 * Holds the default server address as a compile-time constant.
 */
namespace Quaratra
{
    public static class Defaults
    {
        public const string ServerUrl = "https://server.example";
    }
}
