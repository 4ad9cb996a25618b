/*
 * Textos: every key that src/ passes to Textos.Obter or Textos.Formatar has a text in each
 * language with the same placeholders, the three tables hold the same keys and no other, and
 * DefinirIdioma settles any culture code on a supported language.
 */
using System.Reflection;
using System.Text.RegularExpressions;
using MarkdownEditor;
using Xunit;

// Textos.IdiomaAtual and the settings file are shared by every test here.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MarkdownEditor.Tests;

public class TextosTests
{
    private static readonly string PastaFontes = Path.GetFullPath(
        Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", "src"));

    /// <summary>
    /// The string literals inside each Obter or Formatar call (a ternary gives both of its keys),
    /// and the favourite folders' keys that CarregarRaizes passes through a variable.
    /// </summary>
    private static SortedSet<string> ChavesUsadas()
    {
        var chaves = new SortedSet<string>(StringComparer.Ordinal);
        foreach (var arquivo in Directory.GetFiles(PastaFontes, "*.cs"))
        {
            var fonte = File.ReadAllText(arquivo);
            foreach (Match chamada in Regex.Matches(fonte, @"Textos\.(?:Obter|Formatar)\(((?:[^()]|\((?<n>)|\)(?<-n>))*)\)"))
                foreach (Match literal in Regex.Matches(chamada.Groups[1].Value.Split(',')[0], "\"(\\w+)\""))
                    chaves.Add(literal.Groups[1].Value);
            foreach (Match favorito in Regex.Matches(fonte, "\\(\"(\\w+)\", (?:Path\\.Combine\\()?Environment\\.GetFolderPath"))
                chaves.Add(favorito.Groups[1].Value);
        }
        return chaves;
    }

    [Fact]
    public void CadaTabelaTemExatamenteAsChavesUsadas()
    {
        var tabelas = (Dictionary<string, Dictionary<string, string>>)typeof(Textos)
            .GetField("Tabelas", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        var usadas = ChavesUsadas();

        Assert.Contains("Downloads", usadas);
        Assert.Contains("SobreNaoFoiPossivelCopiar", usadas);
        Assert.Equal(Textos.IdiomasSuportados.OrderBy(i => i), tabelas.Keys.OrderBy(i => i));
        foreach (var (idioma, tabela) in tabelas)
        {
            Assert.True(usadas.SetEquals(tabela.Keys),
                $"{idioma}: sem texto: {string.Join(", ", usadas.Except(tabela.Keys))}; " +
                $"sem uso: {string.Join(", ", tabela.Keys.Except(usadas))}");
            // The same {n} placeholders in every language, so Formatar fills them all alike.
            Assert.All(tabela, par => Assert.Equal(
                Marcadores(tabelas["en-US"][par.Key]), Marcadores(par.Value)));
        }
    }

    private static string Marcadores(string texto)
        => string.Join(" ", Regex.Matches(texto, @"\{\d+\}").Select(m => m.Value).Order());

    [Theory]
    [InlineData("es-ES", "es-ES", "Guardar")]
    [InlineData("pt-PT", "pt-BR", "Salvar")]
    [InlineData("de-DE", "en-US", "Save")]
    public void DefinirIdiomaLevaAoIdiomaSuportadoDaMesmaLingua(string pedido, string esperado, string salvar)
    {
        Textos.DefinirIdioma(pedido);

        Assert.Equal(esperado, Textos.IdiomaAtual);
        Assert.Equal(salvar, Textos.Obter("Salvar"));
    }
}
