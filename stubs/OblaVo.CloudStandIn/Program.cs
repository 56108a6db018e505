// Stand-in for the OblaVo cloud service, which can't be had here: the agenda API, the report sync and
// template library, the support panel's suggestions, the cloud portal access and the caption
// assistant. It serves the endpoints the desktop's cloud clients call (CloudApi.cs), bound to
// 127.0.0.1, keeping what it is sent in a folder (--store DIR, default ./cloud-store) and answering
// from it:
//   agenda.json       the clinic's appointments (a JSON array of AgendaItem), listed and updated
//   biblioteca.json   the template library served to the desktop (versao, modelos, frases, correcoesVoz)
//   laudos/           each report received, one file per installation and procedure
//   sugestoes.jsonl   each suggestion received
//   acesso.json       the portal password per e-mail; emails.jsonl the access e-mails "sent"
// The caption assistant cannot be rebuilt: it returns the lines it got, with no summary.
// Start: dotnet stubs/OblaVo.CloudStandIn/bin/Debug/net10.0/OblaVo.CloudStandIn.dll --urls http://127.0.0.1:5080 --store DIR
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
if (string.IsNullOrWhiteSpace(builder.Configuration["urls"]))
{
    builder.WebHost.UseUrls("http://127.0.0.1:5080");
}

var store = Path.GetFullPath(builder.Configuration["store"] ?? "cloud-store");
Directory.CreateDirectory(store);
var json = new JsonSerializerOptions(JsonSerializerDefaults.Web) { WriteIndented = true };
var gate = new object();
var app = builder.Build();

app.MapPost("/agenda/listar", (JsonObject body) => Autorizado(body) ?? Results.Json(Locked(() =>
{
    var de = (DateTime?)body["de"] ?? DateTime.MinValue;
    var ate = (DateTime?)body["ate"] ?? DateTime.MaxValue;
    var status = (string?)body["status"] ?? string.Empty;
    var itens = LerAgenda()
        .Where(item => (DateTime?)item["dataHora"] is { } quando && quando >= de && quando < ate)
        .Where(item => status.Length == 0 || string.Equals((string?)item["status"], status, StringComparison.OrdinalIgnoreCase))
        .ToArray();
    return new JsonObject { ["ok"] = true, ["mensagem"] = $"{itens.Length} agendamento(s).", ["clinica"] = (string?)body["email"], ["itens"] = new JsonArray(itens.Select(item => item.DeepClone()).ToArray()) };
})));

app.MapPost("/agenda/status", (JsonObject body) => Autorizado(body) ?? Results.Json(Locked(() =>
{
    var agenda = LerAgenda();
    var item = Procurar(agenda, body);
    if (item is null)
    {
        return new JsonObject { ["ok"] = false, ["mensagem"] = "Agendamento nao encontrado." };
    }

    item["status"] = (string?)body["status"];
    item["statusRotulo"] = (string?)body["status"];
    GravarAgenda(agenda);
    return new JsonObject { ["ok"] = true, ["mensagem"] = $"Agendamento marcado como {(string?)body["status"]}." };
})));

app.MapPost("/agenda/avisar", (JsonObject body) => Autorizado(body) ?? Results.Json(Locked(() =>
{
    var agenda = LerAgenda();
    var item = Procurar(agenda, body);
    if (item is null)
    {
        return new JsonObject { ["ok"] = false, ["mensagem"] = "Agendamento nao encontrado." };
    }

    var meio = (string?)body["meio"] ?? string.Empty;
    var texto = $"Ola, {(string?)item["paciente"]}! Lembramos o seu exame ({(string?)item["tipoExame"]}) em {(string?)item["dataTexto"]} as {(string?)item["horaTexto"]}.";
    var telefone = new string((new[] { (string?)item["telefoneWhatsApp"], (string?)item["telefone"] }.FirstOrDefault(t => !string.IsNullOrWhiteSpace(t)) ?? string.Empty).Where(char.IsDigit).ToArray());
    var url = meio == "whatsapp" && telefone.Length > 0 ? $"https://wa.me/{telefone}?text={Uri.EscapeDataString(texto)}" : string.Empty;
    item["avisos"] = ((int?)item["avisos"] ?? 0) + 1;
    item["avisoMeio"] = meio;
    GravarAgenda(agenda);
    return new JsonObject { ["ok"] = true, ["mensagem"] = $"Aviso por {meio} registrado.", ["url"] = url, ["texto"] = texto };
})));

