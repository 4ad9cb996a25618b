/*
 * Sets up the main editor window and the helpers it needs at startup and shutdown. The constructor
 * wires the custom title bar, icon and close handlers, a one-shot 300 ms reload timer, the tree
 * menu, the saved language, the back and forward keys, drag and drop, and the starting theme.
 * Window sizing, tree roots and the initial file wait for the root grid's Loaded event, and the
 * web views are initialized only after that. Closing is cancelled while the editor holds unsaved
 * changes, until the user agrees to discard them. The static helpers build the About dialog's
 * version strings and copy text to the clipboard.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text;
using System.Text.Json;

using CommunityToolkit.WinUI.Controls;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Web.WebView2.Core;
using Microsoft.Windows.Storage.Pickers;

using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using WinRT.Interop;

namespace MarkdownEditor;

public sealed partial class JanelaPrincipal : Window
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive property matching.
    /// </summary>
    private static readonly JsonSerializerOptions OpcoesJson = new(JsonSerializerDefaults.Web);

    private static readonly Windows.UI.Color CorFundoEscuro = ColorHelper.FromArgb(255, 30, 30, 30);

    private static readonly Windows.UI.Color CorFundoClaro = ColorHelper.FromArgb(255, 255, 255, 255);

    /// <summary>
    /// The case-insensitive comparer makes ".PNG" map to "image/png" just as ".png" does.
    /// </summary>
    private static readonly Dictionary<string, string> TiposImagem =
        new(StringComparer.OrdinalIgnoreCase)
        {
            [".png"] = "image/png",
            [".jpg"] = "image/jpeg",
            [".jpeg"] = "image/jpeg",
            [".gif"] = "image/gif",
            [".webp"] = "image/webp",
            [".svg"] = "image/svg+xml",
            [".bmp"] = "image/bmp",
            [".ico"] = "image/x-icon",
            [".avif"] = "image/avif",
        };

    /// <summary>
    /// Case-insensitive, so "README.MD" counts as supported.
    /// </summary>
    private static readonly HashSet<string> ExtensoesSuportadas = new(StringComparer.OrdinalIgnoreCase)
    {
        ".md", ".markdown", ".json", ".xml", ".txt",
    };

    /// <summary>
    /// With an initial and maximum count of one, at most one caller holds this at a time.
    /// </summary>
    private readonly SemaphoreSlim _filaDialogos = new(1, 1);

    /// <summary>
    /// Completed with true by Editor_WebMessageReceived when the editor page posts that it is ready,
    /// and with false by IniciarWebViewsAsync when the WebView2s can't start; editor scripts await it.
    /// </summary>
    private readonly TaskCompletionSource<bool> _editorPronto = new();

    private bool _editorVazio = true;

    // Cada entrada guarda o arquivo aberto e o texto original dele.
    private readonly LinkedList<EntradaHistorico> _historicoVoltar = new();

    private readonly LinkedList<EntradaHistorico> _historicoAvancar = new();

    private string _textoOriginal = string.Empty;

    private Encoding _codificacaoAtual = CodificacaoPadrao;

    /// <summary>
    /// UTF-8 without a byte order mark, so text written with it gets no EF BB BF preamble.
    /// </summary>
    private static readonly Encoding CodificacaoPadrao = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);

    public JanelaPrincipal(string? arquivoInicial)
    {
        this.InitializeComponent();
        trvPastas.ItemTemplate = CriarModeloItemArvore();

        _arquivoInicial = arquivoInicial;

        this.ExtendsContentIntoTitleBar = true;
        this.SetTitleBar(tlbTitulo);
        this.AppWindow.SetIcon(Path.Combine(AppContext.BaseDirectory, "Assets", "Markdown.ico"));

        this.AppWindow.Closing += this.AppWindow_Closing;
        this.Closed += this.JanelaPrincipal_Closed;

        _filaInterface = this.DispatcherQueue;
        // The timer comes from the window's dispatcher queue, so its Tick runs on the UI thread.
        _temporizadorRecarga = _filaInterface.CreateTimer();
        _temporizadorRecarga.Interval = TimeSpan.FromMilliseconds(IntervaloRecargaMs);
        _temporizadorRecarga.IsRepeating = false;
        _temporizadorRecarga.Tick += this.temporizadorRecarga_Tick;

        this.ConfigurarMenuArvore();

        var idiomaSalvo = Configuracoes.Carregar().Idioma;
        // A saved language outside Textos.IdiomasSuportados is dropped to null, the same as having
        // none.
        _idiomaEscolhido = idiomaSalvo is not null && Textos.IdiomasSuportados.Contains(idiomaSalvo) ? idiomaSalvo : null;
        this.AplicarIdioma();

        abbVoltar.KeyboardAccelerators.Add(
            new KeyboardAccelerator { Key = Windows.System.VirtualKey.GoBack });
        abbAvancar.KeyboardAccelerators.Add(
            new KeyboardAccelerator { Key = Windows.System.VirtualKey.GoForward });

        grdRaiz.Loaded += this.grdRaiz_Loaded;
        this.ConfigurarArrastarSoltar();
        this.AplicarTema(SistemaUsaTemaEscuro());
    }

    private async void grdRaiz_Loaded(object sender, RoutedEventArgs e)
    {
        // Unsubscribing makes this setup run only on the first Loaded.
        grdRaiz.Loaded -= this.grdRaiz_Loaded;

        this.AjustarTamanhoJanela();
        IconesShell.Escala = grdRaiz.XamlRoot?.RasterizationScale ?? 1;
        this.CarregarRaizes();
        this.AtualizarBotoesNavegacao();

        this.AtualizarTitulo();
        // The initial file is recorded as pending and selected in the tree before the web views
        // exist, so opening it must wait for them.
        if (_arquivoInicial is not null)
        {
            _arquivoPendente = _arquivoInicial;
            this.SelecionarNaArvore(_arquivoInicial);
        }

        await this.IniciarWebViewsAsync();
    }

    private void AjustarTamanhoJanela()
    {
        // Falls back to scale 1 when there is no XamlRoot yet.
        var escala = grdRaiz.XamlRoot?.RasterizationScale ?? 1;

        // Dimensiona em DIPs para que a janela tenha tamanho lógico independente da resolução do monitor.
        this.AppWindow.Resize(new Windows.Graphics.SizeInt32(
            (int)(LarguraInicial * escala),
            (int)(AlturaInicial * escala)));

        if (this.AppWindow.Presenter is OverlappedPresenter presenter)
        {
            presenter.PreferredMinimumWidth = (int)(LarguraMinima * escala);
            presenter.PreferredMinimumHeight = (int)(AlturaMinima * escala);
        }
    }

    private void AppWindow_Closing(AppWindow sender, AppWindowClosingEventArgs args)
    {
        // Closing goes ahead when there are no unsaved changes or the user has already confirmed.
        if (_fechamentoConfirmado || !_editorModificado)
        {
            return;
        }

        // The event cannot wait for a dialog, so it is cancelled now, and the confirmation runs
        // asynchronously and may close the window later.
        args.Cancel = true;

        Disparar(this.FecharAposConfirmarAsync());
    }

    private async Task FecharAposConfirmarAsync()
    {
        if (!await this.ConfirmarDescarteAsync())
        {
            return;
        }

        // Set before Close so the Closing handler lets this second close through.
        _fechamentoConfirmado = true;
        this.Close();
    }

    private void JanelaPrincipal_Closed(object sender, WindowEventArgs args)
    {
        this.MonitorarArquivo(null);
        // Stopping the timer keeps a pending reload tick from firing after the window is gone.
        _temporizadorRecarga.Stop();
    }

    /// <summary>
    /// Being async void lets synchronous handlers start a task without awaiting it, and a failure
    /// in that task is rethrown here as an unhandled exception.
    /// </summary>
    private static async void Disparar(Task tarefa)
    {
        await tarefa;
    }

    private static TextBlock CriarTextoSecundario()
    {
        // Loaded from XAML markup so the ThemeResource brush is resolved and follows theme
        // changes.
        return (TextBlock)XamlReader.Load(
            "<TextBlock xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" Foreground=\"{ThemeResource TextFillColorSecondaryBrush}\"/>");
    }

    private static string VersaoAplicativo(Assembly assembly)
    {
        // Prefers the informational version, then the assembly version, then the localized
        // "unknown" text.
        var versao = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? assembly.GetName().Version?.ToString()
            ?? Textos.Obter("SobreDesconhecida");

        // Remove o sufixo de metadados de compilação.
        var indiceMais = versao.IndexOf('+', StringComparison.Ordinal);
        // For "1.4.0+abc123" the index is 5, so the result is "1.4.0".
        return indiceMais < 0 ? versao : versao.Substring(0, indiceMais);
    }

    private static string VersaoWindowsAppSdk()
    {
        return "2.7.0";
    }

    private static string VersaoWebView2()
    {
        try
        {
            var versao = CoreWebView2Environment.GetAvailableBrowserVersionString();
            // A null or empty version string is reported as not installed, the same text used when
            // the query throws.
            return string.IsNullOrEmpty(versao) ? Textos.Obter("SobreNaoInstalado") : versao;
        }
        catch (Exception ex)
        {
            Trace.TraceError(ex.ToString());
            return Textos.Obter("SobreNaoInstalado");
        }
    }

    private static bool CopiarInformacoes(string texto)
    {
        try
        {
            var pacote = new DataPackage();
            pacote.SetText(texto);
            Clipboard.SetContent(pacote);
            // Flush keeps the text on the clipboard after the app exits.
            Clipboard.Flush();
            return true;
        }
        catch (Exception ex)
        {
            Trace.TraceError(ex.ToString());
            return false;
        }
    }

    private static bool SistemaUsaTemaEscuro()
    {
        return Application.Current.RequestedTheme == ApplicationTheme.Dark;
    }

    private void AplicarTema(bool escuro)
    {
        // The same theme requested twice changes nothing.
        if (_temaEscuro == escuro)
        {
            return;
        }

        _temaEscuro = escuro;
        grdRaiz.RequestedTheme = escuro ? ElementTheme.Dark : ElementTheme.Light;
        this.AppWindow.TitleBar.PreferredTheme = escuro ? TitleBarTheme.Dark : TitleBarTheme.Light;

        var corFundo = escuro ? CorFundoEscuro : CorFundoClaro;
        // The web view backgrounds get the same color as the theme so they do not show a different
        // color before their pages paint.
        wvwPreview.DefaultBackgroundColor = corFundo;
        wvwEditor.DefaultBackgroundColor = corFundo;

        // Sent without awaiting; ExecutarNoEditorAsync runs the editor script's definirTema with
        // the new flag.
        Disparar(this.ExecutarNoEditorAsync("definirTema(" + Js(escuro) + ")"));
    }

    /// <summary>
    /// Two flags reported together, whether the editor text is modified and whether it is empty.
    /// </summary>
    private sealed record EstadoEditor(bool Modificado, bool Vazio);

    // Uma entrada por arquivo aberto.
    private sealed record EntradaHistorico(string? Caminho, string? Texto = null);

    /// <summary>
    /// Editor text paired with an integer version number.
    /// </summary>
    private sealed record ConteudoEditor(string Texto, int Versao);
}
