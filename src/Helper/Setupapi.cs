/*
 * Calls into the Windows setup library, which installs a driver from its .inf file.
 */
using System;
using System.Runtime.InteropServices;

namespace WPC40.Helper
{
    public static class Setupapi
    {
        /// <summary>
        /// Runs the named section of an .inf file; cmdLine is "section flags path".
        /// </summary>
        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern void InstallHinfSection(IntPtr hwnd, IntPtr moduleHandle, string cmdLine, int nCmdShow);
    }  // end of class Setupapi
} //end of namespace WPC40.Helper
