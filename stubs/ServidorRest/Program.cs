// Stand-in for the REST server that the clock calls at URLNetCoreAPI ("Servidor REST Net core"),
// which can't be had here: only the routes that RelojMelletia calls, in the shapes it reads back.
// The company's master data comes from datos.json beside it; received punches and devices are
// appended to recibidos.txt beside it. The API key check always refuses: it is a licence check.
//   dotnet run --project stubs/ServidorRest -- --urls http://127.0.0.1:5080
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
// The clock's models keep their names as they are.
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = null);
var app = builder.Build();
var datos = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "datos.json")))!.AsObject();
string recibidos = Path.Combine(AppContext.BaseDirectory, "recibidos.txt");

// Every list comes back as one element with an empty Mensaje and the lists that the clock reads.
IResult Lista(params string[] nombres)
{
    var elemento = new JsonObject { ["Mensaje"] = "" };
    foreach (var nombre in nombres)
        elemento[nombre] = datos[nombre]!.DeepClone();
    return Results.Text(new JsonArray(elemento).ToJsonString(), "application/json");
}

void Guardar(string linea)
{
    File.AppendAllText(recibidos, linea + Environment.NewLine);
    Console.WriteLine(linea);
}

app.MapGet("/api/GetApiKeyValida/{key}", (string key) => Results.Text("La API Key ingresada no es válida o no tiene una licencia activa."));
app.MapGet("/api/GetDatosCorporacion/{key}", (string key) => Lista("Corporaciones", "Empresas", "Sedes", "SedeCCostos"));
app.MapGet("/api/GetEmpleadosv2/{key}", (string key) => Lista("EmpleadosDetalles"));
app.MapGet("/api/GetMotivoHExtrasLista/{key}", (string key) => Lista("MotivoHExtrasLista"));
app.MapGet("/api/GetConfiguracion/{key}", (string key) => Lista("ConfiguracionDatos"));

app.MapPost("/api/MarcacionesPost", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    string codigo = form["CodEmpleado"].ToString();
    var empleado = datos["EmpleadosDetalles"]!.AsArray().FirstOrDefault(e => (string?)e!["CodEmpleado"] == codigo);
    if (empleado == null)
        return Results.Json(new[] { new { Mensaje = "No se encontró el empleado " + codigo + "." } });
    if (!(bool)empleado["EstadoEmpleado"]!)
        return Results.Json(new[] { new { Mensaje = empleado["Nombres"] + ", ya no puedes marcar, comunicate con el área de soporte.", EstadoEmpleado = false } });
    Guardar("Marcación " + string.Join(";", form.Select(f => f.Key + "=" + f.Value)) + ";file=" + (form.Files["file"]?.Length ?? 0) + " bytes");
    return Results.Json(new[] { new { Mensaje = "", EstadoEmpleado = true } });
});

app.MapPost("/api/PostDispositivos", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    Guardar("Dispositivo " + string.Join(";", form.Select(f => f.Key + "=" + f.Value)));
    return Results.Json(new[] { new { Mensaje = "" } });
});

app.Run();
