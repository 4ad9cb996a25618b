/*
 * Loads and saves the user's settings as indented camel-case JSON in configuracoes.json under
 * PastaDados, using the source-generated context below. Read and write failures of the filtered
 * kinds are logged and don't reach the caller. In that case Carregar returns defaults and Salvar
 * just returns.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MarkdownEditor;

// Configurações do usuário por computador (%LOCALAPPDATA%, nunca a pasta do
// documento).
public sealed class Configuracoes
{
    public static string PastaDados { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "MarkdownEditor");

    private static readonly string Arquivo = Path.Combine(PastaDados, "configuracoes.json");

    /// <summary>
    /// Null means no saved choice, and App then uses the Windows language; it is written as
    /// "idioma".
    /// </summary>
    public string? Idioma { get; set; }

    public static Configuracoes Carregar()
    {
        try
        {
            // A missing file, or JSON holding just null, gives defaults; exceptions outside the
            // filtered types still propagate.
            if (File.Exists(Arquivo))
                return JsonSerializer.Deserialize(File.ReadAllText(Arquivo),
                           ContextoJsonConfiguracoes.Default.Configuracoes)
                    ?? new Configuracoes();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
            or JsonException or NotSupportedException)
        {
            Trace.TraceError(e.ToString());
        }
        return new Configuracoes();
    }

    public void Salvar()
    {
        try
        {
            // Creates the folder first, since nothing else here makes it before the first write.
            Directory.CreateDirectory(PastaDados);
            File.WriteAllText(Arquivo, JsonSerializer.Serialize(this,
                ContextoJsonConfiguracoes.Default.Configuracoes));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
            or NotSupportedException)
        {
            Trace.TraceError(e.ToString());
        }
    }
}

// Source-gen do System.Text.Json: sem reflexão, AOT-ready e compatível com trimming.
[JsonSourceGenerationOptions(
    WriteIndented = true,
    PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(Configuracoes))]
internal sealed partial class ContextoJsonConfiguracoes : JsonSerializerContext;
