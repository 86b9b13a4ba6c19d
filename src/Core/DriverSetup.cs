using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;

namespace PCLimpo.Core
{
    /// <summary>
    /// Ativa a leitura de temperatura de placa-mãe, velocidade dos fans e da RAM.
    /// O LibreHardwareMonitor só consegue ler esses sensores através do PawnIO, um
    /// driver assinado. Em vez de mandar baixar e instalar na mão, o PCLimpo instala
    /// de forma supervisionada — com o aviso do Windows.
    /// </summary>
    public static class DriverSetup
    {
        public const string PaginaOficial = "https://pawnio.eu/";
        public const string EnderecoDoInstalador =
            "https://github.com/namazso/PawnIO.Setup/releases/latest/download/PawnIO_setup.exe";
        public const string PacoteNoWinget = "namazso.PawnIO";

        public enum Resultado { Instalado, SemAdministrador, NaoTerminou, Falhou }

        /// <summary>Caminho do winget deste Windows, ou null se não for encontrado.</summary>
        public static string Winget()
        {
            // Any error, such as access denied to WindowsApps, yields null, and Instalar then
            // downloads the installer.
            try
            {
                // The alias under LocalAppData is tried first.
                var apps = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)
                    + @"\Microsoft\WindowsApps\winget.exe";
                if (File.Exists(apps)) return apps;
                var windowsApps = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + @"\WindowsApps";
                if (Directory.Exists(windowsApps))
                {
                    // Folder names compare as text, so descending order picks the name that sorts
                    // last, not always the highest version. Only folders that hold winget.exe
                    // count.
                    var winget = (from d in Directory.GetDirectories(windowsApps, "Microsoft.DesktopAppInstaller_*")
                                  orderby d descending select Path.Combine(d, "winget.exe")).FirstOrDefault(File.Exists);
                    if (winget != null) return winget;
                }
            }
            catch { }
            return null;
        }

