/*
 * Runs MelletiaLib's server-backed jobs against the ServidorRest class fixture. The fixture starts
 * once for the class and points URLNetCoreAPI at itself. BDActivada builds a fresh database
 * holding only a TabEmpresas row with Clave, which is what the activation check reads.
 * BDSincronizada then pulls the master data using the key read back through GetAPIKey. The
 * expected names, codes and counts come from the server's data file: employees 1001 to 1003, where
 * 1002 is inactive and 1003 uses the webcam.
 */
using System;
using System.Data.SQLite;
using System.Linq;
using System.Threading.Tasks;
using ControlAsistenciaWPF;
using Xunit;

namespace Melletia.Tests
{
    /// <summary>
    /// The clock's jobs that go through the REST server, against its stand-in, as the windows call
    /// MelletiaLib. Those behind the activation check start from a company row with a key.
    /// </summary>
    public class RelojServidorTests : IClassFixture<ServidorRest>
    {
        /// <summary>
        /// Any text works here. The server's data routes take the key from the URL but never look
        /// at it.
        /// </summary>
        const string Clave = "clave-de-prueba";

        static async Task BDActivada()
        {
            RelojInicioTests.NuevaBD();
            Assert.Equal("", await MelletiaLib.CrearBD());
            using var conn = new SQLiteConnection("Data Source=" + MelletiaLib.dbPath);
            conn.Open();
            // Only APIKey is filled in. Sync later writes the company name and other columns.
            using var cmd = new SQLiteCommand("insert into TabEmpresas(APIKey) values(@APIKey)", conn);
            cmd.Parameters.AddWithValue("@APIKey", Clave);
            cmd.ExecuteNonQuery();
        }

        static async Task BDSincronizada()
        {
            await BDActivada();
            Assert.Equal("", await MelletiaLib.SincronizarDatosMaestro((await MelletiaLib.GetAPIKey())[0].APIKey));
        }

        [Fact]
        public async Task Activar_ElServidorRechazaLaClave()
        {
            // The server refuses every key, and GetApiKeyValida returns the response body text
            // unchanged.
            Assert.Equal("La API Key ingresada no es válida o no tiene una licencia activa.", await MelletiaLib.GetApiKeyValida("cualquier-clave"));
        }

        [Fact]
        public async Task Sincronizar_LlenaLasTablasMaestras()
        {
            await BDSincronizada();

            var clave = Assert.Single(await MelletiaLib.GetAPIKey());
            Assert.Equal(("", Clave), (clave.Mensaje, clave.APIKey));
            Assert.Equal("Empresa de Prueba S.A.C.", Assert.Single(await MelletiaLib.GetNomEmpresa()).NomEmpresa);
            // ClMotivoHExtras returns a DataTable whose first two columns are the ID and the
            // description.
            Assert.Equal(new[] { "1 Ninguno", "2 Cierre de mes" }, (await MelletiaLib.ClMotivoHExtras()).Rows.Cast<System.Data.DataRow>().Select(r => r[0] + " " + r[1]));
            Assert.Equal(10, await MelletiaLib.GetTiempoEntreMarcas());
            Assert.Equal(new[] { "1001", "1002", "1003" }, RelojInicioTests.Consultar("select CodEmpleado from TabEmpleados order by CodEmpleado"));

            // An employee's second cost centre is a row of its own.
            Assert.Equal("", await MelletiaLib.ClInsertarEmpleadosAsync("001", "20100000001", "0001", "CC02", "1001", "Ana Quispe", "T1001", 1, false));
            Assert.Equal(new[] { "CC01", "CC02" }, RelojInicioTests.Consultar("select CodSedeCCostoCliente from TabEmpleados where CodEmpleado='1001' order by 1"));
        }

        [Fact]
        public async Task Sincronizar_SinServidor_DevuelveYRegistraElMensaje_YConservaLosDatos()
        {
            await BDSincronizada();
            string url = MelletiaLib.URLNetCoreAPI;
            // URLNetCoreAPI is static, so it is pointed at a free port with nothing listening and
            // then restored in finally, leaving later tests able to reach the server.
            MelletiaLib.URLNetCoreAPI = "http://127.0.0.1:" + Apoyo.PuertoLibre();
            try
            {
                // A failed sync returns the error text and writes the same text to TabLog. It
                // keeps the key and the three employees from the earlier sync.
                string mensaje = await MelletiaLib.SincronizarDatosMaestro(Clave);
                Assert.NotEqual("", mensaje);
                Assert.Contains(mensaje, RelojInicioTests.Consultar("select Mensaje from TabLog"));
                Assert.Equal(Clave, Assert.Single(await MelletiaLib.GetAPIKey()).APIKey);
                Assert.Equal(3, RelojInicioTests.Consultar("select CodEmpleado from TabEmpleados").Count);
            }
            finally
            {
                MelletiaLib.URLNetCoreAPI = url;
            }
        }

