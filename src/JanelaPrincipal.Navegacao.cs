/*
 * Drives the main window's navigation between notes. Files opened from the tree, links, drops and
 * pasted text are rendered in a preview WebView2 and loaded into an editor WebView2.
 * ExibirArquivoAsync reads the file, sets it as current, renders it, loads the editor and only
 * then records history, while back/forward replays entries without recording them again. A
 * FileSystemWatcher on the current file restarts a UI-thread timer, so a burst of changes becomes
 * one check against _textoOriginal. Preview images are served from disk through an intercepted
 * host, and most actions first await ConfirmarDescarteAsync and stop when it returns false.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.Web.WebView2.Core;
using Windows.Storage.Streams;

namespace MarkdownEditor;

/// <summary>Visualiza a árvore de um diretório, renderizando a previa dos arquivos Markdown encontrados.</summary>
public sealed partial class JanelaPrincipal : Window
{
    /// <summary>
    /// Pushes onto the end of a history stack and trims from the front, so the oldest entries go
    /// first; with a limit of 3 and A, B, C stored, pushing D leaves B, C, D.
    /// </summary>
    private static void Empilhar(LinkedList<EntradaHistorico> pilha, EntradaHistorico entrada)
    {
        pilha.AddLast(entrada);
        while (pilha.Count > LimiteHistorico)
        {
            pilha.RemoveFirst();
        }
    }

    /// <summary>
    /// Last is the entry each button would show next, because Empilhar always appends at the end;
    /// the tooltip names it, or falls back to a generic hint when the stack is empty.
    /// </summary>
    private void AtualizarBotoesNavegacao()
    {
        abbVoltar.IsEnabled = _historicoVoltar.Count > 0;
        ToolTipService.SetToolTip(abbVoltar, _historicoVoltar.Last is { } voltar ? Textos.Formatar("VoltarParaDica", ObterNomeEntrada(voltar.Value)) : Textos.Obter("VoltarDica"));
        abbAvancar.IsEnabled = _historicoAvancar.Count > 0;
        ToolTipService.SetToolTip(abbAvancar, _historicoAvancar.Last is { } avancar ? Textos.Formatar("AvancarParaDica", ObterNomeEntrada(avancar.Value)) : Textos.Obter("AvancarDica"));
    }

    /// <summary>
    /// An entry with no path holds pasted text, so it gets the localized pasted-text name instead
    /// of a file name.
    /// </summary>
    private static string ObterNomeEntrada(EntradaHistorico entrada)
    {
        return entrada.Caminho is null ? Textos.Obter("NomeTextoColado") : Path.GetFileName(entrada.Caminho);
    }

    private void abbVoltar_Click(object sender, RoutedEventArgs e)
    {
        Voltar();
    }

    private void abbAvancar_Click(object sender, RoutedEventArgs e)
    {
        Avancar();
    }

    /// <summary>
    /// Back pops from the back stack and pushes the entry being left onto the forward stack;
    /// Avancar is the mirror image.
    /// </summary>
    private void Voltar()
    {
        Disparar(NavegarHistoricoAsync(_historicoVoltar, _historicoAvancar));
    }

    private void Avancar()
    {
        Disparar(NavegarHistoricoAsync(_historicoAvancar, _historicoVoltar));
    }

    /// <summary>
    /// Moves one step through history from origem, pushing the entry being left onto destino.
    /// _navegandoHistorico rejects a second call while this one is awaiting the discard dialog or
    /// the file read.
    /// </summary>
    private async Task NavegarHistoricoAsync(LinkedList<EntradaHistorico> origem, LinkedList<EntradaHistorico> destino)
    {
        if (_navegandoHistorico || !_previewPronto || origem.Last is null)
        {
            return;
        }

        _navegandoHistorico = true;
        try
        {
            if (!await ConfirmarDescarteAsync())
            {
                return;
            }

            // Checked again because the dialog above is awaited and the stacks can change while it
            // is open.
            if (origem.Last is null)
            {
                return;
            }

            // The entry is removed before it is shown, and _entradaAtual moves onto destino only
            // if showing succeeds; after a failure the current entry stays as it was.
            EntradaHistorico entrada = origem.Last.Value;
            origem.RemoveLast();
            if (await ExibirEntradaAsync(entrada))
            {
                if (_entradaAtual is not null)
                {
                    Empilhar(destino, _entradaAtual);
                }

                _entradaAtual = entrada;
            }
        }
        finally
        {
            _navegandoHistorico = false;
            AtualizarBotoesNavegacao();
        }
    }

    /// <summary>
    /// File entries are read from disk again, with registrarHistorico false so that replaying
    /// history does not push a new entry. Pasted-text entries are rendered from their stored text,
    /// with no current file.
    /// </summary>
    private async Task<bool> ExibirEntradaAsync(EntradaHistorico entrada)
    {
        if (entrada.Caminho is { } caminho)
        {
            // A file outside the loaded tree can still be shown, but the old tree selection is
            // cleared so it does not point at a different file.
            if (!SelecionarNaArvore(caminho))
            {
                LimparSelecaoArvore();
            }

            return await ExibirArquivoAsync(caminho, false);
        }

        LimparSelecaoArvore();
        DefinirArquivoAtual(null);
        await RenderizarAsync(entrada.Texto ?? string.Empty, Textos.Obter("NomeTextoColado"));
        await CarregarNoEditorAsync(entrada.Texto ?? string.Empty, null, null);
        return true;
    }

    /// <summary>
    /// An empty Tag means "follow Windows" and is stored as null. The choice is saved to settings
    /// first, then the text tables and WinUI are switched, and only then are the labels rewritten
    /// with the new texts.
    /// </summary>
    private void rmiIdioma_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not RadioMenuFlyoutItem { Tag: string tag })
        {
            return;
        }

        _idiomaEscolhido = string.IsNullOrEmpty(tag) ? null : tag;
        Configuracoes configuracoes = Configuracoes.Carregar();
        configuracoes.Idioma = _idiomaEscolhido;
        configuracoes.Salvar();

        Textos.DefinirIdioma(_idiomaEscolhido ?? Textos.IdiomaDoWindows());
        App.DefinirIdiomaDoWinUI(Textos.IdiomaAtual);
        AplicarIdioma();
    }

    /// <summary>
    /// Rewrites every translated label and tooltip, then refreshes the parts built from texts
    /// elsewhere: root names, navigation tooltips, the save button and the language of both web
    /// pages.
    /// </summary>
    private void AplicarIdioma()
    {
        abbVoltar.Label = Textos.Obter("Voltar");
        abbAvancar.Label = Textos.Obter("Avancar");
        sgiVisualizar.Content = Textos.Obter("Visualizar");
        ToolTipService.SetToolTip(sgiVisualizar, Textos.Obter("VisualizarDica"));
        sgiEditar.Content = Textos.Obter("Editar");
        ToolTipService.SetToolTip(sgiEditar, Textos.Obter("EditarDica"));
        abbSalvar.Label = Textos.Obter("Salvar");
        abbDesfazer.Label = Textos.Obter("Desfazer");
        ToolTipService.SetToolTip(abbDesfazer, Textos.Obter("DesfazerDica"));
        abbIdioma.Label = Textos.Obter("Idioma");
        ToolTipService.SetToolTip(abbIdioma, Textos.Obter("IdiomaDica"));
        rmiIdiomaWindows.Text = Textos.Obter("IdiomaWindows");
        MarcarIdiomaEscolhido();
        abbSobre.Label = Textos.Obter("Sobre");
        ToolTipService.SetToolTip(abbSobre, Textos.Obter("SobreDica"));
        AtualizarNomesRaizes();
        AtualizarBotoesNavegacao();
        AtualizarBotaoSalvar();
        Disparar(AplicarIdiomaNasPaginasAsync());
    }

    /// <summary>
    /// Only these three codes tick a language item, and null ticks the Windows item; any other
    /// stored code leaves every item unticked.
    /// </summary>
    private void MarcarIdiomaEscolhido()
    {
        rmiIdiomaWindows.IsChecked = _idiomaEscolhido is null;
        rmiPortugues.IsChecked = _idiomaEscolhido == "pt-BR";
        rmiIngles.IsChecked = _idiomaEscolhido == "en-US";
        rmiEspanhol.IsChecked = _idiomaEscolhido == "es-ES";
    }

    /// <summary>
    /// Only roots whose ChaveNome is set take a translated name; other roots keep the name they
    /// have.
    /// </summary>
    private void AtualizarNomesRaizes()
    {
        foreach (TreeViewNode raiz in trvPastas.RootNodes)
        {
            if (raiz.Content is ItemArvore item && item.ChaveNome is { } chave)
            {
                item.Nome = Textos.Obter(chave);
            }
        }
    }

    /// <summary>
    /// The editor page only has its lang attribute updated; the preview goes through
    /// AplicarIdiomaNaPreviaAsync, which may do nothing.
    /// </summary>
    private async Task AplicarIdiomaNasPaginasAsync()
    {
        await AplicarIdiomaNaPreviaAsync();
        await ExecutarNoEditorAsync($"document.documentElement.lang = {Js(Textos.IdiomaAtual)};");
    }

    /// <summary>
    /// Runs only while the preview shows neither a file nor pasted text; when content is shown,
    /// RenderizarAsync applies the language again on its next render. The values go through
    /// JsonSerializer so they reach the script as quoted string literals, and script failures are
    /// ignored.
    /// </summary>
    private async Task AplicarIdiomaNaPreviaAsync()
    {
        if (!_previewPronto || _arquivoAtual is not null || _entradaAtual is { Texto: not null })
        {
            return;
        }

        try
        {
            await AplicarIdiomaPreviewAsync();
        }
        catch (Exception excecao) when (excecao is InvalidOperationException or COMException)
        {
        }
    }

    /// <summary>
    /// Replaces the watcher for the current file. The pending timer and the retry count are reset,
    /// and the old watcher is disposed before a new one is made. A null path, or one with no folder
    /// part, leaves no watcher at all.
    /// </summary>
    private void MonitorarArquivo(string? caminho)
    {
        _temporizadorRecarga.Stop();
        _tentativasRecarga = 0;
        if (_monitorArquivo is not null)
        {
            _monitorArquivo.EnableRaisingEvents = false;
            _monitorArquivo.Dispose();
            _monitorArquivo = null;
        }

        string? pasta = caminho is null ? null : Path.GetDirectoryName(caminho);
        if (string.IsNullOrEmpty(pasta))
        {
            return;
        }

        FileSystemWatcher? monitor = null;
        try
        {
            // The filter is the bare file name, so only that file in its folder raises events,
            // including a rename onto it or away from it.
            monitor = new FileSystemWatcher(pasta, Path.GetFileName(caminho))
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
            };
            monitor.Changed += MonitorArquivo_Evento;
            monitor.Created += MonitorArquivo_Evento;
            monitor.Deleted += MonitorArquivo_Evento;
            monitor.Renamed += MonitorArquivo_Evento;
            monitor.Error += MonitorArquivo_Evento;
            monitor.EnableRaisingEvents = true;
            _monitorArquivo = monitor;
        }
        catch (Exception excecao) when (excecao is ArgumentException or IOException or UnauthorizedAccessException or PlatformNotSupportedException)
        {
            monitor?.Dispose();
        }
    }

    /// <summary>
    /// Watcher events arrive off the UI thread, so the work is queued to _filaInterface. The
    /// ReferenceEquals check drops events from a watcher that MonitorarArquivo has already
    /// replaced. Error events take the same path and cause an ordinary check.
    /// </summary>
    private void MonitorArquivo_Evento(object sender, EventArgs e)
    {
        _filaInterface.TryEnqueue(() =>
        {
            if (ReferenceEquals(sender, _monitorArquivo))
            {
                AgendarVerificacao();
            }
        });
    }

    /// <summary>
    /// Stopping before starting restarts the countdown, so a burst of change events produces a
    /// single tick after the last one.
    /// </summary>
    private void AgendarVerificacao()
    {
        _temporizadorRecarga.Stop();
        _temporizadorRecarga.Start();
    }

    /// <summary>
    /// The timer is stopped first so each scheduling gives one tick. A tick that lands while a
    /// check is still running is postponed, not run alongside it.
    /// </summary>
    private async void temporizadorRecarga_Tick(DispatcherQueueTimer sender, object args)
    {
        _temporizadorRecarga.Stop();
        if (_arquivoAtual is null || _monitorArquivo is null || !_previewPronto)
        {
            return;
        }

        if (_verificandoArquivo)
        {
            AgendarVerificacao();
            return;
        }

        // The path is captured before any await because _arquivoAtual can change while the file is
        // being read.
        string caminho = _arquivoAtual;
        _verificandoArquivo = true;
        try
        {
            if (File.Exists(caminho))
            {
                await RecarregarArquivoAsync(caminho);
                return;
            }

            await TratarArquivoExcluidoAsync(caminho);
        }
        finally
        {
            _verificandoArquivo = false;
        }
    }

    /// <summary>
    /// Reads the file from disk and decides whether the open document must follow it. A read that
    /// fails, for example while another program still holds the file, is retried through the timer:
    /// failures 1 to 5 reschedule and the sixth stops trying. Any successful read resets the count.
    /// </summary>
    private async Task RecarregarArquivoAsync(string caminho)
    {
        string texto;
        Encoding codificacao;
        try
        {
            (texto, codificacao) = await LerArquivoAsync(caminho);
        }
        catch (Exception excecao) when (excecao is IOException or UnauthorizedAccessException)
        {
            if (++_tentativasRecarga <= MaximoTentativasRecarga)
            {
                AgendarVerificacao();
            }

            return;
        }

        _tentativasRecarga = 0;
        // Nothing is done if the user has moved to another file meanwhile, or if the disk text
        // equals the last loaded or saved text, as after the app's own save.
        if (!string.Equals(caminho, _arquivoAtual, StringComparison.OrdinalIgnoreCase) || string.Equals(texto, _textoOriginal, StringComparison.Ordinal))
        {
            return;
        }

        // With unsaved edits the user is asked first. The path is checked again after the dialog
        // because another file may have been opened while it was shown.
        if (_editorModificado)
        {
            bool alterarConteudoAtual = await PerguntarSimNaoAsync(Textos.Formatar("ArquivoAlteradoFora", Path.GetFileName(caminho)));
            if (!string.Equals(caminho, _arquivoAtual, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // Declining keeps the edits but takes the disk text and encoding as the new baseline,
            // so the same outside change does not prompt again.
            if (!alterarConteudoAtual)
            {
                _textoOriginal = texto;
                _codificacaoAtual = codificacao;
                return;
            }
        }

        await RecarregarNoEditorAsync(texto, codificacao);
        await RenderizarPreservandoRolagemAsync(texto, Path.GetFileName(caminho));
    }

    /// <summary>
    /// Any exception from the version query is treated the same as no runtime installed.
    /// </summary>
    private static bool WebView2Instalado()
    {
        try
        {
            return !string.IsNullOrEmpty(CoreWebView2Environment.GetAvailableBrowserVersionString());
        }
        catch (Exception)
        {
            return false;
        }
    }

    private static string PastaWwwroot()
    {
        return Path.Combine(AppContext.BaseDirectory, "wwwroot");
    }

    private static void ConfigurarSeguranca(CoreWebView2Settings configuracoes)
    {
        configuracoes.AreHostObjectsAllowed = false;
        configuracoes.IsStatusBarEnabled = false;
        configuracoes.AreDevToolsEnabled = false;
    }

    /// <summary>
    /// Cancels any navigation whose address does not start with the page's own address (compared
    /// case-insensitively), so link clicks cannot leave the page. Links reach the app as web
    /// messages instead.
    /// </summary>
    private static void PermitirSomente(CoreWebView2NavigationStartingEventArgs e, string pagina)
    {
        if (!e.Uri.StartsWith(pagina, StringComparison.OrdinalIgnoreCase))
        {
            e.Cancel = true;
        }
    }

    /// <summary>
    /// A failed load leaves _previewPronto false, so rendering calls keep returning early. A file
    /// dropped before the page was ready is shown here, and the pending field is cleared first so
    /// it is shown only once.
    /// </summary>
    private async void CoreWebView2_NavigationCompleted(CoreWebView2 sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        if (!e.IsSuccess)
        {
            return;
        }

        _previewPronto = true;
        await AplicarIdiomaNaPreviaAsync();
        if (_arquivoPendente is not null)
        {
            string pendente = _arquivoPendente;
            _arquivoPendente = null;
            await ExibirArquivoAsync(pendente);
        }
    }

    /// <summary>
    /// Only messages from the preview page are handled. Messages carrying data, such as links,
    /// pasted text or the theme, are matched by prefix; the others must match exactly. A dropped
    /// file arrives as a CoreWebView2File in AdditionalObjects, and only the first one is used.
    /// </summary>
    private void CoreWebView2_WebMessageReceived(CoreWebView2 sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        if (!e.Source.StartsWith(PaginaPreview, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        string? mensagem = LerMensagem(e);
        if (mensagem is not null && mensagem.StartsWith(PrefixoMensagemLink, StringComparison.Ordinal))
        {
            Disparar(AbrirLinkAsync(mensagem[PrefixoMensagemLink.Length..]));
        }
        else if (mensagem is not null && mensagem.StartsWith(PrefixoMensagemTextoColado, StringComparison.Ordinal))
        {
            Disparar(RegistrarTextoColadoAsync(mensagem[PrefixoMensagemTextoColado.Length..]));
        }
        else if (mensagem is not null && mensagem.StartsWith(PrefixoMensagemTema, StringComparison.Ordinal))
        {
            AplicarTema(mensagem[PrefixoMensagemTema.Length..] == TemaEscuro);
        }
        else if (mensagem == MensagemNavegarVoltar)
        {
            Voltar();
        }
        else if (mensagem == MensagemNavegarAvancar)
        {
            Avancar();
        }
        else if (mensagem == MensagemNovo)
        {
            Disparar(TratarNovoAsync());
        }
        else if (mensagem == MensagemArquivoSolto)
        {
            string? caminho = e.AdditionalObjects.Count > 0 && e.AdditionalObjects[0] is CoreWebView2File arquivo ? arquivo.Path : null;
            if (!string.IsNullOrEmpty(caminho))
            {
                Disparar(PosicionarArquivoSoltoAsync(caminho));
            }
        }
    }

    /// <summary>
    /// Requests that do not map to a file path, or whose extension is not in TiposImagem, get 404
    /// straight away. Otherwise a deferral keeps the request open across the async read, and it is
    /// completed in finally so a response is always delivered.
    /// </summary>
    private async void CoreWebView2_WebResourceRequested(CoreWebView2 sender, CoreWebView2WebResourceRequestedEventArgs e)
    {
        CoreWebView2Environment ambiente = sender.Environment;
        string? caminho = CaminhoDaImagem(e.Request.Uri);
        if (caminho is null || !TiposImagem.TryGetValue(Path.GetExtension(caminho), out string? tipo))
        {
            e.Response = ambiente.CreateWebResourceResponse(null, 404, "Not Found", string.Empty);
            return;
        }

        Windows.Foundation.Deferral adiamento = e.GetDeferral();
        try
        {
            byte[] conteudo = await File.ReadAllBytesAsync(caminho);
            // The whole file is read into memory. no-cache makes the page ask again on the next
            // render, so an edited image shows its new content.
            e.Response = ambiente.CreateWebResourceResponse(new MemoryStream(conteudo).AsRandomAccessStream(), 200, "OK", $"Content-Type: {tipo}\r\nCache-Control: no-cache");
        }
        catch (Exception excecao) when (excecao is IOException or UnauthorizedAccessException)
        {
            e.Response = ambiente.CreateWebResourceResponse(null, 404, "Not Found", string.Empty);
        }
        finally
        {
            adiamento.Complete();
        }
    }

    /// <summary>
    /// Turns an address on HostImagens into a local path, accepting only drive-rooted paths. For
    /// example, the path /C:/notas/a%20b.png becomes C:\notas\a b.png. The check rejects paths
    /// without a drive letter, colon and separator at the start, and paths with a colon anywhere
    /// after index 1.
    /// </summary>
    private static string? CaminhoDaImagem(string endereco)
    {
        if (!Uri.TryCreate(endereco, UriKind.Absolute, out Uri? uri)
            || !string.Equals(uri.Host, HostImagens, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        string relativo = Uri.UnescapeDataString(uri.AbsolutePath.TrimStart('/'))
            .Replace('/', Path.DirectorySeparatorChar);
        if (relativo.Length < 3 || !char.IsAsciiLetter(relativo[0]) || relativo[1] != ':'
            || relativo[2] != Path.DirectorySeparatorChar || relativo.IndexOf(':', 2) >= 0)
        {
            return null;
        }

        try
        {
            return Path.GetFullPath(relativo);
        }
        catch (Exception excecao) when (excecao is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return null;
        }
    }

    /// <summary>
    /// Builds the base address for relative images from the current file's folder, escaping each
    /// segment. For C:\notas\sub this gives RaizImagens followed by C%3A/notas/sub/, which
    /// CaminhoDaImagem unescapes back into C:\notas\sub. With no current file the result is null.
    /// </summary>
    private string? BaseImagens()
    {
        string? pasta = _arquivoAtual is null ? null : Path.GetDirectoryName(_arquivoAtual);
        if (string.IsNullOrEmpty(pasta))
        {
            return null;
        }

        IEnumerable<string> partes = pasta.Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries).Select(Uri.EscapeDataString);
        return RaizImagens + string.Join('/', partes) + "/";
    }

    /// <summary>
    /// A null base is serialized as the JavaScript literal null.
    /// </summary>
    private string ScriptAjustarImagens()
    {
        return $"ajustarImagens({JsonSerializer.Serialize(BaseImagens())});";
    }

    /// <summary>
    /// Messages that are not strings make TryGetWebMessageAsString throw ArgumentException; they
    /// become null here and match no branch.
    /// </summary>
    private static string? LerMensagem(CoreWebView2WebMessageReceivedEventArgs e)
    {
        try
        {
            return e.TryGetWebMessageAsString();
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// If the user keeps the current edits, the preview is drawn again from the editor's content.
    /// Otherwise the pasted text replaces the document with no file behind it and becomes a history
    /// entry holding the text.
    /// </summary>
    private async Task RegistrarTextoColadoAsync(string texto)
    {
        if (!await ConfirmarDescarteAsync())
        {
            await RestaurarPreviaAsync();
            return;
        }

        LimparSelecaoArvore();
        DefinirArquivoAtual(null);
        await CarregarNoEditorAsync(texto, null, null);
        RegistrarNoHistorico(new EntradaHistorico(null, texto));
    }

    /// <summary>
    /// Starts an empty document with no file. Unlike pasted text, it adds no history entry.
    /// </summary>
    private async Task TratarNovoAsync()
    {
        if (!await ConfirmarDescarteAsync())
        {
            await RestaurarPreviaAsync();
            return;
        }

        LimparSelecaoArvore();
        DefinirArquivoAtual(null);
        await CarregarNoEditorAsync(string.Empty, null, null);
    }

    /// <summary>
    /// Renders whatever the editor currently holds, under the current content name, so the preview
    /// matches the editor again.
    /// </summary>
    private async Task RestaurarPreviaAsync()
    {
        if (!_previewPronto)
        {
            return;
        }

        (string texto, _) = await ObterConteudoEditorAsync();
        await RenderizarAsync(texto, NomeConteudoAtual());
        _previaDesatualizada = false;
    }

    /// <summary>
    /// Absolute non-file links are passed to the shell only for http, https and mailto; any other
    /// scheme is ignored. UNC file links get a warning. Relative links are resolved against the
    /// current file's folder.
    /// </summary>
    private async Task AbrirLinkAsync(string href)
    {
        string caminho;
        if (Uri.TryCreate(href, UriKind.Absolute, out Uri? uri))
        {
            if (!uri.IsFile)
            {
                if (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeMailto)
                {
                    await AbrirComShellAsync(uri.AbsoluteUri);
                }

                return;
            }

            if (uri.IsUnc)
            {
                await AvisarAsync(Textos.Formatar("LinkRede", href));
                return;
            }

            caminho = uri.LocalPath;
        }
        else
        {
            if (_arquivoAtual is null)
            {
                await AvisarAsync(Textos.Obter("LinkRelativoSemArquivo"));
                return;
            }

            // Query and fragment are cut off first, so notas/a%20b.md#parte resolves to notas\a
            // b.md. A bare #parte becomes empty and is ignored.
            string destino = href;
            int limite = destino.IndexOfAny(['#', '?']);
            if (limite >= 0)
            {
                destino = destino[..limite];
            }

            if (destino.Length == 0)
            {
                return;
            }

            destino = Uri.UnescapeDataString(destino).Replace('/', Path.DirectorySeparatorChar);
            try
            {
                caminho = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(_arquivoAtual)!, destino));
            }
            catch (Exception excecao) when (excecao is ArgumentException or NotSupportedException or PathTooLongException)
            {
                await AvisarAsync(Textos.Formatar("LinkInvalido", href));
                return;
            }
        }

        // Folders open in the shell, missing targets get a warning, and existing files with
        // unsupported extensions are selected in Explorer. Only supported files replace the open
        // document, after the discard check, and this records them in history.
        if (Directory.Exists(caminho))
        {
            await AbrirComShellAsync(caminho);
        }
        else if (!File.Exists(caminho))
        {
            await AvisarAsync(Textos.Formatar("ArquivoNaoEncontrado", caminho));
        }
        else if (!ExtensoesSuportadas.Contains(Path.GetExtension(caminho)))
        {
            await AbrirNoExplorerAsync($"/select,\"{caminho}\"", caminho);
        }
        else
        {
            if (!await ConfirmarDescarteAsync())
            {
                return;
            }

            if (!SelecionarNaArvore(caminho))
            {
                LimparSelecaoArvore();
            }

            await ExibirArquivoAsync(caminho);
        }
    }

    /// <summary>
    /// UseShellExecute opens the target with its default handler. Any failure is reported to the
    /// user, not thrown.
    /// </summary>
    private async Task AbrirComShellAsync(string destino)
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(destino) { UseShellExecute = true });
        }
        catch (Exception excecao)
        {
            await AvisarAsync(Textos.Formatar("ErroAbrir", destino, excecao.Message));
        }
    }

    /// <summary>
    /// The path is quoted inside /select, so a path with spaces stays one argument.
    /// </summary>
    private async Task AbrirNoExplorerAsync(string argumentos, string caminho)
    {
        try
        {
            System.Diagnostics.Process.Start("explorer.exe", argumentos);
        }
        catch (Exception excecao)
        {
            await AvisarAsync(Textos.Formatar("ErroAbrir", caminho, excecao.Message));
        }
    }

    /// <summary>
    /// Appends a separator and three items after the page's default menu items. The labels depend
    /// on whether the selected tree item is a file, and no selection is treated as a file.
    /// </summary>
    private void CoreWebView2_ContextMenuRequested(CoreWebView2 sender, CoreWebView2ContextMenuRequestedEventArgs e)
    {
        CoreWebView2Environment ambiente = sender.Environment;
        ItemArvore? item = trvPastas.SelectedNode?.Content as ItemArvore;
        (string textoAbrir, string textoCopiarCaminho, string textoCopiarNome) = TextosMenu(item?.EhArquivo ?? true);

        e.MenuItems.Add(ambiente.CreateContextMenuItem(string.Empty, null, CoreWebView2ContextMenuItemKind.Separator));
        e.MenuItems.Add(CriarItemMenuContexto(ambiente, item, textoAbrir, AbrirLocalAsync));
        e.MenuItems.Add(CriarItemMenuContexto(ambiente, item, textoCopiarCaminho, CopiarCaminhoAsync));
        e.MenuItems.Add(CriarItemMenuContexto(ambiente, item, textoCopiarNome, CopiarNomeAsync));
    }

    /// <summary>
    /// Registering with handledEventsToo set to true lets grdRaiz see drags and drops over child
    /// controls even when those controls mark the event handled.
    /// </summary>
    private void ConfigurarArrastarSoltar()
    {
        grdRaiz.AllowDrop = true;
        grdRaiz.AddHandler(UIElement.DragOverEvent, new DragEventHandler(grdRaiz_DragOver), true);
        grdRaiz.AddHandler(UIElement.DropEvent, new DragEventHandler(grdRaiz_Drop), true);
    }

    /// <summary>
    /// Only storage items are accepted, and always as Copy, so other drag data shows the no-drop
    /// state.
    /// </summary>
    private void grdRaiz_DragOver(object sender, DragEventArgs e)
    {
        if (!e.DataView.Contains(Windows.ApplicationModel.DataTransfer.StandardDataFormats.StorageItems))
        {
            return;
        }

        e.AcceptedOperation = Windows.ApplicationModel.DataTransfer.DataPackageOperation.Copy;
        if (e.DragUIOverride is not null)
        {
            e.DragUIOverride.Caption = Textos.Obter("ArrastarAbrir");
        }
    }

    /// <summary>
    /// The deferral keeps the drop open while the items are fetched. Only the first item is used: a
    /// folder opens in the shell, a file goes to AbrirArquivoArrastadoAsync, and anything else is
    /// ignored.
    /// </summary>
    private async void grdRaiz_Drop(object sender, DragEventArgs e)
    {
        DragOperationDeferral adiamento = e.GetDeferral();
        try
        {
            if (!e.DataView.Contains(Windows.ApplicationModel.DataTransfer.StandardDataFormats.StorageItems))
            {
                return;
            }

            string caminho;
            try
            {
                IReadOnlyList<Windows.Storage.IStorageItem> itens = await e.DataView.GetStorageItemsAsync();
                if (itens.Count == 0 || string.IsNullOrEmpty(itens[0].Path))
                {
                    return;
                }

                caminho = itens[0].Path;
            }
            catch (Exception excecao) when (excecao is IOException or UnauthorizedAccessException or ArgumentException)
            {
                return;
            }

            if (Directory.Exists(caminho))
            {
                await AbrirComShellAsync(caminho);
            }
            else if (File.Exists(caminho))
            {
                await AbrirArquivoArrastadoAsync(caminho);
            }
        }
        finally
        {
            adiamento.Complete();
        }
    }

    /// <summary>
    /// Unlike files dropped onto the preview page, files dropped on the window get a warning when
    /// unsupported, and they open even when they are not in the tree. Before the preview is ready,
    /// the path waits in _arquivoPendente until CoreWebView2_NavigationCompleted shows it.
    /// </summary>
    private async Task AbrirArquivoArrastadoAsync(string caminho)
    {
        if (!ExtensoesSuportadas.Contains(Path.GetExtension(caminho)))
        {
            await AvisarAsync(Textos.Formatar("FormatoNaoSuportado", caminho));
            await RestaurarPreviaAsync();
            return;
        }

        if (!await ConfirmarDescarteAsync())
        {
            await RestaurarPreviaAsync();
            return;
        }

        if (!SelecionarNaArvore(caminho))
        {
            LimparSelecaoArvore();
        }

        if (!_previewPronto)
        {
            _arquivoPendente = caminho;
        }
        else
        {
            await ExibirArquivoAsync(caminho);
        }
    }

    /// <summary>
    /// For files dropped onto the preview page, every check fails silently. The short-circuit order
    /// means the discard dialog appears only after the extension and EhEntradaConfiavel checks
    /// pass, and the tree is selected only after the user confirms.
    /// </summary>
    private async Task PosicionarArquivoSoltoAsync(string caminho)
    {
        if (!ExtensoesSuportadas.Contains(Path.GetExtension(caminho))
            || !EhEntradaConfiavel(caminho)
            || !await ConfirmarDescarteAsync()
            || !SelecionarNaArvore(caminho))
        {
            return;
        }

        if (!_previewPronto)
        {
            _arquivoPendente = caminho;
        }
        else
        {
            await ExibirArquivoAsync(caminho);
        }
    }

    /// <summary>
    /// A file chosen on the preview page is trusted only when its path is fully qualified, local
    /// and names an existing file; a network (UNC) path is not, as AbrirLinkAsync warns for those.
    /// </summary>
    private static bool EhEntradaConfiavel(string caminho)
    {
        return Path.IsPathFullyQualified(caminho)
            && !caminho.StartsWith(@"\\", StringComparison.Ordinal)
            && File.Exists(caminho);
    }

    /// <summary>
    /// The file is read before anything changes, so a read error leaves the current file untouched.
    /// DefinirArquivoAtual must run before rendering because ScriptAjustarImagens takes the image
    /// base from _arquivoAtual. History is recorded only after success, and never when replaying
    /// history.
    /// </summary>
    private async Task<bool> ExibirArquivoAsync(string caminho, bool registrarHistorico = true)
    {
        try
        {
            (string texto, Encoding codificacao) = await LerArquivoAsync(caminho);
            DefinirArquivoAtual(caminho);
            await RenderizarAsync(texto, Path.GetFileName(caminho));
            await CarregarNoEditorAsync(texto, caminho, codificacao);
        }
        catch (Exception excecao)
        {
            await AvisarAsync(Textos.Formatar("ErroAbrirArquivo", caminho, excecao.Message));
            return false;
        }

        if (registrarHistorico)
        {
            RegistrarNoHistorico(new EntradaHistorico(caminho, null));
        }

        return true;
    }

    /// <summary>
    /// Runs three scripts in order: set the language, render the text, then rebase relative images.
    /// _previaDesatualizada is cleared only when all three succeed, and a script failure is shown
    /// to the user.
    /// </summary>
    private async Task RenderizarAsync(string texto, string nome)
    {
        if (!_previewPronto || _navegador is null)
        {
            return;
        }

        try
        {
            await AplicarIdiomaPreviewAsync();
            await _navegador.ExecuteScriptAsync($"renderContent({JsonSerializer.Serialize(texto)}, {JsonSerializer.Serialize(nome)});");
            await _navegador.ExecuteScriptAsync(ScriptAjustarImagens());

            _previaDesatualizada = false;
        }
        catch (Exception excecao) when (excecao is InvalidOperationException or COMException)
        {
            await AvisarAsync(Textos.Formatar("ErroRenderizar", excecao.Message));
        }
    }

    /// <summary>
    /// Sharing Read, Write and Delete lets the file be read while another program still has it open
    /// for writing, or is deleting it. The encoding comes from a byte order mark if one exists,
    /// otherwise from CodificacaoPadrao. CurrentEncoding is read after ReadToEndAsync because
    /// detection happens on the first read.
    /// </summary>
    private static async Task<(string Texto, Encoding Codificacao)> LerArquivoAsync(string caminho)
    {
        await using FileStream fluxo = new(caminho, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete, 4096, FileOptions.SequentialScan | FileOptions.Asynchronous);
        using StreamReader leitor = new(fluxo, CodificacaoPadrao, detectEncodingFromByteOrderMarks: true);
        string texto = await leitor.ReadToEndAsync();
        return (texto, leitor.CurrentEncoding);
    }

    /// <summary>
    /// The dialog is awaited inside an async void handler, so an exception it throws is not caught
    /// here.
    /// </summary>
    private async void abbSobre_Click(object sender, RoutedEventArgs e)
    {
        await MostrarSobreAsync();
    }
}
