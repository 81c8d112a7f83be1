namespace Photon.SocketServer.Diagnostics
{
    using System;
    using System.Security.Principal;

    internal static class IsAdminUtil
    {
        /// <summary>
        /// Tells whether the process runs as an administrator. Outside Windows there is no such
        /// role, so it is false.
        /// </summary>
        public static bool Check()
        {
            if (!OperatingSystem.IsWindows())
            {
                return false;
            }

            using (var identity = WindowsIdentity.GetCurrent())
            {
                return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
            }
        }
    }
}
