/*
 * Opens a document from a path, saves it under a user-chosen name, reacts to the open file being
 * deleted on disk, and opens a file dropped on the window. Opening asks to discard pending edits,
 * reads the text and its encoding, syncs the tree, then loads the editor and history. Any refusal
 * or read failure restores the preview instead. Saving writes with _codificacaoAtual, then resets
 * the saved baseline, editor language, current file, history entry and tree. The preview is driven
 * by scripts run in the WebView2 control.
 */
using System.Text;
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.Windows.ApplicationModel.Resources;
using Microsoft.Windows.Storage.Pickers;
using Microsoft.Web.WebView2.Core;
using Windows.ApplicationModel.DataTransfer;
using Windows.ApplicationModel.DataTransfer.DragDrop;
using Windows.Storage;

namespace MarkdownEditor;

/// <summary>Janela principal do editor Markdown (WinUI 3).</summary>
public sealed partial class JanelaPrincipal
{
    #region Diálogo e utilitários

    private enum RespostaSalvar { Salvar, NaoSalvar, Cancelar }
    #endregion

    #region Arquivos: abrir, salvar, excluído

    /// <summary>Abre um arquivo pelo caminho após confirmar alterações pendentes; restaura a prévia se cancelado ou em erro.</summary>
    private async Task AbrirCaminhoAsync(string caminho)
    {
        // A false answer keeps the current document; nothing is read from disk.
        if (!await ConfirmarDescarteAsync())
        {
            await RestaurarPreviaAsync();
            return;
        }

        string texto;
        Encoding codificacao;
        try
        {
            (texto, codificacao) = await LerArquivoAsync(caminho);
        }
        catch (Exception ex)
        {
            // The tree, current file and history are only touched after a successful read, so a
            // failed read leaves them as they were.
            await AvisarAsync(Textos.Formatar("ErroAbrirArquivo", caminho, ex.Message));
            await RestaurarPreviaAsync();
            return;
        }

        // A árvore destaca o documento aberto; limpar a seleção quando o caminho
        // aberto está fora dela.
        if (!SelecionarNaArvore(caminho))
        {
            LimparSelecaoArvore();
        }

        DefinirArquivoAtual(caminho);

        await RenderizarPreviaAsync(texto, Path.GetFileName(caminho));

        await CarregarNoEditorAsync(texto, caminho, codificacao);

        RegistrarNoHistorico(new EntradaHistorico(caminho));
    }

    /// <summary>Renderiza o texto na prévia e ajusta as imagens.</summary>
    private async Task RenderizarPreviaAsync(string texto, string nome)
    {
        await wvwPreview.ExecuteScriptAsync(
            $"renderContent({JsonSerializer.Serialize(texto)}, {JsonSerializer.Serialize(nome)}); {ScriptAjustarImagens()}");
    }

    /// <summary>Renderiza o texto na prévia mantendo a posição de rolagem.</summary>
    private async Task RenderizarPreservandoRolagemAsync(string texto, string nome)
    {
        // The stage scroll offset is read before rendering and restored in requestAnimationFrame,
        // so the restore runs only after the re-rendered content.
        var script = $"(() => {{\n    const rolagem = stage.scrollTop;\n    renderContent({JsonSerializer.Serialize(texto)}, {JsonSerializer.Serialize(nome)});\n    {ScriptAjustarImagens()}\n    requestAnimationFrame(() => {{ stage.scrollTop = rolagem; }});\n}})();";

        await wvwPreview.ExecuteScriptAsync(script);
    }

