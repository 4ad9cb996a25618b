/*
 * Sets up the window's two WebView2 views and shows its modal dialogs one at a time.
 * IniciarWebViewsAsync checks for the runtime and creates both cores in parallel. It then
 * configures only the preview core (security, a virtual host folder, startup scripts, an image
 * request filter and event handlers), navigates it, and passes the editor core to
 * InicializarEditor last. ContentDialogAsync and MostrarSobreAsync share the _filaDialogos gate,
 * waiting on it before ShowAsync and releasing it in finally. On every failure path _editorPronto
 * is completed with false.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Web.WebView2.Core;
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics;
using Windows.UI.Popups;
using Windows.UI.Text;
using WinRT.Interop;

namespace MarkdownEditor;

public sealed partial class JanelaPrincipal : Window
{
    private async Task IniciarWebViewsAsync()
    {
        try
        {
            // Without the runtime, no core is created. The method offers the download through the
            // shell only when the user answers yes, then returns in either case.
            if (!WebView2Instalado())
            {
                // This is set before the question dialog is awaited, so anything waiting on editor
                // readiness gets false while the user is still deciding.
                _editorPronto.TrySetResult(false);
                if (await PerguntarSimNaoAsync(Textos.Obter("WebView2Ausente")))
                    await AbrirComShellAsync(UrlDownloadWebView2);
                return;
            }

            // O editor Monaco e a prévia usam o mesmo runtime WebView2, mas instâncias separadas.
            await Task.WhenAll(
                wvwPreview.EnsureCoreWebView2Async().AsTask(),
                wvwEditor.EnsureCoreWebView2Async().AsTask());

            // Everything from here to Navigate applies to the preview core only. The editor core,
            // already created by WhenAll above, is configured elsewhere.
            CoreWebView2 webView = wvwPreview.CoreWebView2;
            _navegador = webView;
            ConfigurarSeguranca(webView.Settings);
            webView.SetVirtualHostNameToFolderMapping(
                HostPreview,
                PastaWwwroot(),
                CoreWebView2HostResourceAccessKind.Allow);

            // These are registered before the first Navigate so that all three scripts are present
            // in the preview's very first document, not only in later ones.
            await webView.AddScriptToExecuteOnDocumentCreatedAsync(ScriptMonitorarEventos);
            await webView.AddScriptToExecuteOnDocumentCreatedAsync(ScriptIdiomaPrevia);
            await webView.AddScriptToExecuteOnDocumentCreatedAsync(ScriptImagensPrevia);
            // Only requests in the image context for that host reach
            // CoreWebView2_WebResourceRequested. Other resource kinds for the same host are not
            // routed to the handler.
            webView.AddWebResourceRequestedFilter(
                RaizImagens + "*",
                CoreWebView2WebResourceContext.Image);
            webView.WebResourceRequested += CoreWebView2_WebResourceRequested;
            webView.WebMessageReceived += CoreWebView2_WebMessageReceived;
            webView.NavigationCompleted += CoreWebView2_NavigationCompleted;
            // Every navigation start is passed to PermitirSomente together with PaginaPreview.
            webView.NavigationStarting += (_, e) => PermitirSomente(e, PaginaPreview);
            // Setting Handled without supplying a NewWindow means WebView2 opens no popup window
            // at all.
            webView.NewWindowRequested += (_, e) => e.Handled = true;
            webView.ContextMenuRequested += CoreWebView2_ContextMenuRequested;

            // Só depois de os filtros/handlers estarem registrados para este documento.
            webView.Navigate(PaginaPreview);

            // This is called without await, after the preview navigation has been started.
            InicializarEditor(wvwEditor.CoreWebView2);
        }
        catch (Exception ex)
        {
            // TrySetResult does not throw if _editorPronto was already completed, so this works
            // whichever step failed.
            _editorPronto.TrySetResult(false);
            await AvisarAsync(Textos.Formatar("ErroWebView2", ex.Message));
        }
    }

    /// <summary>
    /// Shows a plain message dialog and returns which button was pressed. A null primario or
    /// secundario becomes an empty string, which hides that button. Because fechar is passed as
    /// given, a null hides the close button too.
    /// </summary>
    private async Task<ContentDialogResult> ContentDialogAsync(
        string mensagem,
        string? primario,
        string? secundario,
        string? fechar,
        ContentDialogButton padrao)
    {
        // Dois ShowAsync simultâneos falham no WinUI 3: libera o gate no finally
        // para a janela recomeçar do estado limpo se um diálogo lançar exceção.
        await _filaDialogos.WaitAsync();
        try
        {
            // The theme is copied from grdRaiz so the dialog matches the window's current theme
            // rather than the system default.
            var dialog = new ContentDialog
            {
                XamlRoot = grdRaiz.XamlRoot,
                // Diálogos criados em code-behind não recebem o estilo padrão sozinhos.
                Style = (Style)Application.Current.Resources["DefaultContentDialogStyle"],
                RequestedTheme = grdRaiz.RequestedTheme,
                Title = NomeAplicativo,
                Content = new TextBlock
                {
                    Text = mensagem,
                    TextWrapping = TextWrapping.Wrap,
                    IsTextSelectionEnabled = true
                },
                PrimaryButtonText = primario ?? string.Empty,
                SecondaryButtonText = secundario ?? string.Empty,
                CloseButtonText = fechar,
                DefaultButton = padrao
            };

            // Awaiting inside try keeps the gate held until the user closes the dialog, so a
            // second caller waits on WaitAsync instead of failing in ShowAsync.
            return await dialog.ShowAsync();
        }
        finally
        {
            _filaDialogos.Release();
        }
    }

    /// <summary>
    /// Builds the About dialog and a plain-text copy of the same details. The product name falls
    /// back to NomeAplicativo when the assembly has no product attribute.
    /// </summary>
    private async Task MostrarSobreAsync()
    {
        var assembly = typeof(App).Assembly;
        string nome = assembly.GetCustomAttribute<AssemblyProductAttribute>()?.Product
            ?? NomeAplicativo;
        string? direitos = assembly.GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright;

        (string rotulo, string valor)[] detalhes =
        [
            (Textos.Obter("SobreVersao"), VersaoAplicativo(assembly)),
            (Textos.Obter("SobreArquitetura"), RuntimeInformation.ProcessArchitecture.ToString()),
            (".NET", RuntimeInformation.FrameworkDescription),
            ("Windows App SDK", VersaoWindowsAppSdk()),
            ("WebView2 Runtime", VersaoWebView2()),
            (Textos.Obter("SobreEditorMonaco"), VersaoMonaco),
            ("Windows", Environment.OSVersion.Version.ToString()),
            (Textos.Obter("SobreInstaladoEm"), Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory))
        ];

        var painel = new StackPanel { Spacing = 16 };
        var cabecalho = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12,
            Children =
            {
                new Microsoft.UI.Xaml.Controls.Image
                {
                    Width = 48,
                    Height = 48,
                    VerticalAlignment = VerticalAlignment.Center,
                    Source = new BitmapImage(new Uri("ms-appx:///Assets/Markdown.ico"))
                },
                new TextBlock
                {
                    Text = nome,
                    VerticalAlignment = VerticalAlignment.Center,
                    Style = (Style)Application.Current.Resources["SubtitleTextBlockStyle"]
                }
            }
        };
        painel.Children.Add(cabecalho);
        painel.Children.Add(new TextBlock
        {
            Text = Textos.Obter("DescricaoSobre"),
            TextWrapping = TextWrapping.Wrap,
            IsTextSelectionEnabled = true
        });
        painel.Children.Add(new TextBlock
        {
            Text = Textos.Obter("FraseSobre"),
            TextWrapping = TextWrapping.Wrap,
            FontStyle = FontStyle.Italic,
            IsTextSelectionEnabled = true
        });

        // The grid has an auto-width label column and a star-width value column, with one auto row
        // per detail. With the eight details, rows 0 to 7 hold the details and row 8, at index
        // detalhes.Length, holds the sources link.
        var grade = new Grid
        {
            ColumnSpacing = 16,
            RowSpacing = 4
        };
        grade.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grade.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        for (int i = 0; i < detalhes.Length; i++)
        {
            grade.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var rotulo = CriarTextoSecundario();
            rotulo.Text = detalhes[i].rotulo;
            Grid.SetRow(rotulo, i);
            grade.Children.Add(rotulo);

            var valor = new TextBlock
            {
                Text = detalhes[i].valor,
                TextWrapping = TextWrapping.Wrap,
                IsTextSelectionEnabled = true
            };
            Grid.SetRow(valor, i);
            Grid.SetColumn(valor, 1);
            grade.Children.Add(valor);
        }
        // This extra row is added after the loop, so its index equals detalhes.Length.
        grade.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var rotuloFontes = CriarTextoSecundario();
        rotuloFontes.Text = Textos.Obter("SobreFontes");
        rotuloFontes.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetRow(rotuloFontes, detalhes.Length);
        grade.Children.Add(rotuloFontes);

        var linkFontes = new HyperlinkButton
        {
            Content = UrlFontes,
            NavigateUri = new Uri(UrlFontes),
            Padding = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Center
        };
        ToolTipService.SetToolTip(linkFontes, UrlFontes);
        Grid.SetRow(linkFontes, detalhes.Length);
        Grid.SetColumn(linkFontes, 1);
        grade.Children.Add(linkFontes);
        painel.Children.Add(grade);

        if (!string.IsNullOrEmpty(direitos))
        {
            var copyright = CriarTextoSecundario();
            copyright.Text = direitos;
            copyright.Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"];
            painel.Children.Add(copyright);
        }

        // The clipboard text is built once, before the dialog opens, in the same order as the
        // grid. It has the name first, then one "label: value" line per detail, then the sources
        // line.
        var texto = new StringBuilder();
        texto.AppendLine(nome);
        foreach (var detalhe in detalhes)
            texto.AppendLine($"{detalhe.rotulo}: {detalhe.valor}");
        texto.AppendLine($"{Textos.Obter("SobreFontes")}: {UrlFontes}");

        // Uses the same gate as ContentDialogAsync, so the About dialog waits for any dialog that
        // is already open.
        await _filaDialogos.WaitAsync();
        try
        {
            var dialog = new ContentDialog
            {
                XamlRoot = grdRaiz.XamlRoot,
                Style = (Style)Application.Current.Resources["DefaultContentDialogStyle"],
                RequestedTheme = grdRaiz.RequestedTheme,
                Title = Textos.Obter("Sobre"),
                Content = painel,
                PrimaryButtonText = Textos.Obter("SobreCopiarInformacoes"),
                CloseButtonText = Textos.Obter("Ok"),
                DefaultButton = ContentDialogButton.Close
            };
            // CopiarInformacoesSobre keeps the dialog open after copying, so only the close button
            // dismisses it.
            dialog.PrimaryButtonClick += (d, e) => CopiarInformacoesSobre(d, e, texto);
            await dialog.ShowAsync();
        }
        finally
        {
            _filaDialogos.Release();
        }
    }
}
