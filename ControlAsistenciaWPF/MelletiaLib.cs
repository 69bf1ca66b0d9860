/*
 * Keeps a local SQLite database of attendance marks, employees and company settings, and fills it
 * from a REST server whose base address comes from configuration. Apart from the nested
 * ComboboxItem, every member of MelletiaLib is static. Each method that touches the database opens
 * its own connection from dbPath, so there is no shared connection or transaction between calls.
 * CrearBD has to run before anything else opens a connection: opening a connection to a missing
 * file creates an empty database, which CrearBD would then treat as existing and leave without
 * tables. SincronizarDatosMaestro downloads company data for a given API key, empties the master
 * tables and refills them; marks written by ClInsertarMarcaciones are never cleared by it and
 * count as unprocessed until ActualizaEstadoMarcacion flags them. Most methods catch their own
 * exceptions, log them through GuardarLog into TabLog, and report them as a string or a Mensaje
 * field instead of throwing.
 */
using Emgu.CV;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;
using ControlAsistenciaWPF.Models;
using System.Data.SQLite;
using Newtonsoft.Json;
using System.Net.Http.Headers;
using System.Diagnostics;
using System.Configuration;
using System.Windows.Interop;
using System.Windows;
using System.Data;
using System.Management;
using System.Runtime.CompilerServices;

namespace ControlAsistenciaWPF
{
    /// <summary>
    /// Holds no instance state; the public static fields below are shared by every caller and can
    /// be reassigned from anywhere in the process.
    /// </summary>
    public class MelletiaLib
    {
        public static string AuxCia = "Melletia Perú";
        /// <summary>
        /// A relative path, resolved against the process's current directory, so the database file
        /// sits wherever the working directory points when a connection is opened.
        /// </summary>
        public static string dbPath = "DBControl.db3";
        /// <summary>
        /// Starts with a fixed name; GetNomEmpresa reads the stored company names but does not
        /// assign this field.
        /// </summary>
        public static string NomEmpresa = "Melletia Perú";
        public static string ErrorUpdate = "";
        public static int ErrorAPIKey = 0;
        /// <summary>
        /// Read once, when the class is first used, from the appSettings key of the same name;
        /// every REST call appends a path and usually the API key to it. If the key is missing the
        /// value is null, the request URIs become bare relative paths, and HttpClient rejects them
        /// inside the callers' catch blocks.
        /// </summary>
        public static string URLNetCoreAPI = ConfigurationManager.AppSettings.Get("URLNetCoreAPI");

        //Metodo que crea una base de datos en caso no exista
        public static async Task<string> CrearBD()
        {
            // Runs on a pool thread and returns "" on success or a message prefixed with "CrearBD
            // return". The whole decision rests on File.Exists at entry, so an existing file that
            // is empty or partly built is left as it is; tables are never checked or added for a
            // file that was already there. If CreateFile itself throws, the catch returns the
            // message and nothing is deleted.
            return await Task.Run(async () =>
            {
                try
                {
                    // Existence is captured once, before the file is created. Tables are created
                    // only when the file did not exist on entry; if that fails, the file is removed
                    // so that the next start creates it again.
                    var Existe = File.Exists(dbPath);

                    if (!Existe) { SQLiteConnection.CreateFile(dbPath); }


                    if (!Existe)
                    {
                        string r_CrearTablas = await CrearTablas();
                        if (r_CrearTablas.Length != 0) { File.Delete(dbPath); return "CrearBD return " + r_CrearTablas; }
                    }
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    return "";
                }
                catch (SQLiteException ex)
                {
                    return "CrearBD return " + ex.Message;
                }
                catch (Exception e)
                {
                    return "CrearBD return " + e.Message;
                }
            });
        }

        //Metodo que crea tablas si es que la BD esta vacía
        public static async Task<string> CrearTablas()
        {
            // Creates the twelve tables on one connection, each statement committed on its own,
            // and seeds TabUpdate with a single row holding 0. There is no IF NOT EXISTS, so on a
            // database that already has TabMarcaciones the first statement throws and nothing is
            // created; when a later statement fails, the tables before it remain. The error goes
            // to GuardarLog, which fails quietly while TabLog does not exist yet, and the message
            // is returned so CrearBD can delete the file.
            return await Task.Run(async () =>
            {
                try
                {
                    using (var sqlite_conn = new SQLiteConnection("Data Source=" + dbPath))
                    {
                        sqlite_conn.Open();

                        //Tabla cabeceras de marcaciones.
                        var sql = "CREATE TABLE TabMarcaciones (CodCorp char(3), CodEmpresa char(11), CodSede char(4), CodSedeCCostoCliente varchar, IdMarcacion INTEGER PRIMARY KEY AUTOINCREMENT, CodEmpleado varchar, FechaHoraMarcacion varchar, EstadoMarcacion integer default 0, IDMotivoHExtras integer, Dispositivo varchar, DispositivoUsuario varchar, Latitud real, Longitud real, Procesado int default 0, NombreImagen varchar, BinaryImagen blob, Extension varchar, ContentType varchar, Obv varchar);";
                        // IdMarcacion is the autoincrement key that ActualizaEstadoMarcacion
                        // targets. EstadoMarcacion and Procesado default to 0, so a mark inserted
                        // by ClInsertarMarcaciones, which sets neither, starts unprocessed and is
                        // counted by GetMarcacionesSinProcesar.
                        using (var cmd = sqlite_conn.CreateCommand())
                        {
                            cmd.CommandText = sql;
                            cmd.ExecuteNonQuery();
                        }

                        //Tabla de Usuarios
                        sql = "CREATE TABLE TabUsuarios (CodCorp char(3), CodEmpresa char(11), CodSede char(4), UsuarioLogin varchar, UsuarioNombres varchar, UsuarioApellidos varchar, UsuarioNombreCompleto	varchar, UsuarioPwd varchar, usuarioEMail varchar, UsuarioEstado integer, UsuarioMovil varchar, UsuarioTelefonoFijo varchar);";

                        using (var cmd = sqlite_conn.CreateCommand())
                        {
                            cmd.CommandText = sql;
                            cmd.ExecuteNonQuery();
                        }

                        //Tabla de Empleados
                        sql = "CREATE TABLE TabEmpleados (CodCorp char(3), CodEmpresa char(11), CodSede char(4), CodSedeCCostoCliente varchar, CodEmpleado varchar, NombreEmpleado varchar, CodTarjeta varchar, EstadoEmpleado integer, UsarWebCam integer, PRIMARY KEY (CodCorp, CodEmpresa, CodSede, CodSedeCCostoCliente, CodEmpleado));";
                        // The primary key spans five columns, so one employee code may appear once
                        // per corporation, company, site and cost-centre combination. Inserting
                        // the same five values twice fails, which is why ClInsertarEmpleadosAsync
                        // counts matching rows before choosing insert or update.
                        using (var cmd = sqlite_conn.CreateCommand())
                        {
                            cmd.CommandText = sql;
                            cmd.ExecuteNonQuery();
                        }

                        //Tabla de Logs
                        sql = "create table TabLog(IDLog INTEGER PRIMARY KEY AUTOINCREMENT,FechaLog varchar(50), UsuarioLogin varchar(50), Modulo Varchar, Mensaje Varchar);";

                        // IDLog grows with each insert and is the column ClLogListar sorts by;
                        // FechaLog holds culture-formatted text written by GuardarLog.
                        using (var cmd = sqlite_conn.CreateCommand())
                        {
                            cmd.CommandText = sql;
                            cmd.ExecuteNonQuery();
                        }

                        //Tabla de Motivos de Horas Extras
                        sql = "create table TabMotivoHExtras(IDMotivoHExtras integer, DescripcionMotivoHExtras varchar);";

                        using (var cmd = sqlite_conn.CreateCommand())
                        {
                            cmd.CommandText = sql;
                            cmd.ExecuteNonQuery();
                        }

                        //Tabla de Updates
                        sql = "create table TabUpdate(Updates integer);";
                        using (var cmd = sqlite_conn.CreateCommand())
                        {
                            cmd.CommandText = sql;
                            cmd.ExecuteNonQuery();
                        }

                        // This is the only insert into TabUpdate in this class;
                        // ActualizaEstadoUpdates rewrites every row and GetCheckUpdates returns
                        // one entry per row, so with this single row they read and write one
                        // shared flag.
                        sql = "insert into TabUpdate(Updates) values(0);";
                        using (var cmd = sqlite_conn.CreateCommand())
                        {
                            cmd.CommandText = sql;
                            cmd.ExecuteNonQuery();
                        }

                        //Empresas
                        sql = "CREATE TABLE TabEmpresas(CodCorp char(3),CodEmpresa char(11),NomEmpresa varchar,TipoLicencia integer ,MaxWS integer ,APIKey varchar,TelefonoEmpresa varchar,MailEmpresa varchar, IDActivacion varchar ,maxReceivedMessageSize Integer ,Activado Integer ,LogoEmpresa blob,EstadoEmpresa Integer,Obv varchar);";
                        // APIKey is stored on each company row: ClSynDatosEmpresa writes it and
                        // GetAPIKey reads it back, so this table is where the key used for syncing
                        // persists between runs.
                        using (var cmd = sqlite_conn.CreateCommand())
                        {
                            cmd.CommandText = sql;
                            cmd.ExecuteNonQuery();
                        }

                        //Tabla centro de costos del cliente
                        sql = "CREATE TABLE TabSedeCCostosCliente(CodCorp char(3), CodEmpresa char(11), CodSede char(4), CodSedeCCostoCliente varchar, DescripcionCCosto varchar, EstadoCCosto integer);";
                        using (var cmd = sqlite_conn.CreateCommand())
                        {
                            cmd.CommandText = sql;
                            cmd.ExecuteNonQuery();
                        }

                        //Tabla de Sedes
                        sql = "CREATE TABLE TabSedes(CodCorp char(3), CodEmpresa char(11), CodSede char(4), NomSede varchar, ApiKeyRUC varchar, ApiKeyEstado integer, ApiKeyRUCSeguro integer, ApiKeyRUCEvaluacion integer, ApiKeyRUCFechaRegistro varchar, ApiKeyRUCDiasEvaluacion integer, EstadoSede integer);";
                        using (var cmd = sqlite_conn.CreateCommand())
                        {
                            cmd.CommandText = sql;
                            cmd.ExecuteNonQuery();
                        }

                        //Tabla de Corporaciones
                        sql = "CREATE TABLE TabCorporaciones(CodCorp char(3), NombCorp varchar, CodPais varchar, EstadoCorp integer, UsuarioLogin varchar);";
                        using (var cmd = sqlite_conn.CreateCommand())
                        {
                            cmd.CommandText = sql;
                            cmd.ExecuteNonQuery();
                        }

                        //Tabla de Camaras
                        sql = "CREATE TABLE TabCamara(IDCamara INTEGER PRIMARY KEY AUTOINCREMENT, NombreCamara varchar, Inicial INTEGER);";
                        // GetNombreCamara reads NombreCamara from here; no method in this class
                        // writes to this table and the sync does not clear it.
                        using (var cmd = sqlite_conn.CreateCommand())
                        {
                            cmd.CommandText = sql;
                            cmd.ExecuteNonQuery();
                        }

                        //Configuración
                        sql = "CREATE TABLE TabConfiguracion(CodCorp char(3), CodEmpresa char(11), MarcarConUbicacionGPS integer, SeguimientoGPS integer, PermitirRestablecer integer, TiempoEntreMarcas integer, TiempoBusquedaUbicacion integer);";
                        // GetTiempoEntreMarcas reads TiempoEntreMarcas from this table and keeps
                        // the value of the last row returned.
                        using (var cmd = sqlite_conn.CreateCommand())
                        {
                            cmd.CommandText = sql;
                            cmd.ExecuteNonQuery();
                        }
                    }

                    return "";
                }
                catch (Exception e)
                {
                    string metodo = await MetodoActual();
                    await MelletiaLib.GuardarLog("", metodo, e.Message);
                    return e.Message;
                }
            });
        }