        [Fact]
        public async Task PostDispositivos_ConClaveSeRegistra_SinEmpresaLoExplica()
        {
            await BDActivada();
            // With a key present, the device form reaches the server, which records it and answers
            // with an empty Mensaje.
            Assert.Equal("", Assert.Single(await MelletiaLib.PostDispositivos("PC-01", "usuario", "13-12-2026 08:00:00", "1.0.0.0")).Mensaje);

            RelojInicioTests.NuevaBD();
            await MelletiaLib.CrearBD();
            // A fresh database with no company row gives an explanatory message instead of posting
            // the device.
            Assert.StartsWith("No se encontró ninguna API Key válida", Assert.Single(await MelletiaLib.PostDispositivos("PC-01", "usuario", "13-12-2026 08:00:00", "1.0.0.0")).Mensaje);
        }

        [Fact]
        public async Task ConsultaParaMarcar_ActivoInactivoYDesconocido()
        {
            await BDSincronizada();

            var activo = Assert.Single(await MelletiaLib.ClEmpleadosConsultaParaMarcar("1001"));
            Assert.Equal(("", "Ana Quispe", "T1001", true), (activo.Mensaje, activo.NombreEmpleado, activo.CodTarjeta, activo.EstadoEmpleado));
            var inactivo = Assert.Single(await MelletiaLib.ClEmpleadosConsultaParaMarcar("1002"));
            Assert.Equal(("Luis Mamani", false), (inactivo.NombreEmpleado, inactivo.EstadoEmpleado));
            var desconocido = Assert.Single(await MelletiaLib.ClEmpleadosConsultaParaMarcar("9999"));
            Assert.Equal(("", ""), (desconocido.Mensaje, desconocido.NombreEmpleado));

            var webcam = Assert.Single(await MelletiaLib.GetUsarWebCam("1003"));
            Assert.Equal(("", true), (webcam.Mensaje, webcam.UsarWebCam));
            Assert.Equal("No se encontró datos con el código ingresado.", Assert.Single(await MelletiaLib.GetUsarWebCam("9999")).Mensaje);
        }

        [Fact]
        public async Task Marcar_GuardaPendienteYSoloCuentaLaUltimaDeHoy()
        {
            await BDSincronizada();
            // ClDatosCESCC returns one row with corporation, company, site and cost centre for the
            // employee.
            var sede = Assert.Single((await MelletiaLib.ClDatosCESCC("1001")).Rows.Cast<System.Data.DataRow>());
            Assert.Equal("001 20100000001 0001 CC01", string.Join(" ", sede.ItemArray));
            DateTime hora = DateTime.Now.AddMinutes(-2);

            // The format uses quoted colons so the culture's time separator cannot change the
            // stored text. The 0, 0 before the image name are the Procesado values given here, and
            // the byte array is the photo.
            async Task Insertar(DateTime cuando) => Assert.Equal("", await MelletiaLib.ClInsertarMarcaciones("001", "20100000001", "0001", "CC01", "1001",
                cuando.ToString("yyyy-MM-dd HH':'mm':'ss"), 1, "PC-01", "usuario", 0, 0, "1.jpg", new byte[] { 1, 2, 3 }, ".jpg", "image/jpeg", ""));
            await Insertar(hora);
            await Insertar(hora.AddDays(-1));

            // Both punches are stored with Procesado 0, which is the pending state.
            Assert.Equal(new[] { "0", "0" }, RelojInicioTests.Consultar("select Procesado from TabMarcaciones"));
            // GetUltimaMarcacion filters by employee and by day, so yesterday's punch is ignored
            // and today's one comes back in the stored format.
            string ultima = await MelletiaLib.GetUltimaMarcacion("1001", hora.ToString("yyyy-MM-dd"));
            Assert.Equal(hora.ToString("yyyy-MM-dd HH':'mm':'ss"), ultima);
            // TiempoEntreMarcas gives minutes since that time. A punch two minutes old gives about
            // 2.
            Assert.InRange(await MelletiaLib.TiempoEntreMarcas(ultima), 1.9, 3);
            Assert.Equal("", await MelletiaLib.GetUltimaMarcacion("1002", hora.ToString("yyyy-MM-dd")));
        }
    }
}
