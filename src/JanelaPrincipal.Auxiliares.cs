/*
 * Helpers for the main window's folder tree, its two WebView2 panes (editor and preview), the
 * context menus on tree items and the "Sobre" dialog. Preview navigation is limited to
 * PaginaPreview, and requests for new windows are marked handled. Localized interface strings are
 * sent to the preview as one script call, and only once _previewPronto is set. Editor scripts
 * first await the _editorPronto task. Context-menu actions are moved onto the window's dispatcher
 * queue before they run.
 */
using System.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.Web.WebView2.Core;

namespace MarkdownEditor;

public sealed partial class JanelaPrincipal : Window
{
    // ---------------- modelo dos itens da árvore de pastas ----------------

    /// <summary>Modelo de cada nó da árvore: o ícone e o nome do <see cref="ItemArvore"/> guardado no nó.</summary>
    private static DataTemplate CriarModeloItemArvore() => (DataTemplate)XamlReader.Load(
        "<DataTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'>" +
        "<StackPanel Orientation='Horizontal' Spacing='8'>" +
        "<Image Source='{Binding Content.Icone}' Width='16' Height='16'/>" +
        "<TextBlock Text='{Binding Content.Nome}'/>" +
        "</StackPanel>" +
        "</DataTemplate>");

    // ---------------- prévia ----------------

    /// <summary>Só deixa a prévia navegar para a própria página.</summary>
    private static void RestringirNavegacaoPreview(CoreWebView2 sender, CoreWebView2NavigationStartingEventArgs e)
        => PermitirSomente(e, PaginaPreview);

    /// <summary>Impede que a prévia abra janelas novas.</summary>
    private static void BloquearNovaJanela(CoreWebView2 sender, CoreWebView2NewWindowRequestedEventArgs e)
        => e.Handled = true;

    /// <summary>Envia à prévia os textos da interface no idioma atual.</summary>
    private async Task AplicarIdiomaPreviewAsync()
    {
        // Returns without sending anything while _previewPronto is false, so calling this before
        // the preview page is ready has no effect.
        if (!_previewPronto) return;

        // Each key is the name the page script reads, and each value is looked up in the current
        // language. The "new" entry uses the MensagemNovo constant as its key instead of a
        // literal.
        var textos = new Dictionary<string, string>
        {
            ["lang"] = Textos.IdiomaAtual,
            ["titulo"] = Textos.Obter("PreviaTitulo"),
            ["tag"] = Textos.Obter("PreviaTag"),
            ["tema"] = Textos.Obter("PreviaTema"),
            ["temaDica"] = Textos.Obter("PreviaTemaDica"),
            ["imprimir"] = Textos.Obter("PreviaImprimir"),
            ["copiar"] = Textos.Obter("PreviaCopiar"),
            [MensagemNovo] = Textos.Obter("PreviaNovo"),
            ["solteTitulo"] = Textos.Obter("PreviaSolteTitulo"),
            ["solteTexto"] = Textos.Obter("PreviaSolteTexto"),
            ["escolher"] = Textos.Obter("PreviaEscolher"),
            ["colar"] = Textos.Obter("PreviaColar"),
            ["rodape"] = Textos.Obter("PreviaRodape"),
            ["solteAqui"] = Textos.Obter("PreviaSolteAqui"),
            ["copiarCodigo"] = Textos.Obter("PreviaCopiarCodigo"),
            ["codigoCopiado"] = Textos.Obter("PreviaCodigoCopiado"),
        };
        // The "window.aplicarIdioma &&" guard calls the function only if the page defines it, so
        // an unloaded or different page raises no script error.
        await wvwPreview.ExecuteScriptAsync("window.aplicarIdioma && aplicarIdioma(" + Js(textos) + ");");
    }

    // ---------------- editor ----------------

    /// <summary>Executa um script no editor assim que ele estiver pronto; devolve null se não ficar.</summary>
    private async Task<string?> ExecutarNoEditorAsync(string script)
    {
        // If the readiness task completes with false, the script never runs and the caller gets
        // null instead of a result.
        if (!await _editorPronto.Task) return null;
        return await wvwEditor.ExecuteScriptAsync(script);
    }

    // ---------------- menu de contexto ----------------

    /// <summary>Cria um item do menu de contexto que executa a ação sobre o item da árvore.</summary>
    private CoreWebView2ContextMenuItem CriarItemMenuContexto(
        CoreWebView2Environment ambiente, ItemArvore? item, string texto, Func<ItemArvore, Task> acao)
    {
        var menuItem = ambiente.CreateContextMenuItem(texto, null, CoreWebView2ContextMenuItemKind.Command);
        // The item is disabled when no tree item is under the menu, so the null-forgiving item! in
        // the handler is reached only for an enabled entry.
        menuItem.IsEnabled = item != null;
        // The selection is queued onto the window's DispatcherQueue, so the action starts on the
        // UI thread; the task it returns is handed to Disparar.
        menuItem.CustomItemSelected += (_, _) =>
            DispatcherQueue.TryEnqueue(() => Disparar(acao(item!)));
        return menuItem;
    }

    // ---------------- diálogo "Sobre" ----------------

    /// <summary>Copia as informações do diálogo sem fechá-lo e informa o resultado no botão.</summary>
    private static void CopiarInformacoesSobre(ContentDialog dialogo, ContentDialogButtonClickEventArgs args, StringBuilder texto)
    {
        // Cancelling the primary-button click keeps the dialog open after copying.
        args.Cancel = true;
        // The button text switches to SobreCopiado or SobreNaoFoiPossivelCopiar, depending on the
        // bool returned by CopiarInformacoes.
        dialogo.PrimaryButtonText = Textos.Obter(CopiarInformacoes(texto.ToString()) ? "SobreCopiado" : "SobreNaoFoiPossivelCopiar");
    }

    // ---------------- árvore de pastas ----------------

    /// <summary>Rola a árvore até deixar o nó visível.</summary>
    private void RolarAteNo(TreeViewNode no)
        => (trvPastas.ContainerFromNode(no) as UIElement)?.StartBringIntoView();

    /// <summary>O elemento do tipo pedido que contém o elemento dado na árvore visual, ele mesmo incluído.</summary>
    private static T? AncestralDoTipo<T>(DependencyObject? elemento) where T : DependencyObject
    {
        // Walks up parent by parent; null when the root is passed without a match.
        while (elemento is not null and not T)
            elemento = VisualTreeHelper.GetParent(elemento);
        return elemento as T;
    }

    /// <summary>O primeiro elemento do tipo pedido dentro do elemento dado, em profundidade.</summary>
    private static T? DescendenteDoTipo<T>(DependencyObject elemento) where T : DependencyObject
    {
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(elemento); i++)
        {
            var filho = VisualTreeHelper.GetChild(elemento, i);
            if ((filho as T ?? DescendenteDoTipo<T>(filho)) is { } encontrado)
                return encontrado;
        }
        return null;
    }
}