    /// <summary>Pergunta o destino, grava o documento e o reconhece como atual.</summary>
    private async Task<bool> SalvarComoAsync(bool atualizarPrevia = true)
    {
        var seletor = new FileSavePicker(AppWindow.Id)
        {
            Title = Textos.Obter("SalvarComoTitulo"),
            SuggestedFileName = Textos.Obter("SemTitulo"),
            DefaultFileExtension = ".md",
            ShowOverwritePrompt = true
        };

        seletor.SuggestedFolder = PastaInicialSalvar();

        seletor.FileTypeChoices.Add("Markdown", new List<string> { ".md", ".markdown" });
        seletor.FileTypeChoices.Add("JSON", new List<string> { ".json" });
        seletor.FileTypeChoices.Add("XML", new List<string> { ".xml" });

        seletor.FileTypeChoices.Add(Textos.Obter("TipoTexto"), new List<string> { ".txt" });

        // A dismissed dialog or an item without a filesystem path returns false without writing
        // anything.
        var destino = await seletor.PickSaveFileAsync();
        if (destino is null || string.IsNullOrEmpty(destino.Path))
        {
            return false;
        }

        var caminho = destino.Path;
        // The version read with the text is passed to MarcarSalvoAsync only after a successful
        // write, so the editor is marked clean at the state that was saved.
        var (texto, versao) = await ObterConteudoEditorAsync();

        // A gravação segue a codificação detectada na leitura.
        if (!await GravarArquivoAsync(caminho, texto, _codificacaoAtual))
        {
            // A failed write leaves the baseline, current file and history unchanged.
            return false;
        }

        // The saved text becomes the baseline for later unsaved-change checks.
        _textoOriginal = texto;

        // The language is recomputed because the chosen extension may differ, for example saving a
        // .md document as .json.
        await ExecutarNoEditorAsync("definirLinguagem(" + Js(LinguagemEditor(caminho)) + ")");
        await MarcarSalvoAsync(versao);

        DefinirArquivoAtual(caminho);
        _entradaAtual = new EntradaHistorico(caminho);
        AtualizarBotoesNavegacao();
        MostrarNaArvore(caminho);

        // The stale-preview flag is cleared only when the preview is actually re-rendered with the
        // saved text.
        if (atualizarPrevia && _previewPronto)
        {
            _previaDesatualizada = false;
            await RenderizarPreservandoRolagemAsync(texto, Path.GetFileName(caminho));
        }

        return true;
    }

    /// <summary>Avisa que o arquivo sumiu; preserva o conteúdo em edição quando havia alterações.</summary>
    private async Task TratarArquivoExcluidoAsync(string caminho)
    {
        // Cancela o monitoramento imediatamente para não sobrepor o aviso.
        MonitorarArquivo(null);
        RemoverDaArvore(caminho);

        // Paths are compared case-insensitively. eraAtualModificado additionally requires unsaved
        // edits.
        var eraAtual = string.Equals(caminho, _arquivoAtual, StringComparison.OrdinalIgnoreCase);
        var eraAtualModificado = eraAtual && _editorModificado;

        await AvisarAsync(
            Textos.Formatar("ArquivoExcluido", Path.GetFileName(caminho), caminho)
            + (eraAtualModificado ? "\n\n" + Textos.Obter("ArquivoExcluidoAlteracoes") : string.Empty));

        // The notice is awaited, and meanwhile another file may have become current, so the check
        // repeats against _arquivoAtual after the dialog.
        if (!(eraAtual && string.Equals(caminho, _arquivoAtual, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        // The edit flag is read again after the dialog; with edits still pending, the text stays
        // as an unsaved document.
        if (eraAtualModificado && _editorModificado)
        {
            // Mantém o conteúdo em edição; só o elo com o disco se perde.
            DefinirArquivoAtual(null);
            _entradaAtual = null;
            AtualizarBotoesNavegacao();
            return;
        }

        // With no pending edits, the editor is emptied and the page's new-document button resets
        // the preview.
        await CarregarNoEditorAsync(string.Empty, null, null);
        await wvwPreview.ExecuteScriptAsync("newBtn.click();");

        DefinirArquivoAtual(null);
        _entradaAtual = null;
        AtualizarBotoesNavegacao();
    }
    #endregion

    #region Arrastar e soltar

    /// <summary>Abre o primeiro arquivo solto sobre a janela.</summary>
    private async void AoSoltarArquivo(object sender, DragEventArgs e)
    {
        // Drops carrying no storage items, such as plain text, are ignored.
        if (!e.DataView.Contains(StandardDataFormats.StorageItems))
        {
            return;
        }

        // The deferral keeps the drop open while items are fetched asynchronously; finally
        // completes it even if the fetch throws.
        var adiamento = e.GetDeferral();
        IReadOnlyList<IStorageItem> itens;
        try
        {
            itens = await e.DataView.GetStorageItemsAsync();
        }
        finally
        {
            adiamento.Complete();
        }

        // Only the first item is used; folders and items without a filesystem path are ignored.
        if (itens.Count > 0 && itens[0] is StorageFile arquivo && !string.IsNullOrEmpty(arquivo.Path))
        {
            await AbrirArquivoArrastadoAsync(arquivo.Path);
        }
    }
    #endregion
}
