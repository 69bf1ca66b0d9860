/*
 * Takes an API key from the text box, checks it with MelletiaLib, and then stores it or loads the
 * company's data before handing over to the clock window. GetApiKeyValida decides whether to go
 * on: any text it returns is shown as a warning and the window stays open. When it returns
 * nothing, an Internet check must pass. Then MelletiaLib.ErrorAPIKey chooses the path: a value of
 * 1 writes the key to the local SQLite database, and any other value runs SincronizarDatosMaestro.
 * Both paths open FrmReloj and close this window, and every exception is logged through GuardarLog
 * and shown.
 */
using System;
using System.Data.SQLite;
using System.Net.Http;
using System.Windows;
using System.Windows.Input;

namespace ControlAsistenciaWPF
{
    /// Interaction logic for frmActivar.xaml
    public partial class FrmActivar : Window
    {
        public FrmActivar()
        {
            InitializeComponent();
            BTValidarAPIKey.Click += BTValidarAPIKey_Click1;
        }

        async void BTValidarAPIKey_Click1(object sender, RoutedEventArgs e)
        {
            try
            {
                // Because of Trim, a key made only of spaces counts as empty and is rejected
                // before any network call.
                if (TBAPIKey.Text.Trim().Length == 0)
                {
                    MessageBox.Show("Por favor ingrese un API key para poder continuar.", MelletiaLib.NomEmpresa, MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                string url = MelletiaLib.URLNetCoreAPI + "/api/GetApiKeyValida/" + TBAPIKey.Text.Trim();

                using (var client = new HttpClient())
                {
                    var httpheaders = client.GetAsync(url).Result;
                    var content = httpheaders.Content.ReadAsStringAsync().Result;

                    if (httpheaders.IsSuccessStatusCode)
                    {
                        var result = await httpheaders.Content.ReadAsStringAsync();
                    }
                    else
                    {
                        string message = "Conexión a Servidor REST Net core, " + httpheaders.StatusCode.ToString() + ", " + httpheaders.ReasonPhrase;
                    }
                }

                // The wait cursor is set back to the arrow on each way out of this method: after
                // an Internet failure, at the end of the try, and in the catch.
                Cursor = Cursors.Wait;

                string Mensaje = "";
                // An empty string means the key was accepted. Any other text is the reason it was
                // not.
                Mensaje = await MelletiaLib.GetApiKeyValida(TBAPIKey.Text.Trim());
                if (Mensaje.Trim().Length != 0)
                {
                    MessageBox.Show(Mensaje, MelletiaLib.NomEmpresa, MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                else
                {
                    //verifica si tiene conexión a Internet
                    bool ValidCon = await MelletiaLib.CheckInternet();
                    if (ValidCon == false)
                    {
                        MessageBox.Show("Aparentemente no tienes conexión a Internet, vuelve a intentarlo de nuevo.", "Melletia Perú", MessageBoxButton.OK, MessageBoxImage.Error);
                        Cursor = Cursors.Arrow;
                        return;
                    }


                    // This flag is read after GetApiKeyValida has run. With a value of 1, only the
                    // stored key changes and no data is synchronized.
                    if (MelletiaLib.ErrorAPIKey == 1)
                    {
                        using (SQLiteConnection sqlite_conn = new SQLiteConnection("Data Source=" + MelletiaLib.dbPath))
                        {
                            sqlite_conn.Open();
                            // With no WHERE clause, every row in TabEmpresas gets the new key.
                            var sent = "Update TabEmpresas set APIKey=@APIKey";
                            using (var cmd = sqlite_conn.CreateCommand())
                            {
                                cmd.Parameters.AddWithValue("@APIKey", TBAPIKey.Text.Trim());
                                cmd.CommandText = sent;
                                cmd.ExecuteNonQuery();
                            }
                        }
                    }
                    else
                    {
                        // The button stays disabled while the synchronization is awaited, so a
                        // second click cannot start another run. The window closes at the end of
                        // this branch.
                        BTValidarAPIKey.IsEnabled = false;

                        var synDatosMaestro = await MelletiaLib.SincronizarDatosMaestro(TBAPIKey.Text.Trim());
                        // An empty result means the synchronization succeeded. Even when an error
                        // text is shown, execution still falls through and opens the clock.
                        if (synDatosMaestro.Trim().Length != 0)
                        {
                            MessageBox.Show(synDatosMaestro, MelletiaLib.NomEmpresa, MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                        else
                        {
                            MessageBox.Show("Felicidades! Su aplicación se ha configurado correctamente.", MelletiaLib.NomEmpresa, MessageBoxButton.OK, MessageBoxImage.Information);
                        }
                    }

                    FrmReloj frm = new FrmReloj();
                    frm.Show();
                    Close();
                }


                Cursor = Cursors.Arrow;
            }
            catch (Exception ex)
            {
                // MetodoActual supplies the method name, so the log entry records where the
                // exception came from.
                string strMetodo = await MelletiaLib.MetodoActual();
                await MelletiaLib.GuardarLog("", strMetodo, ex.Message);
                Cursor = Cursors.Arrow;
                MessageBox.Show(ex.Message, "Melletia Perú", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }


        private void LblSalir_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // This closes the whole application, not just this window.
            Application.Current.Shutdown();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            TBAPIKey.Focus();
        }
    }

}