        public static Resultado Instalar(out string detalhe)
        {
            detalhe = "";
            // Checked before anything is downloaded or started.
            if (!SystemInfo.IsAdmin) return Resultado.SemAdministrador;
            if (CoreDireto.DriverInstalado()) { detalhe = "já estava instalado"; return Resultado.Instalado; }

            var win = Winget();
            if (win != null)
            {
                // silencioso: aceita os acordos dos pacotes por estes flags, nao por pergunta.
                detalhe = "winget";
                // A winget failure or timeout, or the driver not showing up afterwards, falls
                // through to the direct download.
                if (Rodar(win, "install -e --id " + PacoteNoWinget + " --accept-package-agreements --accept-source-agreements --disable-interactivity", 300)
                    && Conferir()) return Resultado.Instalado;
            }

            var exe = Baixar();
            if (exe == null) { detalhe = "não deu para baixar o instalador"; return Resultado.Falhou; }

            // o instalador oficial roda com a janela dele e o Windows faz a pergunta de
            // administrador. Nao tem "sim" do PCLimpo por cima, de proposito.
            detalhe = "instalador oficial";
            // o arquivo fica aberto só para leitura enquanto a assinatura é conferida e o
            // instalador roda, para que ninguém o troque no meio
            using (File.Open(exe, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                if (!Assinado(exe)) { detalhe = "o instalador baixado não tem uma assinatura válida"; return Resultado.Falhou; }
                // Up to 900 seconds for the installer. A timeout or a nonzero exit code yields
                // NaoTerminou.
                if (!Rodar(exe, "", 900)) return Resultado.NaoTerminou;
            }
            // Deleted only after the handle above is closed, since it does not share delete
            // access. A failed delete is ignored.
            try { File.Delete(exe); } catch { }
            if (!Conferir()) return Resultado.NaoTerminou;
            return Resultado.Instalado;
        }

        private static bool Conferir()
        {
            // o servico leva alguns instantes depois do instalador terminar
            for (var i = 0; i < 10; i++)
            {
                // Polled up to 10 times, 600 ms apart: about 6 seconds at most.
                if (CoreDireto.DriverInstalado()) return true;
                Thread.Sleep(600);
            }
            return false;
        }

        private static bool Rodar(string programa, string argumentos, int segundos)
        {
            try
            {
                var p = new ProcessStartInfo(programa, argumentos);
                // With no arguments (the downloaded installer) the shell starts it, which lets
                // Windows show the elevation prompt. With arguments (winget) it runs hidden,
                // without the shell.
                p.UseShellExecute = string.IsNullOrEmpty(argumentos);
                p.CreateNoWindow = !string.IsNullOrEmpty(argumentos);
                if (p.CreateNoWindow) p.WindowStyle = ProcessWindowStyle.Hidden;
                using (var processo = Process.Start(p))
                {
                    // Shell execute can return null without a new process; that counts as failure.
                    if (processo == null) return false;
                    // On timeout the process is left running and only false is returned.
                    if (!processo.WaitForExit(segundos * 1000)) return false;
                    return processo.ExitCode == 0;
                }
            }
            catch { return false; }
        }

        private static string Baixar()
        {
            try
            {
                // so o binario oficial, da release do projeto no GitHub, e so por https
                var onde = new Uri(EnderecoDoInstalador);
                // If the address constant is changed to another host or to plain http, nothing is
                // downloaded.
                if (onde.Scheme != Uri.UriSchemeHttps || onde.Host != "github.com") return null;
                // Fixed name in the temp folder, so a previous copy is overwritten.
                var destino = Path.Combine(Path.GetTempPath(), "PawnIO_setup.exe");
                // Applies to the whole process, not only this download.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                using (var baixar = new WebClient()) baixar.DownloadFile(onde, destino);
                var arquivo = new FileInfo(destino);
                // 200 KiB is 204,800 bytes. A file of that size or smaller counts as a failed
                // download.
                return arquivo.Exists && arquivo.Length > 200 * 1024 ? destino : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Field order and types must match the native structures, since they are marshaled by
        /// layout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WINTRUST_FILE_INFO
        {
            public uint cbStruct;
            public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct WINTRUST_DATA
        {
            public uint cbStruct;
            public IntPtr pPolicyCallbackData, pSIPClientData;
            public uint dwUIChoice, fdwRevocationChecks, dwUnionChoice;
            public IntPtr pFile;
            public uint dwStateAction;
            public IntPtr hWVTStateData, pwszURLReference;
            public uint dwProvFlags, dwUIContext;
            public IntPtr pSignatureSettings;
        }

        [DllImport("wintrust.dll")]
        private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid action, ref WINTRUST_DATA data);

        // WINTRUST_ACTION_GENERIC_VERIFY_V2: a assinatura Authenticode do arquivo, com a cadeia até
        // uma raiz confiável do Windows
        private static readonly Guid VerificarAssinatura = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        /// <summary>O arquivo tem uma assinatura digital válida e intacta, sem perguntar nada na tela.</summary>
        private static bool Assinado(string arquivo)
        {
            // StructureToPtr copies the path string into unmanaged memory. DestroyStructure frees
            // that copy before the block itself is freed.
            var info = new WINTRUST_FILE_INFO { cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)), pcwszFilePath = arquivo };
            var ptr = Marshal.AllocHGlobal(Marshal.SizeOf(info));
            Marshal.StructureToPtr(info, ptr, false);
            try
            {
                // sem janela (WTD_UI_NONE), pelo arquivo (WTD_CHOICE_FILE), conferindo a revogação da cadeia
                var dados = new WINTRUST_DATA { cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_DATA)), dwUIChoice = 2, fdwRevocationChecks = 1, dwUnionChoice = 1, pFile = ptr };
                // dwStateAction stays 0, so no state handle is left open. Only a result of 0
                // counts as signed. -1 as hwnd is INVALID_HANDLE_VALUE, read as no interactive
                // user.
                return WinVerifyTrust(new IntPtr(-1), VerificarAssinatura, ref dados) == 0;
            }
            catch { return false; }
            finally
            {
                Marshal.DestroyStructure(ptr, typeof(WINTRUST_FILE_INFO));
                Marshal.FreeHGlobal(ptr);
            }
        }
    }
}
