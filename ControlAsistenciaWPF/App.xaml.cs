using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;



namespace ControlAsistenciaWPF
{
    /// Interaction logic for App.xaml
    public partial class App : Application
    {
        /// <summary>
        /// Win32 ShowWindow command that restores a minimized window to its previous size and
        /// position.
        /// </summary>
        public const Int32 SW_RESTORE = 9;
        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        public static extern IntPtr FindWindow(string lpClassName, string lpWindowName);
        [System.Runtime.InteropServices.DllImport("user32")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);
        [System.Runtime.InteropServices.DllImport("user32")]
        public static extern bool IsIconic(IntPtr handle);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        public static extern bool ShowWindow(IntPtr handle, int nCmdShow);

        /// <summary>
        /// FindWindow matches the whole caption exactly, so this must stay identical to the clock
        /// window's title or an open instance will never be found.
        /// </summary>
        string TitleApp = "Melletia Perú Control de Asistencia";

        /// <summary>
        /// Because this is async void, any exception after an await would escape unobserved, so the
        /// whole body stays inside the try.
        /// </summary>
        protected override async void OnStartup(StartupEventArgs e)
        {
            FrmReloj? FrmReloj = null;
            try
            {
                base.OnStartup(e);

                // The list includes this process whenever its executable is named RelojMelletia, so
                // this exit only happens when the app runs under another name.
                Process[] procesonuevo = Process.GetProcessesByName(Path.GetFileNameWithoutExtension("RelojMelletia"));
                if (procesonuevo.Length == 0)
                {
                    Application.Current.Shutdown();
                    return;
                }

                // Read once, before any update file is copied, and reused by both service-start
                // branches below.
                Process[] proceso = Process.GetProcessesByName(Path.GetFileNameWithoutExtension("ServiceMelletia"));

                // Created before the branches, so it is built even on the paths that end by
                // shutting down.
                FrmReloj = new FrmReloj();

                // Pending updates are applied only when the database exists; otherwise the app
                // goes straight to the window check.
                if (File.Exists(MelletiaLib.dbPath))
                {
                    string TempFilesDirs = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + @"\TempFiles\";
                    string RelojDirs = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + @"\";

                    // Get Files from Folder  
                    var filePaths = new string[]{ };
                    // A missing TempFiles folder counts the same as an empty one, meaning no
                    // update was downloaded.
                    if (Directory.Exists(TempFilesDirs))
                    {
                        filePaths = Directory.GetFiles(TempFilesDirs);
                    }

                    //si se cumple es que no se ha descargado ninguna Actualizacion
                    if (filePaths.Length == 0)
                    {
                        // This window is not shown yet, so any match is another running instance;
                        // that one is restored and brought forward and this one exits.
                        IntPtr hWnd = FindWindow(null, TitleApp);
                        if (hWnd == IntPtr.Zero)
                        {
                            FrmReloj.Show();
                        }
                        else
                        {
                            if (IsIconic(hWnd))
                            {
                                ShowWindow(hWnd, SW_RESTORE);
                            }
                            SetForegroundWindow(hWnd);
                            // Shutdown does not leave this method, so the service check below
                            // still runs for a second instance.
                            Application.Current.Shutdown();
                        }

                        if (proceso.Length == 0)
                        {
                            //llama al exe de update
                            System.Diagnostics.ProcessStartInfo proc = new System.Diagnostics.ProcessStartInfo();
                            proc.FileName = RelojDirs + "ServiceMelletia.exe";
                            proc.Arguments = "0"; //verifica por si existe algun error
                            System.Diagnostics.Process.Start(proc);
                        }
                    }
                    else
                    {
                        int cantidad = 0;

                        foreach (string str in filePaths)
                        {
                            // A running executable cannot be overwritten, so the clock's own exe
                            // is left in TempFiles and only counted. The match is case-sensitive
                            // and tested on the full path.
                            if (str.IndexOf("RelojMelletia.exe") == -1)
                            {
                                // Use static Path methods to extract only the file name from the path.  
                                File.Copy(str, RelojDirs + Path.GetFileName(str), true);
                                System.IO.File.Delete(str);
                            }
                            else
                            {
                                cantidad += 1;
                            }
                        }

                        // A pending clock executable is handed to the update service with argument
                        // "1", and this instance exits. If the service is already running, the clock
                        // is shown and the executable waits for a later start.
                        if (cantidad != 0)
                        {
                            if (proceso.Length == 0)
                            {
                                //llama al exe de update
                                System.Diagnostics.ProcessStartInfo proc = new System.Diagnostics.ProcessStartInfo();
                                proc.FileName = RelojDirs + "ServiceMelletia.exe";
                                proc.Arguments = "1"; //verifica por si existe algun error
                                System.Diagnostics.Process.Start(proc);
                                Application.Current.Shutdown();
                            }
                            else
                            {
                                FrmReloj.Show();
                            }
                        }
                        else
                        {
                            // Reached only when every downloaded file was applied.
                            await MelletiaLib.ActualizaEstadoUpdates(0);
                            IntPtr hWnd = FindWindow(null, TitleApp);
                            if (hWnd == IntPtr.Zero)
                            {
                                FrmReloj.Show();
                            }
                            else
                            {
                                if (IsIconic(hWnd))
                                {
                                    ShowWindow(hWnd, SW_RESTORE);
                                }
                                SetForegroundWindow(hWnd);
                                Application.Current.Shutdown();
                            }
                        }
                    }
                }
                else
                {
                    // Without a database, only the single-instance check runs and the update
                    // service is not started.
                    IntPtr hWnd = FindWindow(null, TitleApp);
                    if (hWnd == IntPtr.Zero)
                    {
                        FrmReloj.Show();
                    }
                    else
                    {
                        if (IsIconic(hWnd))
                        {
                            ShowWindow(hWnd, SW_RESTORE);
                        }
                        SetForegroundWindow(hWnd);
                        Application.Current.Shutdown();
                    }
                }
                FrmReloj = null;
            }
            catch (Exception Ex)
            {
                // The error is kept in ErrorUpdate as well as shown, and the clock, which shows it
                // as a warning when it loads, is opened.
                MelletiaLib.ErrorUpdate = "Servicio de actualización devolvió, " + Ex.Message;
                MessageBox.Show("Servicio de actualización devolvió, " + Ex.Message, MelletiaLib.AuxCia, MessageBoxButton.OK, MessageBoxImage.Error);
                (FrmReloj ?? new FrmReloj()).Show();
            }
        }
    }
}
