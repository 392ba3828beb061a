/*
 * Declares private value types inside the TaskbarIcon window whose fields mirror the Win32
 * NOTIFYICONIDENTIFIER and RECT structures, so they can be passed to native calls.
 */
using lanneren.Engine.Extensions;
using lanneren.Models;
using lanneren.Engine.Tools;
using Ookii.Dialogs.Wpf;
using lanneren.Engine;
using lanneren.Engine.Management;
using lanneren.Engine.Windows;
using System;
using System.Collections.Concurrent;
using System.Management;
using System.Windows.Media.Animation;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;

namespace lanneren
{
    public partial class TaskbarIcon : Window
    {
        private struct NotifyIconIdentifier
        {
            /// <summary>
            /// Windows reads this size before the rest, so it must hold the struct's byte size,
            /// such as Marshal.SizeOf of it.
            /// </summary>
            public int cbSize;
            public IntPtr hWnd;
            public uint uID;
            public Guid guidItem;
        }
        private struct WinRect
        {
            public int left;
            public int top;
            public int right;
            public int bottom;
        }
    }
}
