/*
 * Checks the two file listings MelletiaLib builds for updates. GeturlFiles reads an Apache folder
 * index served by ServidorActualizaciones, and GetLocalFiles reads a temp folder.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using ObveMex;
using Xunit;

namespace Melletia.Tests
{
    /// <summary>UpdateMelletia's lists: the update server's and the program folder's.</summary>
    public class ActualizadorTests
    {
        [Fact]
        public async Task GeturlFiles_LeeNombreFechaYTamanoDelListadoDeApache()
        {
            // Starts apache2 over an empty temp folder. Dispose stops it again.
            using var servidor = new ServidorActualizaciones();
            var fecha = new DateTime(2026, 3, 4, 5, 6, 0);
            servidor.Archivo("RelojMelletia.exe", "12345", fecha);
            servidor.Archivo("Newtonsoft.Json.dll", "1234567", fecha.AddDays(1));

            var lista = await MelletiaLib.GeturlFiles(servidor.Url);

            // The whole listing comes back as one element with an empty Message. Its Details come
            // in name order, not in the order the files were written, and Size is padded text, so
            // the test trims it.
            var unico = Assert.Single(lista);
            Assert.Equal("", unico.Message);
            Assert.Collection(unico.Details,
                a => Assert.Equal(("Newtonsoft.Json.dll", fecha.AddDays(1), "7"), (a.NameFile, a.LastModified, a.Size.Trim())),
                a => Assert.Equal(("RelojMelletia.exe", fecha, "5"), (a.NameFile, a.LastModified, a.Size.Trim())));
        }

        [Fact]
        public async Task GetLocalFiles_ListaLaCarpetaOExplicaPorQueNo()
        {
            string carpeta = Apoyo.CarpetaTemporal();
            File.WriteAllText(Path.Combine(carpeta, "UpdateMelletia.dll"), "abc");

            var local = Assert.Single(await MelletiaLib.GetLocalFiles(carpeta));
            Assert.Equal("", local.Message);
            var archivo = Assert.Single(local.Details);
            Assert.Equal(("UpdateMelletia.dll", 3), (archivo.NameFile, archivo.Size));

            // A folder that does not exist gives a non-empty Message and null Details, not an
            // exception.
            var falta = Assert.Single(await MelletiaLib.GetLocalFiles(Path.Combine(carpeta, "no-existe")));
            Assert.NotEmpty(falta.Message);
            Assert.Null(falta.Details);
        }
    }
}
