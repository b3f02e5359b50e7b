/*
 * Program entry point. It parses command-line switches, resolves the web and data folders,
 * initialises the database and, if asked, an initial admin. It then starts the audio engine, the
 * scheduler and the HTTP server. These run either headless until Ctrl+C or behind the status
 * window. With --init-only the program stops after the database step and starts nothing else. On
 * shutdown it stops the HTTP server, scheduler and audio engine in the reverse of their start
 * order.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using TimbreEscolar;

namespace TimbreEscolar
{
    public static class Program
    {
        [DllImport("kernel32.dll")]
        private static extern IntPtr GetConsoleWindow();

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        private const int SW_HIDE = 0;

        /// <summary>
        /// Windows Forms needs the main thread in a single-threaded apartment for the status window
        /// and its message boxes.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            bool headlessMode = false;
            bool initOnly = false;
            int port = 8080;
            string dataDirArg = null;
            string wwwDirArg = null;
            string initUser = null;
            string initPass = null;
            string initName = "Administrador ColeTimbre";

            if (args != null)
            {
                // Switches match without regard to case, and unknown ones are ignored. A later
                // copy of the same switch overrides an earlier one.
                foreach (string arg in args)
                {
                    if (string.Equals(arg, "--headless", StringComparison.OrdinalIgnoreCase))
                    {
                        headlessMode = true;
                    }
                    else if (string.Equals(arg, "--init-only", StringComparison.OrdinalIgnoreCase))
                    {
                        initOnly = true;
                    }
                    else if (arg.StartsWith("--port=", StringComparison.OrdinalIgnoreCase))
                    {
                        // The prefix "--port=" is 7 characters long. A value that is not a number,
                        // or lies outside 1 to 65535, is dropped; for example "--port=70000"
                        // leaves port at 8080.
                        int p;
                        if (int.TryParse(arg.Substring(7), out p) && p > 0 && p < 65536)
                        {
                            port = p;
                        }
                    }
                    else if (arg.StartsWith("--data-dir=", StringComparison.OrdinalIgnoreCase))
                    {
                        // Each Substring length matches its prefix: 11 for "--data-dir=", 10 for
                        // "--www-dir=" and 18 for the three admin switches. Trim strips any quote
                        // characters left around a quoted value.
                        dataDirArg = arg.Substring(11).Trim('\"');
                    }
                    else if (arg.StartsWith("--www-dir=", StringComparison.OrdinalIgnoreCase))
                    {
                        wwwDirArg = arg.Substring(10).Trim('\"');
                    }
                    else if (arg.StartsWith("--init-admin-user=", StringComparison.OrdinalIgnoreCase))
                    {
                        initUser = arg.Substring(18).Trim('\"');
                    }
                    else if (arg.StartsWith("--init-admin-pass=", StringComparison.OrdinalIgnoreCase))
                    {
                        initPass = arg.Substring(18).Trim('\"');
                    }
                    else if (arg.StartsWith("--init-admin-name=", StringComparison.OrdinalIgnoreCase))
                    {
                        initName = arg.Substring(18).Trim('\"');
                    }
                }
            }

            // Rutas absolutas seguras relativas al directorio de ejecución (resistente a rutas con espacios)
            string exePath = AppDomain.CurrentDomain.BaseDirectory;
            // GetFullPath resolves the ".." so that parentPath is the plain parent of the
            // executable's folder.
            string parentPath = Path.GetFullPath(Path.Combine(exePath, ".."));

            string finalWwwDir = wwwDirArg;
            if (string.IsNullOrEmpty(finalWwwDir))
            {
                string local = Path.Combine(exePath, "www");
                string parent = Path.Combine(parentPath, "www");
                // Prefers a www folder beside the executable, then one in the parent folder. If
                // neither exists, it falls back to the local path anyway.
                finalWwwDir = Directory.Exists(local) ? local : (Directory.Exists(parent) ? parent : local);
            }

            string finalDataDir = dataDirArg;
            if (string.IsNullOrEmpty(finalDataDir))
            {
                string localWww = Path.Combine(exePath, "www");
                string parentWww = Path.Combine(parentPath, "www");
                // The data folder follows the same folder test, not --www-dir. It goes to the
                // parent only when www is missing locally but present in the parent, so --www-dir
                // alone never moves the data folder.
                if (!Directory.Exists(localWww) && Directory.Exists(parentWww))
                {
                    finalDataDir = Path.Combine(parentPath, "data");
                }
                else
                {
                    finalDataDir = Path.Combine(exePath, "data");
                }
            }

            // Inicializar base de datos y persistencia
            Database.Initialize(finalDataDir, port);

            // Si se proporcionaron credenciales por la consola (ej. inicialización desde .bat), configurar el admin
            if (!string.IsNullOrWhiteSpace(initUser) && !string.IsNullOrWhiteSpace(initPass))
            {
                // Runs only when both the user and the password are non-blank. Without
                // --init-admin-name the default display name is used.
                Database.ConfigureInitialAdmin(initUser, initPass, initName);
                Console.WriteLine("[ColeTimbre] Administrador inicial configurado: " + initUser);
            }

            // Si se ejecuta en modo --init-only, salir tras crear/configurar la base de datos sin abrir interfaz
            if (initOnly)
            {
                Console.WriteLine("[ColeTimbre] Inicialización completada (--init-only).");
                // Returns before the audio engine, scheduler and server start, so --headless has
                // no effect when combined with --init-only.
                Environment.ExitCode = 0;
                return;
            }

            // Iniciar el motor de audio
            AudioEngine.Initialize();

            // Iniciar el motor de horarios programados
            Scheduler.Start();

            // Iniciar el servidor HTTP nativo
            HttpServer.Start(port, finalWwwDir);

            if (headlessMode)
            {
                Console.WriteLine("[ColeTimbre] Ejecutando en modo --headless en puerto " + port);
                var waitHandle = new System.Threading.ManualResetEvent(false);
                // Setting e.Cancel stops Ctrl+C from ending the process at once. The handler only
                // releases the wait, so the stop calls below still run.
                Console.CancelKeyPress += (s, e) => {
                    e.Cancel = true;
                    waitHandle.Set();
                };
                // Blocks the main thread until the Ctrl+C handler sets the event.
                waitHandle.WaitOne();
                HttpServer.Stop();
                Scheduler.Stop();
                AudioEngine.Stop();
            }
            else
            {
                try
                {
                    // GetConsoleWindow returns zero when the process has no console, and then
                    // there is nothing to hide. Any failure of the native calls is ignored.
                    IntPtr consoleWindow = GetConsoleWindow();
                    if (consoleWindow != IntPtr.Zero)
                    {
                        ShowWindow(consoleWindow, SW_HIDE);
                    }
                }
                catch { }

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // Blocks until the message loop ends. A user close only hides the form, so this
                // normally returns only after Application.Exit.
                Application.Run(new StatusForm(port, finalWwwDir));

                // Cleanup al cerrar completamente la aplicación
                HttpServer.Stop();
                Scheduler.Stop();
                AudioEngine.Stop();
            }
        }
    }
}
