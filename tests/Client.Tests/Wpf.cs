// The few WPF types that the client files compiled here name; this project has no WPF. A message
// box answers None, as if closed.
namespace System.Windows
{
    public enum MessageBoxButton { OK, YesNo }
    public enum MessageBoxImage { Error, Warning }
    public enum MessageBoxResult { None, Yes }

    public static class MessageBox
    {
        public static MessageBoxResult Show(string text, string caption, MessageBoxButton button, MessageBoxImage icon) =>
            MessageBoxResult.None;
    }
}

namespace System.Windows.Media
{
    public class ImageSource { }
}
