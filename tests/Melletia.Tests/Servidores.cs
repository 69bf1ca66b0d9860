/*
 * Test fixtures that start external servers, plus the helpers they share. ServidorActualizaciones
 * runs apache2 with the repository's update-server/httpd.conf, passing the served folder, the port
 * and a runtime folder through -C Define. ServidorRest runs the built REST server with dotnet and
 * sets MelletiaLib.URLNetCoreAPI to it. Both take a port from PuertoLibre and block in
 * EsperarPuerto until it accepts connections, so no test calls a server before it listens.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Melletia.Tests
{
    /// <summary>
    /// Apache with update-server/httpd.conf on a free loopback port, over a temp folder of update files.
    /// </summary>
    public sealed class ServidorActualizaciones : IDisposable
    {
        /// <summary>
        /// The folder Apache serves at Url. Archivo writes update files here.
        /// </summary>
        public string Carpeta { get; } = Apoyo.CarpetaTemporal();
        public string Url { get; }
        readonly string[] definiciones;

        public ServidorActualizaciones()
        {
            int puerto = Apoyo.PuertoLibre();
            Url = "http://127.0.0.1:" + puerto + "/updates/";
            // Each -C line defines a variable the config reads. UpdateRun is a separate temp
            // folder for Apache's runtime files.
            definiciones = new[] { "-f", Path.Combine(Apoyo.Raiz, "update-server", "httpd.conf"),
                "-C", "Define UpdateDir " + Carpeta, "-C", "Define UpdatePort " + puerto, "-C", "Define UpdateRun " + Apoyo.CarpetaTemporal() };
            Apache("start");
            Apoyo.EsperarPuerto(puerto);
        }

        public void Archivo(string nombre, string contenido, DateTime modificado)
        {
            string ruta = Path.Combine(Carpeta, nombre);
            File.WriteAllText(ruta, contenido);
            // Set after writing, because writing resets the time. The folder index then shows this
            // date.
            File.SetLastWriteTime(ruta, modificado);
        }

        void Apache(string orden)
        {
            var psi = new ProcessStartInfo("apache2") { RedirectStandardError = true };
            foreach (var d in definiciones) psi.ArgumentList.Add(d);
            psi.ArgumentList.Add("-k");
            psi.ArgumentList.Add(orden);
            using var p = Process.Start(psi);
            // Standard error is read to the end before waiting, and a non-zero exit throws with
            // that text.
            string error = p.StandardError.ReadToEnd();
            p.WaitForExit();
            if (p.ExitCode != 0) throw new InvalidOperationException("apache2 -k " + orden + ": " + error);
        }

        /// <summary>
        /// Stop uses the same definitions as start, so it addresses the same instance.
        /// </summary>
        public void Dispose() => Apache("stop");
    }

    /// <summary>
    /// The REST server's stand-in (stubs/ServidorRest) on a free loopback port, with MelletiaLib
    /// pointed at it.
    /// </summary>
    public sealed class ServidorRest : IDisposable
    {
        readonly Process proceso;

        public ServidorRest()
        {
            int puerto = Apoyo.PuertoLibre();
            var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            psi.ArgumentList.Add(Path.Combine(Apoyo.Compilado("stubs/ServidorRest", "net10.0"), "ServidorRest.dll"));
            psi.ArgumentList.Add("--urls");
            psi.ArgumentList.Add("http://127.0.0.1:" + puerto);
            proceso = Process.Start(psi);
            // The redirected output is read asynchronously and discarded, so the server never
            // blocks on a full pipe.
            proceso.OutputDataReceived += (s, e) => { };
            proceso.BeginOutputReadLine();
            Apoyo.EsperarPuerto(puerto);
            // Static, so every MelletiaLib call in the test process goes to this server from now
            // on.
            ControlAsistenciaWPF.MelletiaLib.URLNetCoreAPI = "http://127.0.0.1:" + puerto;
        }

        public void Dispose()
        {
            // Kills the process and waits for it to end before releasing the handle.
            proceso.Kill();
            proceso.WaitForExit();
            proceso.Dispose();
        }
    }

    public static class Apoyo
    {
        /// <summary>The repository's root, the folder that holds Melletia.slnx.</summary>
        public static readonly string Raiz = BuscarRaiz();

        static string BuscarRaiz()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "Melletia.slnx"))) dir = dir.Parent;
            return dir.FullName;
        }

        /// <summary>A project's build output, from the configuration that built these tests.</summary>
        public static string Compilado(string proyecto, string tfm)
        {
            // Takes the configuration name from the test's output path. For
            // .../bin/Debug/net10.0/, trimming the separator and taking the parent's name gives
            // Debug.
            string configuracion = Path.GetFileName(Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory)));
            return Path.Combine(Raiz, proyecto, "bin", configuracion, tfm);
        }

        public static void EsperarPuerto(int puerto)
        {
            // Up to 300 tries, 100 ms apart, which is about 30 seconds.
            for (int i = 0; i < 300; i++)
            {
                try { using (new TcpClient("127.0.0.1", puerto)) return; }
                catch (SocketException) { Thread.Sleep(100); }
            }
            throw new InvalidOperationException("Nada respondió en el puerto " + puerto);
        }

        public static string CarpetaTemporal()
        {
            // A random name under the system temp folder. This helper never deletes it.
            string carpeta = Path.Combine(Path.GetTempPath(), "melletia-" + Path.GetRandomFileName());
            Directory.CreateDirectory(carpeta);
            return carpeta;
        }

        public static int PuertoLibre()
        {
            // Port 0 lets the system pick a free loopback port. The listener is stopped at once so
            // the server can bind it.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int puerto = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return puerto;
        }
    }
}
