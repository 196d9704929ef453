/*
 * Entry point that chooses between command-line processing and the WPF window, returning the
 * command-line result, 0 after the window closes, or 1 when an exception escapes.
 */
using System;
using System.Windows;

namespace WelsaTec.OCR
{
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            try
            {
                // Any arguments go to CommandLine.Run except --open followed by at least one more
                // argument, so a bare --open is also handled as a command line.
                if (args.Length > 0 && !(args.Length > 1 && args[0] == "--open"))
                    return CommandLine.Run(args);
                return RunWindow(args);
            }
            catch (Exception ex)
            {
                // A failure while writing the message is ignored so Main still returns 1.
                try { Console.Error.WriteLine(ex.Message); } catch {}
                return 1;
            }
        }

        /// <summary>
        /// Kept out of Main so that command-line mode never loads the WPF assemblies.
        /// </summary>
        static int RunWindow(string[] args)
        {
            AppSettings settings = AppSettings.Load();
            L.Initialize(settings.Language);
            Application app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
            // UI-thread exceptions are shown in a message box and marked handled, so the
            // application keeps running instead of terminating.
            app.DispatcherUnhandledException += delegate(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
            {
                MessageBox.Show(e.Exception.Message, "WelsaTec OCR", MessageBoxButton.OK, MessageBoxImage.Error);
                e.Handled = true;
            };
            OcrWindow window = new OcrWindow(settings);
            if (args.Length > 1 && args[0] == "--open")
                window.OpenInitial(args);
            app.Run(window);
            return 0;
        }
    }
}
