// Stand-in for WPF's System.Windows.MessageBox (PresentationFramework): the text goes to the console and trace, no dialog.
using System.Diagnostics;

namespace System.Windows
{
    /// <summary>
    /// The button a message box was closed with.
    /// </summary>
    public enum MessageBoxResult
    {
        None = 0,
        OK = 1
    }

    /// <summary>
    /// Shows a message: writes it to the console and the trace and returns at once.
    /// </summary>
    public static class MessageBox
    {
        /// <summary>
        /// Writes the text and returns OK.
        /// </summary>
        public static MessageBoxResult Show(string messageBoxText)
        {
            Console.WriteLine(messageBoxText);
            Trace.WriteLine(messageBoxText);
            return MessageBoxResult.OK;
        }
    }
}
