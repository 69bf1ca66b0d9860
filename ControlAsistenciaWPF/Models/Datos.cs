/*
 * Plain data shapes for what MelletiaLib hands the windows and what the REST server sends back as
 * JSON. The wrapper types carry a Mensaje string, which the tests expect to be empty when the call
 * worked and to hold the error text otherwise. The server returns each result as a one-element
 * array, whose lists hold the rows. It writes property names as they are, with no naming policy,
 * so each property here must keep the exact name of its JSON key, such as EmpleadosDetalles or
 * MotivoHExtrasLista.
 */
namespace ControlAsistenciaWPF.Models
{
    using System.Collections.Generic;

    /// <summary>
    /// GetAPIKey returns one of these. Its APIKey is the value stored in TabEmpresas, which is the
    /// key the server-backed jobs send.
    /// </summary>
    public class APIKeyDatos
    {
        public string Mensaje { get; set; }
        public string APIKey { get; set; }
    }

    /// <summary>
    /// ClEmpleadosConsultaParaMarcar fills this. An inactive employee still comes back with a name
    /// and EstadoEmpleado false. An unknown code comes back with both Mensaje and NombreEmpleado
    /// empty, so callers must check the name rather than Mensaje.
    /// </summary>
    public class EmpleadoMarcaDatos
    {
        public string Mensaje { get; set; }
        public string NombreEmpleado { get; set; }
        public string CodTarjeta { get; set; }
        public bool EstadoEmpleado { get; set; }
    }

    public class OnlyMessage
    {
        public string Mensaje { get; set; }
    }

    public class MUsarWebCam
    {
        public string Mensaje { get; set; }
        public bool UsarWebCam { get; set; }
    }

    /// <summary>
    /// CheckColumna returns Valor false before the column exists and true after AddColumnaBool has
    /// added it.
    /// </summary>
    public class MBoolResult
    {
        public string Mensaje { get; set; }
        public bool Valor { get; set; }
    }

    public class NomEmpresaDatos
    {
        public string Mensaje { get; set; }
        public string NomEmpresa { get; set; }
    }

    public class VersionApp
    {
        /// <summary>
        /// Unlike the other types, the message property here is named Message, not Mensaje.
        /// </summary>
        public string Message { get; set; }
        public string CompanyName { get; set; }
        public string ProductName { get; set; }
        public string FileVersion { get; set; }
        public string LastWriteTime { get; set; }
    }

    public class CheckUpdates
    {
        public string Mensaje { get; set; }
        /// <summary>
        /// Holds the TabUpdate mark. CrearBD leaves it at 0, and ActualizaEstadoUpdates(1) sets it
        /// to 1.
        /// </summary>
        public int Updates { get; set; }
    }

    public class SinProcesar
    {
        public string Mensaje { get; set; }
        public int Existe { get; set; }
    }

    public class SyncMarcacionesMensajeM
    {
        public string Mensaje { get; set; }
        public bool EstadoEmpleado { get; set; }
    }

    public class Log
    {
        public string Mensaje { get; set; }
        /// <summary>
        /// ClLogListar returns one Log whose entries are newest first. It returns an empty list,
        /// not a Log with no entries, when TabLog holds no rows.
        /// </summary>
        public List<LogDatos> LogDatos { get; set; }
    }

    public class LogDatos
    {
        public string FechaLog { get; set; }
        public string Modulo { get; set; }
        public string Mensaje { get; set; }
    }

    public class MarcacionesStatus
    {
        public string Mensaje { get; set; }
        public bool EstadoEmpleado { get; set; }
    }

    /// <summary>
    /// Each list name matches a key of the server's master data. SincronizarDatosMaestro copies
    /// these lists into the matching local tables.
    /// </summary>
    public class DatosCorporacion
    {
        public string Mensaje { get; set; }
        public List<CorporacionesDatos> Corporaciones { get; set; }
        public List<EmpresasDatos> Empresas { get; set; }
        public List<SedesDatos> Sedes { get; set; }
        public List<SedeCCostosDatos> SedeCCostos { get; set; }
    }

    public class CorporacionesDatos
    {
        public string CodCorp { get; set; }
        public string NombCorp { get; set; }
    }

    public class EmpresasDatos
    {
        public string CodCorp { get; set; }
        public string CodEmpresa { get; set; }
        public string NomEmpresa { get; set; }
    }

    public class SedesDatos
    {
        /// <summary>
        /// Each level repeats its parents' codes, CodCorp, then CodEmpresa, then CodSede, so a row
        /// can be joined without the levels above it.
        /// </summary>
        public string CodCorp { get; set; }
        public string CodEmpresa { get; set; }
        public string CodSede { get; set; }
        public string NomSede { get; set; }
    }

    public class SedeCCostosDatos
    {
        public string CodCorp { get; set; }
        public string CodEmpresa { get; set; }
        public string CodSede { get; set; }
        public string CodSedeCCostoCliente { get; set; }
        public string DescripcionCCosto { get; set; }
    }

    public class Empleados
    {
        public string Mensaje { get; set; }
        public List<EmpleadosDetalles> EmpleadosDetalles { get; set; }
    }

    /// <summary>
    /// An employee with two cost centres is two rows that share CodEmpleado.
    /// </summary>
    public class EmpleadosDetalles
    {
        public string CodCorp { get; set; }
        public string CodEmpresa { get; set; }
        public string CodSede { get; set; }
        public string CodSedeCCostoCliente { get; set; }
        public string CodEmpleado { get; set; }
        public string Nombres { get; set; }
        public string CodTarjeta { get; set; }
        public bool EstadoEmpleado { get; set; }
        public bool UsarWebCam { get; set; }
    }

    public class MotivoHExtras
    {
        public string Mensaje { get; set; }
        public List<MotivoHExtrasDatos> MotivoHExtrasLista { get; set; }
    }

    public class MotivoHExtrasDatos
    {
        public int IDMotivoHExtras { get; set; }
        public string DescripcionMotivoHExtras { get; set; }
    }

    public class Configuracion
    {
        public string Mensaje { get; set; }
        public List<ConfiguracionDatos> ConfiguracionDatos { get; set; }
    }

    public class ConfiguracionDatos
    {
        public string CodCorp { get; set; }
        public string CodEmpresa { get; set; }
        public bool MarcarConUbicacionGPS { get; set; }
        public bool SeguimientoGPS { get; set; }
        public bool PermitirRestablecer { get; set; }
        /// <summary>
        /// GetTiempoEntreMarcas reads this value after sync. The shared test data gives 10.
        /// </summary>
        public int TiempoEntreMarcas { get; set; }
        public int TiempoBusquedaUbicacion { get; set; }
    }
}
