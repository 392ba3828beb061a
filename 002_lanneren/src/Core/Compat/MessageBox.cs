using System;
using System.Runtime.InteropServices;

namespace lanneren.Core.Compat
{
    // WPF's MessageBox names for the WinUI code; the box itself is the Win32 MessageBoxW, whose
    // button, icon and result numbers are the ones WPF uses.

    public enum MessageBoxButton
    {
        OK = 0,
        OKCancel = 1,
        YesNoCancel = 3,
        YesNo = 4
    }

    public enum MessageBoxImage
    {
        None = 0,
        Error = 16,
        Hand = 16,
        Stop = 16,
        Question = 32,
        Warning = 48,
        Exclamation = 48,
        Information = 64,
        Asterisk = 64
    }

    public enum MessageBoxResult
    {
        None = 0,
        OK = 1,
        Cancel = 2,
        Yes = 6,
        No = 7
    }

    public static class MessageBox
    {
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int MessageBoxW(IntPtr hWnd, string text, string caption, uint type);

        private const uint MB_SETFOREGROUND = 0x00010000;

        public static MessageBoxResult Show(string text) =>
            Show(text, string.Empty, MessageBoxButton.OK, MessageBoxImage.None);

        public static MessageBoxResult Show(string text, string caption) =>
            Show(text, caption, MessageBoxButton.OK, MessageBoxImage.None);

        public static MessageBoxResult Show(string text, string caption, MessageBoxButton button) =>
            Show(text, caption, button, MessageBoxImage.None);

        public static MessageBoxResult Show(string text, string caption, MessageBoxButton button, MessageBoxImage icon) =>
            (MessageBoxResult)MessageBoxW(IntPtr.Zero, text ?? string.Empty, caption ?? string.Empty,
                (uint)button | (uint)icon | MB_SETFOREGROUND);
    }
}
