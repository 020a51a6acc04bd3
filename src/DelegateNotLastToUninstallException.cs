/*
 * Exception carrying the user-facing message when the delegate would be uninstalled while other
 * servers still look active.
 */
using System;

namespace InstallerCustomActions
{
    public class DelegateNotLastToUninstallException : Exception
    {
        public DelegateNotLastToUninstallException(string msg) : base(msg)
        { }
    }
}