        //Clase que crea un objeto combobox con Text y Value
        public class ComboboxItem
        {
            /// <summary>
            /// A display/value pair: controls that render an item through ToString show Text, while
            /// Value carries the key that code reads back from the selected item.
            /// </summary>
            public string Text { get; set; }
            public string Value { get; set; }

            public override string ToString()
            {
                return Text;
            }
        }

        /// <summary>
        /// Appends one row to TabLog on its own connection and returns "" on success or the
        /// exception message, never throwing. FechaLog is DateTime.Now formatted by the current
        /// culture, so its text differs between machines and does not sort by time; ClLogListar
        /// orders by IDLog. Every caller in this class passes an empty UsuarioLogin, and a failure
        /// to log is only returned, never logged again.
        /// </summary>
        public static async Task<string> GuardarLog(string UsuarioLogin, string Modulo, string Mensaje)
        {
            return await Task.Run(async () =>
            {
                string msj = "";
                try
                {
                    using (var sqlite_conn = new SQLiteConnection("Data Source=" + dbPath))
                    {
                        sqlite_conn.Open();
                        var cmd = sqlite_conn.CreateCommand();

                        string qry = "INSERT INTO TabLog(FechaLog, UsuarioLogin, Modulo, Mensaje) VALUES (@FechaLog, @UsuarioLogin, @Modulo, @Mensaje);";
                        cmd.Parameters.AddWithValue("@FechaLog", DateTime.Now.ToString());
                        cmd.Parameters.AddWithValue("@UsuarioLogin", UsuarioLogin);
                        cmd.Parameters.AddWithValue("@Modulo", Modulo);
                        cmd.Parameters.AddWithValue("@Mensaje", Mensaje);
                        cmd.CommandText = qry;
                        cmd.ExecuteNonQuery();
                    }
                }
                catch (Exception e)
                {
                    msj = e.Message;
                }
                return msj;
            });
        }

        /// <summary>
        /// The calling method's name, given by the compiler. It is used only as the Modulo text of
        /// log entries.
        /// </summary>
        public static async Task<string> MetodoActual([CallerMemberName] string NombreMetodo = "")
        {
            // The argument is returned unchanged. Inside a lambda the compiler supplies the name
            // of the method that contains the lambda, so the calls made within the Task.Run bodies
            // below still log the outer name, such as CrearTablas.
            return await Task.Run(() =>
            {
                return NombreMetodo;
            });
        }

        /// <summary>
        /// Returns one entry per TabEmpresas row, each with an empty Mensaje and the stored key. An
        /// empty table gives one entry whose Mensaje asks for activation and whose key is empty. An
        /// exception appends an entry with the prefixed message after any rows already read. The
        /// list therefore always has at least one element, which lets PostDispositivos read index
        /// 0; when several companies exist, only that first key is used there.
        /// </summary>
        public static async Task<List<APIKeyDatos>> GetAPIKey()
        {
            return await Task.Run(async () =>
            {
                List<APIKeyDatos> Lista = new List<APIKeyDatos>();

                try
                {
                    using (var sqlite_conn = new SQLiteConnection("Data Source=" + dbPath))
                    {
                        sqlite_conn.Open();

                        using (var cmd = new SQLiteCommand("select APIKey from TabEmpresas", sqlite_conn))
                        {
                            using (SQLiteDataReader reader = cmd.ExecuteReader())
                            {
                                if (reader.HasRows)
                                {
                                    while (reader.Read())
                                    {
                                        Lista.Add(new APIKeyDatos { Mensaje = "", APIKey = reader["APIKey"].ToString() });

                                    }
                                }
                                else
                                {
                                    Lista.Add(new APIKeyDatos { Mensaje = "No se encontró ninguna API Key válida, use la opción Activar para ingresar su API Key y utilizar esta aplicación.", APIKey = "" });
                                }
                            }
                        }
                    }

                }
                catch (Exception e)
                {
                    Lista.Add(new APIKeyDatos { Mensaje = "GetAPIKey, " + e.Message, APIKey = "" });
                    string metodo = await MetodoActual();
                    await MelletiaLib.GuardarLog("", metodo, "GetAPIKey, " + e.Message);
                }
                return Lista;
            });
        }

        //Metodo que obtiene de la BD el Nombre de la Cámara
        public static string GetNombreCamara()
        {
            // Synchronous, unlike most methods here. Reads every row and keeps the last
            // NombreCamara, so with several cameras the result depends on the order SQLite returns
            // them. No rows give "", a NULL name reads as "", and any exception leaves the value
            // read so far without being logged or reported.
            string nom = "";

            try
            {
                using (var sqlite_conn = new SQLiteConnection("Data Source=" + dbPath))
                {
                    sqlite_conn.Open();

                    using (var cmd = new SQLiteCommand("select NombreCamara from TabCamara", sqlite_conn))
                    {
                        using (SQLiteDataReader reader = cmd.ExecuteReader())
                        {

                            if (reader.HasRows)
                            {
                                while (reader.Read())
                                {
                                    nom = reader["NombreCamara"].ToString();
                                }
                            }
                        }
                    }

                }

            }
            catch (Exception)
            {
            }

            return nom;

        }

        //Metodo que obtiene datos: NombreEmpleado CodTarjeta EstadoEmpleado de acuerdo al CodEmpleado suministrado.
        public static async Task<List<EmpleadoMarcaDatos>> ClEmpleadosConsultaParaMarcar(string CodEmpleado)
        {
            // Fills a DataSet through a data adapter and maps each row matching the code to an
            // entry. Because TabEmpleados is keyed by five columns, an employee assigned to two
            // cost centres yields two entries. No match yields a single entry with empty Mensaje
            // and empty NombreEmpleado, so callers tell "not found" from an error by the name
            // rather than by Mensaje. EstadoEmpleado becomes false for 0 and true for any other
            // number; a NULL value makes Convert.ToBoolean throw, and the catch appends the error
            // entry.
            DataTable dt = new DataTable();
            return await Task.Run(async () =>
            {
                List<EmpleadoMarcaDatos> Lista = new List<EmpleadoMarcaDatos>();
                try
                {
                    using (var sqlite_conn = new SQLiteConnection("Data Source=" + dbPath))
                    {
                        sqlite_conn.Open();
                        DataSet ds = new DataSet();
                        using (var da = new SQLiteDataAdapter())
                        {
                            da.SelectCommand = new SQLiteCommand("select NombreEmpleado, CodTarjeta, EstadoEmpleado from TabEmpleados where CodEmpleado = @CodEmpleado", sqlite_conn);

                            da.SelectCommand.Parameters.AddWithValue("@CodEmpleado", CodEmpleado);
                            da.Fill(ds, "TabEmpleados");
                            dt = ds.Tables["TabEmpleados"];

                            if (dt.Rows.Count != 0)
                            {
                                foreach (DataRow dataRow in dt.Rows)
                                {
                                    Lista.Add(new EmpleadoMarcaDatos() { Mensaje = "", NombreEmpleado = dataRow["NombreEmpleado"].ToString(), CodTarjeta = dataRow["CodTarjeta"].ToString(), EstadoEmpleado = Convert.ToBoolean(dataRow["EstadoEmpleado"]) });
                                }
                            }
                            else
                            {
                                Lista.Add(new EmpleadoMarcaDatos() { Mensaje = "", NombreEmpleado = "" });
                            }
                        }
                    }

                }
                catch (Exception e)
                {
                    Lista.Add(new EmpleadoMarcaDatos() { Mensaje = e.Message, NombreEmpleado = "" });
                    var metodo = await MetodoActual();
                    await MelletiaLib.GuardarLog("", metodo, e.Message);
                }
                return Lista;
            });
        }

        /// <summary>
        /// Returns the FechaHoraMarcacion of the employee's highest IdMarcacion among marks whose
        /// first ten characters equal FechaMarcacion; SQLite fills a bare column beside max() from
        /// the row that holds the maximum. The aggregate always yields one row, so with no matching
        /// mark both values are NULL and the result is "". The prefix match only works when the
        /// caller passes the date part in the same fixed-width text format used when the mark was
        /// stored. Errors are logged and also give "".
        /// </summary>
        public static async Task<string> GetUltimaMarcacion(string CodEmpleado, string FechaMarcacion)
        {
            return await Task.Run(async () =>
            {
                string FechaHoraMarcacion = "";

                try
                {
                    using (var sqlite_conn = new SQLiteConnection("Data Source=" + dbPath))
                    {
                        sqlite_conn.Open();


                        using (var cmd = new SQLiteCommand("select max(idMarcacion), FechaHoraMarcacion from tabmarcaciones where CodEmpleado=@CodEmpleado and substr(FechaHoraMarcacion,1,10)=@FechaMarcacion;", sqlite_conn))
                        {
                            cmd.Parameters.AddWithValue("@CodEmpleado", CodEmpleado);
                            cmd.Parameters.AddWithValue("@FechaMarcacion", FechaMarcacion);

                            using (SQLiteDataReader reader = cmd.ExecuteReader())
                            {

                                if (reader.HasRows)
                                {
                                    while (reader.Read())
                                    {
                                        FechaHoraMarcacion = reader["FechaHoraMarcacion"].ToString();
                                    }
                                }
                            }
                        }

                    }
                }
                catch (Exception e)
                {
                    string metodo = await MetodoActual();
                    await MelletiaLib.GuardarLog("", metodo, e.Message);
                }

                return FechaHoraMarcacion;
            });
        }

