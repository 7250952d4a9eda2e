using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;

namespace Fenreria.Core;

/// <summary>
/// Lê o <c>tweaks.json</c>: <c>{"revision": 5, "tweaks": [...]}</c>, cada ajuste com os campos de
/// <see cref="Tweak"/> e as operações marcadas por <c>"op"</c> (reg, svc, nv, power). Os valores de
/// registro vêm como o JSON os escreve e ganham o tipo pelo <c>kind</c> da operação.
/// </summary>
public static class CatalogFile
{
    static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
        AllowTrailingCommas = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
    };

    sealed record FileShape(int Revision, List<Tweak>? Tweaks);

    /// <summary>Throws on JSON that does not fit; the caller (Catalog.LoadOverride) refuses the file then.</summary>
    public static (int Revision, IReadOnlyList<Tweak> Tweaks) Load(string json)
    {
        var file = JsonSerializer.Deserialize<FileShape>(json, Options) ?? throw new JsonException("arquivo vazio");
        var tweaks = (file.Tweaks ?? new()).Select(t => t with { Ops = t.Ops.Select(Typed).ToList() }).ToList();
        return (file.Revision, tweaks);
    }

    static Op Typed(Op op) => op is RegOp r
        ? r with { On = Value(r.Kind, r.On), Off = Value(r.Kind, r.Off), AlsoOn = r.AlsoOn.Select(v => Value(r.Kind, v)!).ToList() }
        : op;

    /// <summary>Numbers and lists go through Reg.Decode as their JSON text, strings (and base64 binary) as the string.</summary>
    static object? Value(RegistryValueKind kind, object? v) => v is JsonElement e
        ? e.ValueKind == JsonValueKind.Null ? null
        : Reg.Decode(kind, e.ValueKind == JsonValueKind.String ? e.GetString()! : e.GetRawText())
        : v;
}
