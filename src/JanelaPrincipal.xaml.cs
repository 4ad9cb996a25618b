/*
 * Builds the side folder tree and its right-click menu, and turns tree selections into file
 * display in the web preview. Root nodes are existing favourite folders and ready drives. Each
 * folder node is created with unrealized children and filled only when expanded: visible
 * subfolders first, then supported files. Selection changes go through trvPastas_SelectionChanged,
 * which uses _ignorarSelecao and _noSelecionado to tell code-driven selections from user ones,
 * asks before discarding unsaved edits, and either queues the file until the preview is ready or
 * shows it. The right-click handler stores the clicked item and node in fields that the menu's
 * click handlers read later, and JavaScript held in constants reports page events back through
 * WebView2 string messages.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.Web.WebView2.Core;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage.Streams;

namespace MarkdownEditor;

public sealed partial class JanelaPrincipal : Window
{
    private const string GlifoPastaAberta = "\uE838";
    private const string GlifoCopiar = "\uE8C8";
    private const string GlifoAtualizar = "\uE72C";

    /// <summary>
    /// Created once by ConfigurarMenuArvore, which must run before the first right-click; their
    /// texts and visibility are set on every right-click in trvPastas_ContextRequested.
    /// </summary>
    private MenuFlyout mfoArvore;
    private MenuFlyoutItem mfiAbrirLocal;
    private MenuFlyoutItem mfiCopiarCaminho;
    private MenuFlyoutItem mfiCopiarNome;
    private MenuFlyoutSeparator mfsAtualizar;
    private MenuFlyoutItem mfiAtualizar;

    /// <summary>
    /// When true, choosing another file in the tree asks for confirmation before the current edits
    /// are dropped.
    /// </summary>
    private bool _editorModificado;

    /// <summary>
    /// Defines window.aplicarIdioma(t), where t holds translated strings. Every target element is
    /// looked up and skipped if absent, so the page may lack any of them. The copy button keeps its
    /// icon element and only its text is replaced. solteTexto is split on newlines with a br
    /// between parts, so "a\nb" becomes a, br, b. setCodeCopyTexts is called only if the page
    /// defines it.
    /// </summary>
    private const string ScriptIdiomaPrevia = """
        window.aplicarIdioma = (t) => {
            document.documentElement.lang = t.lang;
            document.title = t.titulo;
            const definir = (seletor, texto) => {
                const elemento = document.querySelector(seletor);
                if (elemento) elemento.textContent = texto;
            };
            definir('.topbar .tag', t.tag);
            const tema = document.getElementById('themeBtn');
            if (tema) {
                tema.textContent = t.tema;
                tema.title = t.temaDica;
            }
            definir('#printBtn', t.imprimir);
            const copiar = document.getElementById('copyBtn');
            const iconeCopiar = document.getElementById('copyIcon');
            if (copiar) copiar.replaceChildren(...(iconeCopiar ? [iconeCopiar, ' '] : []), t.copiar);
            definir('#newBtn', t.novo);
            definir('#dropzone h1', t.solteTitulo);
            const instrucao = document.querySelector('#dropzone p');
            if (instrucao) {
                instrucao.replaceChildren();
                t.solteTexto.split('\n').forEach((linha, i) => {
                    if (i > 0) instrucao.append(document.createElement('br'));
                    instrucao.append(linha);
                });
            }
            definir('#browseBtn', t.escolher);
            definir('#dropzone .or-paste', t.colar);
            definir('#paperWrap .footnote', t.rodape);
            definir('.drag-overlay-box', t.solteAqui);
            if (typeof setCodeCopyTexts === 'function') setCodeCopyTexts(t.copiarCodigo, t.codigoCopiado);
        };
        """;

    private string? _idiomaEscolhido;

    private const string VersaoMonaco = "0.52.2";

    private const string UrlFontes = "https://github.com/drarivia/MarkdownEditor";

    /// <summary>
    /// RaizImagens must stay equal to the prefix hard-coded in ScriptImagensPrevia, so changing one
    /// means changing the other.
    /// </summary>
    private const string HostPreview = "preview.local";
    private const string PaginaPreview = "https://preview.local/preview-md-json-xml.html";
    private const string HostImagens = "arquivo.local";
    private const string RaizImagens = "https://arquivo.local/";

    private const string PaginaEditor = "https://preview.local/editor.html";

    private const string UrlDownloadWebView2 = "https://go.microsoft.com/fwlink/p/?LinkId=2124703";

    private const string NomeAplicativo = "Markdown Editor";
    /// <summary>
    /// These values must match the literal strings posted by ScriptMonitorarEventos. Prefixed
    /// messages carry their data after the prefix; for example the theme arrives as "tema:dark".
    /// </summary>
    private const string MensagemArquivoSolto = "arquivoSolto";
    private const string PrefixoMensagemTextoColado = "textoColado:";
    private const string PrefixoMensagemLink = "abrirLink:";
    private const string MensagemNavegarVoltar = "navegar:voltar";
    private const string MensagemNavegarAvancar = "navegar:avancar";
    private const string PrefixoMensagemTema = "tema:";
    private const string MensagemNovo = "novo";

    /// <summary>
    /// Messages exchanged with the editor page; as with the preview messages, the text after the
    /// "alterado:" prefix is the payload.
    /// </summary>
    private const string MensagemEditorPronto = "pronto";
    private const string PrefixoMensagemEditorAlterado = "alterado:";
    private const string MensagemEditorSalvar = "salvar";

    private const int IntervaloRecargaMs = 300;

    private const int MaximoTentativasRecarga = 5;

    private const string TemaEscuro = "dark";

    private const int LimiteHistorico = 10;

    private const int AlturaInicial = 680;

    private const int LarguraMinimaArvore = 50;
    private const int LarguraInicial = 1100;

    private const int AlturaMinima = 276;
    private const int LarguraMinima = 573;

    /// <summary>
    /// All listeners run in the capture phase, so they act before the page's own handlers. Mouse
    /// buttons 3 and 4 have their mousedown default blocked, and they post back or forward only on
    /// mouseup. Alt+Left/Right and the browser keys post the same messages. Pasting posts only
    /// non-blank text. Choosing a file in a file input posts the first file as an additional
    /// object. Theme changes, whether from data-theme or the system dark preference, are posted
    /// only when the value differs from the last one sent.
    /// </summary>
    private const string ScriptMonitorarEventos = """
        window.addEventListener('paste', (e) => {
            const texto = (e.clipboardData || window.clipboardData).getData('text');
            if (texto && texto.trim().length > 0) window.chrome.webview.postMessage('textoColado:' + texto);
        });
        const botaoNavegacao = (e) => e.button === 3 ? 'navegar:voltar' : e.button === 4 ? 'navegar:avancar' : null;
        window.addEventListener('mousedown', (e) => {
            if (botaoNavegacao(e)) e.preventDefault();
        }, true);
        window.addEventListener('mouseup', (e) => {
            const mensagem = botaoNavegacao(e);
            if (!mensagem) return;
            e.preventDefault();
            window.chrome.webview.postMessage(mensagem);
        }, true);
        window.addEventListener('keydown', (e) => {
            let mensagem = null;
            if (e.key === 'BrowserBack' || (e.altKey && e.key === 'ArrowLeft')) mensagem = 'navegar:voltar';
            else if (e.key === 'BrowserForward' || (e.altKey && e.key === 'ArrowRight')) mensagem = 'navegar:avancar';
            if (!mensagem) return;
            e.preventDefault();
            window.chrome.webview.postMessage(mensagem);
        }, true);
        document.addEventListener('change', (e) => {
            const alvo = e.target;
            if (!(alvo instanceof HTMLInputElement) || alvo.type !== 'file') return;
            const arquivo = alvo.files && alvo.files[0];
            if (arquivo) window.chrome.webview.postMessageWithAdditionalObjects('arquivoSolto', [arquivo]);
        }, true);
        const interceptarLink = (e) => {
            const link = e.target instanceof Element ? e.target.closest('a[href]') : null;
            if (!link) return;
            const href = link.getAttribute('href');
            if (!href || href.startsWith('#')) return;
            e.preventDefault();
            if (e.type === 'auxclick' && e.button !== 1) return;
            window.chrome.webview.postMessage('abrirLink:' + href);
        };
        document.addEventListener('click', interceptarLink, true);
        document.addEventListener('auxclick', interceptarLink, true);
        const midiaEscura = window.matchMedia('(prefers-color-scheme: dark)');
        let temaAvisado = null;
        const avisarTema = () => {
            const tema = document.documentElement.getAttribute('data-theme') || (midiaEscura.matches ? 'dark' : 'light');
            if (tema === temaAvisado) return;
            temaAvisado = tema;
            window.chrome.webview.postMessage('tema:' + tema);
        };
        document.addEventListener('DOMContentLoaded', () => {
            avisarTema();
            new MutationObserver(avisarTema).observe(document.documentElement, { attributes: true, attributeFilter: ['data-theme'] });
        });
        midiaEscura.addEventListener('change', avisarTema);
        document.addEventListener('click', (e) => {
            if (e.target instanceof Element && e.target.closest('#newBtn')) window.chrome.webview.postMessage('novo');
        }, true);
        """;

    private const string ScriptImagensPrevia = """
        window.ajustarImagens = (base) => {
            const absoluto = (caminho) => 'https://arquivo.local/' + caminho.replace(/\\/g, '/').split('/').map(encodeURIComponent).join('/');
            document.querySelectorAll('#content img[src]').forEach((img) => {
                const src = img.getAttribute('src').trim();
                let destino = null;
                try {
                    if (/^[a-z]:[\\/]/i.test(src)) destino = absoluto(src);
                    else if (/^file:\/\/\/[a-z]:/i.test(src)) destino = absoluto(decodeURIComponent(src.slice(8)));
                    else if (base && !/^([a-z][a-z0-9+.-]*:|\/\/|#)/i.test(src)) destino = new URL(src, base).href;
                } catch (e) {
                    destino = null;
                }
                if (destino && destino !== img.src) img.src = destino;
            });
        };
        """;

    /// <summary>
    /// While the preview is not ready, only the most recently chosen file path is kept in
    /// _arquivoPendente; each new choice overwrites the previous one.
    /// </summary>
    private bool _previewPronto;
    private string? _arquivoPendente;
    private string? _arquivoAtual;
    /// <summary>
    /// Set only during SelecionarNo; _noSelecionado holds the last accepted node, so a declined
    /// switch can restore it.
    /// </summary>
    private bool _ignorarSelecao;
    private TreeViewNode? _noSelecionado;
    private EntradaHistorico? _entradaAtual;
    private bool _navegandoHistorico;
    private double _larguraArvore;
    private bool _arvoreOculta;
    private bool? _temaEscuro;
    /// <summary>
    /// Set on each right-click and cleared when the click is not on a tree item, so the menu
    /// actions never act on an item from an older click.
    /// </summary>
    private ItemArvore? _itemMenuContexto;
    private TreeViewNode? _noMenuContexto;
    private FileSystemWatcher? _monitorArquivo;
    /// <summary>
    /// The preview's CoreWebView2, set by IniciarWebViewsAsync once the core exists.
    /// </summary>
    private CoreWebView2? _navegador;
    private readonly DispatcherQueue _filaInterface;
    private readonly DispatcherQueueTimer _temporizadorRecarga;
    private bool _verificandoArquivo;
    private int _tentativasRecarga;
    private bool _modoEdicao;
    private bool _previaDesatualizada;
    private bool _salvando;
    private bool _fechamentoConfirmado;
    private readonly string? _arquivoInicial;

    /// <summary>
    /// Builds the menu items without text. Both copy items share the same glyph, and their labels
    /// are filled in per item just before the menu opens.
    /// </summary>
    private void ConfigurarMenuArvore()
    {
        MenuFlyoutItem CriarItem(string glifo, RoutedEventHandler clique)
        {
            var item = new MenuFlyoutItem { Icon = new FontIcon { Glyph = glifo } };
            item.Click += clique;
            return item;
        }

        // The lambdas read _itemMenuContexto at click time through ExecutarNoMenu, not when the
        // menu is built.
        mfiAbrirLocal = CriarItem(GlifoPastaAberta, (_, _)
            => ExecutarNoMenu(AbrirLocalAsync));
        mfiCopiarCaminho = CriarItem(GlifoCopiar, (_, _)
            => ExecutarNoMenu(CopiarCaminhoAsync));
        mfiCopiarNome = CriarItem(GlifoCopiar, (_, _)
            => ExecutarNoMenu(CopiarNomeAsync));
        mfsAtualizar = new MenuFlyoutSeparator();
        mfiAtualizar = CriarItem(GlifoAtualizar, mfiAtualizar_Click);

        mfoArvore = new MenuFlyout();
        mfoArvore.Items.Add(mfiAbrirLocal);
        mfoArvore.Items.Add(mfiCopiarCaminho);
        mfoArvore.Items.Add(mfiCopiarNome);
        mfoArvore.Items.Add(mfsAtualizar);
        mfoArvore.Items.Add(mfiAtualizar);
    }

    private void ExecutarNoMenu(Func<ItemArvore, Task> acao)
    {
        // With no stored item, the click does nothing.
        if (_itemMenuContexto is not null)
            Disparar(acao(_itemMenuContexto));
    }

    private void trvPastas_ContextRequested(UIElement sender, ContextRequestedEventArgs e)
    {
        // AncestralDoTipo looks for the TreeViewItem around the element the request came from. If
        // no such container is found, the selected node is used instead.
        e.Handled = true;
        var container = AncestralDoTipo<TreeViewItem>(e.OriginalSource as DependencyObject);
        var no = container is not null ? trvPastas.NodeFromContainer(container) : trvPastas.SelectedNode;
        // A request over empty space, or over a node without an ItemArvore, clears the stored item
        // and node, and no menu is shown.
        if (no?.Content is not ItemArvore item)
        {
            _itemMenuContexto = null;
            _noMenuContexto = null;
            return;
        }

        _itemMenuContexto = item;
        _noMenuContexto = no;
        var textos = TextosMenu(item.EhArquivo);
        mfiAbrirLocal.Text = textos.AbrirLocal;
        mfiCopiarCaminho.Text = textos.CopiarCaminho;
        mfiCopiarNome.Text = textos.CopiarNome;
        // Refresh and its separator apply only to folders, because file nodes have no children to
        // reload.
        mfsAtualizar.Visibility = item.EhArquivo ? Visibility.Collapsed : Visibility.Visible;
        mfiAtualizar.Visibility = item.EhArquivo ? Visibility.Collapsed : Visibility.Visible;
        mfiAtualizar.Text = Textos.Obter("Atualizar");

        // The menu opens at the pointer position relative to the item when a position is
        // available. Otherwise it opens at the element's default placement.
        FrameworkElement alvo = (FrameworkElement?)container ?? trvPastas;
        if (e.TryGetPosition(alvo, out var posicao))
        {
            mfoArvore.ShowAt(alvo, new FlyoutShowOptions { Position = posicao });
            return;
        }
        mfoArvore.ShowAt(alvo);
    }

    private static (string AbrirLocal, string CopiarCaminho, string CopiarNome) TextosMenu(bool ehArquivo)
        => ehArquivo
            ? (Textos.Obter("AbrirLocalArquivo"),
               Textos.Obter("CopiarCaminho"),
               Textos.Obter("CopiarNomeArquivo"))
            : (Textos.Obter("AbrirPasta"),
               Textos.Obter("CopiarCaminho"),
               Textos.Obter("CopiarNomePasta"));

    private async Task AbrirLocalAsync(ItemArvore item)
    {
        // For files, Explorer receives /select with the path in quotes, so paths with spaces stay
        // one argument and the file is highlighted. Folders are opened through the shell.
        if (item.EhArquivo)
            await AbrirNoExplorerAsync($"/select,\"{item.Caminho}\"", item.Caminho);
        else
            await AbrirComShellAsync(item.Caminho);
    }

    private Task CopiarCaminhoAsync(ItemArvore item) => CopiarTextoAsync(item.Caminho);

    private Task CopiarNomeAsync(ItemArvore item)
    {
        // The trailing separator is trimmed so that D:\Docs\ yields Docs. A drive root C:\ trims
        // to C:, which has no file name, so the full path C:\ is copied instead.
        var nome = Path.GetFileName(item.Caminho.TrimEnd(Path.DirectorySeparatorChar));
        return CopiarTextoAsync(string.IsNullOrEmpty(nome) ? item.Caminho : nome);
    }

    private async Task CopiarTextoAsync(string texto)
    {
        // Flush keeps the text on the clipboard after the app exits. Any failure is reported to
        // the user through AvisarAsync and is not rethrown.
        try
        {
            var pacote = new DataPackage();
            pacote.SetText(texto);
            Clipboard.SetContent(pacote);
            Clipboard.Flush();
        }
        catch (Exception ex)
        {
            await AvisarAsync(Textos.Formatar("ErroCopiar", ex.Message));
        }
    }

    private void mfiAtualizar_Click(object sender, RoutedEventArgs e)
    {
        // The node is checked with PertenceAArvore first, so a node that left the tree after the
        // menu opened is not refreshed.
        if (_noMenuContexto is not null && PertenceAArvore(_noMenuContexto))
            AtualizarPasta(_noMenuContexto);
    }

    private void CarregarRaizes()
    {
        // Clearing first makes repeated calls rebuild the tree rather than append to it.
        trvPastas.RootNodes.Clear();

        var favoritos = new (string Chave, string? Pasta)[]
        {
            ("AreaTrabalho", Environment.GetFolderPath(Environment.SpecialFolder.Desktop)),
            ("Documentos", Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)),
            ("Downloads", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads")),
        };

        foreach (var (chave, pasta) in favoritos)
        {
            // A favourite is added only if its folder exists. Its path doubles as the icon key,
            // and its key is kept as ChaveNome.
            if (!string.IsNullOrEmpty(pasta) && Directory.Exists(pasta))
                trvPastas.RootNodes.Add(CriarNoPasta(Textos.Obter(chave), pasta, pasta, chave));
        }

        foreach (var drive in DriveInfo.GetDrives())
        {
            // Drives that are not ready are skipped. The name shows as "Label (D:)", or just the
            // root such as D:\ when there is no label.
            if (!drive.IsReady) continue;
            var nome = string.IsNullOrWhiteSpace(drive.VolumeLabel)
                ? drive.Name
                : $"{drive.VolumeLabel} ({drive.Name.TrimEnd('\\')})";
            var raiz = drive.RootDirectory.FullName;
            trvPastas.RootNodes.Add(CriarNoPasta(nome, raiz, raiz));
        }
    }

    private static TreeViewNode CriarNoPasta(string nome, string caminho, string? chaveIcone = null, string? chaveNome = null)
    {
        var item = new ItemArvore(nome, caminho, false) { ChaveNome = chaveNome };
        // Without chaveIcone the generic folder icon is used. Otherwise the icon is looked up from
        // the path, and the generic one is used if none is found.
        item.Icone = chaveIcone is null
            ? IconesShell.DoTipo(ChaveIconePasta, ChaveIconePasta, true)
            : IconesShell.DoCaminho(chaveIcone, caminho) ?? IconesShell.DoTipo(ChaveIconePasta, ChaveIconePasta, true);
        // HasUnrealizedChildren shows an expander before anything is listed, so even an empty
        // folder shows one until it is first expanded.
        return new TreeViewNode { Content = item, HasUnrealizedChildren = true };
    }


    private static TreeViewNode CriarNoArquivo(string caminho)
    {
        // The extension is lower-cased, so every file type shares one cached icon keyed like
        // "ext.md". File nodes are leaves and never load children.
        var extensao = Path.GetExtension(caminho).ToLowerInvariant();
        var item = new ItemArvore(Path.GetFileName(caminho), caminho, true)
        {
            Icone = IconesShell.DoTipo($"ext{extensao}", extensao, false),
        };
        return new TreeViewNode { Content = item };
    }

    private void trvPastas_Expanding(TreeView sender, TreeViewExpandingEventArgs args)
    {
        CarregarFilhos(args.Node);
    }

    private const string ChaveIconePasta = "pasta";

    private static void CarregarFilhos(TreeViewNode no)
    {
        // File nodes and nodes that are already loaded are skipped, so each folder is listed at
        // most once.
        if (!no.HasUnrealizedChildren
            || no.Content is not ItemArvore { EhArquivo: false } item)
            return;

        // The flag is cleared before listing, so a repeated Expanding cannot add the children
        // twice.
        no.HasUnrealizedChildren = false;

        // A folder that cannot be read yields empty lists, so the node simply shows no children.
        var diretorio = new DirectoryInfo(item.Caminho);
        foreach (var subpasta in ListarSubpastas(diretorio))
            no.Children.Add(CriarNoPasta(subpasta.Name, subpasta.FullName));

        foreach (var arquivo in ListarArquivos(diretorio))
            no.Children.Add(CriarNoArquivo(arquivo.FullName));
    }


    /// <summary>
    /// Subdiretórios visíveis, em ordem alfabética não-sensitiva (estilo Explorador).
    /// </summary>
    private static List<DirectoryInfo> ListarSubpastas(DirectoryInfo diretorio)
    {
        try
        {
            return diretorio.GetDirectories()
                .Where(d => (d.Attributes & (FileAttributes.Hidden | FileAttributes.System)) == 0)
                .OrderBy(d => d.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
        {
            return [];
        }
    }

    /// <summary>
    /// Arquivos do formato editados, em ordem alfabética não-sensitiva.
    /// </summary>
    private static List<FileInfo> ListarArquivos(DirectoryInfo diretorio)
    {
        try
        {
            return diretorio.GetFiles()
                .Where(f => ExtensoesSuportadas.Contains(f.Extension)
                             && (f.Attributes & (FileAttributes.Hidden | FileAttributes.System)) == 0)
                .OrderBy(f => f.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
        {
            return [];
        }
    }

    /// <summary>
    /// _noSelecionado is updated before the assignment, and _ignorarSelecao suppresses any
    /// SelectionChanged it raises. The finally block resets the flag even if the assignment throws.
    /// </summary>
    private void SelecionarNo(TreeViewNode? no)
    {
        _noSelecionado = no;
        _ignorarSelecao = true;
        try
        {
            trvPastas.SelectedNode = no;
        }
        finally
        {
            _ignorarSelecao = false;
        }
    }

    private void LimparSelecaoArvore() => SelecionarNo(null);

    private async void trvPastas_SelectionChanged(TreeView sender, TreeViewSelectionChangedEventArgs args)
    {
        var noNovo = trvPastas.SelectedNode;
        // Re-selecting the node already accepted, including the node restored by SelecionarNo, is
        // ignored.
        if (_ignorarSelecao || noNovo == _noSelecionado)
            return;

        // Selecting a folder or clearing the selection only records the node; nothing is opened.
        if (noNovo?.Content is not ItemArvore item || !item.EhArquivo)
        {
            _noSelecionado = noNovo;
            return;
        }

        if (_editorModificado)
        {
            // The previous node is restored before the dialog, so the tree shows the file still
            // open while the user decides. If the user declines, the selection stays there.
            SelecionarNo(_noSelecionado);
            if (!await ConfirmarDescarteAsync())
                return;
            // The tree may have changed during the dialog, so a node no longer in it is not
            // opened.
            if (!PertenceAArvore(noNovo)) return;
        }

        SelecionarNo(noNovo);

        // If the preview page is not ready yet, the file is queued in _arquivoPendente instead of
        // being shown.
        if (!_previewPronto)
        {
            _arquivoPendente = item.Caminho;
            return;
        }

        await ExibirArquivoAsync(item.Caminho, registrarHistorico: true);
    }
}
