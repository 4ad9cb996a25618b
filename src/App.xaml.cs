/*
 * Startup sets per-user WebView2 storage and the saved or system language before the XAML loads.
 * It then opens the main window with the first command-line argument that names an existing file.
 * Unexpected XAML errors are logged, and are shown in that window once it exists.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.Windows.Globalization;

namespace MarkdownEditor;

public partial class App : Application
{
    private JanelaPrincipal? _janela;

    public App()
    {
        // Set before any window is created, so every WebView2 the process starts uses this folder
        // under PastaDados.
        Environment.SetEnvironmentVariable(
            "WEBVIEW2_USER_DATA_FOLDER",
            Path.Combine(Configuracoes.PastaDados, "WebView2"));

        Textos.DefinirIdioma(Configuracoes.Carregar().Idioma ?? Textos.IdiomaDoWindows());
        DefinirIdiomaDoWinUI(Textos.IdiomaAtual);

        InitializeComponent();

        UnhandledException += App_UnhandledException;
        AppDomain.CurrentDomain.UnhandledException +=
            (_, e) => Trace.TraceError($"Erro não tratado: {e.ExceptionObject}");
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        // Skip(1) drops the executable path; with no existing file among the arguments, arquivo is
        // null.
        string? arquivo = Environment.GetCommandLineArgs().Skip(1).FirstOrDefault(File.Exists);
        _janela = new JanelaPrincipal(arquivo is null ? null : Path.GetFullPath(arquivo));
        _janela.Activate();
    }

    public static void DefinirIdiomaDoWinUI(string idioma)
    {
        try { ApplicationLanguages.PrimaryLanguageOverride = idioma; }
        catch (Exception e) { Trace.TraceError(e.ToString()); }
    }

    private void App_UnhandledException(object sender, Microsoft.UI.Xaml.UnhandledExceptionEventArgs e)
    {
        Trace.TraceError(e.Exception.ToString());
        // Before the window exists, the error is only logged and is not marked handled.
        if (_janela is null)
            return;
        e.Handled = true;
        _janela.MostrarErroInesperado(e.Exception);
    }
}
