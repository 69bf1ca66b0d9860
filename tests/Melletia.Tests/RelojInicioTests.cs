/*
 * Tests MelletiaLib's local SQLite work: creating the schema, adding a column to an older table,
 * the log, and the update mark. NuevaBD points the static dbPath at a fresh temp folder, and
 * Consultar reads the first column of each row as text. The other test classes reuse both helpers.
 * Because dbPath is shared by every test, the assembly attribute turns off parallel runs.
 */
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Threading.Tasks;
using ControlAsistenciaWPF;
using Xunit;

// MelletiaLib keeps its database path and server address in statics, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Melletia.Tests
{
    public class RelojInicioTests
    {
        /// <summary>
        /// Only sets the path. The database file does not exist until something such as CrearBD
        /// opens it.
        /// </summary>
        public static string NuevaBD()
        {
            MelletiaLib.dbPath = Path.Combine(Apoyo.CarpetaTemporal(), "DBControl.db3");
            return MelletiaLib.dbPath;
        }

        /// <summary>
        /// Opens a new connection on each call and returns column 0 of every row as text. DBNull
        /// comes back as an empty string.
        /// </summary>
        public static List<string> Consultar(string sql)
        {
            var filas = new List<string>();
            using var conn = new SQLiteConnection("Data Source=" + MelletiaLib.dbPath);
            conn.Open();
            using var cmd = new SQLiteCommand(sql, conn);
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
                filas.Add(reader[0].ToString());
            return filas;
        }

        [Fact]
        public async Task CrearBD_CreaLasTablasUnaSolaVez()
        {
            NuevaBD();

            Assert.Equal("", await MelletiaLib.CrearBD());

            // Twelve tables, in name order. SQLite's internal tables are left out by the name
            // filter.
            Assert.Equal(new[] { "TabCamara", "TabConfiguracion", "TabCorporaciones", "TabEmpleados", "TabEmpresas", "TabLog", "TabMarcaciones", "TabMotivoHExtras", "TabSedeCCostosCliente", "TabSedes", "TabUpdate", "TabUsuarios" },
                Consultar("select name from sqlite_master where type='table' and name not like 'sqlite%' order by name"));
            Assert.Equal(new[] { "0" }, Consultar("select Updates from TabUpdate"));

            // Writes a log row and calls CrearBD again. The row must survive, and TabUpdate must
            // still hold one 0, so a second call neither rebuilds the tables nor seeds them twice.
            await MelletiaLib.GuardarLog("", "Prueba", "antes");
            Assert.Equal("", await MelletiaLib.CrearBD());
            Assert.Equal(new[] { "0" }, Consultar("select Updates from TabUpdate"));
            Assert.Equal(new[] { "antes" }, Consultar("select Mensaje from TabLog"));
        }

        [Fact]
        public async Task CheckColumna_AddColumnaBool_AgreganUsarWebCamAUnaBDAntigua()
        {
            NuevaBD();
            using (var conn = new SQLiteConnection("Data Source=" + MelletiaLib.dbPath))
            {
                conn.Open();
                // A TabEmpleados with no UsarWebCam column, as an older database would have.
                new SQLiteCommand("CREATE TABLE TabEmpleados (CodEmpleado varchar, NombreEmpleado varchar)", conn).ExecuteNonQuery();
            }

            Assert.False(Assert.Single(await MelletiaLib.CheckColumna("TabEmpleados", "UsarWebCam")).Valor);
            Assert.Equal("", await MelletiaLib.AddColumnaBool("TabEmpleados", "UsarWebCam"));
            var despues = Assert.Single(await MelletiaLib.CheckColumna("TabEmpleados", "UsarWebCam"));
            Assert.Equal(("", true), (despues.Mensaje, despues.Valor));
        }

        [Fact]
        public async Task ClLogListar_DelMasNuevoAlMasAntiguo_OVacio()
        {
            NuevaBD();
            await MelletiaLib.CrearBD();
            Assert.Empty(await MelletiaLib.ClLogListar());

            await MelletiaLib.GuardarLog("", "Primero", "uno");
            await MelletiaLib.GuardarLog("", "Segundo", "dos");
            var log = Assert.Single(await MelletiaLib.ClLogListar());
            Assert.Equal("", log.Mensaje);
            Assert.Equal(new[] { "Segundo dos", "Primero uno" }, log.LogDatos.ConvertAll(d => d.Modulo + " " + d.Mensaje));

            // Without TabLog the entry can't be written, and that comes back as the error.
            NuevaBD();
            // The new path has no file, so TabLog is missing. Wait with a timeout makes a hang
            // fail the test instead of blocking the run, and the returned error names the table.
            var sinTabla = MelletiaLib.GuardarLog("", "Tercero", "tres");
            Assert.True(sinTabla.Wait(10000));
            Assert.Contains("TabLog", sinTabla.Result);
        }

        [Fact]
        public async Task GetCheckUpdates2_LeeLaMarca_YSinBDNoCreaNada()
        {
            NuevaBD();
            await MelletiaLib.CrearBD();
            Assert.Equal("", await MelletiaLib.ActualizaEstadoUpdates(1));
            var marca = Assert.Single(MelletiaLib.GetCheckUpdates2());
            Assert.Equal(("", 1), (marca.Mensaje, marca.Updates));

            string sinBD = NuevaBD();
            // GetCheckUpdates2 is synchronous. With no database it returns an empty list and does
            // not create the file.
            Assert.Empty(MelletiaLib.GetCheckUpdates2());
            Assert.False(File.Exists(sinBD));
        }
    }
}
