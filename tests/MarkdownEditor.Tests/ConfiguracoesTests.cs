/*
 * The language job as rmiIdioma_Click runs it: the choice saved by Configuracoes.Salvar is read
 * back by Configuracoes.Carregar, and DefinirIdioma makes it current. configuracoes.json lives in
 * a temporary folder that stands for LocalApplicationData in this test process.
 */
using System.Runtime.CompilerServices;
using MarkdownEditor;
using Xunit;

namespace MarkdownEditor.Tests;

public class ConfiguracoesTests
{
    private static readonly string PastaTemporaria =
        Path.Combine(Path.GetTempPath(), "MarkdownEditor.Tests-" + Environment.ProcessId);

    /// <summary>
    /// Runs before any test touches Configuracoes, whose PastaDados is read once. On Linux,
    /// LocalApplicationData is XDG_DATA_HOME, given only when that folder exists.
    /// </summary>
    [ModuleInitializer]
    internal static void ApontarDadosParaPastaTemporaria()
    {
        Directory.CreateDirectory(PastaTemporaria);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", PastaTemporaria);
    }

    private static string Arquivo => Path.Combine(Configuracoes.PastaDados, "configuracoes.json");

    [Fact]
    public void IdiomaEscolhidoESalvoELidoDeVoltaComoOAtual()
    {
        Assert.StartsWith(PastaTemporaria, Configuracoes.PastaDados);
        var configuracoes = Configuracoes.Carregar();
        configuracoes.Idioma = "es-ES";
        configuracoes.Salvar();

        Assert.Contains("\"idioma\": \"es-ES\"", File.ReadAllText(Arquivo));
        Textos.DefinirIdioma(Configuracoes.Carregar().Idioma ?? Textos.IdiomaDoWindows());
        Assert.Equal("es-ES", Textos.IdiomaAtual);

        // "Windows" saves no choice, and the Windows language is used.
        configuracoes.Idioma = null;
        configuracoes.Salvar();
        Assert.Null(Configuracoes.Carregar().Idioma);
    }

    [Fact]
    public void JsonQuebradoDaAsConfiguracoesPadrao()
    {
        Directory.CreateDirectory(Configuracoes.PastaDados);
        File.WriteAllText(Arquivo, "{ \"idioma\": ");

        Assert.Null(Configuracoes.Carregar().Idioma);
    }
}
