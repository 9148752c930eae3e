// Test stand-in for WPF's System.Windows.MessageBox, which ConfigService calls on its error paths
// and which does not exist outside Windows. It shows nothing.
namespace System.Windows;

public enum MessageBoxButton { OK, OKCancel, YesNoCancel = 3, YesNo }

public enum MessageBoxImage { None, Error = 16, Warning = 48, Information = 64 }

public enum MessageBoxResult { None, OK }

public static class MessageBox
{
    public static MessageBoxResult Show(string text, string caption, MessageBoxButton button, MessageBoxImage icon)
        => MessageBoxResult.OK;
}
