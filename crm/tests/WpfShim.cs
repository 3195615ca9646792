// Test-only: the System.Windows members that the compiled repository code calls, defined here so
// that they bind to these (not to WPF, which Mono lacks). A message box prints its text; a shutdown
// throws; DocProcessor's preview window is declined, so nothing goes to the printer.
namespace System.Windows
{
    public enum MessageBoxButton { OK, OKCancel, YesNoCancel = 3, YesNo }

    public enum MessageBoxImage { None, Hand = 16, Error = 16, Question = 32, Exclamation = 48, Asterisk = 64 }

    public enum MessageBoxResult { None, OK, Cancel, Yes = 6, No }

    public static class MessageBox
    {
        public static MessageBoxResult Show(string text, string caption = "", MessageBoxButton button = MessageBoxButton.OK, MessageBoxImage icon = MessageBoxImage.None)
        {
            Console.WriteLine("MessageBox: " + text);
            return MessageBoxResult.OK;
        }
    }

    public class Application
    {
        public static Application Current { get; } = new Application();

        public void Shutdown(int exitCode) => throw new InvalidOperationException("Application.Shutdown(" + exitCode + ")");
    }
}

namespace Quaratra.View
{
    public class DocumentsTools
    {
        public void LoadFile(string fileName) { }

        public bool? ShowDialog() => false;
    }
}