        /// <summary>
        /// Returns the minutes, with fraction, from FechaMarcada to now; for a mark made 90 seconds
        /// ago the result is 1.5. Blank text gives 0 without parsing. DateTime.Parse uses the
        /// current culture, so the text must be in a form that culture reads; a parse failure or a
        /// null argument is logged and yields 0. A time in the future gives a negative number.
        /// </summary>
        public static async Task<double> TiempoEntreMarcas(string FechaMarcada)
        {
            return await Task.Run(async () =>
            {
                double resultado = 0;

                try
                {

                    if (FechaMarcada.Trim().Length != 0)
                    {

                        DateTime fmarcacion = DateTime.Parse(FechaMarcada);
                        resultado = (DateTime.Now - fmarcacion).TotalMinutes;

                    }
                }
                catch (Exception e)
                {
                    string metodo = await MetodoActual();
                    await MelletiaLib.GuardarLog("", metodo, e.Message);
                }

                return resultado;
            });


        }

        /// <summary>
        /// Reads TiempoEntreMarcas from every TabConfiguracion row and keeps the last, so with
        /// several companies' settings the value depends on row order. An empty table gives 0. A
        /// NULL value, or one outside the short range such as 40000, makes Convert.ToInt16 throw;
        /// the error is logged and the value from earlier rows, or 0, is returned.
        /// </summary>
        public static async Task<short> GetTiempoEntreMarcas()
        {
            return await Task.Run(async () =>
            {
                short TiempoEntreMarcas = 0;
                try
                {
                    using (var sqlite_conn = new SQLiteConnection("Data Source=" + dbPath))
                    {
                        sqlite_conn.Open();

                        using (var cmd = new SQLiteCommand("select TiempoEntreMarcas from TabConfiguracion", sqlite_conn))
                        {
                            using (SQLiteDataReader reader = cmd.ExecuteReader())
                            {
                                if (reader.HasRows)
                                {
                                    while (reader.Read())
                                    {
                                        TiempoEntreMarcas = Convert.ToInt16(reader["TiempoEntreMarcas"]);
                                    }
                                }
                            }
                        }

                    }
                }
                catch (Exception e)
                {
                    string metodo = await MetodoActual();
                    await MelletiaLib.GuardarLog("", metodo, e.Message);
                }
                return TiempoEntreMarcas;
            });
        }

        /// <summary>
        /// Returns the corporation, company, site and cost-centre codes from each TabEmpleados row
        /// of the employee, one row per assignment. The DataTable is named TabSedeCCostosCliente
        /// inside the DataSet, but its data comes from TabEmpleados. An unknown code gives the four
        /// columns with no rows. An error is logged and returns the new DataTable created first,
        /// which has no columns; in either case reading Rows[0] throws.
        /// </summary>
        public static async Task<DataTable> ClDatosCESCC(string CodEmpleado)
        {
            return await Task.Run(async () =>
            {
                DataTable dt = new DataTable();

                try
                {
                    using (var sqlite_conn = new SQLiteConnection("Data Source=" + dbPath))
                    {
                        sqlite_conn.Open();
                        var ds = new DataSet();
                        using (var da = new SQLiteDataAdapter())
                        {
                            da.SelectCommand = new SQLiteCommand("select CodCorp, CodEmpresa, CodSede, CodSedeCCostoCliente from TabEmpleados where CodEmpleado=@CodEmpleado", sqlite_conn);

                            da.SelectCommand.Parameters.AddWithValue("@CodEmpleado", CodEmpleado);
                            da.Fill(ds, "TabSedeCCostosCliente");
                            dt = ds.Tables["TabSedeCCostosCliente"];
                        }
                    }
                }
                catch (Exception e)
                {
                    string metodo = await MetodoActual();
                    await MelletiaLib.GuardarLog("", metodo, e.Message);
                }

                return dt;
            });

        }

        /// <summary>
        /// Inserts one mark and returns "" or the exception message, which is also logged. The
        /// result variable is captured by the lambda and read only after the awaited Task.Run has
        /// finished, so an assignment made in the catch is visible here. IdMarcacion,
        /// EstadoMarcacion and Procesado are left to the table, so every new mark starts with
        /// Procesado 0 until ActualizaEstadoMarcacion flags it. The image bytes go into the
        /// BinaryImagen blob together with their name, extension and content type.
        /// </summary>
        public static async Task<string> ClInsertarMarcaciones(
                                    string CodCorp,
                                    string CodEmpresa,
                                    string CodSede,
                                    string CodSedeCCostoCliente,
                                    string CodEmpleado,
                                    string FechaHoraMarcacion,
                                    int IDMotivoHExtras,
                                    string Dispositivo,
                                    string DispositivoUsuario,
                                    double Latitud,
                                    double Longitud,
                                    string NombreImagen,
                                    Byte[] BinaryImagen,
                                    string Extension,
                                    string ContentType,
                                    string Obv)
        {

            string resultado = "";
            await Task.Run(async () =>
            {
                try
                {
                    using (var sqlite_conn = new SQLiteConnection("Data Source=" + dbPath))
                    {
                        sqlite_conn.Open();
                        var cmd = sqlite_conn.CreateCommand();

                        cmd.Parameters.AddWithValue("@CodCorp", CodCorp);
                        cmd.Parameters.AddWithValue("@CodEmpresa", CodEmpresa);
                        cmd.Parameters.AddWithValue("@CodSede", CodSede);
                        cmd.Parameters.AddWithValue("@CodSedeCCostoCliente", CodSedeCCostoCliente);
                        cmd.Parameters.AddWithValue("@CodEmpleado", CodEmpleado);
                        cmd.Parameters.AddWithValue("@CodEmpleado", CodEmpleado);
                        cmd.Parameters.AddWithValue("@FechaHoraMarcacion", FechaHoraMarcacion);
                        cmd.Parameters.AddWithValue("@IDMotivoHExtras", IDMotivoHExtras);
                        cmd.Parameters.AddWithValue("@Dispositivo", Dispositivo);
                        cmd.Parameters.AddWithValue("@DispositivoUsuario", DispositivoUsuario);
                        cmd.Parameters.AddWithValue("@Latitud", Latitud);
                        cmd.Parameters.AddWithValue("@Longitud", Longitud);
                        cmd.Parameters.AddWithValue("@NombreImagen", NombreImagen);
                        cmd.Parameters.AddWithValue("@BinaryImagen", BinaryImagen);
                        cmd.Parameters.AddWithValue("@Extension", Extension);
                        cmd.Parameters.AddWithValue("@ContentType", ContentType);
                        cmd.Parameters.AddWithValue("@Obv", Obv);

                        string qry = "INSERT INTO TabMarcaciones (CodCorp, CodEmpresa, CodSede,CodSedeCCostoCliente, CodEmpleado, FechaHoraMarcacion, IDMotivoHExtras, Dispositivo, DispositivoUsuario, Latitud, Longitud, NombreImagen, BinaryImagen, Extension, ContentType, Obv) VALUES (@CodCorp,@CodEmpresa,@CodSede,@CodSedeCCostoCliente,@CodEmpleado, @FechaHoraMarcacion, @IDMotivoHExtras, @Dispositivo, @DispositivoUsuario, @Latitud, @Longitud, @NombreImagen, @BinaryImagen, @Extension, @ContentType, @Obv);";
                        cmd.CommandText = qry;
                        cmd.ExecuteNonQuery();
                    }
                }
                catch (Exception e)
                {
                    resultado = e.Message;
                    string metodo = await MetodoActual();
                    await MelletiaLib.GuardarLog("", metodo, e.Message);

                }
            });

            return resultado;
        }

        /// <summary>
        /// Tests reachability by opening a TCP connection to a public host on port 443 and closing
        /// it at once; no HTTP request is sent. Any failure in name resolution or connecting,
        /// including a timeout, gives false. Connect is synchronous, so with no network this pool
        /// thread can wait for the operating system's connect timeout before the answer arrives.
        /// </summary>
        public static async Task<bool> CheckInternet()
        {
            return await Task.Run(() =>
            {
                String host = "google.com";
                bool result = false;
                using (TcpClient tcp = new TcpClient())
                {
                    try
                    {
                        tcp.Connect(host, 443);
                        result = true;
                    }
                    catch (Exception) { result = false; }
                }
                return result;
            });
        }

