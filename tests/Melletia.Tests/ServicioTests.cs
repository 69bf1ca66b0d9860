/*
 * Runs the built ServiceMelletia as its own dotnet process to check both modes. With "0" it
 * compares the update server's listing with the program folder and downloads the newer files into
 * TempFiles, and sets the mark. With "1" it copies TempFiles into the program folder and starts
 * the clock. Each test copies the build output to its own temp folder, so config edits and
 * downloads leave the build alone. Each run uses the fresh database's folder as its working
 * directory. The Updates value in TabUpdate is the flag the two modes share.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using ControlAsistenciaWPF;
using Xunit;

namespace Melletia.Tests
{
    /// <summary>
    /// ServiceMelletia run as the clock starts it: the built program in a folder of its own, with
    /// "0" or "1", in the clock's folder that holds DBControl.db3.
    /// </summary>
    public class ServicioTests : IDisposable
    {
        /// <summary>
        /// Static, so both dates are computed once for the class, and each is a whole day apart
        /// from the other.
        /// </summary>
        static readonly DateTime Anteayer = DateTime.Now.AddDays(-2), Ayer = DateTime.Now.AddDays(-1);
        readonly string programa = Apoyo.CarpetaTemporal();
        readonly string reloj;

        public ServicioTests()
        {
            // The build output for net10.0, taken from the configuration that built the tests.
            string compilado = Apoyo.Compilado("UpdateService", "net10.0");
            foreach (string archivo in Directory.GetFiles(compilado, "*", SearchOption.AllDirectories))
            {
                string destino = Path.Combine(programa, Path.GetRelativePath(compilado, archivo));
                Directory.CreateDirectory(Path.GetDirectoryName(destino));
                File.Copy(archivo, destino);
            }
            // NuevaBD returns the database path, and its folder becomes the working directory
            // Ejecutar runs in.
            reloj = Path.GetDirectoryName(RelojInicioTests.NuevaBD());
            // Constructors can't await, so the task is blocked on with Result.
            Assert.Equal("", MelletiaLib.CrearBD().Result);
        }

        /// <summary>
        /// Only the program copy is deleted. The database folder is left in the temp directory.
        /// </summary>
        public void Dispose() => Directory.Delete(programa, true);

        void ApuntarA(string url)
        {
            string config = Path.Combine(programa, "ServiceMelletia.dll.config");
            // Replaces whatever value URLUpdate has in the copied config, so it must run after the
            // constructor's copy.
            File.WriteAllText(config, Regex.Replace(File.ReadAllText(config), "key=\"URLUpdate\" value=\"[^\"]*\"", "key=\"URLUpdate\" value=\"" + url + "\""));
        }

        /// <summary>
        /// Returns the first line printed; the program then ends at once, as its standard input is
        /// closed.
        /// </summary>
        string Ejecutar(string opcion)
        {
            var psi = new ProcessStartInfo("dotnet") { WorkingDirectory = reloj, RedirectStandardInput = true, RedirectStandardOutput = true };
            psi.ArgumentList.Add(Path.Combine(programa, "ServiceMelletia.dll"));
            psi.ArgumentList.Add(opcion);
            using var p = Process.Start(psi);
            // Reads the first printed line before closing standard input. The program's wait for
            // input then returns and it exits.
            string linea = p.StandardOutput.ReadLine();
            p.StandardInput.Close();
            // Fails the test if the program is still running after ten seconds.
            Assert.True(p.WaitForExit(10000));
            return linea;
        }

        static int Updates() => int.Parse(RelojInicioTests.Consultar("select Updates from TabUpdate")[0]);

        void Local(string nombre, DateTime modificado)
        {
            // Writing the file sets its time to now, so the older time is applied afterwards. Mode
            // 0 decides by this modification time.
            File.WriteAllText(Path.Combine(programa, nombre), "local");
            File.SetLastWriteTime(Path.Combine(programa, nombre), modificado);
        }

        [Fact]
        public void Opcion0_DescargaSoloLoMasNuevoYMarcaLaActualizacion()
        {
            using var servidor = new ServidorActualizaciones();
            ApuntarA(servidor.Url);
            // Nuevo.dll is older locally than on the server, so it is downloaded. Viejo.dll is
            // newer locally, so it is skipped.
            Local("Nuevo.dll", Anteayer);
            Local("Viejo.dll", Ayer);
            servidor.Archivo("Nuevo.dll", "del servidor", Ayer);
            servidor.Archivo("Viejo.dll", "del servidor", Anteayer);

            Assert.Equal("El proceso consluyó correctamente!", Ejecutar("0"));

            // Downloads go only into TempFiles with the server's content. The program folder's
            // copy is untouched until mode 1 runs.
            Assert.Equal(new[] { "Nuevo.dll" }, Array.ConvertAll(Directory.GetFiles(Path.Combine(programa, "TempFiles")), Path.GetFileName));
            Assert.Equal("del servidor", File.ReadAllText(Path.Combine(programa, "TempFiles", "Nuevo.dll")));
            Assert.Equal(1, Updates());
            Assert.Contains("Proceso completado, 1 actualizados", RelojInicioTests.Consultar("select Mensaje from TabLog"));
        }

        [Fact]
        public void Opcion0_SinNovedadesOSinServidor_LoDiceYNoMarca()
        {
            using (var servidor = new ServidorActualizaciones())
            {
                ApuntarA(servidor.Url);
                Local("Viejo.dll", Ayer);
                servidor.Archivo("Viejo.dll", "del servidor", Anteayer);
                Assert.Equal("Las aplicaciones no requieren actualizaciones.", Ejecutar("0"));
            }

            // Nothing listens on the free port, so the listing fails. TempFiles stays empty from
            // the earlier run, and the mark stays 0.
            ApuntarA("http://127.0.0.1:" + Apoyo.PuertoLibre() + "/updates/");
            Assert.StartsWith("GeturlFiles, devolvió", Ejecutar("0"));
            Assert.Empty(Directory.GetFiles(Path.Combine(programa, "TempFiles")));
            Assert.Equal(0, Updates());
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task Opcion1_CopiaTempFilesAlPrograma_SalvoSuPropioEjecutable(bool conSuEjecutable)
        {
            // Sets the mark as if mode 0 had already downloaded something.
            await MelletiaLib.ActualizaEstadoUpdates(1);
            Directory.CreateDirectory(Path.Combine(programa, "TempFiles"));
            File.WriteAllText(Path.Combine(programa, "TempFiles", "Nuevo.dll"), "nuevo");
            if (conSuEjecutable)
                File.WriteAllText(Path.Combine(programa, "TempFiles", "ServiceMelletia.exe"), "nuevo");
            // The clock beside it, which it starts at its end: here a script that does nothing.
            File.WriteAllText(Path.Combine(programa, "RelojMelletia.exe"), "#!/bin/sh\n");
            // The execute bit lets the program start the script on Unix.
            File.SetUnixFileMode(Path.Combine(programa, "RelojMelletia.exe"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

            Assert.Equal("El proceso consluyó correctamente!", Ejecutar("1"));

            Assert.Equal("nuevo", File.ReadAllText(Path.Combine(programa, "Nuevo.dll")));
            // Its own executable can't be overwritten while it runs: it stays, and so does the mark.
            Assert.Equal(conSuEjecutable ? new[] { "ServiceMelletia.exe" } : new string[0], Array.ConvertAll(Directory.GetFiles(Path.Combine(programa, "TempFiles")), Path.GetFileName));
            Assert.Equal(conSuEjecutable ? 1 : 0, Updates());
        }
    }
}