app.MapPost("/laudos/enviar", (JsonObject body) => Autorizado(body) ?? Results.Json(Locked(() =>
{
    var pasta = Directory.CreateDirectory(Path.Combine(store, "laudos")).FullName;
    var nome = $"{Seguro((string?)body["installationId"])}-{(long?)body["idProcedimentoApp"] ?? 0}.json";
    File.WriteAllText(Path.Combine(pasta, nome), body.ToJsonString(json));
    return new JsonObject { ["ok"] = true, ["mensagem"] = "Laudo recebido." };
})));

app.MapPost("/laudos/biblioteca", (JsonObject body) => Autorizado(body) ?? Locked(() =>
{
    var arquivo = Path.Combine(store, "biblioteca.json");
    return File.Exists(arquivo) ? Results.Text(File.ReadAllText(arquivo), "application/json") : Results.NotFound();
}));

app.MapPost("/sugestoes/enviar", (JsonObject body) => Autorizado(body) ?? Results.Json(Locked(() =>
{
    body["recebidoUtc"] = DateTimeOffset.UtcNow;
    File.AppendAllText(Path.Combine(store, "sugestoes.jsonl"), body.ToJsonString() + "\n");
    return new JsonObject { ["enviado"] = true, ["mensagem"] = "Obrigado! Sua sugestao chegou." };
})));

app.MapPost("/acesso/resetar", (JsonObject body) => Autorizado(body) ?? Results.Json(Locked(() =>
{
    var email = ((string?)body["email"])!.Trim().ToLowerInvariant();
    var acessos = LerObjeto("acesso.json");
    var senha = Convert.ToHexString(RandomNumberGenerator.GetBytes(6)).ToLowerInvariant();
    acessos[email] = senha;
    File.WriteAllText(Path.Combine(store, "acesso.json"), acessos.ToJsonString(json));
    return new JsonObject { ["ok"] = true, ["message"] = "Senha nova gerada.", ["email"] = email, ["password"] = senha, ["loginUrl"] = "https://portal.example/cloud/login" };
})));

app.MapPost("/acesso/enviar-email", (JsonObject body) => Autorizado(body) ?? Results.Json(Locked(() =>
{
    var email = ((string?)body["email"])!.Trim().ToLowerInvariant();
    File.AppendAllText(Path.Combine(store, "emails.jsonl"), new JsonObject { ["para"] = email, ["enviadoUtc"] = DateTimeOffset.UtcNow }.ToJsonString() + "\n");
    return new JsonObject { ["ok"] = true, ["message"] = "Acesso enviado.", ["email"] = email, ["loginUrl"] = "https://portal.example/cloud/login" };
})));

app.MapPost("/ia/legendas", (JsonObject body) => Autorizado(body) ?? Results.Json(
    new JsonObject { ["ok"] = true, ["message"] = string.Empty, ["lines"] = body["lines"]?.DeepClone() ?? new JsonArray(), ["text"] = string.Empty }));

app.Run();

// Every call carries the clinic's e-mail and activation code; without both it is refused.
static IResult? Autorizado(JsonObject body) =>
    string.IsNullOrWhiteSpace((string?)body["email"]) || string.IsNullOrWhiteSpace((string?)body["codigo"])
        ? Results.Json(new { ok = false, enviado = false, mensagem = "Acesso negado.", message = "Acesso negado." }, statusCode: 401)
        : null;

static string Seguro(string? texto) => new((texto ?? "sem-id").Where(c => char.IsLetterOrDigit(c) || c is '-' or '_').ToArray());

T Locked<T>(Func<T> work)
{
    lock (gate)
    {
        return work();
    }
}

List<JsonObject> LerAgenda()
{
    var arquivo = Path.Combine(store, "agenda.json");
    return File.Exists(arquivo) ? JsonNode.Parse(File.ReadAllText(arquivo))!.AsArray().OfType<JsonObject>().ToList() : [];
}

void GravarAgenda(List<JsonObject> agenda) =>
    File.WriteAllText(Path.Combine(store, "agenda.json"), new JsonArray(agenda.Select(item => item.DeepClone()).ToArray()).ToJsonString(json));

static JsonObject? Procurar(List<JsonObject> agenda, JsonObject body) =>
    agenda.FirstOrDefault(item => (int?)item["idAgenda"] == (int?)body["idAgenda"]);

JsonObject LerObjeto(string nome)
{
    var arquivo = Path.Combine(store, nome);
    return File.Exists(arquivo) ? JsonNode.Parse(File.ReadAllText(arquivo))!.AsObject() : [];
}
