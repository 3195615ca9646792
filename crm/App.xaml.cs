namespace Quaratra
{
    public partial class App : System.Windows.Application
    {
    }
}
