using System;
using System.Windows;
using PCLimpo.Core;
using PCLimpo.Views;

namespace PCLimpo
{
    /// <summary>
    /// A entrada do programa. Além da janela, o PCLimpo se abre a si mesmo, elevado, em dois modos
    /// de ajuda: remover o que pede administrador e liberar a RAM.
    /// </summary>
    public static class App
    {
        [STAThread]
        public static int Main(string[] args)
        {
            // Remover.RunElevated: --elevated-remove REQUEST RESULT SHA256
            if (args.Length == 4 && args[0] == "--elevated-remove")
            {
                var request = Remover.ReadJson<RemovalRequest>(args[1]);
                Remover.WriteJson(args[2], Remover.PerformRequest(request, args[1], args[3]));
                return 0;
            }
            // RamCleaner.Run: the exit code is RunHere's answer.
            if (args.Length == 1 && args[0] == "--liberar-ram")
                return RamCleaner.RunHere();

            var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
            Theme.Apply(app.Resources);
            return app.Run(new MainWindow());
        }
    }
}
