/*
 * A console updater whose mode is set by its first argument. In mode 0 it lists the files beside
 * the executable and reads a remote directory listing from the URLUpdate setting, either an
 * Apache-style table or a plain listing enriched by per-file HEAD requests. Files missing locally
 * or newer on the server, at one-second precision, are downloaded into TempFiles; when every
 * queued file is counted as done, TabUpdate.Updates is set to 1. Any other mode copies TempFiles
 * over the local files and starts or raises the clock window. Errors become message strings that
 * are logged to the SQLite TabLog table and printed, and static counters link downloads to
 * completion.
 */
using System;
using System.Collections.Generic;
using System.IO; //DIRECTORIO
using System.Configuration; //leer archivos de configuración
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace UpdateService
{
  class Program
  {
    /// <summary>
    /// Win32 calls used to find the clock application's window by its title and to bring it
    /// forward.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr FindWindow(string lpClassName, string lpWindowName);
    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);
    [DllImport("user32.dll")]
    private static extern bool IsIconic(IntPtr handle);
    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr handle, int nCmdShow);
    /// <summary>
    /// ShowWindow command that restores a minimized window.
    /// </summary>
    const int SW_RESTORE = 9;

    /// <summary>
    /// First command-line argument: 0 checks and downloads, and any other value installs.
    /// </summary>
    private static int pOption = 0;
    /// <summary>
    /// Count of downloads handled by Clients_DownloadFileCompletedAsync, compared against
    /// TotalFilesToUpdate; it is never reset because each run does one pass.
    /// </summary>
    private static int progreso = 0;
    /// <summary>
    /// Set before the first download starts, because it is the divisor in the progress calculation.
    /// </summary>
    private static int TotalFilesToUpdate = 0;
    /// <summary>
    /// Download folder beside the entry assembly, with a trailing separator so file names can be
    /// appended directly.
    /// </summary>
    private static string TemFiles = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "TempFiles") + Path.DirectorySeparatorChar;
    /// <summary>
    /// Folder of the entry assembly with a trailing separator; both the local listing and the
    /// install step use it.
    /// </summary>
    private static string LocalPathFiles = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + Path.DirectorySeparatorChar;
    /// <summary>
    /// Relative file name, so unlike the two folders above it is not tied to the executable's
    /// location.
    /// </summary>
    private static string dbPath = "DBControl.db3";
    /// <summary>
    /// Latest status or error text, assigned by UpdateFiles and Clients_DownloadFileCompletedAsync.
    /// </summary>
    private static string CompletedMessageOrError = "";
    /// <summary>
    /// Reads the mode, makes sure TempFiles exists, then prints the message returned by
    /// UpdateFiles, or a success text when that message is blank.
    /// </summary>
    static async Task Main(string[] args)
    {
      try
      {
        // A missing argument throws IndexOutOfRangeException, and text that is not a number or is
        // out of Int16 range also throws; both go to the catch below.
        pOption = Convert.ToInt16(args[0]);


        // Must exist before UpdateFiles runs, because downloads write into it and install mode
        // calls Directory.GetFiles on it.
        if (!Directory.Exists(TemFiles))
        {
          Directory.CreateDirectory(TemFiles);
        }

        string _mensajeActualizacion = await UpdateFiles(pOption);
        if (_mensajeActualizacion.Trim().Length > 0)
        {
          Console.WriteLine(_mensajeActualizacion);
        }
        else
        {
          Console.WriteLine("El proceso consluyó correctamente!");
        }
      }
      catch (Exception ex)
      {
        Console.WriteLine("Main, devolvió " + ex.Message);
      }
      // Waits for Enter so the output stays visible.
      Console.ReadLine();
    }

    #region Methods

    #region UpdateFiles
    /// <summary>
    /// Runs the chosen mode on the thread pool. An empty result means success; any exception is
    /// turned into the returned message and logged.
    /// </summary>
    private static async Task<string> UpdateFiles(int Option) //Main, 0:Obtener y 1: Copiar
    {
      return await Task.Run(async () =>
      {
        string Mensaje = "";

        try
        {
          if (Option == 0) //Verifica actualizaciones
          {
            //Obtiene lista de archivos de los servidor de actualizaciones
            List<Models.NewFiles> ListaNewFiles = new List<Models.NewFiles>();
            // GetLocalFiles always returns exactly one item, so index 0 is always present.
            List<Models.LocalFiles> LocalFiles = await GetLocalFiles(LocalPathFiles);
            // Each file URL is formed by appending its name straight to this value, so the value
            // is expected to end with '/'.
            string url = ConfigurationManager.AppSettings.Get("URLUpdate");
            // The result may be empty, hold error items, or hold one item with Details; in the
            // plain-listing path, error items come before the Details item.
            List<Models.urlFiles> ListaUrlFiles = await GeturlFiles(url);

            foreach (var item in ListaUrlFiles)
            {
              // A remote error ends the outer loop with Mensaje set, so nothing is downloaded.
              if (item.Message.Trim().Length > 0)
              {
                CompletedMessageOrError = item.Message;
                var NombreMetodo = await MetodoActual();
                await GuardarLog("", NombreMetodo, item.Message);
                Mensaje = item.Message.Trim();
                break;
              }

              foreach (var itemDetalle in item.Details)
              {
                // A local listing error is checked for each remote file, but this break only
                // leaves the inner loop.
                if (LocalFiles[0].Message.Trim().Length > 0)
                {
                  CompletedMessageOrError = LocalFiles[0].Message;
                  var NombreMetodo = await MetodoActual();
                  await GuardarLog("", NombreMetodo, LocalFiles[0].Message.Trim());
                  Mensaje = LocalFiles[0].Message.Trim();
                  break;
                }

                // Name match is exact and case-sensitive; a remote name with no local match is
                // queued as new.
                Models.LocalFilesData FileFind = LocalFiles[0].Details.Find(LocalItem => LocalItem.NameFile == itemDetalle.NameFile);

                if (FileFind != null)
                {
                  DateTime dtLocal = FileFind.LastModified;
                  DateTime dtServidor = itemDetalle.LastModified;

                  // Removes the sub-second ticks from both times. Example: a local time of
                  // 10:00:00.750 becomes 10:00:00, so a server time of 10:00:00 compares equal and
                  // no download is queued.
                  DateTime dtServidorSegundos = dtServidor.AddTicks(-(dtServidor.Ticks % TimeSpan.TicksPerSecond));
                  DateTime dtLocalSegundos = dtLocal.AddTicks(-(dtLocal.Ticks % TimeSpan.TicksPerSecond));

                  // Only a strictly newer server time queues the file; equal or older times keep
                  // the local copy.
                  if (dtServidorSegundos > dtLocalSegundos) //Si es mayor se descarga, no agregar otra condición
                  {
                    ListaNewFiles.Add(new Models.NewFiles { NameFile = itemDetalle.NameFile });
                  }
                }
                else
                {
                  ListaNewFiles.Add(new Models.NewFiles { NameFile = itemDetalle.NameFile });
                }
              }

            }

            if (ListaNewFiles.Count != 0)
            {
              TotalFilesToUpdate = ListaNewFiles.Count;

              //Comienza la descarga
              foreach (var item in ListaNewFiles)
              {
                // RutaEnCarpeta returns null for names that resolve outside TempFiles, such as
                // "..\x.dll", and those names are skipped.
                string DestinoArchivo = RutaEnCarpeta(TemFiles, item.NameFile);
                if (DestinoArchivo == null)
                {
                  continue;
                }

                Uri ur = new Uri(url + item.NameFile);
                // These using declarations dispose the client and the response at the end of each
                // iteration.
                using var client = new HttpClient();
                using HttpResponseMessage response = await client.GetAsync(ur);
                // A non-success status throws here, and the outer catch then stops the remaining
                // downloads.
                response.EnsureSuccessStatusCode();

                // FileMode.Create overwrites any file of the same name left in TempFiles.
                using (var fileStream = new FileStream(DestinoArchivo, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                  await response.Content.CopyToAsync(fileStream);

                  if (!response.IsSuccessStatusCode)
                  {
                    throw new Exception(string.Format("The request returned with HTTP status code {0}", response.StatusCode));
                  }
                }
                // Passes arguments that are neither cancelled nor in error, so each saved file
                // moves the progress count forward.
                await Clients_DownloadFileCompletedAsync(null, new AsyncCompletedEventArgs(null, false, null));
              }
            }
            else if (Mensaje.Length == 0)
            {
              CompletedMessageOrError = "Las aplicaciones no requieren actualizaciones.";
              Mensaje = "Las aplicaciones no requieren actualizaciones.";
              var NombreMetodo = await MetodoActual();
              await GuardarLog("", NombreMetodo, Mensaje);
            }
          }
          else
          {
            //Actualiza archivos descargados
            string[] Files = Directory.GetFiles(TemFiles);
            int VerificaActualizacion = 0;
            foreach (string file in Files)
            {
              // The match is a case-sensitive substring test on the full path; matching files stay
              // in TempFiles and are counted.
              if (file.IndexOf("ServiceMelletia.exe") == -1)
              {
                // The file is copied with overwrite before it is deleted, so a failed copy leaves
                // it in TempFiles, and the exception skips the remaining files.
                File.Copy(file, LocalPathFiles + System.IO.Path.GetFileName(file), true);
                File.Delete(file);
              }
              else
              {
                VerificaActualizacion += 1;
              }
            }

            // The flag is reset to 0 only when no ServiceMelletia.exe file remains pending.
            if (VerificaActualizacion == 0)
            {
              // ActualizaEstadoUpdates also logs its own exception, so a failure writes two TabLog
              // rows.
              Mensaje = await ActualizaEstadoUpdates(0);
              if (Mensaje.Trim().Length > 0)
              {
                var NombreMetodo = await MetodoActual();
                await GuardarLog("", NombreMetodo, Mensaje);
              }
            }

            //Verifica que no exista este proceso en curso ya que si tiene privilegios de 
            //Administrador se va a ejecutar, caso contrario no podrá actualizar archivos
            IntPtr hWnd = FindWindow(null, "Melletia Perú Control de Asistencia");
            // With no window of that title, the clock executable is started from the application
            // folder; otherwise its window is restored if minimized and brought to the front.
            if (hWnd == IntPtr.Zero)
            {
              if (File.Exists(LocalPathFiles + "RelojMelletia.exe"))
              {
                Process.Start(LocalPathFiles + "RelojMelletia.exe");
              }
              else
              {
                // This replaces any message set earlier in this mode.
                Mensaje = "No se encuentra el archivo RelojMelletia.exe";
              }
            }
            else
            {
              //Si la aplicación está minimizada
              if (IsIconic(hWnd))
              {
                ShowWindow(hWnd, SW_RESTORE); //restore the window
              }

              //Me posiciono al frente de la aplicación
              SetForegroundWindow(hWnd);
            }
          }
        }
        catch (Exception ex)
        {
          // Any exception, such as a failed download or copy, replaces Mensaje.
          Mensaje = "UpdateFiles Exception; " + ex.Message;
          CompletedMessageOrError = Mensaje;
          var NombreMetodo = await MetodoActual();
          await GuardarLog("", NombreMetodo, Mensaje);
        }

        return Mensaje;
      });
    }
    #endregion

    #region Clients_DownloadFileCompletedAsync
    /// <summary>
    /// Counts one finished download per call. When the integer percentage reaches 100, it sets
    /// Updates to 1 and logs a completion row; every call ends by logging Mensaje, even when it is
    /// empty.
    /// </summary>
    private async static Task Clients_DownloadFileCompletedAsync(object sender, AsyncCompletedEventArgs e)
    {
      await Task.Run(async () =>
      {
        string Mensaje = "";

        try
        {
          if (!e.Cancelled && e.Error == null)
          {
            //No habia manera de verificar el termino de la descarga de forma correcta, se agrega variable 'progreso'.            
            {
              progreso++;

              // The division is done on ints before conversion to double. Example with 3 files:
              // after 2 it gives 200/3 = 66, and after 3 it gives 100, so the final step runs only
              // when progreso reaches TotalFilesToUpdate.
              double valor = progreso * 100 / TotalFilesToUpdate;

              if (valor >= 100)
              {
                // Sets the flag to 1, recording that downloaded files are waiting in TempFiles.
                Mensaje = await ActualizaEstadoUpdates(1);
                if (Mensaje.Trim().Length > 0)
                {
                  var NombreMetodoEstado = await MetodoActual();
                  await GuardarLog("", NombreMetodoEstado, Mensaje);
                }
                var NombreMetodoEND = await MetodoActual();
                await GuardarLog("", NombreMetodoEND, "Proceso completado, " + progreso + " actualizados");
                CompletedMessageOrError = "Proceso completado, " + progreso + " actualizados";
              }
            }
          }
          else
          {
            Mensaje = "Error: " + ((WebClient)(sender)).QueryString["fileName"];
          }
        }
        catch (Exception ex)
        {
          Mensaje = "Clients_DownloadFileCompletedAsync, devolvió " + ex.Message;
        }

        var NombreMetodo = await MetodoActual();
        await GuardarLog("", NombreMetodo, Mensaje);

        return Mensaje;
      });
    }
    #endregion

    #region GeturlFiles
    /// <summary>
    /// Reads the listing page with a blocking HttpWebRequest on the thread pool and parses it in
    /// one of two formats, returning the items described at the call site.
    /// </summary>
    private async static Task<List<Models.urlFiles>> GeturlFiles(string url)
    {
      return await Task.Run(async () =>
      {
        var Lista = new List<Models.urlFiles>();
        try
        {
          List<Models.urlFilesData> ListaDetalles = new List<Models.urlFilesData>();

          HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);

          using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
          using (StreamReader reader = new StreamReader(response.GetResponseStream()))
          {
            string htmlSource = reader.ReadToEnd();
            if (htmlSource.IndexOf("<table>") > -1)
            {
              //Obtiene lista de archivos de un directorio en forma de tabla Apache
              var indexStart = htmlSource.IndexOf("<table>");
              var indexEnd = htmlSource.IndexOf("</table>");
              // The 8 added to the end index is the length of "</table>", so the cut keeps the
              // closing tag.
              var Tabla = htmlSource.Substring(indexStart, (indexEnd + 8) - indexStart);

              // Strips attributes and link markup so cells read as plain "<td>text</td>". Each img
              // tag is cut back to its src value and the alt text "[   ]" is removed, which leaves
              // the icon path as the first cell's text.
              Tabla = Tabla.Replace(" valign=\"top\"", "");
              Tabla = Tabla.Replace(" align=\"right\"", "");
              Tabla = Regex.Replace(Tabla, "<a.*?>(.*?)", "");
              Tabla = Regex.Replace(Tabla, @"<\/a>", "");
              Tabla = Regex.Replace(Tabla, "<img.+?src=[\\\"']", "");
              Tabla = Tabla.Replace(@""" alt=""[   ]"">", "");

              // The loop runs this many times, taking rows from the front, so the last row of the
              // table is never read.
              int numRows_Tabla = Regex.Matches(Tabla, "<tr>").Count - 1;
              string Fila = "";
              int numCols_Tabla = 0;
              string ColumnaValor = "";

              for (int rows_i = 1; rows_i <= numRows_Tabla; rows_i++)
              {
                indexStart = Tabla.IndexOf("<tr>");
                indexEnd = Tabla.IndexOf("</tr>");
                Fila = Tabla.Substring(indexStart, (indexEnd + 5) - indexStart);
                // Replace removes every identical copy of the row, not only the first one.
                Tabla = Tabla.Replace(Fila, "");

                // The first three rows are skipped; every later row becomes a "File" entry.
                if (rows_i > 3)
                {
                  numCols_Tabla = Regex.Matches(Fila, "<td").Count;
                  string sRowColumns = "";

                  for (int cols_i = 1; cols_i <= numCols_Tabla; cols_i++)
                  {
                    indexStart = Fila.IndexOf("<td>");
                    indexEnd = Fila.IndexOf("</td>");
                    // Cuts out the first cell; Replace below then removes it, and any identical
                    // cell, from the row.
                    ColumnaValor = Fila.Substring(indexStart, (indexEnd + 5) - indexStart);

                    var Valor = ColumnaValor.Replace("<td>", "").Replace("</td>", "");

                    if (cols_i == 0 && Valor.IndexOf("folder") == -1)
                    {
                      break;
                    }
                    sRowColumns += Valor + ";";

                    Fila = Fila.Replace(ColumnaValor, "");
                  }

                  // Index 1 is the name, 2 the date and 3 the size, for example
                  // "icon;app.dll;<date>;12K;". DateTime.Parse uses the current culture, and a
                  // failure throws into the catch, which drops all rows.
                  var sRowColumnsSplit = sRowColumns.Split(';');

                  ListaDetalles.Add(new Models.urlFilesData()
                  {
                    Type = "File",
                    NameFile = sRowColumnsSplit[1],
                    LastModified = DateTime.Parse(sRowColumnsSplit[2]),
                    Size = sRowColumnsSplit[3]
                  });
                }
                Fila = "";
              }
            }
            else
            {
              //Obtiene lista de directorios y archivos de un listado sin tabla
              Regex regexDirectorios = new Regex("&lt;dir&gt;\\s*\\<A\\s+HREF=\"(?<url>.+?)\"\\>(?<name>.+?)\\</A\\>", RegexOptions.IgnoreCase);
              Regex regexArchivos = new Regex("\\d+\\s*\\<A\\s+HREF=\"(?<url>.+?)\"\\>(?<name>.+?\\.(png|config|pdb|dll|exe|xml|jpg|jpeg))\\</A\\>", RegexOptions.IgnoreCase);
              MatchCollection Directorios = regexDirectorios.Matches(htmlSource);
              MatchCollection Archivos;

              if (Directorios.Count > 0)
              {
                foreach (Match Directorio in Directorios)
                {
                  // Directory entries keep the default LastModified and a null Size.
                  ListaDetalles.Add(new Models.urlFilesData()
                  {
                    Type = "dir",
                    NameFile = Directorio.Groups["name"].ToString()
                  });
                }
              }

              Archivos = regexArchivos.Matches(htmlSource);
              if (Archivos.Count > 0)
              {
                foreach (Match m in Archivos)
                {
                  // Makes one HEAD request per file, one after another.
                  List<Models.FilesAttributes> ListaAtributos = await GetLastModifiedURLFile(url, m.Groups["name"].ToString().Trim());

                  if (ListaAtributos.Count != 0)
                  {
                    // A HEAD failure is added as a separate error item before the Details item, so
                    // UpdateFiles stops at it.
                    if (ListaAtributos[0].Message.Trim().Length > 0)
                    {
                      Lista.Add(new Models.urlFiles
                      {
                        Message = ListaAtributos[0].Message.Trim()
                      });
                    }
                    else
                    {
                      ListaDetalles.Add(new Models.urlFilesData()
                      {
                        Type = "",
                        NameFile = m.Groups["name"].ToString(),
                        LastModified = ListaAtributos[0].LastModified,
                        Size = ListaAtributos[0].Size.ToString()
                      });
                    }
                  }
                }
              }
            }
          }


          // If nothing was found, no Details item is added, and UpdateFiles then reports that no
          // updates are needed.
          if (ListaDetalles.Count != 0)
          {
            Lista.Add(
                new Models.urlFiles
                {
                  Message = "",
                  Details = ListaDetalles
                });
          }
        }
        catch (Exception ex)
        {
          // Appends an error item after any items already collected.
          Lista.Add(
              new Models.urlFiles
              {
                Message = "GeturlFiles, devolvió " + ex.Message
              });
        }

        return Lista;
      });
    }
    #endregion

    #region GetLastModifiedURLFile
    /// <summary>
    /// Sends a HEAD request for one file and always returns exactly one item, with the attributes
    /// or with an error message.
    /// </summary>
    private async static Task<List<Models.FilesAttributes>> GetLastModifiedURLFile(string url, string file)
    {
      List<Models.FilesAttributes> Lista = new List<Models.FilesAttributes>();
      return await Task.Run(() =>
      {
        try
        {
          WebRequest request = WebRequest.Create(url + file);
          request.Method = "HEAD";

          using (WebResponse response = request.GetResponse())
          {
            // If a header is missing, Get returns null; Convert then gives DateTime.MinValue and 0
            // instead of throwing.
            DateTime dt = Convert.ToDateTime(response.Headers.Get("Last-Modified"));
            // A Content-Length above Int32.MaxValue throws OverflowException, which yields an
            // error item.
            int sz = Convert.ToInt32(response.Headers.Get("Content-Length"));

            Lista.Add(new Models.FilesAttributes
            {
              Message = "",
              LastModified = dt,
              Size = sz
            });
          }
        }
        catch (Exception ex)
        {
          Lista.Add(new Models.FilesAttributes
          {
            Message = "GetLastModifiedURLFile, devolvió " + ex.Message + " en " + url + file
          });
        }

        return Lista;
      });
    }
    #endregion

    #region GetLocalFiles
    /// <summary>
    /// Lists only the top-level files of the folder and always returns exactly one item; any
    /// exception makes that item an error with no Details.
    /// </summary>
    private async static Task<List<Models.LocalFiles>> GetLocalFiles(string rutaArchivos)
    {
      List<Models.LocalFiles> Lista = new List<Models.LocalFiles>();
      return await Task.Run(() =>
      {
        try
        {
          List<Models.LocalFilesData> ListaDetalle = new List<Models.LocalFilesData>();

          DirectoryInfo di = new DirectoryInfo(rutaArchivos);
          // The creation-time order does not affect the name lookups in UpdateFiles, because names
          // are unique within one folder.
          var archivosInfo = di.GetFiles().OrderBy(p => p.CreationTime).ToArray();

          foreach (var file in archivosInfo)
          {
            ListaDetalle.Add(new Models.LocalFilesData
            {
              LastModified = file.LastWriteTime,
              NameFile = file.Name,
              Size = Convert.ToInt32(file.Length),
              Type = file.GetType().ToString()
            });
          }

          Lista.Add(new Models.LocalFiles
          {
            Message = "",
            Details = ListaDetalle
          });
        }
        catch (Exception ex)
        {
          Lista.Add(new Models.LocalFiles
          {
            Message = "GetLocalFiles, devolvió " + ex.Message
          });
        }

        return Lista;
      });
    }
    #endregion

    #region ActualizaEstadoUpdates
    /// <summary>
    /// Writes the value into every row of TabUpdate, since the statement has no WHERE clause: 1
    /// after all downloads finish and 0 after an install. It returns an empty string, or the
    /// exception message after logging it.
    /// </summary>
    private async static Task<string> ActualizaEstadoUpdates(int Updates)
    {
      string resultado = "";

      return await Task.Run(async () =>
      {
        try
        {
          using (System.Data.SQLite.SQLiteConnection connection = new System.Data.SQLite.SQLiteConnection("Data Source=" + dbPath))
          {
            connection.Open();
            string Query = "Update TabUpdate set Updates=@Updates;";
            using (System.Data.SQLite.SQLiteCommand cmd = connection.CreateCommand())
            {
              cmd.CommandText = Query;
              cmd.Parameters.AddWithValue("@Updates", Updates);
              cmd.ExecuteNonQuery();
            }
          }
        }
        catch (Exception ex)
        {
          resultado = ex.Message;
          var NombreMetodo = await MetodoActual();
          await GuardarLog("", NombreMetodo, resultado);
        }

        return resultado;
      });
    }
    #endregion

    #region GuardarLog
    /// <summary>
    /// Inserts one TabLog row and returns an empty string or the exception text; no caller here
    /// reads that result, and UsuarioLogin is always passed as empty.
    /// </summary>
    private async static Task<string> GuardarLog(string UsuarioLogin, string Modulo, string Mensaje)
    {
      return await Task.Run(() =>
      {
        string strRetorno = "";

        try
        {
          using (System.Data.SQLite.SQLiteConnection connection = new System.Data.SQLite.SQLiteConnection("Data Source=" + dbPath))
          {
            connection.Open();

            System.Data.SQLite.SQLiteCommand command = connection.CreateCommand();
            // The quoted ':' is a fixed colon, while '/' is still replaced by the current
            // culture's date separator.
            string strFecha = DateTime.Now.ToString("dd/MM/yyyy HH':'mm':'ss");
            string Query = "INSERT INTO TabLog(FechaLog, UsuarioLogin, Modulo, Mensaje) VALUES (@FechaLog, @UsuarioLogin, @Modulo, @Mensaje);";
            command.Parameters.AddWithValue("@FechaLog", strFecha);
            command.Parameters.AddWithValue("@UsuarioLogin", UsuarioLogin);
            command.Parameters.AddWithValue("@Modulo", Modulo);
            command.Parameters.AddWithValue("@Mensaje", Mensaje);
            command.CommandText = Query;
            command.ExecuteNonQuery();
          }
        }
        catch (Exception ex)
        {
          strRetorno = ex.Message;
        }

        return strRetorno;
      });
    }
    #endregion

    #region MetodoActual
    /// <summary>
    /// C# fills NombreMetodo with the calling member's name; from inside a lambda this is the
    /// enclosing method, for example "UpdateFiles".
    /// </summary>
    private async static Task<string> MetodoActual([CallerMemberName] string NombreMetodo = "")
    {
      return await Task.Run(() =>
      {
        return NombreMetodo;
      });
    }
    #endregion

    #region RutaEnCarpeta
    /// <summary>
    /// Returns the full path for nombre under carpeta, or null when it resolves elsewhere. Example:
    /// with a base of C:\app\TempFiles\, "..\x.dll" resolves to C:\app\x.dll, fails the prefix test
    /// and returns null. The trailing separator keeps a sibling folder such as TempFilesX from
    /// passing, and a rooted nombre replaces the base in Path.Combine, so it is rejected unless it
    /// lies inside.
    /// </summary>
    private static string RutaEnCarpeta(string carpeta, string nombre)
    {
      string baseCompleta = Path.GetFullPath(carpeta);
      if (!baseCompleta.EndsWith(Path.DirectorySeparatorChar.ToString()))
      {
        baseCompleta += Path.DirectorySeparatorChar;
      }
      string ruta = Path.GetFullPath(Path.Combine(baseCompleta, nombre));
      return ruta.StartsWith(baseCompleta, StringComparison.OrdinalIgnoreCase) ? ruta : null;
    }
    #endregion
    #endregion
  }
}