        /// <summary>
        /// Downloads the corporation bundle for APIKey and rebuilds the master tables from it. It
        /// returns "" when every step returned "", or the steps' messages joined in a fixed order.
        /// The eight deletes all finish before any insert starts, and then the seven inserts run in
        /// parallel, each on its own connections. An empty list from the server clears the tables
        /// and inserts nothing. When any entry carries a Mensaje the tables are not cleared, yet
        /// entries without one are still inserted over the existing rows, and each Mensaje replaces
        /// the result gathered so far instead of being appended.
        /// </summary>
        public static async Task<string> SincronizarDatosMaestro(string APIKey)
        {

            string resultado = "";

            return await Task.Run(async () =>
            {
                try
                {
                    List<DatosCorporacion> LDatosCorporacion = await GetDatosCorporacion(APIKey);

                    if (!LDatosCorporacion.Exists(itemDC => itemDC.Mensaje.Trim().Length != 0))
                    {
                        // All eight tables are emptied together once the company data has been
                        // downloaded, so a sync that can't reach the server keeps the last synced data.
                        // TabMarcaciones, TabLog, TabUpdate and TabCamara are not cleared, so local
                        // marks survive a sync.
                        var RestableceUsuarios = CLRestableceDatosTablas("TabUsuarios");
                        var RestableceCorporaciones = CLRestableceDatosTablas("TabCorporaciones");
                        var RestableceEmpresas = CLRestableceDatosTablas("TabEmpresas");
                        var RestableceSedes = CLRestableceDatosTablas("TabSedes");
                        var RestableceSedeCCostoCliente = CLRestableceDatosTablas("TabSedeCCostosCliente");
                        var RestableceEmpleados = CLRestableceDatosTablas("TabEmpleados");
                        var RestableceMotivoHExtras = CLRestableceDatosTablas("TabMotivoHExtras");
                        var RestableceConfiguracion = CLRestableceDatosTablas("TabConfiguracion");

                        // Each delete returns "" or its message, and the messages are appended
                        // below in a fixed order, so a failure in one table shows in the result
                        // even when the others succeeded.
                        await Task.WhenAll(RestableceUsuarios, RestableceCorporaciones, RestableceEmpresas, RestableceSedes, RestableceSedeCCostoCliente, RestableceEmpleados, RestableceMotivoHExtras, RestableceConfiguracion);

                        resultado = resultado + RestableceUsuarios.Result;
                        resultado = resultado + RestableceCorporaciones.Result;
                        resultado = resultado + RestableceEmpresas.Result;
                        resultado = resultado + RestableceSedes.Result;
                        resultado = resultado + RestableceSedeCCostoCliente.Result;
                        resultado = resultado + RestableceEmpleados.Result;
                        resultado = resultado + RestableceMotivoHExtras.Result;
                        resultado = resultado + RestableceConfiguracion.Result;
                    }

                    foreach (DatosCorporacion itemDC in LDatosCorporacion)
                    {

                        if (itemDC.Mensaje.Trim().Length != 0)
                        {
                            var metodo = await MetodoActual();
                            await MelletiaLib.GuardarLog("", metodo, itemDC.Mensaje.Trim());
                            resultado = itemDC.Mensaje.Trim();
                        }
                        else
                        {
                            // Corporations, companies, sites and cost centres come from this
                            // entry. Employees, overtime reasons and configuration are fetched
                            // again from the server with the same key, once for each entry in the
                            // list.
                            var SyncDatosCorporaciones = ClSynDatosCorporaciones(itemDC.Corporaciones);
                            var SyncDatosEmpresa = ClSynDatosEmpresa(APIKey, itemDC.Empresas);
                            var SyncDatosSedes = ClSynDatosSedes(itemDC.Sedes);
                            var SyncDatosSedeCCostos = ClSynDatosSedeCCostos(itemDC.SedeCCostos);
                            var SyncEmpleados = ClSynEmpleados(APIKey);
                            var SyncMotivoHExtrasListar = ClSynMotivoHExtrasListar(APIKey);
                            var SyncConfiguracion = ClSynConfiguracion(APIKey);



                            // Result is read only after WhenAll, so these reads do not block. Each
                            // helper catches its own errors and returns a string, so WhenAll does
                            // not throw for them.
                            await Task.WhenAll(SyncDatosCorporaciones, SyncDatosEmpresa, SyncDatosSedes, SyncDatosSedeCCostos, SyncEmpleados, SyncMotivoHExtrasListar, SyncConfiguracion);

                            resultado = resultado + SyncDatosCorporaciones.Result;
                            resultado = resultado + SyncDatosEmpresa.Result;
                            resultado = resultado + SyncDatosSedes.Result;
                            resultado = resultado + SyncDatosSedeCCostos.Result;
                            resultado = resultado + SyncEmpleados.Result;
                            resultado = resultado + SyncMotivoHExtrasListar.Result;
                            resultado = resultado + SyncConfiguracion.Result;

                        }
                    }
                }
                catch (Exception e)
                {
                    var metodo = await MetodoActual();
                    await MelletiaLib.GuardarLog("", metodo, e.Message);
                    resultado = e.Message;
                }

                return resultado;

            });

        }

        /// <summary>
        /// Deletes every row of the named table and keeps the table and its schema; returns "" or
        /// the error message after logging it. The name goes into the SQL text as given, because a
        /// table name cannot be a command parameter; in this class it is only called with fixed
        /// table names from SincronizarDatosMaestro.
        /// </summary>
        public static async Task<string> CLRestableceDatosTablas(string tabla)
        {
            return await Task.Run(async () =>
            {
                string resultado = "";

                try
                {
                    string sql = "";

                    using (var sqlite_conn = new SQLiteConnection("Data Source=" + dbPath))
                    {

                        sqlite_conn.Open();

                        sql = "delete from " + tabla + ";";

                        using (var cmd = sqlite_conn.CreateCommand())
                        {
                            cmd.CommandText = sql;
                            cmd.ExecuteNonQuery();
                        }
                    }
                }
                catch (Exception e)
                {
                    var metodo = await MetodoActual();
                    await MelletiaLib.GuardarLog("", metodo, e.Message);
                    resultado = e.Message;
                }

                return resultado;
            });

        }

        /// <summary>
        /// Inserts CodCorp and NombCorp for each item, opening a fresh connection per row, so
        /// CodPais, EstadoCorp and UsuarioLogin stay NULL. An empty list is logged but still
        /// returns "", so unlike the company, site and cost-centre lists it does not show in the
        /// sync result. A null list throws inside the try and its message is returned.
        /// </summary>
        public static async Task<string> ClSynDatosCorporaciones(List<CorporacionesDatos> CorporacionesDatos)
        {
            return await Task.Run(async () =>
            {
                string resultado = "";

                try
                {
                    if (CorporacionesDatos.Count != 0)
                    {
                        foreach (var item in CorporacionesDatos)
                        {
                            using (var sqlite_conn = new SQLiteConnection("Data Source=" + dbPath))
                            {
                                sqlite_conn.Open();
                                var cmd = sqlite_conn.CreateCommand();

                                cmd.Parameters.AddWithValue("@CodCorp", item.CodCorp);
                                cmd.Parameters.AddWithValue("@NombCorp", item.NombCorp);

                                string qry = "INSERT INTO TabCorporaciones(CodCorp, NombCorp) VALUES (@CodCorp, @NombCorp);";

                                cmd.CommandText = qry;
                                cmd.ExecuteNonQuery();
                            }
                        }
                    }
                    else
                    {
                        var metodo = await MetodoActual();
                        await MelletiaLib.GuardarLog("", metodo, "Sincronizar corporaciones no encontró registros.");
                    }
                }
                catch (Exception e)
                {
                    var metodo = await MetodoActual();
                    await MelletiaLib.GuardarLog("", metodo, e.Message);
                    resultado = e.Message;
                }
                return resultado;
            });

        }

        /// <summary>
        /// Inserts each company together with the APIKey the sync used, so after the earlier delete
        /// of TabEmpresas the key survives only through these rows. If the server returns no
        /// companies the table stays empty after the sync, and GetAPIKey will then report that no
        /// key is stored. Licence, logo, state and the other columns are left NULL.
        /// </summary>
        public static async Task<string> ClSynDatosEmpresa(string APIKey, List<EmpresasDatos> EmpresasDatos)
        {
            return await Task.Run(async () =>
            {
                string resultado = "";

                try
                {

                    if (EmpresasDatos.Count != 0)
                    {
                        foreach (var item in EmpresasDatos)
                        {
                            using (var sqlite_conn = new SQLiteConnection("Data Source=" + dbPath))
                            {
                                sqlite_conn.Open();
                                var cmd = sqlite_conn.CreateCommand();

                                cmd.Parameters.AddWithValue("@CodCorp", item.CodCorp);
                                cmd.Parameters.AddWithValue("@CodEmpresa", item.CodEmpresa);
                                cmd.Parameters.AddWithValue("@NomEmpresa", item.NomEmpresa);
                                cmd.Parameters.AddWithValue("@APIKey", APIKey);

                                string qry = "INSERT INTO TabEmpresas (CodCorp, CodEmpresa, NomEmpresa, APIKey) VALUES (@CodCorp, @CodEmpresa, @NomEmpresa, @APIKey);";

                                cmd.CommandText = qry;
                                cmd.ExecuteNonQuery();
                            }
                        }
                    }
                    else
                    {
                        resultado = "Sincronizar empresas no encontró registros.";
                        var metodo = await MetodoActual();
                        await MelletiaLib.GuardarLog("", metodo, "Sincronizar empresas no encontró registros.");
                    }
                }
                catch (Exception e)
                {
                    var metodo = await MetodoActual();
                    await MelletiaLib.GuardarLog("", metodo, e.Message);
                    resultado = e.Message;
                }
                return resultado;
            });

        }

        /// <summary>
        /// Inserts the four identifying columns of each site; the ApiKeyRUC columns and EstadoSede
        /// stay NULL. An empty list logs and returns a message, so it shows in the sync result.
        /// </summary>
        public static async Task<string> ClSynDatosSedes(List<SedesDatos> itemsSd)
        {
            return await Task.Run(async () =>
            {
                string resultado = "";

                try
                {

                    if (itemsSd.Count != 0)
                    {
                        foreach (var item in itemsSd)
                        {
                            using (var sqlite_conn = new SQLiteConnection("Data Source=" + dbPath))
                            {
                                sqlite_conn.Open();
                                var cmd = sqlite_conn.CreateCommand();
                                cmd.Parameters.AddWithValue("@CodCorp", item.CodCorp);
                                cmd.Parameters.AddWithValue("@CodEmpresa", item.CodEmpresa);
                                cmd.Parameters.AddWithValue("@CodSede", item.CodSede);
                                cmd.Parameters.AddWithValue("@NomSede", item.NomSede);

                                string qry = "INSERT INTO TabSedes (CodCorp, CodEmpresa, CodSede, NomSede) VALUES (@CodCorp, @CodEmpresa, @CodSede, @NomSede);";
                                cmd.CommandText = qry;
                                cmd.ExecuteNonQuery();
                            }
                        }
                    }
                    else
                    {
                        resultado = "Sincronizar empresas no encontró registros.";
                        var metodo = await MetodoActual();
                        await MelletiaLib.GuardarLog("", metodo, resultado);
                    }
                }
                catch (Exception e)
                {
                    var metodo = await MetodoActual();
                    await MelletiaLib.GuardarLog("", metodo, e.Message);
                    resultado = e.Message;
                }
                return resultado;
            });

        }

