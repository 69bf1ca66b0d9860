/*
 * Lists the application's stored log entries, exports them to a temporary text file opened in
 * Notepad, and clears them. MelletiaLib.ClLogListar returns a list whose first element holds
 * either an error text in Mensaje or the rows in LogDatos, and both load and export read only that
 * element. Delete bypasses that helper: it empties tablog directly through SQLite and then closes
 * the window.
 */
using ControlAsistenciaWPF.Models;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Windows;

namespace ControlAsistenciaWPF
{
    /// <summary>
    /// Lógica de interacción para frmLog.xaml
    /// </summary>
    public partial class FrmLog : Window
    {
        public FrmLog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Holds the latest ClLogListar result. It is replaced on load and again on each export.
        /// </summary>
        List<Log> Log = new List<Log>();
        private async void Window_LoadedAsync(object sender, RoutedEventArgs e)
        {
            try
            {
                Log = await MelletiaLib.ClLogListar();
                // An empty result leaves the list view unbound and disables export and delete.
                if (Log.Count != 0)
                {
                    // A non-empty Mensaje in the first element is an error text, and it is shown
                    // instead of the rows.
                    if (Log[0].Mensaje.Trim().Length != 0)
                    {
                        MessageBox.Show(Log[0].Mensaje.Trim(), MelletiaLib.AuxCia, MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                    else
                    {
                        List<LogDatos> LogDatos = Log[0].LogDatos;
                        LvLog.ItemsSource = LogDatos;
                    }
                }
                else
                {
                    BtLogDelete.IsEnabled = false;
                    BtLoExport.IsEnabled = false;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, MelletiaLib.AuxCia, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void BtLoExport_ClickAsync(object sender, RoutedEventArgs e)
        {
            try
            {
                // Export reads the log again rather than reusing what was loaded, so entries
                // written since the window opened are included. The button is enabled only if the
                // list had entries at load time.
                Log = await MelletiaLib.ClLogListar();
                if (Log[0].Mensaje.Trim().Length != 0)
                {
                    MessageBox.Show(Log[0].Mensaje.Trim(), MelletiaLib.AuxCia, MessageBoxButton.OK, MessageBoxImage.Error);
                }
                else
                {

                    // GetTempPath returns a path ending in a separator, so joining path and
                    // nomarchivo for Notepad gives the same file that Path.Combine wrote.
                    String path = System.IO.Path.GetTempPath();
                    List<LogDatos> LogDatos = Log[0].LogDatos;

                    Random generador = new Random();
                    // A six-digit zero-padded suffix, e.g. 42 gives MelletiaLog000042.txt. If a
                    // file with that name already exists in the temp folder, StreamWriter
                    // overwrites it.
                    string nomarchivo = "MelletiaLog" + generador.Next(0, 999999).ToString("D6") + ".txt"; 
                    // Crear un archivo para escritura
                    using (StreamWriter sw = new StreamWriter(System.IO.Path.Combine(path, nomarchivo)))
                    {
                        // Escribir datos en el archivo
                        foreach (LogDatos LD in LogDatos)
                        {
                            // Each entry becomes one line: date, module and message, separated by
                            // single spaces.
                            sw.WriteLine(LD.FechaLog + " " + LD.Modulo + " " + LD.Mensaje);
                        }
                    }

                    // Abrir el archivo creado con el Bloc de notas
                    Process.Start("notepad.exe", path + nomarchivo);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, MelletiaLib.AuxCia, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtLogDelete_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string sent = "";
                using (SQLiteConnection sqlite_conn = new SQLiteConnection("Data Source=" + MelletiaLib.dbPath))
                {
                    sqlite_conn.Open();
                    // Removes every row from tablog without asking for confirmation.
                    sent = "delete from tablog;";
                    using (var cmd = sqlite_conn.CreateCommand())
                    {
                        cmd.CommandText = sent;
                        cmd.ExecuteNonQuery();
                    }
                }
                // The window closes only after the delete succeeds. On an error the message is
                // shown and the window stays open.
                this.Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, MelletiaLib.AuxCia, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
