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
        public static string NuevaBD()
        {
            MelletiaLib.dbPath = Path.Combine(Apoyo.CarpetaTemporal(), "DBControl.db3");
            return MelletiaLib.dbPath;
        }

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

            Assert.Equal(new[] { "TabCamara", "TabConfiguracion", "TabCorporaciones", "TabEmpleados", "TabEmpresas", "TabLog", "TabMarcaciones", "TabMotivoHExtras", "TabSedeCCostosCliente", "TabSedes", "TabUpdate", "TabUsuarios" },
                Consultar("select name from sqlite_master where type='table' and name not like 'sqlite%' order by name"));
            Assert.Equal(new[] { "0" }, Consultar("select Updates from TabUpdate"));

            await MelletiaLib.GuardarLog("", "Prueba", "antes");
            Assert.Equal("", await MelletiaLib.CrearBD());
            Assert.Equal(new[] { "0" }, Consultar("select Updates from TabUpdate"));
            Assert.Equal(new[] { "antes" }, Consultar("select Mensaje from TabLog"));
        }
    }
}
