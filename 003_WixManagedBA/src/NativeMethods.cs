using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using System;
using System.Runtime.InteropServices;

namespace Wix.ManagedBA
{
    internal static class NativeMethods
    {
        [DllImport("user32.dll", EntryPoint = "MessageBoxW", CharSet = CharSet.Unicode)]
        private static extern int MessageBoxW(IntPtr hWnd, string text, string caption, int options);

        /// <summary>
        /// Win32 MessageBox; options are the MB_* flags, e.g. 53 = MB_RETRYCANCEL | MB_ICONWARNING.
        /// </summary>
        public static NativeMessageBoxResult MessageBox(IntPtr hWnd, string text, string caption, int options)
        {
            return new NativeMessageBoxResult(MessageBoxW(hWnd, text, caption, options));
        }
    }

    /// <summary>
    /// The button id MessageBox returns (IDOK = 1 ... IDCONTINUE = 11). Burn's Result uses the
    /// same numbers, so it converts to Result as it is.
    /// </summary>
    internal struct NativeMessageBoxResult
    {
        public static readonly NativeMessageBoxResult Cancel = new NativeMessageBoxResult(2);

        private readonly int id;

        public NativeMessageBoxResult(int id)
        {
            this.id = id;
        }

        public static implicit operator Result(NativeMessageBoxResult result)
        {
            return (Result)result.id;
        }

        public static bool operator ==(NativeMessageBoxResult left, NativeMessageBoxResult right)
        {
            return left.id == right.id;
        }

        public static bool operator !=(NativeMessageBoxResult left, NativeMessageBoxResult right)
        {
            return left.id != right.id;
        }

        public override bool Equals(object obj)
        {
            return obj is NativeMessageBoxResult other && other.id == this.id;
        }

        public override int GetHashCode()
        {
            return this.id;
        }
    }
}