        /// <summary>
        /// Inserts each cost centre with EstadoCCosto fixed at 1, whatever the server sent. An
        /// empty list logs and returns a message.
        /// </summary>
        public static async Task<string> ClSynDatosSedeCCostos(List<SedeCCostosDatos> itemSCC)
        {
            return await Task.Run(async () =>
            {
                string resultado = "";

                try
                {

                    if (itemSCC.Count != 0)
                    {
                        foreach (var item in itemSCC)
                        {
                            using (var sqlite_conn = new SQLiteConnection("Data Source=" + dbPath))
                            {
                                sqlite_conn.Open();
                                var cmd = sqlite_conn.CreateCommand();
                                cmd.Parameters.AddWithValue("@CodCorp", item.CodCorp);
                                cmd.Parameters.AddWithValue("@CodEmpresa", item.CodEmpresa);
                                cmd.Parameters.AddWithValue("@CodSede", item.CodSede);
                                cmd.Parameters.AddWithValue("@CodSedeCCostoCliente", item.CodSedeCCostoCliente);
                                cmd.Parameters.AddWithValue("@DescripcionCCosto", item.DescripcionCCosto);
                                cmd.Parameters.AddWithValue("@EstadoCCosto", 1);

                                string qry = "INSERT INTO TabSedeCCostosCliente(CodCorp,CodEmpresa,CodSede,CodSedeCCostoCliente, DescripcionCCosto, EstadoCCosto) VALUES (@CodCorp,@CodEmpresa,@CodSede,@CodSedeCCostoCliente,@DescripcionCCosto,@EstadoCCosto);";
                                cmd.CommandText = qry;
                                cmd.ExecuteNonQuery();
                            }
                        }
                    }
                    else
                    {
                        resultado = "Sincronizar c. costos no encontró registros.";
                        var metodo = await MetodoActual();
                        await MelletiaLib.GuardarLog("", metodo, resultado);
                    }
                }
                catch (Exception e)
                {
                    var metodo = await MetodoActual();
                    await MelletiaLib.GuardarLog("", metodo, e.Message);
                    resultado = e.Message;
                }


                return resultado;
            });
        }

        /// <summary>
        /// Fetches the employee bundle and writes each detail through ClInsertarEmpleadosAsync,
        /// awaiting one call at a time. An entry with a Mensaje replaces the gathered result with
        /// that text, while each failed insert appends its prefixed message. An empty list from the
        /// server inserts nothing and returns "". EstadoEmpleado is turned from bool into 1 or 0
        /// here, while UsarWebCam is passed as a bool and converted inside the insert.
        /// </summary>
        public static async Task<string> ClSynEmpleados(string APIKey)
        {
            return await Task.Run(async () =>
            {
                string resultado = "";

                try
                {
                    List<Empleados> ListaEmpleados = await GetEmpleadosv2(APIKey);

                    if (ListaEmpleados.Count != 0)
                    {
                        foreach (var item in ListaEmpleados)
                        {
                            if (item.Mensaje.Trim().Length != 0)
                            {
                                var metodo = await MetodoActual();
                                await MelletiaLib.GuardarLog("", metodo, item.Mensaje.Trim());
                                resultado = item.Mensaje.Trim();
                            }
                            else
                            {
                                foreach (var itemdetalle in item.EmpleadosDetalles)
                                {
                                    string res = await ClInsertarEmpleadosAsync(itemdetalle.CodCorp, itemdetalle.CodEmpresa, itemdetalle.CodSede, itemdetalle.CodSedeCCostoCliente, itemdetalle.CodEmpleado, itemdetalle.Nombres, itemdetalle.CodTarjeta, (itemdetalle.EstadoEmpleado ? 1 : 0), itemdetalle.UsarWebCam);
                                    // Each insert's result is added, so a failure of any employee
                                    // is returned.
                                    resultado = resultado + res;
                                }
                            }

                        }

                    }
                }
                catch (Exception e)
                {
                    var metodo = await MetodoActual();
                    await MelletiaLib.GuardarLog("", metodo, e.Message);
                    resultado = "ClSynEmpleados return " + e.Message;
                }
                return resultado;
            });
        }

