namespace PCLimpo.Core
{
    /// <summary>Acesso ao driver PawnIO, que o DriverSetup instala.</summary>
    public static class CoreDireto
    {
        /// <summary>The PawnIO driver service is registered on this computer.</summary>
        public static bool DriverInstalado() => Registries.KeyExists(@"HKLM\SYSTEM\CurrentControlSet\Services\PawnIO");
    }
}
