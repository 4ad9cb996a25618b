/*
 * Keeps the window's folder tree, embedded editor, preview, save flow and history in step for the
 * Markdown editor window. Tree nodes are found by path: a depth-first search descends only into
 * folders on the way to the target. Folders are refreshed in place, so existing nodes and their
 * expansion survive, and selection events are muted while children move. Every script sent to the
 * WebView2 editor first waits for its ready message, and the editor's JSON replies feed the
 * modified, empty and Save-button state. Saving writes to a temporary file that then replaces the
 * target. The `_salvando` flag blocks overlapping saves, and `_textoOriginal` is the baseline that
 * Undo and discarding return to.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.Web.WebView2.Core;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using WinRT.Interop;

namespace MarkdownEditor;

/// <summary>
/// Janela principal do editor de Markdown.
/// </summary>
public sealed partial class JanelaPrincipal: Window
{
  /// <summary>
  /// Seleciona na árvore o item que corresponde a um caminho, expandindo e popular as pastas
  /// que estiverem pelo caminho.
  /// </summary>
  private bool SelecionarNaArvore(string caminho)
  {
    // The path is normalized first, so for "C:\docs\a.md" the root is "C:\". That root must match
    // a root node's path exactly, ignoring case.
    var caminhoAbsoluto = Path.GetFullPath(caminho);
    var raiz = Path.GetPathRoot(caminhoAbsoluto);

    if (string.IsNullOrEmpty(raiz))
      return false;

    var no = trvPastas.RootNodes.FirstOrDefault(n =>
             n.Content is ItemArvore item
          && string.Equals(item.Caminho, raiz, StringComparison.OrdinalIgnoreCase));

    if (no is null)
      return false;

    // The rest is split into names, e.g. "docs\a.md" gives ["docs", "a.md"], and empty entries
    // from doubled separators are dropped.
    var partes = caminhoAbsoluto[raiz.Length..].Split(
                 Path.DirectorySeparatorChar,
                 StringSplitOptions.RemoveEmptyEntries);

    foreach (var parte in partes)
    {
      // Each level is loaded and expanded before its children are searched, so folders not yet
      // shown are reached; if a name is missing, the method stops with false and the folders
      // expanded so far stay expanded.
      CarregarFilhos(no);
      no.IsExpanded = true;

      var filho = no.Children.FirstOrDefault(n =>
                  n.Content is ItemArvore item
               && string.Equals(Path.GetFileName(item.Caminho), parte, StringComparison.OrdinalIgnoreCase));

      if (filho is null)
        return false;

      no = filho;
    }

    // Reached only when every name matched; for a path that is just the root, `partes` is empty
    // and the root node itself is selected.
    SelecionarNo(no);
    TrazerParaVisao(no);

    return true;
  }

  /// <summary>
  /// Rola a árvore para que o nó fique visível e define o foco nele.
  /// </summary>
  private void TrazerParaVisao(TreeViewNode no)
  {
    // Forces layout so nodes expanded just before have containers before the scroll is attempted.
    trvPastas.UpdateLayout();

    if (DescendenteDoTipo<ListView>(trvPastas) is { } lvw)
    {
      lvw.ScrollIntoView(no);
      lvw.UpdateLayout();
    }

    // If the item still has no container, a low-priority retry runs after pending layout work; if
    // there is still none then, nothing happens.
    if (trvPastas.ContainerFromNode(no) is UIElement item)
      item.StartBringIntoView();
    else
      DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low,
      () =>
      {
        if (trvPastas.ContainerFromNode(no) is TreeViewItem item)
          item.StartBringIntoView();
      });
  }

  /// <summary>
  /// Indica se um nó pertence à árvore de pastas (mesmo sem ser mostrado no momento).
  /// </summary>
  private bool PertenceAArvore(TreeViewNode no)
  {
    var atual = no;

    // Climbs until it reaches a root node or a node with no parent; a node cut off by a refresh
    // ends at a parentless node outside RootNodes, giving false.
    while (atual.Parent is not null && !trvPastas.RootNodes.Contains(atual))
      atual = atual.Parent;

    return trvPastas.RootNodes.Contains(atual);
  }

  /// <summary>
  /// A coleção à qual um nó pertence (de um nível raiz ou de uma pasta).
  /// </summary>
  private IList<TreeViewNode> ColecaoDoNo(TreeViewNode no)
  {
    // Non-root nodes are assumed to have a parent, so this must only be called for nodes still
    // attached to the tree.
    return trvPastas.RootNodes.Contains(no) ? trvPastas.RootNodes : no.Parent!.Children;
  }

  /// <summary>
  /// Atualiza uma pasta da árvore com o que está na máquina, preservando os nós já abertos.
  /// </summary>
  private void AtualizarPasta(TreeViewNode no)
  {
    // Files and folders whose children were never loaded are skipped, since there are no nodes to
    // align yet.
    if (no.Content is not ItemArvore item || item.EhArquivo || no.HasUnrealizedChildren)
      return;

    // Removing and reinserting children can fire selection changes; the flag mutes them, and the
    // finally clears it even if reading the folder throws.
    _ignorarSelecao = true;

    try
    {
      AtualizarFilhos(no);
    }
    finally
    {
      _ignorarSelecao = false;
    }

    // If the refresh removed the selected node, the selection is cleared so it does not point at a
    // node outside the tree.
    if (_noSelecionado is not null && !PertenceAArvore(_noSelecionado))
      LimparSelecaoArvore();
  }

  /// <summary>
  /// Alinha uma pasta com o que está na máquina, mantendo os nós que já existem.
  /// </summary>
  private static void AtualizarFilhos(TreeViewNode no)
  {
    var pasta = new DirectoryInfo(((ItemArvore)no.Content).Caminho);
    // Existing children are keyed by `Chave`, which the lookups below build as (full path,
    // is-file), so a folder and a file with the same path are distinct entries.
    var existentes = no.Children.Where(n => n.Content is ItemArvore)
                                .ToDictionary(n => ((ItemArvore)n.Content).Chave);
    var novos = new List<TreeViewNode>();

    foreach (var subpasta in ListarSubpastas(pasta))
    {
      if (existentes.TryGetValue((subpasta.FullName, false), out var existente))
      {
        // An existing folder node is kept: if expanded it is refreshed recursively; if collapsed
        // but loaded, its children are dropped and marked unrealized so they are read again on
        // next expand.
        if (existente.IsExpanded)
          AtualizarFilhos(existente);
        else if (!existente.HasUnrealizedChildren)
        {
          existente.Children.Clear();
          existente.HasUnrealizedChildren = true;
        }
      }
      else
        existente = CriarNoPasta(subpasta.Name, subpasta.FullName);

      // Folders are added first, then files, each in the order the listing helpers return.
      novos.Add(existente);
    }

    foreach (var arquivo in ListarArquivos(pasta))
      novos.Add(existentes.GetValueOrDefault((arquivo.FullName, true))
             ?? CriarNoArquivo(arquivo.FullName));

    // Children no longer on disk are removed first, so the reorder loop below only deals with kept
    // and new nodes.
    var manter = novos.ToHashSet();

    foreach (var removido in no.Children.Where(n => !manter.Contains(n)).ToList())
      no.Children.Remove(removido);

    // Reorders in place so kept nodes retain their state. Example: children [B, A], `novos` [A,
    // B]: at 0, A is removed from later and inserted, giving [A, B]; at 1, B already matches.
    for (var posicao = 0; posicao < novos.Count; posicao++)
    {
      if (posicao < no.Children.Count && no.Children[posicao] == novos[posicao])
        continue;

      if (novos[posicao].Parent == no)
        no.Children.Remove(novos[posicao]);

      no.Children.Insert(posicao, novos[posicao]);
    }
  }

  /// <summary>
  /// Mostra na árvore o arquivo que se acabou de salvar, que pode estar em pasta de que nada era mostrado ainda.
  /// </summary>
  private void MostrarNaArvore(string caminho)
  {
    // Refreshes every loaded node for the file's folder so a newly created file gets its node;
    // folders not loaded yet are reached by the path walk in SelecionarNaArvore.
    var pasta = Path.GetDirectoryName(caminho);

    if (!string.IsNullOrEmpty(pasta))
      foreach (var no in LocalizarNosCarregados(pasta))
        AtualizarPasta(no);

    // When the file cannot be reached in the tree, the selection is cleared rather than left on
    // some other item.
    if (!SelecionarNaArvore(caminho))
      LimparSelecaoArvore();
  }

  /// <summary>
  /// Tira um caminho da árvore de pastas.
  /// </summary>
  private void RemoverDaArvore(string caminho)
  {
    // Every loaded node for the path is removed; the selection is cleared first so
    // `_noSelecionado` never refers to a removed node.
    foreach (var no in LocalizarNosCarregados(caminho))
    {
      if (_noSelecionado == no)
        LimparSelecaoArvore();

      ColecaoDoNo(no).Remove(no);
    }
  }

  /// <summary>
  /// Localiza na árvore os nós carregados para um caminho.
  /// </summary>
  private List<TreeViewNode> LocalizarNosCarregados(string caminho)
  {
    // The target is compared without a trailing separator, so "C:\docs\" and "C:\docs" match the
    // same node.
    var alvo = Path.TrimEndingDirectorySeparator(Path.GetFullPath(caminho));
    var encontrados = new List<TreeViewNode>();
    var pilha = new Stack<TreeViewNode>(trvPastas.RootNodes);

    while (pilha.Count > 0)
    {
      var no = pilha.Pop();

      if (no.Content is not ItemArvore item)
        continue;

      if (string.Equals(Path.TrimEndingDirectorySeparator(item.Caminho), alvo,
                        StringComparison.OrdinalIgnoreCase))
      {
        encontrados.Add(no);
      }
      else if (!item.EhArquivo)
      {
        // Descends only into folders whose path plus separator prefixes the target, so "C:\doc" is
        // not taken as an ancestor of "C:\docs\x" and unrelated branches are never visited.
        var prefixo = Path.EndsInDirectorySeparator(item.Caminho)
              ? item.Caminho : item.Caminho + Path.DirectorySeparatorChar;

        if (alvo.StartsWith(prefixo, StringComparison.OrdinalIgnoreCase))
          foreach (var filho in no.Children)
            pilha.Push(filho);
      }
    }

    return encontrados;
  }

  /// <summary>
  /// Mostra ou oculta a árvore de pastas e arquivos.
  /// </summary>
  private void tlbTitulo_PaneToggleRequested(TitleBar sender, object args)
  {
    AlternarArvore();
  }

  /// <summary>
  /// Alterna a visibilidade da árvore de pastas e arquivos.
  /// </summary>
  private void AlternarArvore()
  {
    // Each call flips the state; the same handler both hides and shows the pane.
    _arvoreOculta = !_arvoreOculta;

    var visibilidade = _arvoreOculta ? Visibility.Collapsed : Visibility.Visible;

    // Ao ocultar, a coluna é recolhida por completo; ao mostrar, volta à largura que tinha.
    if (_arvoreOculta)
    {
      // The current width is saved so showing the pane again restores it.
      _larguraArvore = colArvore.ActualWidth;
      colArvore.MinWidth = 0;
      colArvore.Width = new GridLength(0);
    }
    else
    {
      colArvore.MinWidth = LarguraMinimaArvore;
      // Restores at least the 50-pixel minimum, e.g. a saved width of 0 comes back as 50.
      colArvore.Width = new GridLength(Math.Max(_larguraArvore, colArvore.MinWidth));
    }

    trvPastas.Visibility = visibilidade;
    gspDivisoria.Visibility = visibilidade;
    // With the pane hidden, the content gets an 8-pixel left margin instead of touching the window
    // edge.
    grdConteudo.Margin = _arvoreOculta ? new Thickness(8, 0, 0, 0) : new Thickness(0);
  }

  /// <summary>
  /// Mostra um aviso e aguarda o fechamento.
  /// </summary>
  private async Task AvisarAsync(string mensagem)
  {
    // Only the close button is shown, so the result is ignored.
    await ContentDialogAsync(mensagem, null, null, Textos.Obter("Ok"), ContentDialogButton.Close);
  }

  /// <summary>
  /// Pergunta Sim ou Não.
  /// </summary>
  private async Task<bool> PerguntarSimNaoAsync(string mensagem)
  {
    var escolha = await ContentDialogAsync(mensagem, Textos.Obter("Sim"), null,
        Textos.Obter("Nao"), ContentDialogButton.Primary);

    // Only the Yes button counts as yes; closing the dialog any other way reads as No.
    return escolha == ContentDialogResult.Primary;
  }

  /// <summary>
  /// Pergunta o que fazer com o conteúdo não salvo.
  /// </summary>
  private async Task<RespostaSalvar> PerguntarSalvarAsync(string mensagem)
  {
    var escolha = await ContentDialogAsync(mensagem,
        Textos.Obter("Salvar"), Textos.Obter("NaoSalvar"), Textos.Obter("Cancelar"),
        ContentDialogButton.Primary);

    // Primary means save, secondary means discard, and anything else, including dismissing, means
    // cancel.
    return escolha switch
    {
      ContentDialogResult.Primary => RespostaSalvar.Salvar,
      ContentDialogResult.Secondary => RespostaSalvar.NaoSalvar,
      _ => RespostaSalvar.Cancelar
    };
  }

  /// <summary>
  /// Avisa que algo fora do que é esperado aconteceu.
  /// </summary>
  public void MostrarErroInesperado(Exception ex)
  {
    // The task is handed to Disparar, so callers outside async code can report errors without
    // awaiting.
    Disparar(MostrarErroInesperadoAsync(ex));
  }

  /// <summary>
  /// Mostra o erro num aviso; se nem o aviso puder ser mostrado, registra a falha no rastreamento.
  /// </summary>
  private async Task MostrarErroInesperadoAsync(Exception ex)
  {
    try
    {
      await AvisarAsync(Textos.Formatar("ErroInesperado", ex.Message));
    }
    catch (Exception erroAviso)
    {
      // If showing the warning fails too, the failure is only traced, so error reporting never
      // throws back to the caller.
      Trace.TraceError(erroAviso.ToString());
    }
  }

  /// <summary>
  /// Configura a segurança do editor e tira as partes do navegador que não são usadas.
  /// </summary>
  private void InicializarEditor(CoreWebView2 editor)
  {
    ConfigurarSeguranca(editor.Settings);

    // Browser shortcuts are turned off so keystrokes go to the editor page rather than the
    // WebView2 shell.
    editor.Settings.AreBrowserAcceleratorKeysEnabled = false;

    // O que é usado no modo edição vem de wwwroot dentro do aplicativo, sem servidor local.
    editor.SetVirtualHostNameToFolderMapping(HostPreview, PastaWwwroot(),
                                             CoreWebView2HostResourceAccessKind.Allow);

    editor.WebMessageReceived += Editor_WebMessageReceived;
    // Navigation is limited to the editor page, and requests for new windows are marked handled so
    // none opens.
    editor.NavigationStarting += (_, e) => PermitirSomente(e, PaginaEditor);
    editor.NewWindowRequested += (_, e) => e.Handled = true;

    editor.Navigate(PaginaEditor);
  }

  /// <summary>
  /// Responde às mensagens que vêm do editor.
  /// </summary>
  private void Editor_WebMessageReceived(CoreWebView2 sender,
                                         CoreWebView2WebMessageReceivedEventArgs e)
  {
    // Messages are accepted only from pages whose address begins with the editor page.
    if (!e.Source.StartsWith(PaginaEditor, StringComparison.OrdinalIgnoreCase))
      return;

    var mensagem = LerMensagem(e);

    if (mensagem is null)
      return;

    // A change message carries the editor state as JSON after the prefix; it also marks the
    // preview stale.
    if (mensagem.StartsWith(PrefixoMensagemEditorAlterado, StringComparison.Ordinal))
    {
      _previaDesatualizada = true;
      AtualizarEstadoEditor(mensagem[PrefixoMensagemEditorAlterado.Length..]);
    }
    else if (mensagem == MensagemEditorPronto)
      _editorPronto.TrySetResult(true);
    else if (mensagem == MensagemEditorSalvar && _modoEdicao && abbSalvar.IsEnabled)
      Disparar(SalvarAsync());
    else if (mensagem == MensagemNavegarVoltar)
      Voltar();
    else if (mensagem == MensagemNavegarAvancar)
      Avancar();
  }

  /// <summary>
  /// Executa um comando que devolve o estado do editor e guarda esse estado.
  /// </summary>
  private async Task ExecutarComEstadoAsync(string script)
  {
    // WebView2 returns the script result as JSON; a null result leaves the state unchanged.
    if (await ExecutarNoEditorAsync(script) is { } json)
      AtualizarEstadoEditor(json);
  }

  /// <summary>
  /// Guarda o estado do texto e atualiza o que depende dele.
  /// </summary>
  private void AtualizarEstadoEditor(string json)
  {
    // A script that returns nothing yields the JSON "null", which deserializes to null and is
    // ignored.
    if (JsonSerializer.Deserialize<EstadoEditor>(json, OpcoesJson) is not { } estado)
      return;

    _editorModificado = estado.Modificado;
    _editorVazio = estado.Vazio;

    AtualizarBotaoSalvar();
  }

  /// <summary>
  /// Pega o texto e a versão atuais do editor.
  /// </summary>
  private async Task<(string Texto, int? Versao)> ObterConteudoEditorAsync()
  {
    // If the editor returns nothing usable, the saved baseline is used with no version, so
    // MarcarSalvoAsync then skips the mark.
    if (await ExecutarNoEditorAsync("obterConteudo()") is { } json &&
        JsonSerializer.Deserialize<ConteudoEditor>(json, OpcoesJson) is { } conteudo)
      return (conteudo.Texto, conteudo.Versao);

    return (_textoOriginal, null);
  }

  /// <summary>
  /// Escreve um valor como texto JavaScript.
  /// </summary>
  private static string Js(object? valor)
  {
    // JSON serialization yields a quoted, escaped literal that JavaScript accepts, e.g. a"b
    // becomes "a\"b", so text can be embedded in scripts.
    return JsonSerializer.Serialize(valor);
  }

  /// <summary>
  /// Anota o arquivo aberto e atualiza o que vem junto, como o título da janela.
  /// </summary>
  private void DefinirArquivoAtual(string? caminho)
  {
    // Paths are compared ignoring case; the file monitor restarts only when the path changes or no
    // monitor exists.
    var mesmoCaminho = caminho is not null &&
                       string.Equals(caminho, _arquivoAtual, StringComparison.OrdinalIgnoreCase);

    _arquivoAtual = caminho;

    AtualizarTitulo();
    AtualizarBotaoSalvar();

    if (!mesmoCaminho || _monitorArquivo is null)
      MonitorarArquivo(caminho);
  }

  /// <summary>
  /// Coloca o nome do arquivo aberto na barra de título e no título da janela.
  /// </summary>
  private void AtualizarTitulo()
  {
    var tituloPadrao = Textos.Obter("TituloPadrao");
    // For example, "notas.md - " followed by the default title, prefixed with "*" while there are
    // unsaved changes.
    var titulo = _arquivoAtual is null ? tituloPadrao : $"{Path.GetFileName(_arquivoAtual)} - {tituloPadrao}";

    if (_editorModificado)
      titulo = "*" + titulo;

    Title = titulo;
    tlbTitulo.Title = titulo;
  }

  /// <summary>
  /// Nome do conteúdo atual, para mostrar nas mensagens.
  /// </summary>
  private string NomeConteudoAtual()
  {
    return _arquivoAtual is null ? Textos.Obter("NomeTextoColado") : Path.GetFileName(_arquivoAtual);
  }

  /// <summary>
  /// Linguagem da coloração do editor, conforme a extensão do arquivo.
  /// </summary>
  private static string LinguagemEditor(string? caminho)
  {
    // A missing path counts as Markdown; extensions are lowercased, so ".JSON" gives json, and any
    // unlisted extension falls back to markdown.
    return (caminho is null ? ".md" : Path.GetExtension(caminho).ToLowerInvariant()) switch
    {
      ".json" => "json",
      ".xml" => "xml",
      ".txt" => "plaintext",
      _ => "markdown"
    };
  }

  /// <summary>
  /// Leva um texto para o editor e passa a comparar com ele para saber o que falta salvar.
  /// </summary>
  private async Task CarregarNoEditorAsync(string texto, string? caminho, Encoding? codificacao)
  {
    // Sets the new baseline and resets the flags before the script runs, so the buttons match the
    // new text at once; the editor's reply then overwrites the state.
    _textoOriginal = texto;
    _codificacaoAtual = codificacao ?? CodificacaoPadrao;
    _previaDesatualizada = false;
    _editorModificado = false;
    _editorVazio = texto.Length == 0;

    AtualizarBotaoSalvar();

    await ExecutarComEstadoAsync($"carregar({Js(texto)}, {Js(LinguagemEditor(caminho))})");
  }

  /// <summary>
  /// Recoloca um texto no editor, sem marcar o que está lá como não salvo.
  /// </summary>
  private async Task RecarregarNoEditorAsync(string texto, Encoding codificacao)
  {
    // Unlike loading, the modified flag is not reset here; the editor's reply decides it.
    _textoOriginal = texto;
    _codificacaoAtual = codificacao;
    _previaDesatualizada = false;

    await ExecutarComEstadoAsync($"recarregar({Js(texto)})");
  }

  /// <summary>
  /// Habilita o Salvar só quando há algo a salvar e deixa as dicas de cada ação corretas.
  /// </summary>
  private void AtualizarBotaoSalvar()
  {
    // Enabled when there are edits, or for unsaved pasted text that is not empty, which can still
    // go to a new file via Save as.
    abbSalvar.IsEnabled = _editorModificado || (_arquivoAtual is null && !_editorVazio);
    ToolTipService.SetToolTip(abbSalvar, Textos.Obter(_arquivoAtual is null
                              ? "SalvarComoDica" : "SalvarDica"));

    abbDesfazer.IsEnabled = _editorModificado;
    AtualizarTitulo();
  }

  /// <summary>
  /// Troca entre página e edição.
  /// </summary>
  private void sgmModo_SelectionChanged(object sender, SelectionChangedEventArgs e)
  {
    // The null check covers the event arriving while `sgmModo` is not yet assigned; index 1 is
    // edit mode.
    if (sgmModo is not null)
      Disparar(AlternarModoAsync(sgmModo.SelectedIndex == 1));
  }

  /// <summary>
  /// Troca entre o modo edição e a página convertida.
  /// </summary>
  private async Task AlternarModoAsync(bool editar)
  {
    // Returning when the mode is unchanged also stops the loop where setting SelectedIndex below
    // raises SelectionChanged again.
    if (_modoEdicao == editar)
      return;

    _modoEdicao = editar;

    if (sgmModo.SelectedIndex != (editar ? 1 : 0))
      sgmModo.SelectedIndex = editar ? 1 : 0;

    var visEdicao = editar ? Visibility.Visible : Visibility.Collapsed;

    absSalvar.Visibility = visEdicao;
    abbSalvar.Visibility = visEdicao;
    abbDesfazer.Visibility = visEdicao;
    wvwEditor.Visibility = visEdicao;
    wvwPreview.Visibility = editar ? Visibility.Collapsed : Visibility.Visible;

    if (editar)
    {
      wvwEditor.Focus(FocusState.Programmatic);
      await ExecutarNoEditorAsync("focar()");
    }
    else
    {
      wvwPreview.Focus(FocusState.Programmatic);
      // The preview is refreshed only on leaving edit mode.
      await AtualizarPreviaAsync();
    }
  }

  /// <summary>
  /// Coloca o conteúdo atual na página, preservando a rolagem.
  /// </summary>
  private async Task AtualizarPreviaAsync()
  {
    // Renders only when the text changed and the preview is ready; the flag is cleared before
    // awaiting, so an edit arriving meanwhile sets it again for the next call.
    if (!_previaDesatualizada || !_previewPronto)
      return;

    _previaDesatualizada = false;

    var (texto, _) = await ObterConteudoEditorAsync();

    await RenderizarPreservandoRolagemAsync(texto, NomeConteudoAtual());
  }

  /// <summary>
  /// Salva o conteúdo atual.
  /// </summary>
  private async void abbSalvar_Click(object sender, RoutedEventArgs e)
  {
    await SalvarAsync();
  }

  /// <summary>
  /// Descarta o que foi modificado e volta ao conteúdo salvo.
  /// </summary>
  private async void abbDesfazer_Click(object sender, RoutedEventArgs e)
  {
    await DesfazerAlteracoesAsync();
  }

  /// <summary>
  /// Does nothing without edits; otherwise the baseline goes back to the editor, the preview is
  /// marked stale, and the editor's reply sets the new state.
  /// </summary>
  private async Task DesfazerAlteracoesAsync()
  {
    if (!_editorModificado)
      return;

    _previaDesatualizada = true;

    await ExecutarComEstadoAsync($"desfazerAlteracoes({Js(_textoOriginal)})");
  }

  /// <summary>
  /// Grava o conteúdo atual, em arquivo novo com Salvar como quando não há arquivo aberto.
  /// </summary>
  /// <param name="atualizarPrevia">
  /// Traz a página convertida para o estado do que foi salvo.
  /// </param>
  private async Task<bool> SalvarAsync(bool atualizarPrevia = true)
  {
    // Blocks overlapping saves, such as the editor's save shortcut during a Save-as dialog; the
    // finally always releases it, including on the Save-as path.
    if (_salvando)
      return false;

    _salvando = true;

    try
    {
      if (_arquivoAtual is null)
        return await SalvarComoAsync(atualizarPrevia);

      // Text and version are read together, so the version marked as saved is the one that was
      // written.
      var (texto, versao) = await ObterConteudoEditorAsync();

      if (!await GravarArquivoAsync(_arquivoAtual, texto, _codificacaoAtual))
        return false;

      // The baseline moves only after the write succeeded.
      _textoOriginal = texto;
      await MarcarSalvoAsync(versao);

      if (atualizarPrevia)
        await AtualizarPreviaAsync();

      return true;
    }
    finally
    {
      _salvando = false;
    }
  }

  /// <summary>
  /// Anota a versão do que foi salvo para comparar com o que o editor seguir recebendo.
  /// </summary>
  private async Task MarcarSalvoAsync(int? versao)
  {
    if (versao is { } numero)
      await ExecutarComEstadoAsync($"marcarSalvo({Js(numero)})");
  }

  /// <summary>
  /// Pasta que o diálogo de Salvar como abre para o usuário escolher o nome.
  /// </summary>
  private string PastaInicialSalvar()
  {
    if (trvPastas.SelectedNode?.Content is ItemArvore item)
    {
      // A selected file gives its folder and a selected folder gives itself; otherwise, or if it
      // no longer exists, Documents is used.
      var pasta = item.EhArquivo ? Path.GetDirectoryName(item.Caminho) : item.Caminho;

      if (!string.IsNullOrEmpty(pasta) && Directory.Exists(pasta))
        return pasta;
    }

    return Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
  }

  /// <summary>
  /// Grava o conteúdo em arquivo, substituindo o existente de forma que outro processo
  /// leia o texto antigo ou o novo, nunca um arquivo incompleto.
  /// </summary>
  private async Task<bool> GravarArquivoAsync(string caminho, string texto, Encoding codificacao)
  {
    // Replacement is tried first; if it fails with a write error, the text is written directly; if
    // that fails too, a warning is shown and false returned. Other exceptions propagate.
    try
    {
      try
      {
        await GravarComSubstituicaoAsync(caminho, texto, codificacao);
      }
      catch (Exception ex) when (EhErroDeGravacao(ex))
      {
        // Quando a pasta dá erro na substituição, grava direto no arquivo mesmo.
        await File.WriteAllTextAsync(caminho, texto, codificacao);
      }

      return true;
    }
    catch (Exception e) when (EhErroDeGravacao(e))
    {
      await AvisarAsync(Textos.Formatar("ErroSalvar", caminho, e.Message));
      return false;
    }
  }

  /// <summary>
  /// Grava num arquivo temporário da mesma pasta e troca pelo definitivo de uma vez.
  /// </summary>
  private static async Task GravarComSubstituicaoAsync(string caminho, string texto, Encoding codificacao)
  {
    var pasta = Path.GetDirectoryName(Path.GetFullPath(caminho))!;
    // The temporary file sits in the same folder, e.g. "~notas.md.<guid>.tmp", so the replace
    // stays on the same volume.
    var temporario = Path.Combine(pasta, $"~{Path.GetFileName(caminho)}.{Guid.NewGuid():N}.tmp");

    try
    {
      await File.WriteAllTextAsync(temporario, texto, codificacao);

      // File.Replace needs an existing target, so new files are moved into place instead; no
      // backup is kept and metadata errors are ignored.
      if (File.Exists(caminho))
        File.Replace(temporario, caminho, null, true);
      else
        File.Move(temporario, caminho);
    }
    finally
    {
      try
      {
        // After a successful replace or move the temporary file is already gone; a failed delete
        // is ignored so it cannot hide the original outcome.
        File.Delete(temporario);
      }
      catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
      {
      }
    }
  }

  /// <summary>
  /// Indica se a exceção foi causada por uma falha de gravação.
  /// </summary>
  private static bool EhErroDeGravacao(Exception ex)
  {
    // ArgumentException is included so invalid paths count as write failures.
    return ex is IOException or UnauthorizedAccessException or NotSupportedException or ArgumentException;
  }

  /// <summary>
  /// Pergunta o que fazer quando há conteúdo não salvo. Devolve verdadeiro se pode seguir.
  /// </summary>
  private async Task<bool> ConfirmarDescarteAsync()
  {
    // Without edits, nothing needs asking and the caller may continue.
    if (!_editorModificado)
      return true;

    var resposta = await PerguntarSalvarAsync(Textos.Formatar("PerguntaSalvar", NomeConteudoAtual()));

    switch (resposta)
    {
      case RespostaSalvar.Salvar:
        // The save skips refreshing the preview; continuing depends on whether it succeeded.
        return await SalvarAsync(false);

      case RespostaSalvar.NaoSalvar:
        await CarregarNoEditorAsync(_textoOriginal, _arquivoAtual, _codificacaoAtual);
        // Set after reloading, because CarregarNoEditorAsync clears the stale flag.
        _previaDesatualizada = true;
        return true;
    }

    // Cancel or dismissing the dialog stops the caller.
    return false;
  }

  /// <summary>
  /// Indica se duas entradas mostram o mesmo conteúdo.
  /// </summary>
  private static bool MesmaEntrada(EntradaHistorico? a, EntradaHistorico? b)
  {
    // A missing entry never matches; if either entry has a path, paths are compared ignoring case,
    // so a file never equals pasted text; two pasted entries compare text exactly.
    if (a is null || b is null)
      return false;

    if (a.Caminho is not null || b.Caminho is not null)
      return string.Equals(a.Caminho, b.Caminho, StringComparison.OrdinalIgnoreCase);

    return string.Equals(a.Texto, b.Texto, StringComparison.Ordinal);
  }

  /// <summary>
  /// Registra no histórico um conteúdo que acaba de ser mostrado na página.
  /// </summary>
  private void RegistrarNoHistorico(EntradaHistorico entrada)
  {
    // Showing the same content again leaves the history unchanged, so re-renders do not pile up
    // entries.
    if (MesmaEntrada(entrada, _entradaAtual))
      return;

    // As in a browser, the current entry goes onto the back history and any forward history is
    // dropped.
    if (_entradaAtual is not null)
      Empilhar(_historicoVoltar, _entradaAtual);

    _historicoAvancar.Clear();
    _entradaAtual = entrada;

    AtualizarBotoesNavegacao();
  }
}