        /// <summary>
        /// Fetches the overtime reasons and inserts each one on its own connection.
        /// TabMotivoHExtras has no key, so its rows are only as unique as the download; the sync's
        /// earlier delete keeps a repeated sync from stacking old rows under new ones. An entry
        /// with a Mensaje makes its text the result, and an empty download inserts nothing and
        /// returns "".
        /// </summary>
        public static async Task<string> ClSynMotivoHExtrasListar(string APIKey)
        {
            return await Task.Run(async () =>
            {
                string resultado = "";

                try
                {
                    List<MotivoHExtras> lmhe = await GetMotivoHExtrasLista(APIKey);

                    if (lmhe.Count != 0)
                    {
                        foreach (var items in lmhe)
                        {
                            if (items.Mensaje.Trim().Length != 0)
                            {
                                var metodo = await MetodoActual();
                                await MelletiaLib.GuardarLog("", metodo, items.Mensaje.Trim());
                                resultado = items.Mensaje.Trim();
                            }
                            else
                            {
                                foreach (var item in items.MotivoHExtrasLista)
                                {
                                    using (var sqlite_conn = new SQLiteConnection("Data Source=" + dbPath))
                                    {
                                        sqlite_conn.Open();

                                        var cmd = sqlite_conn.CreateCommand();

                                        cmd.Parameters.AddWithValue("@IDMotivoHExtras", item.IDMotivoHExtras);
                                        cmd.Parameters.AddWithValue("@DescripcionMotivoHExtras", item.DescripcionMotivoHExtras);

                                        string qry = "INSERT INTO TabMotivoHExtras(IDMotivoHExtras, DescripcionMotivoHExtras) VALUES (@IDMotivoHExtras, @DescripcionMotivoHExtras);";

                                        cmd.CommandText = qry;
                                        cmd.ExecuteNonQuery();
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    var metodo = await MetodoActual();
                    await MelletiaLib.GuardarLog("", metodo, e.Message);
                    resultado = e.Message;
                }

                return resultado;

            });

        }

        /// <summary>
        /// Sends a GET to /api/GetMotivoHExtrasLista/ with the key appended as the last path
        /// segment, as given, and deserialises the JSON body into the list. A non-success status
        /// gives a single entry whose Mensaje holds the status code and reason phrase. An
        /// exception, including a failure to connect, gives a single entry with the prefixed
        /// message. Callers detect failure by a non-empty Mensaje on an entry.
        /// </summary>
        public static async Task<List<MotivoHExtras>> GetMotivoHExtrasLista(string APIKey)
        {
            return await Task.Run(async () =>
            {
                List<MotivoHExtras> Lista = new List<MotivoHExtras>();

                try
                {
                    string uri = URLNetCoreAPI + "/api/GetMotivoHExtrasLista/" + APIKey;

                    using (var httpClient = new HttpClient())
                    {

                        httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                        // responseMessage is the Task itself. Result blocks this pool thread until
                        // the response arrives, and a transport failure surfaces there as an
                        // AggregateException that the catch handles.
                        using (var responseMessage = httpClient.GetAsync(uri))
                        {
                            if (responseMessage.Result.IsSuccessStatusCode)
                            {
                                var responseData = await responseMessage.Result.Content.ReadAsStringAsync();
                                Lista = JsonConvert.DeserializeObject<List<MotivoHExtras>>(responseData);
                            }
                            else
                            {
                                Lista.Add(new MotivoHExtras { Mensaje = "Conexión a Servidor REST Net core, " + responseMessage.Result.StatusCode.ToString() + ", " + responseMessage.Result.ReasonPhrase });
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Lista.Add(new MotivoHExtras { Mensaje = "ClApiKeyValida devolvió, " + e.Message });
                }

                return Lista;
            });
        }

        /// <summary>
        /// Fetches the configuration bundle and inserts one TabConfiguracion row per item. The
        /// three flags go through Convert.ToBoolean and are stored as 1 or 0, so a numeric 5 from
        /// the server is stored as 1; the two time values are stored as received.
        /// GetTiempoEntreMarcas reads these rows back.
        /// </summary>
        public static async Task<string> ClSynConfiguracion(string APIKey)
        {
            return await Task.Run(async () =>
            {
                string resultado = "";

                try
                {

                    List<Configuracion> config = await GetConfiguracion(APIKey);

                    if (config.Count != 0)
                    {
                        foreach (var items in config)
                        {
                            if (items.Mensaje.Trim().Length != 0)
                            {
                                var metodo = await MetodoActual();
                                await MelletiaLib.GuardarLog("", metodo, items.Mensaje.Trim());
                                resultado = items.Mensaje.Trim();
                            }
                            else
                            {
                                foreach (var item in items.ConfiguracionDatos)
                                {
                                    using (var sqlite_conn = new SQLiteConnection("Data Source=" + dbPath))
                                    {
                                        sqlite_conn.Open();

                                        var cmd = sqlite_conn.CreateCommand();

                                        cmd.Parameters.AddWithValue("@CodCorp", item.CodCorp);
                                        cmd.Parameters.AddWithValue("@CodEmpresa", item.CodEmpresa);
                                        cmd.Parameters.AddWithValue("@MarcarConUbicacionGPS", Convert.ToBoolean(item.MarcarConUbicacionGPS) ? 1 : 0);
                                        cmd.Parameters.AddWithValue("@SeguimientoGPS", Convert.ToBoolean(item.SeguimientoGPS) ? 1 : 0);
                                        cmd.Parameters.AddWithValue("@PermitirRestablecer", Convert.ToBoolean(item.PermitirRestablecer) ? 1 : 0);
                                        cmd.Parameters.AddWithValue("@TiempoEntreMarcas", item.TiempoEntreMarcas);
                                        cmd.Parameters.AddWithValue("@TiempoBusquedaUbicacion", item.TiempoBusquedaUbicacion);


                                        string qry = "INSERT INTO TabConfiguracion(CodCorp, CodEmpresa, MarcarConUbicacionGPS, SeguimientoGPS, PermitirRestablecer, TiempoEntreMarcas, TiempoBusquedaUbicacion) VALUES (@CodCorp, @CodEmpresa, @MarcarConUbicacionGPS, @SeguimientoGPS, @PermitirRestablecer, @TiempoEntreMarcas, @TiempoBusquedaUbicacion);";

                                        cmd.CommandText = qry;
                                        cmd.ExecuteNonQuery();
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    var metodo = await MetodoActual();
                    await MelletiaLib.GuardarLog("", metodo, e.Message);
                    resultado = e.Message;
                }

                return resultado;

            });

        }

        /// <summary>
        /// Same request pattern as GetMotivoHExtrasLista, against /api/GetConfiguracion/ and
        /// deserialised into Configuracion entries; any failure becomes a single entry with Mensaje
        /// set.
        /// </summary>
        public static async Task<List<Configuracion>> GetConfiguracion(string APIKey)
        {
            return await Task.Run(async () =>
            {
                List<Configuracion> Lista = new List<Configuracion>();

                try
                {
                    string uri = URLNetCoreAPI + "/api/GetConfiguracion/" + APIKey;

                    using (var httpClient = new HttpClient())
                    {

                        httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                        using (var responseMessage = httpClient.GetAsync(uri))
                        {
                            if (responseMessage.Result.IsSuccessStatusCode)
                            {
                                var responseData = await responseMessage.Result.Content.ReadAsStringAsync();
                                Lista = JsonConvert.DeserializeObject<List<Configuracion>>(responseData);
                            }
                            else
                            {
                                Lista.Add(new Configuracion { Mensaje = "Conexión a Servidor REST Net core, " + responseMessage.Result.StatusCode.ToString() + ", " + responseMessage.Result.ReasonPhrase });
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Lista.Add(new Configuracion { Mensaje = "ClApiKeyValida devolvió, " + e.Message });
                }

                return Lista;
            });
        }

        /// <summary>
        /// Unlike the methods around it, it does not use Task.Run: it runs on the caller's thread
        /// up to the await of ClValidaExistencia and continues on whatever thread that await
        /// resumes on. It returns "" or the prefixed error message, which is also logged. If
        /// ClValidaExistencia fails it returns 0, so the insert branch is taken, and for a row that
        /// does exist the primary key rejects the insert into the catch.
        /// </summary>
        public static async Task<string> ClInsertarEmpleadosAsync(string CodCorp, string CodEmpresa, string CodSede, string CodSedeCCostoCliente, string CodEmpleado, string NombreEmpleado, string CodTarjeta, int EstadoEmpleado, bool UsarWebCam)
        {
            string resultado = "";

            try
            {
                using (var conn = new SQLiteConnection("Data Source=" + dbPath))
                {
                    conn.Open();

                    var cmd = conn.CreateCommand();
                    cmd.Parameters.AddWithValue("@CodCorp", CodCorp);
                    cmd.Parameters.AddWithValue("@CodEmpresa", CodEmpresa);
                    cmd.Parameters.AddWithValue("@CodSede", CodSede);
                    cmd.Parameters.AddWithValue("@CodSedeCCostoCliente", CodSedeCCostoCliente);
                    cmd.Parameters.AddWithValue("@CodEmpleado", CodEmpleado);
                    cmd.Parameters.AddWithValue("@NombreEmpleado", NombreEmpleado);
                    cmd.Parameters.AddWithValue("@CodTarjeta", CodTarjeta);
                    cmd.Parameters.AddWithValue("@EstadoEmpleado", EstadoEmpleado);
                    cmd.Parameters.AddWithValue("@UsarWebCam", UsarWebCam ? 1 : 0);

                    // Runs on a second connection while this one is open. It counts rows by the
                    // table's five key columns, so each site and cost centre of an employee is a row.
                    short existe = await ClValidaExistencia(CodCorp, CodEmpresa, CodSede, CodSedeCCostoCliente, CodEmpleado);

                    string qry = "";

                    // Because the table is emptied before a sync, this branch is taken only when
                    // the download repeats an employee's assignment. It updates every row with that
                    // code and leaves UsarWebCam and the site and cost centre codes unchanged.
                    if (existe != 0)
                    {
                        qry = "update TabEmpleados set NombreEmpleado=@NombreEmpleado,CodTarjeta=@CodTarjeta,EstadoEmpleado=@EstadoEmpleado where CodEmpleado=@CodEmpleado;";
                    }
                    else
                    {
                        qry = "INSERT INTO TabEmpleados (CodCorp,CodEmpresa,CodSede,CodSedeCCostoCliente,CodEmpleado,NombreEmpleado,CodTarjeta,EstadoEmpleado, UsarWebCam) VALUES (@CodCorp,@CodEmpresa,@CodSede,@CodSedeCCostoCliente,@CodEmpleado,@NombreEmpleado,@CodTarjeta,@EstadoEmpleado, @UsarWebCam);";
                    }

                    cmd.CommandText = qry;
                    cmd.ExecuteNonQuery();

                }
            }
            catch (Exception e)
            {
                var metodo = await MetodoActual();
                await MelletiaLib.GuardarLog("", metodo, e.Message);
                resultado = "ClInsertarEmpleadosAsync return " + e.Message;
            }

            return resultado;
        }

        /// <summary>
        /// count(*) always returns exactly one row, so the result is the number of rows matching
        /// all five key columns, which the primary key limits to 0 or 1. Errors are logged and
        /// reported as 0, and callers cannot tell that from "absent".
        /// </summary>
        static async Task<short> ClValidaExistencia(string CodCorp, string CodEmpresa, string CodSede, string CodSedeCCostoCliente, string CodEmpleado)
        {
            return await Task.Run(async () =>
            {
                short resultado = 0;

                try
                {
                    using (var sqlite_conn = new SQLiteConnection("Data Source=" + dbPath))
                    {
                        sqlite_conn.Open();

                        using (var cmd = new SQLiteCommand("select count(*) as existe from TabEmpleados where CodCorp=@CodCorp and CodEmpresa=@CodEmpresa and CodSede=@CodSede and CodSedeCCostoCliente=@CodSedeCCostoCliente and CodEmpleado=@CodEmpleado", sqlite_conn))
                        {
                            cmd.Parameters.AddWithValue("@CodCorp", CodCorp);
                            cmd.Parameters.AddWithValue("@CodEmpresa", CodEmpresa);
                            cmd.Parameters.AddWithValue("@CodSede", CodSede);
                            cmd.Parameters.AddWithValue("@CodSedeCCostoCliente", CodSedeCCostoCliente);
                            cmd.Parameters.AddWithValue("@CodEmpleado", CodEmpleado);
                            using (SQLiteDataReader reader = cmd.ExecuteReader())
                            {
                                if (reader.HasRows)
                                {
                                    while (reader.Read())
                                    {
                                        resultado = Convert.ToInt16(reader["existe"]);

                                    }
                                }
                            }
                        }
                    }

                }
                catch (Exception e)
                {
                    var metodo = await MetodoActual();
                    await MelletiaLib.GuardarLog("", metodo, e.Message);
                }
                return resultado;
            });
        }

        /// <summary>
        /// Returns the overtime reasons as a two-column DataTable, filled inside Task.Run and
        /// returned after the await. An error is logged and leaves the DataTable created first,
        /// which has no columns.
        /// </summary>
        public static async Task<DataTable> ClMotivoHExtras()
        {
            DataTable dt = new DataTable();
            await Task.Run(async () =>
            {

                try
                {
                    using (var sqlite_conn = new SQLiteConnection("Data Source=" + dbPath))
                    {
                        sqlite_conn.Open();
                        var ds = new DataSet();
                        using (var da = new SQLiteDataAdapter())
                        {
                            da.SelectCommand = new SQLiteCommand("select IDMotivoHExtras, DescripcionMotivoHExtras from TabMotivoHExtras", sqlite_conn);

                            da.Fill(ds, "TabMotivoHExtras");
                            dt = ds.Tables["TabMotivoHExtras"];
                        }
                    }
                }
                catch (Exception e)
                {
                    var metodo = await MetodoActual();
                    await MelletiaLib.GuardarLog("", metodo, e.Message);
                }

            });

            return dt;
        }

        /// <summary>
        /// Sets Procesado to 1 for one mark, which removes it from the count in
        /// GetMarcacionesSinProcesar; SQLite matches column names regardless of case. An
        /// IdMarcacion that does not exist changes nothing and still returns "".
        /// </summary>
        public static async Task<string> ActualizaEstadoMarcacion(int IdMarcacion)
        {
            string resultado = "";

            return await Task.Run(async () =>
            {
                try
                {
                    string sql = "";

                    using (var sqlite_conn = new SQLiteConnection("Data Source=" + dbPath))
                    {

                        sqlite_conn.Open();

                        sql = "Update TabMarcaciones set procesado=1 where IdMarcacion=@IdMarcacion;";

                        using (var cmd = sqlite_conn.CreateCommand())
                        {
                            cmd.CommandText = sql;
                            cmd.Parameters.AddWithValue("@IdMarcacion", IdMarcacion);
                            cmd.ExecuteNonQuery();
                        }
                    }
                }
                catch (Exception e)
                {
                    var metodo = await MetodoActual();
                    await MelletiaLib.GuardarLog("", metodo, e.Message);
                    resultado = e.Message;
                }

                return resultado;
            });


        }

        /// <summary>
        /// Returns a one-entry list holding the number of marks whose Procesado is 0. Errors are
        /// not logged; they give an entry with the message and Existe 0. Convert.ToInt16 limits the
        /// count: with 40000 unprocessed marks it throws OverflowException before the first Add, so
        /// the list holds only the error entry.
        /// </summary>
        public static async Task<List<SinProcesar>> GetMarcacionesSinProcesar()
        {

            return await Task.Run(() =>
            {
                List<SinProcesar> Lista = new List<SinProcesar>();

                try
                {
                    using (var sqlite_conn = new SQLiteConnection("Data Source=" + dbPath))
                    {
                        sqlite_conn.Open();

                        using (var cmd = new SQLiteCommand("select count(*) as Existe from TabMarcaciones where Procesado=0;", sqlite_conn))
                        {
                            using (SQLiteDataReader reader = cmd.ExecuteReader())
                            {
                                if (reader.HasRows)
                                {
                                    while (reader.Read())
                                    {
                                        Lista.Add(new SinProcesar()
                                        {
                                            Mensaje = "",
                                            Existe = Convert.ToInt16(reader["Existe"])
                                        });
                                    }
                                }
                            }
                        }
                    }

                }
                catch (Exception e)
                {
                    Lista.Add(new SinProcesar() { Mensaje = e.Message, Existe = 0 });
                }
                return Lista;

            });

        }

        /// <summary>
        /// Returns one entry per TabUpdate row; CrearTablas seeds one row with 0 and
        /// ActualizaEstadoUpdates rewrites all rows, so with that seed the list has one entry. It
        /// opens the connection without checking the file first, so with no database file an empty
        /// one is created, the query fails for lack of the table, and the list holds an error entry
        /// with Updates 0.
        /// </summary>
        public static async Task<List<CheckUpdates>> GetCheckUpdates()
        {

            return await Task.Run(() =>
            {
                List<CheckUpdates> Lista = new List<CheckUpdates>();

                try
                {
                    using (var sqlite_conn = new SQLiteConnection("Data Source=" + dbPath))
                    {
                        sqlite_conn.Open();

                        using (var cmd = new SQLiteCommand("select Updates from TabUpdate;", sqlite_conn))
                        {
                            using (SQLiteDataReader reader = cmd.ExecuteReader())
                            {
                                if (reader.HasRows)
                                {
                                    while (reader.Read())
                                    {
                                        Lista.Add(new CheckUpdates()
                                        {
                                            Mensaje = "",
                                            Updates = Convert.ToInt16(reader["Updates"])
                                        });
                                    }
                                }
                            }
                        }
                    }

                }
                catch (Exception e)
                {
                    Lista.Add(new CheckUpdates() { Mensaje = e.Message, Updates = 0 });
                }
                return Lista;

            });

        }


        /// <summary>
        /// Synchronous variant that checks for the database file first, because opening a
        /// connection to a missing path would create an empty file and make CrearBD skip table
        /// creation. With no file, or no rows, it returns an empty list; an error gives an entry
        /// with the message and Updates 0.
        /// </summary>
        public static List<CheckUpdates> GetCheckUpdates2()
        {
            List<CheckUpdates> Lista = new List<CheckUpdates>();

            try
            {
                if (File.Exists(dbPath))
                {

                    using (var sqlite_conn = new SQLiteConnection("Data Source=" + dbPath))
                    {
                        sqlite_conn.Open();

                        using (var cmd = new SQLiteCommand("select Updates from TabUpdate;", sqlite_conn))
                        {
                            using (SQLiteDataReader reader = cmd.ExecuteReader())
                            {
                                if (reader.HasRows)
                                {
                                    while (reader.Read())
                                    {
                                        Lista.Add(new CheckUpdates()
                                        {
                                            Mensaje = "",
                                            Updates = Convert.ToInt16(reader["Updates"])
                                        });
                                    }
                                }
                            }
                        }
                    }

                }
            }
            catch (Exception e)
            {
                Lista.Add(new CheckUpdates() { Mensaje = e.Message, Updates = 0 });
            }
            return Lista;


        }

        /// <summary>
        /// Queries WMI for Plug and Play devices of class Camera or Image. Exceptions are not
        /// caught here, so a WMI failure faults the returned task and is rethrown at the caller's
        /// await.
        /// </summary>
        public static async Task<string> CheckCameraDevice()
        {
            return await Task.Run(() =>
            {
                // The first video input device that Windows lists, or "" when there is none.
                using (var searcher = new ManagementObjectSearcher("SELECT Caption FROM Win32_PnPEntity WHERE PNPClass = 'Camera' OR PNPClass = 'Image'"))
                {
                    foreach (ManagementBaseObject device in searcher.Get())
                    {
                        return device["Caption"]?.ToString() ?? "";
                    }
                }
                return "";
            });
        }

        /// <summary>
        /// Reads the whole log newest first, since IDLog increases with each insert. When rows
        /// exist the result is a single Log entry holding all of them; an empty table gives an
        /// empty list. An error gives one entry with only Mensaje assigned, and errors are not
        /// logged.
        /// </summary>
        public static async Task<List<Log>> ClLogListar()
        {
            return await Task.Run(() =>
            {
                List<Log> Lista = new List<Log>();
                List<LogDatos> LD = new List<LogDatos>();

                try
                {
                    using (var sqlite_conn = new SQLiteConnection("Data Source=" + dbPath))
                    {
                        sqlite_conn.Open();

                        using (var cmd = new SQLiteCommand("select FechaLog, Modulo, Mensaje from TabLog order by IDLog desc", sqlite_conn))
                        {
                            using (SQLiteDataReader reader = cmd.ExecuteReader())
                            {

                                if (reader.HasRows)
                                {
                                    while (reader.Read())
                                    {
                                        LD.Add(new LogDatos() { FechaLog = reader["FechaLog"].ToString(), Modulo = reader["Modulo"].ToString(), Mensaje = reader["Mensaje"].ToString() });

                                    }
                                    Lista.Add(new Log() { Mensaje = "", LogDatos = LD });
                                }
                            }
                        }
                    }
                }
                catch (SQLiteException ex)
                {
                    Lista.Add(new Log() { Mensaje = ex.Message });
                }
                catch (Exception e)
                {
                    Lista.Add(new Log() { Mensaje = e.Message });
                }
                return Lista;
            });
        }

        /// <summary>
        /// Returns the response body as raw text on success, without parsing it; a non-success
        /// status returns a text with the status and reason, and an exception returns a prefixed
        /// message. All three are plain strings, so a caller must know the body's shape to tell a
        /// valid answer from an error text. No Accept header is set, unlike the other GET helpers.
        /// </summary>
        public static async Task<string> GetApiKeyValida(string APIKey)
        {
            return await Task.Run(async () =>
            {

                string resultado = "";

                try
                {
                    string uri = URLNetCoreAPI + "/api/GetApiKeyValida/" + APIKey;

                    using (HttpClient client = new HttpClient())
                    {

                        HttpResponseMessage response = client.GetAsync(uri).Result;

                        if (response.IsSuccessStatusCode)
                        {
                            resultado = await response.Content.ReadAsStringAsync();
                        }
                        else
                        {
                            resultado = "Conexión a Servidor REST Net core, " + response.StatusCode.ToString() + ", " + response.ReasonPhrase;
                        }
                    }

                }
                catch (Exception e)
                {
                    resultado = "ClApiKeyValida devolvió, " + e.Message;
                }

                return resultado;
            });
        }

        /// <summary>
        /// Same request pattern as GetMotivoHExtrasLista, against /api/GetDatosCorporacion/. Each
        /// DatosCorporacion carries the corporation, company, site and cost-centre lists that
        /// SincronizarDatosMaestro inserts. Any failure is one entry with Mensaje set, which keeps
        /// that sync from clearing the tables.
        /// </summary>
        public static async Task<List<DatosCorporacion>> GetDatosCorporacion(string APIKey)
        {
            return await Task.Run(async () =>
            {
                List<DatosCorporacion> Lista = new List<DatosCorporacion>();

                try
                {
                    string uri = URLNetCoreAPI + "/api/GetDatosCorporacion/" + APIKey;

                    using (var httpClient = new HttpClient())
                    {

                        httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                        using (var responseMessage = httpClient.GetAsync(uri))
                        {
                            if (responseMessage.Result.IsSuccessStatusCode)
                            {
                                var responseData = await responseMessage.Result.Content.ReadAsStringAsync();
                                Lista = JsonConvert.DeserializeObject<List<DatosCorporacion>>(responseData);
                            }
                            else
                            {
                                Lista.Add(new DatosCorporacion { Mensaje = "Conexión a Servidor REST Net core, " + responseMessage.Result.StatusCode.ToString() + ", " + responseMessage.Result.ReasonPhrase });
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Lista.Add(new DatosCorporacion { Mensaje = "ClApiKeyValida devolvió, " + e.Message });
                }

                return Lista;
            });
        }

        /// <summary>
        /// Same request pattern, against /api/GetEmpleadosv2/; each Empleados entry holds the
        /// EmpleadosDetalles that ClSynEmpleados inserts one by one.
        /// </summary>
        public static async Task<List<Empleados>> GetEmpleadosv2(string APIKey)
        {
            return await Task.Run(async () =>
            {
                List<Empleados> Lista = new List<Empleados>();

                try
                {
                    string uri = URLNetCoreAPI + "/api/GetEmpleadosv2/" + APIKey;

                    using (var httpClient = new HttpClient())
                    {

                        httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                        using (var responseMessage = httpClient.GetAsync(uri))
                        {
                            if (responseMessage.Result.IsSuccessStatusCode)
                            {
                                var responseData = await responseMessage.Result.Content.ReadAsStringAsync();
                                Lista = JsonConvert.DeserializeObject<List<Empleados>>(responseData);
                            }
                            else
                            {
                                Lista.Add(new Empleados { Mensaje = "Conexión a Servidor REST Net core, " + responseMessage.Result.StatusCode.ToString() + ", " + responseMessage.Result.ReasonPhrase });
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Lista.Add(new Empleados { Mensaje = "ClApiKeyValida devolvió, " + e.Message });
                }

                return Lista;
            });

        }

        /// <summary>
        /// Reads the version resource and last write time of the file at nFile. The time is
        /// formatted with a two-digit day, the current culture's abbreviated month name, a
        /// four-digit year and a 12-hour clock with AM/PM designator. A missing file makes
        /// GetVersionInfo throw, and the error comes back in Message, not Mensaje; the name and
        /// version fields can be null when the file has no version resource.
        /// </summary>
        public static async Task<List<VersionApp>> GetVersion(string nFile)
        {
            return await Task.Run(() =>
            {
                List<VersionApp> Lista = new List<VersionApp>();
                try
                {
                    var fvi = FileVersionInfo.GetVersionInfo(nFile);
                    var fi = new FileInfo(nFile);

                    Lista.Add(new VersionApp() { Message = "", CompanyName = fvi.CompanyName, ProductName = fvi.ProductName, FileVersion = fvi.FileVersion, LastWriteTime = fi.LastWriteTime.ToString("dd MMM yyyy hh:mm tt") });

                }
                catch (Exception e)
                {
                    Lista.Add(new VersionApp() { Message = e.Message });
                }
                return Lista;
            });


        }

        /// <summary>
        /// Calls the async ADO.NET methods directly instead of going through Task.Run. It returns
        /// one entry per company row; an empty table gives one entry with a not-found message and
        /// an empty name, and errors are logged and appended, so the list is never empty.
        /// </summary>
        public static async Task<List<NomEmpresaDatos>> GetNomEmpresa()
        {
            List<NomEmpresaDatos> Lista = new List<NomEmpresaDatos>();
            try
            {
                using (var con = new SQLiteConnection("Data Source=" + dbPath))
                {
                    await con.OpenAsync();

                    using (var cmd = new SQLiteCommand("SELECT NomEmpresa from TabEmpresas", con))
                    {
                        using (var reader = await cmd.ExecuteReaderAsync())
                        {
                            if (reader.HasRows)
                            {
                                while (await reader.ReadAsync())
                                {
                                    Lista.Add(new NomEmpresaDatos() { Mensaje = "", NomEmpresa = reader["NomEmpresa"].ToString() });
                                }
                            }
                            else
                            {
                                Lista.Add(new NomEmpresaDatos() { Mensaje = "No se encontró nombre de empresa", NomEmpresa = "" });
                            }
                        }
                    }
                }
            }
            catch (SQLiteException ex)
            {
                Lista.Add(new NomEmpresaDatos() { Mensaje = ex.Message, NomEmpresa = "" });
                var metodo = await MetodoActual();
                await MelletiaLib.GuardarLog("", metodo, ex.Message);
            }
            catch (Exception ex)
            {
                Lista.Add(new NomEmpresaDatos() { Mensaje = ex.Message, NomEmpresa = "" });
                var metodo = await MetodoActual();
                await MelletiaLib.GuardarLog("", metodo, ex.Message);
            }

            return Lista;
        }

        public static async Task<List<MBoolResult>> CheckColumna(string NombreTabla, string NombreColumna)
        {
            return await Task.Run(() =>
            {
                List<MBoolResult> Lista = new List<MBoolResult>();
                bool resultado = false;
                try
                {
                    using (var sqlite_conn = new SQLiteConnection("Data Source=" + dbPath))
                    {
                        sqlite_conn.Open();

                        using (var cmd = sqlite_conn.CreateCommand())
                        {
                            cmd.CommandText = string.Format("PRAGMA table_info({0})", NombreTabla);
                            using (var reader = cmd.ExecuteReader())
                            {
                                int nameColumn = reader.GetOrdinal("Name");
                                while (reader.Read())
                                {
                                    if (reader.GetString(nameColumn).Equals(NombreColumna))
                                    {
                                        resultado = true;
                                    }
                                }
                            }
                        }
                    }
                    Lista.Add(new MBoolResult() { Mensaje = "", Valor = resultado });
                }
                catch (SQLiteException ex)
                {
                    Lista.Add(new MBoolResult() { Mensaje = "CheckColumna return " + ex.Message, Valor = resultado });
                }
                catch (Exception ex)
                {
                    Lista.Add(new MBoolResult() { Mensaje = "CheckColumna return " + ex.Message, Valor = resultado });
                }

                return Lista;
            });
        }

        /// <summary>
        /// Adds a varchar column, which existing rows read as NULL. Adding a column that already
        /// exists fails and comes back as the prefixed message, so CheckColumna is the way to test
        /// first. Errors are returned but not logged.
        /// </summary>
        public static async Task<string> AddColumna(string NombreTabla, string NombreColumna)
        {
            return await Task.Run(() =>
            {
                string resultado = "";
                try
                {
                    using (var sqlite_conn = new SQLiteConnection("Data Source=" + dbPath))
                    {
                        sqlite_conn.Open();

                        string qry = "Alter TABLE " + NombreTabla + " ADD COLUMN " + NombreColumna + " varchar;";

                        using (var cmd = sqlite_conn.CreateCommand())
                        {
                            cmd.CommandText = qry;
                            cmd.ExecuteNonQuery();
                        }

                    }
                }
                catch (SQLiteException ex)
                {
                    resultado = "AddColumna return " + ex.Message;
                }
                catch (Exception ex)
                {
                    resultado = "AddColumna return " + ex.Message;
                }

                return resultado;
            });
        }

        /// <summary>
        /// Adds an integer column with default 0, so existing rows and inserts that omit it read 0,
        /// which Convert.ToBoolean turns into false in the same way GetUsarWebCam reads its flag.
        /// </summary>
        public static async Task<string> AddColumnaBool(string NombreTabla, string NombreColumna)
        {
            return await Task.Run(() =>
            {
                string resultado = "";
                try
                {
                    using (var sqlite_conn = new SQLiteConnection("Data Source=" + dbPath))
                    {
                        sqlite_conn.Open();

                        string qry = "Alter TABLE " + NombreTabla + " ADD COLUMN " + NombreColumna + " integer default 0;";

                        using (var cmd = sqlite_conn.CreateCommand())
                        {
                            cmd.CommandText = qry;
                            cmd.ExecuteNonQuery();
                        }

                    }
                }
                catch (SQLiteException ex)
                {
                    resultado = "AddColumna return " + ex.Message;
                }
                catch (Exception ex)
                {
                    resultado = "AddColumna return " + ex.Message;
                }

                return resultado;
            });
        }

        /// <summary>
        /// Returns one entry per TabEmpleados row for the code, so an employee with two assignments
        /// gives two flags that can differ. No row gives one entry with a not-found message and
        /// false. A NULL flag makes Convert.ToBoolean throw; the error is logged and appended as an
        /// entry with false.
        /// </summary>
        public static async Task<List<MUsarWebCam>> GetUsarWebCam(string CodEmpleado)
        {
            return await Task.Run(async () =>
            {
                List<MUsarWebCam> Lista = new List<MUsarWebCam>();
                try
                {
                    using (var sqlite_conn = new SQLiteConnection("Data Source=" + dbPath))
                    {
                        sqlite_conn.Open();

                        using (var cmd = new SQLiteCommand("select UsarWebCam from TabEmpleados where CodEmpleado=@CodEmpleado", sqlite_conn))
                        {
                            cmd.Parameters.AddWithValue("@CodEmpleado", CodEmpleado);
                            using (SQLiteDataReader reader = cmd.ExecuteReader())
                            {
                                if (reader.HasRows)
                                {
                                    while (reader.Read())
                                    {
                                        Lista.Add(new MUsarWebCam() { Mensaje = "", UsarWebCam = Convert.ToBoolean(reader["UsarWebCam"]) });

                                    }
                                }
                                else
                                {
                                    Lista.Add(new MUsarWebCam() { Mensaje = "No se encontró datos con el código ingresado.", UsarWebCam = false });
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    string error = "GetUsarWebCam return " + e.Message;
                    string metodo = await MetodoActual();
                    await MelletiaLib.GuardarLog("", metodo, error);
                    Lista.Add(new MUsarWebCam() { Mensaje = error, UsarWebCam = false });
                }
                return Lista;
            });
        }

        /// <summary>
        /// Reports this device to the server using the first stored API key and returns a single
        /// message. If GetAPIKey reported an error or the key is blank, that text is returned
        /// without any request. Otherwise the five values are sent as multipart form fields and the
        /// reply is read as a list whose first Mensaje is returned; an empty list, a non-success
        /// status or an exception each give their own message. Errors are not logged. Apart from
        /// GetAPIKey it runs on the caller's thread, and Result on PostAsync blocks that thread
        /// until the reply arrives.
        /// </summary>
        public static async Task<List<OnlyMessage>> PostDispositivos(string NombreDispositivo, string Usuario, string FechaReporte, string Version)
        {
            List<OnlyMessage> Lista = new List<OnlyMessage>();

            try
            {
                List<APIKeyDatos> APIK = new List<APIKeyDatos>();


                APIK = await GetAPIKey();
                if (APIK[0].Mensaje.Trim().Length != 0)
                {
                    Lista.Add(new OnlyMessage() { Mensaje = APIK[0].Mensaje.Trim() });
                }
                else
                {

                    if (APIK[0].APIKey.Trim().Length != 0)
                    {

                        string APIKey = APIK[0].APIKey.Trim();

                        List<MarcacionesStatus> lms = new List<MarcacionesStatus>();

                        using (HttpClient client = new HttpClient())
                        {

                            string urlparameters = URLNetCoreAPI + "/api/PostDispositivos";

                            using (var content = new MultipartFormDataContent())
                            {
                                // Here the key travels in the form body, whereas the GET helpers
                                // put it in the URL path.
                                content.Add(new StringContent(APIKey), "APIKey");
                                content.Add(new StringContent(NombreDispositivo), "NombreDispositivo");
                                content.Add(new StringContent(Usuario), "Usuario");
                                content.Add(new StringContent(FechaReporte), "FechaReporte");
                                content.Add(new StringContent(Version), "Version");

                                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                                var response = client.PostAsync(urlparameters, content).Result;

                                if (response.IsSuccessStatusCode)
                                {
                                    var contenido = await response.Content.ReadAsStringAsync();
                                    lms = JsonConvert.DeserializeObject<List<MarcacionesStatus>>(contenido);

                                    if (lms.Count != 0)
                                    {
                                        Lista.Add(new OnlyMessage() { Mensaje = lms[0].Mensaje });
                                    }
                                    else
                                    {
                                        Lista.Add(new OnlyMessage() { Mensaje = "Al guardar marcación en el servidor REST Net Core, devolvió una respuesta vacía, verificar." });
                                    }
                                }
                                else
                                {
                                    // The failure text includes the URL, the status code and the
                                    // content headers rendered as text, not the response body.
                                    Lista.Add(new OnlyMessage() { Mensaje = "Comunicación con servidor " + urlparameters + " REST Net Core devolvió, " + response.StatusCode.ToString() + "; " + response.Content.Headers?.ToString() });
                                }


                            }
                        }
                    }
                    else
                    {
                        Lista.Add(new OnlyMessage() { Mensaje = "API Key esta vacia, para poder continuar ingrese una API Key válida." });
                    }
                }

            }
            catch (Exception e)
            {
                Lista.Add(new OnlyMessage() { Mensaje = e.Message });
            }

            return Lista;
        }

        /// <summary>
        /// Writes the value into every TabUpdate row because the statement has no WHERE; with the
        /// single row that CrearTablas seeds, GetCheckUpdates then returns this value. Errors are
        /// logged and returned.
        /// </summary>
        public static async Task<string> ActualizaEstadoUpdates(int Updates)
        {
            string resultado = "";

            return await Task.Run(async () =>
            {
                try
                {
                    string sql = "";

                    using (var sqlite_conn = new SQLiteConnection("Data Source=" + dbPath))
                    {

                        sqlite_conn.Open();

                        sql = "Update TabUpdate set Updates=@Updates;";

                        using (var cmd = sqlite_conn.CreateCommand())
                        {
                            cmd.CommandText = sql;
                            cmd.Parameters.AddWithValue("@Updates", Updates);
                            cmd.ExecuteNonQuery();
                        }
                    }
                }
                catch (Exception e)
                {
                    var metodo = await MetodoActual();
                    await MelletiaLib.GuardarLog("", metodo, e.Message);
                    resultado = e.Message;
                }

                return resultado;
            });


        }


    }
}
