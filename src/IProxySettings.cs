/*
 * Reads and writes proxy configuration as one whole snapshot value.
 */
namespace Quaratra
{
    public interface IProxySettings
    {
        ProxySnapshot Read();
        void Write(ProxySnapshot value);
    }
}
