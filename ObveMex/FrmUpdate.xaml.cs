/*
 * Drives the update window. On load it makes sure a temporary download folder exists beside the
 * running executable. On search it compares the local files with the files listed at a configured
 * URL, queues each remote file that is missing locally or newer by whole seconds, and downloads
 * those into the temporary folder. Each successful download advances static counters shared by the
 * handlers. When the percentage reaches 100, the downloaded files are copied over the local ones
 * and the success view is shown.
 */
namespace ObveMex
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Configuration;
    using System.IO;
    using System.Net;
    using ObveMex.Models;
    using System.Reflection;
    /// <summary>
    /// Interaction logic for FrmUpdate.xaml
    /// </summary>
    public partial class MainWindow
    {
        /// <summary>
        /// Both paths are built from the entry executable's folder and end in a backslash, so a
        /// file name can be appended directly.
        /// </summary>
        string TemFiles = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + "\\TempFiles\\";
        string LocalPathFiles = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + "\\";

        /// <summary>
        /// Counts successful downloads. It is compared with TotalFilesToUpdate to get the
        /// percentage shown in the progress bar.
        /// </summary>
        private static int progreso;
        private static int TotalFilesToUpdate;

        public MainWindow()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Creating the folder here means the downloads started later have a target directory. If
        /// creation fails, only a message box is shown and the window stays open.
        /// </summary>
        private void Window_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                if (!Directory.Exists(TemFiles))
                {
                    Directory.CreateDirectory(TemFiles);
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message, MelletiaLib.AuxCia, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Runs the whole check-and-download flow. Listing errors arrive as Message text inside the
        /// returned lists rather than as exceptions, so each result is checked before its Details
        /// are used.
        /// </summary>
        private async void BtSearch_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                STkProgreso.Visibility = System.Windows.Visibility.Visible;
                Pbar.Visibility = System.Windows.Visibility.Visible;
                Pbar.IsIndeterminate = true;
                LbLAviso.Content = "Listando aplicaciones locales";

                List<NewFiles> ListaNewFiles = new List<NewFiles>();
                
                LbLAviso.Content = "Buscando actualizaciones";
                // GetLocalFiles returns one entry: either a Message or the Details for the
                // top-level files of the folder.
                List<LocalFiles> LocalFiles = await ObveMex.MelletiaLib.GetLocalFiles(LocalPathFiles);

                // The setting is also the prefix for every download URI, since file names are
                // appended to it directly.
                string url = ConfigurationManager.AppSettings.Get("URLUpdate");
                List<urlFiles> urlDetail = await MelletiaLib.GeturlFiles(url);
                // Each entry carries either a Message for a failed listing or HEAD request, or the
                // list of remote file details.
                foreach (urlFiles urlitem in urlDetail)
                {
                    if (urlitem.Message.Trim().Length != 0)
                    {
                        System.Windows.MessageBox.Show(urlitem.Message, MelletiaLib.AuxCia, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                    }
                    else
                    {
                        foreach (urlFilesData itemDetalle in urlitem.Details)
                        {
                            // The local listing error is checked per remote file; the break leaves
                            // only this inner loop.
                            if (LocalFiles[0].Message.Trim().Length != 0)
                            {
                                System.Windows.MessageBox.Show(LocalFiles[0].Message.Trim(), MelletiaLib.AuxCia, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                                break;
                            }
                            // Matching uses exact, case-sensitive string equality on the file
                            // name.
                            LocalFilesData LocalArchivo = LocalFiles[0].Details.Find(LocalItem => LocalItem.NameFile == itemDetalle.NameFile);
                            if (LocalArchivo != null)
                            {
                                DateTime LocalArchivoAux = LocalArchivo.LastModified;
                                // Both times are truncated to whole seconds before comparing. For
                                // example, remote 10:00:05.7 and local 10:00:05.2 both become
                                // 10:00:05, so the file is not counted as newer.
                                DateTime urlArchivoAux = itemDetalle.LastModified.AddTicks(-itemDetalle.LastModified.Ticks % TimeSpan.TicksPerSecond);
                                LocalArchivoAux = LocalArchivoAux.AddTicks(-LocalArchivoAux.Ticks % TimeSpan.TicksPerSecond);
                                if (urlArchivoAux > LocalArchivoAux)
                                {
                                    ListaNewFiles.Add(new NewFiles { NameFile = itemDetalle.NameFile });
                                }
                            }
                            else
                            {
                                // A remote file with no local counterpart is always queued.
                                ListaNewFiles.Add(new NewFiles { NameFile = itemDetalle.NameFile });
                            }
                        }
                    }
                }
                if (ListaNewFiles.Count != 0)
                {
                    Pbar.IsIndeterminate = false;
                    BtSearch.Visibility = System.Windows.Visibility.Collapsed;
                    STkProgreso.Margin = new System.Windows.Thickness { Top = 40 };
                    // The denominator for the percentage is the number of queued files.
                    TotalFilesToUpdate = ListaNewFiles.Count;
                    foreach (NewFiles item in ListaNewFiles)
                    {
                        var uri = new Uri(url + item.NameFile);
                        // One WebClient is created per file, and its download is started without
                        // awaiting, so the downloads run concurrently. The QueryString entry
                        // carries the file name to the completion handler, which detaches itself
                        // from the client and disposes it.
                        WebClient Client = new WebClient();
                        Client.DownloadFileAsync(uri, TemFiles + item.NameFile);
                        Client.QueryString.Add("fileName", item.NameFile);
                        Client.DownloadFileCompleted += Clients_DownloadFileCompleted;
                    }
                }
                else
                {
                    //OCULTAMOS BOTONES DE INTERACCION
                    this.STkProgreso.Background = System.Windows.Media.Brushes.White;
                    // No file is newer: the search and progress controls are hidden and the
                    // up-to-date message and launch label are shown.
                    LbLAviso.FontSize = 22;
                    BtSearch.Visibility = System.Windows.Visibility.Collapsed;
                    Pbar.Visibility = System.Windows.Visibility.Collapsed;
                    LblPorcentaje.Visibility = System.Windows.Visibility.Collapsed;
                    LblFileName.Visibility = System.Windows.Visibility.Collapsed;
                    LblIrReloj.Visibility = System.Windows.Visibility.Visible;
                    LbLAviso.Content = "Su aplicaciones cuentan con la última versión";
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message, MelletiaLib.AuxCia, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Runs once per WebClient when its download ends.
        /// </summary>
        private void Clients_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            try
            {
                if (!e.Cancelled && e.Error == null)
                {
                    progreso++;
                    // Integer division: with 3 files, two completions give 200 / 3 = 66 and the
                    // third gives 100.
                    var ProgresoCalc = (progreso * 100) / TotalFilesToUpdate;
                    LblPorcentaje.Content = ProgresoCalc.ToString() + "%";
                    LblFileName.Content = ((WebClient)sender).QueryString["fileName"];
                    Pbar.Value = ProgresoCalc;
                    // A failed or cancelled download does not increment progreso, so this step
                    // runs only when every queued download has succeeded.
                    if (ProgresoCalc >= 100)
                    {
                        //TERMINO DE DESCARGAR LOS ERCHIVOS
                        string[] files = Directory.GetFiles(this.TemFiles);
                        foreach (string item in files)
                        {
                            // Any path containing the literal executable name is left in the
                            // temporary folder; every other file is moved.
                            if (item.IndexOf("UpdateMelletia.exe") == -1)
                            {
                                // The copy overwrites the local file, and the temporary copy is
                                // deleted afterwards.
                                File.Copy(item, LocalPathFiles + Path.GetFileName(item),true);
                                File.Delete(item);
                            }

                        }
                        this.STkProgreso.Background = System.Windows.Media.Brushes.White;
                        BtSearch.Visibility = System.Windows.Visibility.Collapsed;
                        Pbar.Visibility = System.Windows.Visibility.Collapsed;
                        LblPorcentaje.Visibility = System.Windows.Visibility.Collapsed;
                        LblFileName.Visibility = System.Windows.Visibility.Collapsed;
                        LbLAviso.FontSize = 22;
                        LbLAviso.Content = "La actualización ha concluido correctamente.";
                        LbLAviso.Margin = new System.Windows.Thickness { Top = 20, Bottom = 20 };
                        LblIrReloj.Visibility = System.Windows.Visibility.Visible;
                    }
                }
                else
                {
                    // Shows the full exception text, including its stack trace, for a failed
                    // download.
                    System.Windows.MessageBox.Show(e.Error.ToString(), MelletiaLib.AuxCia, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message, MelletiaLib.AuxCia, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
            ((WebClient)sender).DownloadFileCompleted -= Clients_DownloadFileCompleted;
            ((WebClient)sender).Dispose();
        }

        /// <summary>
        /// Starts the executable from the application folder and then shuts this application down.
        /// If the start throws, the shutdown is skipped and the error is shown instead.
        /// </summary>
        private void LblIrReloj_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {

            try
            {
                System.Diagnostics.Process.Start(LocalPathFiles + "RelojMelletia.exe");
                System.Windows.Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message, MelletiaLib.AuxCia, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }

        }
    }
}
