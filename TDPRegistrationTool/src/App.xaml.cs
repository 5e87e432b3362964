/*
 * Allows one running copy through a named mutex taken at startup, keeps any command-line arguments
 * for other code, and hands ReturnCode back as the process exit code.
 */
using System.Windows;

namespace TDPRegistrationTool
{
    public partial class App : Application
    {
        // リターンコード
        public static int ReturnCode;
        // コマンドライン引数
        public static string[] CommandLineArgs { get; private set; }

        // 多重起動防止
        System.Threading.Mutex _mutex = new System.Threading.Mutex(false, "TDPRegistrationTool");
        private void App_OnStartup(object sender, StartupEventArgs e)
        {
            // WaitOne(0) checks ownership without blocking; on failure the mutex is set to null so
            // Application_Exit never releases one it does not own.
            if (!_mutex.WaitOne(0, false))
            {
                MessageBox.Show("すでに起動されています", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                _mutex.Close();
                _mutex = null;
                Shutdown();
            }
            // With no arguments, CommandLineArgs stays null rather than an empty array.
            if (e.Args.Length == 0) return;
            CommandLineArgs = e.Args;
        }

        private void Application_Exit(object sender, ExitEventArgs e)
        {
            e.ApplicationExitCode = ReturnCode;
            if (_mutex != null)
            {
                _mutex.ReleaseMutex();
                _mutex.Close();
            }
        }
    }
}
