/*
 * Runs a time-clock window where an employee types a code, is looked up, and registers a punch
 * stored in a local SQLite database, with a webcam photo or a placeholder image. On load the
 * window prepares the database and reads the stored API key. It enables the punch and maintenance
 * controls only when a key is present, then polls for updates every five seconds. Each punch is
 * saved locally through GuardarMarcacionLocal; when the Internet is reachable, ClSyncMarcaciones
 * posts the unprocessed rows to the REST API as multipart form data. The library calls here follow
 * one convention: an empty string or empty Mensaje means success, and any text is an error to show
 * or log.
 */
using Emgu.CV;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http.Headers;
using System.Net.Http;
using System.Net;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using Microsoft.AspNetCore.StaticFiles;
using Newtonsoft.Json;
using System.Windows.Threading;
using ControlAsistenciaWPF.Models;

namespace ControlAsistenciaWPF
{
    /// <summary>
    /// Lógica de interacción para FrmReloj.xaml
    /// </summary>
    public partial class FrmReloj : Window
    {
        /// <summary>
        /// Polls for available updates. Being a DispatcherTimer it raises Tick on the UI thread, so
        /// the handler can set controls directly. It is wired and started at the end of
        /// MainWindow_Loaded and stopped once an update is reported.
        /// </summary>
        readonly DispatcherTimer TimerUpdates = new();
        public FrmReloj()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Startup sequence: create the database, read the version and API key, configure controls,
        /// register this device, load overtime motives, migrate the schema, set images and camera
        /// info, fill the help text and start the update timer. An exception skips everything after
        /// the failing step, so the timer is not started in that case.
        /// </summary>
        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // CrearBD reports failure as text. An empty result lets loading continue; anything
                // else aborts before any control is enabled.
                string r_CrearBD = await MelletiaLib.CrearBD();
                if (r_CrearBD.Trim().Length != 0)
                {
                    MessageBox.Show(r_CrearBD.Trim(), MelletiaLib.AuxCia, MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // The version list feeds the help text and the device registration, and ListaVA[0]
                // is indexed later, so at least one entry is expected.
                List<VersionApp> ListaVA = await MelletiaLib.GetVersion("RelojMelletia.exe");

                // The Internet icon reflects the state at load time only; nothing here refreshes
                // it.
                if (await MelletiaLib.CheckInternet())
                    ImgInternet.Visibility = Visibility.Visible;

                // The empty list is replaced by GetAPIKey's result; element 0 carries either an
                // error in Mensaje or the stored key.
                List<APIKeyDatos> LAPIKey = new();
                LAPIKey = await MelletiaLib.GetAPIKey();
                // An error reading the key greys the maintenance buttons. The inputs are enabled
                // only in the branch below where a key exists, so here they are left as they are.
                if (LAPIKey[0].Mensaje.Trim().Length != 0)
                {
                    MessageBox.Show(LAPIKey[0].Mensaje.Trim(), MelletiaLib.AuxCia, MessageBoxButton.OK, MessageBoxImage.Error);
                    ImgWarning.Visibility = Visibility.Visible;
                    TxBWarning.Text = LAPIKey[0].Mensaje.Trim();
                    BtRestablecer.Foreground = Brushes.Silver;
                    BtSincronizar.Foreground = Brushes.Silver;
                    BtActualizar.Foreground = Brushes.Silver;
                }
                else
                {
                    // With no error but an empty key the window stays read-only, and Activar stays
                    // visible so a key can be entered.
                    if (LAPIKey[0].APIKey.Trim().Length == 0)
                    {
                        TxBWarning.Text = "No se encontró API Key, utilice la opción Activar, para ingresar una API Key válida.";
                        ImgWarning.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        // A stored key unlocks input and maintenance and hides Activar.
                        CBMotivoHExtras.IsEnabled = true;
                        TBObv.IsEnabled = true;
                        TBCodEmpleado.IsEnabled = true;
                        BtMarcar.IsEnabled = true;
                        BtRestablecer.IsEnabled = true;
                        BtSincronizar.IsEnabled = true;
                        BtActualizar.IsEnabled = true;
                        BtActivar.Visibility = Visibility.Collapsed;
                        BtRestablecer.Foreground = Brushes.DodgerBlue;
                        BtSincronizar.Foreground = Brushes.DodgerBlue;
                        BtActualizar.Foreground = Brushes.DodgerBlue;

                        // Host name, Windows account, file version and access time identify this
                        // terminal to the server in PostDispositivos; the messages it returns are
                        // not inspected here.
                        string HostName = Dns.GetHostName();
                        string DisUsuario = WindowsIdentity.GetCurrent().Name;
                        string Version = ListaVA[0].FileVersion;
                        string Accedio = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss tt");

                        List<OnlyMessage> lomPostDispositivos = await MelletiaLib.PostDispositivos(HostName, DisUsuario, Accedio, Version);

                        // The combo is cleared first so loading does not duplicate motives. Each
                        // item keeps the description as Text and the ID as Value, which BtMarcar
                        // later converts with Convert.ToInt16.
                        CBMotivoHExtras.Items.Clear();
                        DataTable dtCBMotivoHExtras = await MelletiaLib.ClMotivoHExtras();
                        if (dtCBMotivoHExtras.Rows.Count != 0)
                        {
                            foreach (DataRow row in dtCBMotivoHExtras.Rows)
                            {
                                MelletiaLib.ComboboxItem item_CBMotivoHExtras = new();
                                item_CBMotivoHExtras.Text = row["DescripcionMotivoHExtras"].ToString();
                                item_CBMotivoHExtras.Value = row["IDMotivoHExtras"].ToString();
                                CBMotivoHExtras.Items.Add(item_CBMotivoHExtras);
                            }
                            // Selecting index 0 means a motive is chosen whenever rows exist.
                            // BtMarcar casts SelectedItem and reads its Value, so it needs one
                            // selected.
                            CBMotivoHExtras.SelectedIndex = 0;
                        }

                        // ErrorUpdate is a static text on the library class; any content is shown
                        // in the warning area.
                        if (MelletiaLib.ErrorUpdate.Trim().Length != 0)
                        {
                            TxBWarning.Text = MelletiaLib.ErrorUpdate.Trim();
                            ImgWarning.Visibility = Visibility.Visible;
                        }
                    }
                }

                // The schema step runs whatever the key state, so the UsarWebCam column is in
                // place before any employee lookup or punch.
                await db_AlterAsync(LAPIKey[0].APIKey.Trim());

                // Both images use relative paths. ImgNoImagen is later encoded as the placeholder
                // photo when no camera picture is taken.
                PBFoto.Source = new BitmapImage(new Uri(@"imagen\foto.png", UriKind.Relative));
                ImgNoImagen.Source = new BitmapImage(new Uri(@"imagen\nopic.jpg", UriKind.Relative));

                TBCodEmpleado.Focus();

                // An empty camera name means no video device was found, and the camera icon stays
                // hidden.
                string nombrecamara = await MelletiaLib.CheckCameraDevice();
                if (nombrecamara.Trim().Length != 0)
                {
                    ImgCamara.Visibility = Visibility.Visible;
                    TxBCameraName.Text = nombrecamara.Trim() + ", dispositivo de vídeo detectado automáticamente.";
                }

                // Entries carrying a Message are only written to the console. The others build the
                // help text, with the licensee taken from the first GetNomEmpresa row.
                foreach (var Item in ListaVA)
                {
                    if (Item.Message.Trim().Length != 0)
                        Console.WriteLine(Item.Message);
                    else
                    {
                        List<NomEmpresaDatos> lNomEmpresa = await MelletiaLib.GetNomEmpresa();
                        TBHelp.Text = Item.CompanyName + "\n" + Item.ProductName + "\nVersión " + Item.FileVersion + "\n" + "Fecha creación " + Item.LastWriteTime + "\n" + "Licenciado a " + lNomEmpresa[0].NomEmpresa;
                    }
                }

                // Five-second interval. The handler is attached here, once per load.
                TimerUpdates.Tick += new EventHandler(TimerUpdates_Tick);
                TimerUpdates.Interval = new TimeSpan(0, 0, 5);
                TimerUpdates.Start();
            }
            catch (Exception ex)
            {
                // Errors are reported in three places: the warning area, the log through
                // GuardarLog with the current method name, and a message box.
                TxBWarning.Text = "Loaded devolvió, " + ex.Message;
                ImgWarning.Visibility = Visibility.Visible;
                string met = await MelletiaLib.MetodoActual();
                await MelletiaLib.GuardarLog("", met, ex.Message);
                MessageBox.Show(ex.Message, MelletiaLib.AuxCia, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Checks for updates synchronously on the UI thread each tick. A message keeps the timer
        /// running, so the warning is refreshed on the next tick. A non-zero Updates count shows
        /// the download icon and stops polling for the rest of the session.
        /// </summary>
        private void TimerUpdates_Tick(object? sender, EventArgs e)
        {
            try
            {
                List<CheckUpdates> lCUP = MelletiaLib.GetCheckUpdates2();
                if (lCUP[0].Mensaje.Trim().Length != 0)
                {
                    ImgWarning.Visibility = Visibility.Visible;
                    TxBWarning.Text = lCUP[0].Mensaje;
                    return;
                }
                else
                {
                    if (lCUP[0].Updates != 0)
                    {
                        ImgDownload.Visibility = Visibility.Visible;
                        TimerUpdates.Stop();
                    }
                }
            }
            catch (Exception ex)
            {
                ImgWarning.Visibility = Visibility.Visible;
                TxBWarning.Text = ex.Message;
            }
        }

        /// <summary>
        /// Looks the employee up on every text change, so each keystroke triggers a query. Blank
        /// text does nothing and leaves the previous name and button state in place.
        /// </summary>
        private async void TBCodEmpleado_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            try
            {
                if (TBCodEmpleado.Text.Trim().Length != 0)
                {
                    List<EmpleadoMarcaDatos> LEmpleado = await MelletiaLib.ClEmpleadosConsultaParaMarcar(TBCodEmpleado.Text.Trim());
                    // An empty list, or a row with no name, means the code is not known: the name
                    // is cleared and Marcar is disabled.
                    if (LEmpleado.Count != 0)
                    {
                        // A lookup error returns early and leaves BtMarcar as it was.
                        if (LEmpleado[0].Mensaje.Trim().Length != 0)
                        {
                            MessageBox.Show(LEmpleado[0].Mensaje.Trim(), MelletiaLib.AuxCia, MessageBoxButton.OK, MessageBoxImage.Error);
                            return;
                        }
                        if (LEmpleado[0].NombreEmpleado.Trim().Length != 0)
                        {
                            // Inactive employee. Clearing the text raises TextChanged again with
                            // an empty code, which the blank check above turns into a no-op.
                            if (!LEmpleado[0].EstadoEmpleado)
                            {
                                TBCodEmpleado.Text = "";
                                BtMarcar.IsEnabled = false;
                                MessageBox.Show(LEmpleado[0].NombreEmpleado.Trim() + ", ya no puedes marcar, comunicate con el área de soporte.", MelletiaLib.AuxCia, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                            }
                            else
                            {
                                // The default photo replaces any capture from a previous punch
                                // before the new name is shown.
                                PBFoto.Source = new BitmapImage(new Uri(@"/imagen/foto.png", UriKind.Relative));
                                LblNombreEmpleado.Content = LEmpleado[0].NombreEmpleado.Trim();
                                BtMarcar.IsEnabled = true;
                            }
                        }
                        else
                        {
                            LblNombreEmpleado.Content = "";
                            BtMarcar.IsEnabled = false;
                        }
                    }
                    else
                    {
                        LblNombreEmpleado.Content = "";
                        BtMarcar.IsEnabled = false;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Melletia Perú", MessageBoxButton.OK, MessageBoxImage.Error);
                string met = await MelletiaLib.MetodoActual();
                await MelletiaLib.GuardarLog("", met, ex.Message);
            }
        }

        private async void Activar_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Opens the activation window first and then closes this clock window.
                FrmActivar _Form = new();
                _Form.Show();
                this.Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Melletia Perú", MessageBoxButton.OK, MessageBoxImage.Error);
                string met = await MelletiaLib.MetodoActual();
                await MelletiaLib.GuardarLog("", met, ex.Message);
            }
        }

        /// <summary>
        /// Registers one punch. It validates the key and code and enforces the minimum gap since
        /// today's last punch. It then captures or substitutes a photo, stores the punch in SQLite,
        /// resets the form and, when online, pushes pending punches to the server.
        /// </summary>
        private async void BtMarcar_ClickAsync(object sender, RoutedEventArgs e)
        {
            List<APIKeyDatos> LAPIKey = new();
            string UltimaMarcacion;
            short TiempoEntreMarcas;
            byte[] binaryImagen;

            try
            {
                LAPIKey = new List<APIKeyDatos>();
                LAPIKey = await MelletiaLib.GetAPIKey();
                // Each validation shows its reason and stops before any photo or insert is made.
                if (LAPIKey[0].Mensaje.Trim().Length != 0)
                {
                    MessageBox.Show(LAPIKey[0].Mensaje.Trim(), "Melletia Perú", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                else if (LAPIKey[0].APIKey.Trim().Length == 0)
                {
                    MessageBox.Show("API Key esta vacia, para poder continuar ingrese una API Key válida.", "Melletia Perú", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                else if (TBCodEmpleado.Text.Trim().Length == 0)
                {
                    MessageBox.Show("Ingrese un código de empleado para poder continuar.", "Melletia Perú", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // This default applies when there is no earlier punch today, so a first punch
                // passes whatever gap is configured.
                double MinutosDesdeUltimaMarcaMenor = double.MaxValue;
                // Only the date part is kept: the first ten characters of yyyy-MM-dd HH:mm:ss are
                // yyyy-MM-dd. GetUltimaMarcacion therefore looks for the employee's last punch on
                // the current day.
                string sFechaHoraActual = DateTime.Now.ToString("yyyy-MM-dd HH':'mm':'ss").Substring(0, 10);
                UltimaMarcacion = await MelletiaLib.GetUltimaMarcacion(TBCodEmpleado.Text.Trim(), sFechaHoraActual);
                if (UltimaMarcacion.Trim().Length != 0)
                {
                    // TiempoEntreMarcas turns the last punch time into elapsed minutes, which
                    // replace the default above.
                    MinutosDesdeUltimaMarcaMenor = await MelletiaLib.TiempoEntreMarcas(UltimaMarcacion);
                }

                string rutaFoto = "";
                TiempoEntreMarcas = await MelletiaLib.GetTiempoEntreMarcas();
                // The comparison is strict. With a configured gap of 5, a punch 3 minutes ago or
                // exactly 5 minutes ago is refused, while 5.1 minutes passes.
                if (MinutosDesdeUltimaMarcaMenor > TiempoEntreMarcas)
                {
                    TBCodEmpleado.Focus();

                    // Photo failures are logged and swallowed, and rutaFoto is reset. The
                    // placeholder path below then takes over, so the punch still goes through.
                    try
                    {
                        // Whether a photo is taken depends on the employee's UsarWebCam flag. A
                        // lookup message is only logged and leaves rutaFoto empty.
                        List<MUsarWebCam> _MUsarWebCam = await MelletiaLib.GetUsarWebCam(TBCodEmpleado.Text);
                        if (_MUsarWebCam[0].Mensaje.Trim().Length != 0)
                        {
                            string metodo = await MelletiaLib.MetodoActual();
                            await MelletiaLib.GuardarLog("", metodo, "Tomar foto devolvió, " + _MUsarWebCam[0].Mensaje.Trim());
                        }
                        else
                        {
                            if (_MUsarWebCam[0].UsarWebCam)
                            {
                                string nombrecamara = await MelletiaLib.CheckCameraDevice();
                                if (nombrecamara.Trim().Length != 0)
                                {
                                    // Opens device 0 through the DirectShow backend. The using
                                    // block releases the camera once the frame is saved.
                                    using (var capture = new VideoCapture(0, VideoCapture.API.DShow))
                                    {
                                        // The first QueryFrame only checks that the camera returns
                                        // an image; a second frame is grabbed and that one is
                                        // saved.
                                        if (capture.QueryFrame() != null)
                                        {
                                            var image = capture.QueryFrame();
                                            String rutaTemporal = System.IO.Path.GetTempPath();
                                            // The file name is a random number from 10 to 99999 in
                                            // the user's temp folder, for example 4821.jpg.
                                            var ranNo = new Random().Next(10, 100000);
                                            rutaFoto = rutaTemporal + ranNo.ToString() + ".jpg";
                                            image.Save(rutaFoto);
                                            PBFoto.Source = new BitmapImage(new Uri(rutaFoto, UriKind.Absolute));
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        string metodo = await MelletiaLib.MetodoActual();
                        await MelletiaLib.GuardarLog("", metodo, "Tomar foto devolvió Exception, " + ex.Message);
                        rutaFoto = "";
                    }

                    // Without a camera photo, the ImgNoImagen picture is encoded as JPEG into a
                    // temp file, so every punch carries an image and a .jpg name.
                    if (rutaFoto.Trim().Length == 0)
                    {
                        String rutaTemporal = System.IO.Path.GetTempPath();
                        var ranNo = new Random().Next(10, 100000);
                        rutaFoto = rutaTemporal + ranNo.ToString() + ".jpg";
                        var bmp = ImgNoImagen.Source as BitmapImage;

                        // The using declaration keeps the stream open until the end of this if
                        // block. Disposing it there writes the JPEG to disk before the file is
                        // read below.
                        using var fileStream = new FileStream(rutaFoto, FileMode.Create);
                        var encoder = new JpegBitmapEncoder();
                        encoder.Frames.Add(BitmapFrame.Create(bmp!));
                        encoder.Save(fileStream);
                    }

                    // The whole file is read into memory. These bytes are what
                    // GuardarMarcacionLocal stores and the sync later uploads.
                    FileStream file = System.IO.File.OpenRead(rutaFoto);
                    byte[] data = new byte[file.Length];
                    file.Read(data, 0, (int)file.Length);
                    file.Close();
                    binaryImagen = data;

                    //Guarda marcación en SQLite
                    string resultado = await GuardarMarcacionLocal(TBCodEmpleado.Text.Trim(), Convert.ToInt16((CBMotivoHExtras.SelectedItem as MelletiaLib.ComboboxItem).Value), binaryImagen, TBObv.Text.Trim(), rutaFoto);
                    // GuardarMarcacionLocal returns an empty string on success. Any text aborts
                    // before the form is cleared, so the same input stays for a retry.
                    if (resultado.Trim().Length != 0)
                    {
                        MessageBox.Show(resultado, MelletiaLib.AuxCia, MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                    else
                        MessageBox.Show("Su marcación se registró exitosamente.", MelletiaLib.AuxCia, MessageBoxButton.OK, MessageBoxImage.Information);

                    //Limpiamos
                    TBCodEmpleado.Text = "";
                    // The code box was emptied just above, which raises TextChanged with a blank
                    // code and changes nothing. The remaining fields are reset here by hand.
                    TBObv.Text = "";
                    LblNombreEmpleado.Content = "";
                    CBMotivoHExtras.SelectedIndex = 0;

                    //Si cuenta con internet se ejecuta un sync de marcaciones inmediatamente despues de marcar.
                    if (await MelletiaLib.CheckInternet())
                    {
                        // The sync uploads every unprocessed row, not just this punch. Server
                        // messages are appended to the warning text and logged. A message whose
                        // EstadoEmpleado is false is also shown as a dialog.
                        List<SyncMarcacionesMensajeM> listaSyncMarcacionesMensajeM = await ClSyncMarcaciones();
                        foreach (var item in listaSyncMarcacionesMensajeM)
                        {
                            if (item.Mensaje.Trim().Length != 0)
                            {
                                TxBWarning.Text += "• Sincronizar marcaciones devolvió, " + item.Mensaje.Trim() + "\n";
                                string met = await MelletiaLib.MetodoActual();
                                await MelletiaLib.GuardarLog("", met, item.Mensaje.Trim());

                                if (!item.EstadoEmpleado)
                                    MessageBox.Show(item.Mensaje.Trim(), MelletiaLib.AuxCia, MessageBoxButton.OK, MessageBoxImage.Exclamation);

                                ImgWarning.Visibility = Visibility.Visible;
                                resultado = item.Mensaje.Trim();
                            }
                        }
                    }
                }
                else
                {
                    // Too-early punch: the form is reset and the elapsed minutes are shown through
                    // the ## format, for example 3.6 displays as 4.
                    TBObv.Text = "Ingrese observación";
                    TBCodEmpleado.Text = "";
                    CBMotivoHExtras.SelectedIndex = 0;
                    MessageBox.Show("Usted ya marcó hace " + MinutosDesdeUltimaMarcaMenor.ToString("##") + " minuto(s).", MelletiaLib.AuxCia, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                }
            }
            catch (Exception ex)
            {
                // Exceptions from validation, photo storage or sync all end here, producing
                // warning text, a log entry and a dialog.
                TxBWarning.Text += "• Sincronizar devolvió, " + ex.Message + "\n";
                ImgWarning.Visibility = Visibility.Visible;
                string met = await MelletiaLib.MetodoActual();
                await MelletiaLib.GuardarLog("", met, ex.Message);
                MessageBox.Show(ex.Message, MelletiaLib.NomEmpresa, MessageBoxButton.OK, MessageBoxImage.Error);
            }

        }

        /// <summary>
        /// Runs the insert on a thread-pool thread through Task.Run and returns an empty string or
        /// an error text. The employee's corporation, company, site and cost-centre codes come from
        /// ClDatosCESCC; without a row nothing is inserted.
        /// </summary>
        private async Task<string> GuardarMarcacionLocal(string CodEmpleado, int IDMotivoHExtras, byte[] BinaryImagen, string Obv, string RutaImagen)
        {
            return await Task.Run(async () =>
            {
                string resultado = "";

                try
                {
                    string CodCorp = "";
                    string CodEmpresa = "";
                    string CodSede = "";
                    string CodSedeCCostoCliente = "";
                    string FechaHoraMarcacion = "";

                    DataTable datosCESCC = await MelletiaLib.ClDatosCESCC(CodEmpleado);
                    if (datosCESCC.Rows.Count != 0)
                    {
                        // If several rows come back, the values of the last one are kept.
                        foreach (DataRow row in datosCESCC.Rows)
                        {
                            CodCorp = row["CodCorp"].ToString()!;
                            CodEmpresa = row["CodEmpresa"].ToString()!;
                            CodSede = row["CodSede"].ToString()!;
                            CodSedeCCostoCliente = row["CodSedeCCostoCliente"].ToString()!;
                        }

                        // The punch time is taken on this machine at insert time, formatted as
                        // yyyy-MM-dd HH:mm:ss.
                        FechaHoraMarcacion = DateTime.Now.ToString("yyyy-MM-dd HH':'mm':'ss");

                        // Machine name and Windows user record where the punch was made. Latitude
                        // and longitude are fixed at 0 for this desktop client.
                        string Dispositivo = Environment.MachineName;
                        string DispositivoUsuario = Environment.UserName;
                        double Latitud = 0;
                        double Longitud = 0;
                        // Name, extension and MIME type all derive from the temp photo path. For
                        // example, a path ending in 4821.jpg gives 4821.jpg, .jpg and image/jpeg.
                        string NombreImagen = Path.GetFileName(RutaImagen);
                        string Extension = Path.GetExtension(RutaImagen);
                        string ContentType = await GetMime(RutaImagen);

                        resultado = await MelletiaLib.ClInsertarMarcaciones(CodCorp, CodEmpresa, CodSede, CodSedeCCostoCliente, CodEmpleado, FechaHoraMarcacion, IDMotivoHExtras, Dispositivo, DispositivoUsuario, Latitud, Longitud, NombreImagen, BinaryImagen, Extension, ContentType, Obv);
                    }
                    else
                        resultado = "No se encontró datos de empresa, no se puede continuar.";
                }
                catch (Exception ex)
                {
                    // Errors are logged and returned as text prefixed with the method name, so the
                    // caller shows them and does not clear the form.
                    string met = await MelletiaLib.MetodoActual();
                    await MelletiaLib.GuardarLog("", met, ex.Message);
                    resultado = "GuardarMarcacionLocal, " + ex.Message;
                }

                return resultado;
            });
        }

        /// <summary>
        /// Maps a file name's extension to a MIME type using the ASP.NET Core static files table.
        /// For an unknown extension TryGetContentType returns false and the result is null.
        /// </summary>
        private static async Task<string> GetMime(string FileName)
        {
            return await Task.Run(() =>
            {
                new FileExtensionContentTypeProvider().TryGetContentType(FileName, out var mimeType);
                return mimeType!;
            });
        }

        /// <summary>
        /// Uploads each local punch with Procesado=0 to the MarcacionesPost endpoint, one request
        /// per row, and collects one message object per outcome. Entries with an empty Mensaje are
        /// skipped by both callers. An exception stops the remaining rows and adds its text as the
        /// last entry.
        /// </summary>
        private async Task<List<SyncMarcacionesMensajeM>> ClSyncMarcaciones()
        {
            List<SyncMarcacionesMensajeM> ListaSMM = new();
            try
            {
                List<APIKeyDatos> LAPIKey = new();
                LAPIKey = await MelletiaLib.GetAPIKey();
                // The key is read again here because this method runs both after a punch and from
                // the Sincronizar button.
                if (LAPIKey[0].Mensaje.Trim().Length != 0)
                {
                    ListaSMM.Add(new SyncMarcacionesMensajeM { Mensaje = LAPIKey[0].Mensaje.Trim() });
                }
                else
                {
                    if (LAPIKey[0].APIKey.Trim().Length == 0)
                    {
                        ListaSMM.Add(new SyncMarcacionesMensajeM { Mensaje = "API Key esta vacia, para poder continuar ingrese una API Key válida." });
                    }
                    else
                    {
                        string APIKey = LAPIKey[0].APIKey.Trim();

                        // The pending rows are loaded fully into a DataTable before any request,
                        // so no reader stays open while the posts run.
                        using (SQLiteConnection conn = new("Data Source=" + MelletiaLib.dbPath))
                        {
                            conn.Open();
                            using SQLiteCommand cmd = new SQLiteCommand("select CodCorp, CodEmpresa, CodSede,CodSedeCCostoCliente, CodEmpleado, FechaHoraMarcacion, IdMarcacion, IDMotivoHExtras, Dispositivo, DispositivoUsuario, Latitud, Longitud, NombreImagen, BinaryImagen, Extension, ContentType, Obv from TabMarcaciones where Procesado=0;", conn);
                            cmd.CommandType = CommandType.Text;
                            using SQLiteDataAdapter da = new(cmd);
                            DataTable dt = new DataTable();
                            da.Fill(dt);

                            if (dt.Rows.Count != 0)
                            {
                                foreach (DataRow row in dt.Rows)
                                {
                                    // The photo bytes stored by GuardarMarcacionLocal are sent
                                    // back as the file part.
                                    byte[] binaryImagen = (byte[])row["BinaryImagen"];

                                    // A new HttpClient is created per row, so the Accept header
                                    // below is added once to each client.
                                    using (var client = new HttpClient())
                                    {
                                        string coreUrl = MelletiaLib.URLNetCoreAPI + "/api/MarcacionesPost";

                                        using (var content = new MultipartFormDataContent())
                                        {
                                            // The form field names are what the endpoint receives.
                                            // The photo travels as a part named file with its
                                            // stored name and content type, and MarcacionSync is
                                            // sent as 0.
                                            content.Add(new StringContent(APIKey), "APIKey");
                                            content.Add(new StringContent(row["CodCorp"].ToString()!), "CodCorp");
                                            content.Add(new StringContent(row["CodEmpresa"].ToString()!), "CodEmpresa");
                                            content.Add(new StringContent(row["CodSede"].ToString()!), "CodSede");
                                            content.Add(new StringContent(row["CodSedeCCostoCliente"].ToString()!), "CodSedeCCostoCliente");
                                            content.Add(new StringContent(row["CodEmpleado"].ToString()!), "CodEmpleado");
                                            content.Add(new StringContent(row["FechaHoraMarcacion"].ToString()!), "FechaHoraMarcacion");
                                            content.Add(new StringContent(row["IDMotivoHExtras"].ToString()!), "IDMotivoHExtras");
                                            content.Add(new StringContent(row["Dispositivo"].ToString()!), "Dispositivo");
                                            content.Add(new StringContent(row["DispositivoUsuario"].ToString()!), "DispositivoUsuario");
                                            content.Add(new StringContent(row["Latitud"].ToString()!), "Latitud");
                                            content.Add(new StringContent(row["Longitud"].ToString()!), "Longitud");
                                            content.Add(new StringContent(row["NombreImagen"].ToString()!), "NombreImagen");
                                            Stream ms = new MemoryStream(binaryImagen);
                                            StreamContent streamContent = new(ms);
                                            streamContent.Headers.ContentType = MediaTypeHeaderValue.Parse(row["ContentType"].ToString()!);
                                            streamContent.Headers.ContentLength = ms.Length;
                                            streamContent.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data")
                                            {
                                                Name = "file",
                                                FileName = row["NombreImagen"].ToString()
                                            };
                                            content.Add(streamContent);
                                            content.Add(new StringContent(row["Extension"].ToString()!), "Extension");
                                            content.Add(new StringContent(row["ContentType"].ToString()!), "ContentType");
                                            content.Add(new StringContent("0"), "MarcacionSync");
                                            content.Add(new StringContent(row["Obv"].ToString()!), "Obv");
                                            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                                            HttpResponseMessage result = await client.PostAsync(coreUrl, content);
                                            if (result.IsSuccessStatusCode)
                                            {
                                                // The server answers with a list of statuses; only
                                                // the first is read.
                                                var resultMarcacionesStatus = JsonConvert.DeserializeObject<List<MarcacionesStatus>>(await result.Content.ReadAsStringAsync());
                                                if (resultMarcacionesStatus.Count == 0)
                                                    ListaSMM.Add(new SyncMarcacionesMensajeM { Mensaje = "Al guardar marcación en el servidor REST Net Core, devolvió una respuesta vacía, verificar." });
                                                else
                                                {
                                                    // A server message is passed on together with its
                                                    // EstadoEmpleado flag, and the row is not updated
                                                    // here.
                                                    if (resultMarcacionesStatus[0].Mensaje.Trim().Length != 0)
                                                        ListaSMM.Add(new SyncMarcacionesMensajeM { Mensaje = resultMarcacionesStatus[0].Mensaje.Trim(), EstadoEmpleado = resultMarcacionesStatus[0].EstadoEmpleado });
                                                    else
                                                    {
                                                        // Only an acceptance without a message updates the
                                                        // row's state through ActualizaEstadoMarcacion by
                                                        // IdMarcacion. Its returned text is added, and
                                                        // callers ignore it when empty.
                                                        string resultActualizaEstadoMarcacion = await MelletiaLib.ActualizaEstadoMarcacion(Convert.ToInt32(row["IdMarcacion"]));
                                                        ListaSMM.Add(new SyncMarcacionesMensajeM { Mensaje = resultActualizaEstadoMarcacion });
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                // An HTTP failure for one row is recorded with the
                                                // status code and headers, and the loop continues
                                                // with the next row.
                                                ListaSMM.Add(new SyncMarcacionesMensajeM { Mensaje = "Comunicación con servidor " + coreUrl + " REST Net Core devolvió, " + result.StatusCode + "; " + result.Content.Headers });
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ListaSMM.Add(new SyncMarcacionesMensajeM { Mensaje = ex.Message });
            }

            return ListaSMM;
        }

        /// <summary>
        /// Reset: after confirmation and a successful Internet check, the SQLite file is deleted,
        /// including any punches not yet synced. The application then shuts down, so the next start
        /// runs CrearBD again and a key has to be entered.
        /// </summary>
        private async void Restablecer_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (MessageBox.Show("Si ejecuta esta opción la aplicación restablecerá todos los datos al estado inicial, tendrá que ingresar su API Key para poder configurarlo de nuevo. ¿Está seguro de continuar?", "Melletia Perú", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    if (!await MelletiaLib.CheckInternet())
                        MessageBox.Show("Aparentemente no tienes conexión a Internet, vuelve a intentarlo de nuevo.", "Melletia Perú", MessageBoxButton.OK, MessageBoxImage.Error);
                    else
                    {
                        System.IO.File.Delete(MelletiaLib.dbPath);
                        // File.Delete does not throw for a missing file, so existence is checked
                        // afterwards to confirm the reset.
                        if (!System.IO.File.Exists(MelletiaLib.dbPath))
                        {
                            MessageBox.Show("La aplicación se ha restablecido correctamente, debe iniciar nuevamente e ingresar su API Key para volver a configurarlo.", MelletiaLib.NomEmpresa, MessageBoxButton.OK, MessageBoxImage.Warning);
                            Application.Current.Shutdown();
                        }
                        else
                            MessageBox.Show("No se ha podido restablecer la aplicación, por favor reintente.", MelletiaLib.NomEmpresa, MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
            }
            catch (Exception ex)
            {
                TxBWarning.Text = "Restablecer devolvió, " + ex.Message;
                ImgWarning.Visibility = Visibility.Visible;
                string met = await MelletiaLib.MetodoActual();
                await MelletiaLib.GuardarLog("", met, ex.Message);
                MessageBox.Show(ex.Message, "Melletia Perú", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Manual sync: pending punches are uploaded first, then master data is refreshed when a
        /// key exists. Messages from both steps are collected in resultado. The final dialog
        /// depends only on whether any text was gathered.
        /// </summary>
        private async void Sincronizar_Click(object sender, RoutedEventArgs e)
        {
            string met;
            try
            {
                bool internet = await MelletiaLib.CheckInternet();
                // ImgSync marks the work in progress, and each exit path in this method collapses
                // it again.
                ImgSync.Visibility = Visibility.Visible;
                if (!internet)
                {
                    ImgSync.Visibility = Visibility.Collapsed;
                    MessageBox.Show("Aparentemente no tienes conexión a Internet, vuelve a intentarlo de nuevo.", MelletiaLib.AuxCia, MessageBoxButton.OK, MessageBoxImage.Error);
                }
                else
                {
                    string resultado = "";

                    PBar.Visibility = Visibility.Visible;

                    List<APIKeyDatos> APIKeyLista = new();
                    APIKeyLista = await MelletiaLib.GetAPIKey();
                    if (APIKeyLista[0].Mensaje.Trim().Length != 0)
                    {
                        met = await MelletiaLib.MetodoActual();
                        await MelletiaLib.GuardarLog("", met, APIKeyLista[0].Mensaje.Trim());
                        MessageBox.Show(APIKeyLista[0].Mensaje.Trim(), MelletiaLib.AuxCia, MessageBoxButton.OK, MessageBoxImage.Error);
                        resultado = APIKeyLista[0].Mensaje.Trim();
                    }
                    else
                    {
                        List<SyncMarcacionesMensajeM> listaSyncMarcacionesMensajeM = await ClSyncMarcaciones();
                        foreach (var item in listaSyncMarcacionesMensajeM)
                        {
                            if (item.Mensaje.Trim().Length != 0)
                            {
                                met = await MelletiaLib.MetodoActual();
                                await MelletiaLib.GuardarLog("", met, item.Mensaje.Trim());
                                resultado += "• Sincronizar marcaciones devolvió, " + item.Mensaje.Trim() + "\n";
                            }
                        }
                        // With an empty key, ClSyncMarcaciones has already reported it, and the
                        // master data step is skipped.
                        if (APIKeyLista[0].APIKey.Trim().Length != 0)
                        {
                            string resultadoSDM = await MelletiaLib.SincronizarDatosMaestro(APIKeyLista[0].APIKey.Trim());
                            if (resultadoSDM.Length != 0)
                            {
                                resultado += "• Sincronizar datos maestro devolvió, " + resultadoSDM + "\n";
                                met = await MelletiaLib.MetodoActual();
                                await MelletiaLib.GuardarLog("", met, resultadoSDM);
                            }
                        }
                    }
                    if (resultado.Trim().Length == 0)
                    {
                        ImgSync.Visibility = Visibility.Collapsed;
                        PBar.Visibility = Visibility.Hidden;
                        MessageBox.Show("La sincronización ha concluido exitosamente.", MelletiaLib.NomEmpresa, MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    else
                    {
                        TxBWarning.Text = resultado;
                        ImgWarning.Visibility = Visibility.Visible;
                        ImgSync.Visibility = Visibility.Collapsed;
                        PBar.Visibility = Visibility.Hidden;
                        MessageBox.Show("La sincronización concluyó con mensajes enviados desde el servidor, revise el icono de advertencias.", MelletiaLib.NomEmpresa, MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
            }
            catch (Exception ex)
            {
                ImgSync.Visibility = Visibility.Collapsed;
                PBar.Visibility = Visibility.Hidden;
                TxBWarning.Text = "• Sincronizar devolvió, " + ex.Message;
                ImgWarning.Visibility = Visibility.Visible;
                met = await MelletiaLib.MetodoActual();
                await MelletiaLib.GuardarLog("", met, ex.Message);
                MessageBox.Show(ex.Message, MelletiaLib.AuxCia, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The kiosk shuts down right after starting the updater, which is taken from the clock's
        /// own folder.
        /// </summary>
        private void BtActualizar_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // AppContext.BaseDirectory ends with a directory separator, so appending the file
                // name yields a full path.
                Process.Start(AppContext.BaseDirectory + "UpdateMelletia.exe");
                Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, MelletiaLib.AuxCia, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Lets the window be moved by dragging its surface. DragMove only works while the left
        /// button is pressed, hence the check.
        /// </summary>
        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
                this.DragMove();
        }

        private void BtClose_Click(object sender, RoutedEventArgs e)
        {
            // Ends the whole application, not just this window.
            Application.Current.Shutdown();
        }

        private void BtURLMelletia_Click(object sender, RoutedEventArgs e)
        {
            // UseShellExecute is required on .NET to open a web address in the default browser.
            Process.Start(new ProcessStartInfo("http://asistencia.example/") { UseShellExecute = true });
        }

        private void BtLogin_Click(object sender, RoutedEventArgs e)
        {
            Process.Start(new ProcessStartInfo("http://rrhh.example/login") { UseShellExecute = true });
        }

        /// <summary>
        /// Opens the log viewer without blocking the clock window.
        /// </summary>
        private async void BtLog_ClickAsync(object sender, RoutedEventArgs e)
        {
            try
            {
                FrmLog _Form = new();
                _Form.Show();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Melletia Perú", MessageBoxButton.OK, MessageBoxImage.Error);
                string met = await MelletiaLib.MetodoActual();
                await MelletiaLib.GuardarLog("", met, ex.Message);
            }
        }

        private void BtHelp_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo("https://asistencia.example/windows") { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show("Al verificar link, " + ex.Message, MelletiaLib.AuxCia, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Adds the UsarWebCam flag to TabEmpleados when it is missing and sets it to 0 for every
        /// existing employee, so webcam capture starts off. Once the column exists, CheckColumna
        /// reports it and nothing runs. The reset to 0 happens only on the start that adds the
        /// column.
        /// </summary>
        private async Task db_AlterAsync(string APIKey)
        {
            try
            {
                List<MBoolResult> bResult = await MelletiaLib.CheckColumna("TabEmpleados", "UsarWebCam");
                if (bResult[0].Mensaje.Trim().Length != 0)
                {
                    MessageBox.Show(bResult[0].Mensaje, "Melletia Perú", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                else
                {
                    if (!bResult[0].Valor)
                    {
                        string r_AddColumnaBool = await MelletiaLib.AddColumnaBool("TabEmpleados", "UsarWebCam");
                        if (r_AddColumnaBool.Trim().Length != 0)
                        {
                            MessageBox.Show(r_AddColumnaBool.Trim(), "Melletia Perú", MessageBoxButton.OK, MessageBoxImage.Error);
                            return;
                        }
                        else
                        {
                            using (SQLiteConnection conn = new("Data Source=" + MelletiaLib.dbPath))
                            {
                                conn.Open();

                                DbCommand com = conn.CreateCommand();
                                string qry = "update TabEmpleados set UsarWebCam=0;";
                                com.CommandText = qry;
                                com.ExecuteNonQuery();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures only show a dialog; MainWindow_Loaded carries on afterwards.
                MessageBox.Show("Al verificar columna, " + ex.Message, MelletiaLib.AuxCia, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
