/*
 * Wraps a raw window handle as an IWin32Window, so it can be passed where Windows Forms expects an
 * owner window.
 */
using System;
using System.Windows.Forms;

namespace Wix.ManagedBA
{
    class WindowWrapper : IWin32Window
    {
        IntPtr _hwnd;

        public WindowWrapper(IntPtr handle)
        {
            _hwnd = handle;
        }

        #region IWin32Window Members
        public IntPtr Handle
        {
            get { return _hwnd; }
        }
        #endregion
    }
}
