using System;
using System.Security.Principal;

namespace PCLimpo.Core
{
    /// <summary>Fatos deste processo que não mudam enquanto ele roda.</summary>
    public static class SystemInfo
    {
        /// <summary>The process runs elevated; read once, since elevation cannot change while it runs.</summary>
        public static readonly bool IsAdmin = ReadIsAdmin();

        private static bool ReadIsAdmin()
        {
            try
            {
                using (var id = WindowsIdentity.GetCurrent())
                    return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch { return false; }
        }
    }
}
