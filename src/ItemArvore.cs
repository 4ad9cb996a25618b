/*
 * Holds one file-tree node's display name, path, kind and icon. Nome and Icone raise
 * PropertyChanged only when the new value differs, so a bound view refreshes just that field.
 */
using System.ComponentModel;
using Microsoft.UI.Xaml.Media;

namespace MarkdownEditor;

// Item da árvore de arquivos: avisa o TreeView quando o nome ou o ícone mudam.
public sealed class ItemArvore : INotifyPropertyChanged
{
    private string _nome;
    private ImageSource? _icone;

    public event PropertyChangedEventHandler? PropertyChanged;

    public ItemArvore(string nome, string caminho, bool ehArquivo)
    {
        _nome = nome;
        Caminho = caminho;
        EhArquivo = ehArquivo;
    }

    /// <summary>
    /// Init-only, and it raises no notification, unlike Nome.
    /// </summary>
    public string? ChaveNome { get; init; }

    public string Nome
    {
        get => _nome;
        set
        {
            if (_nome == value)
                return;
            _nome = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Nome)));
        }
    }

    public string Caminho { get; }
    public bool EhArquivo { get; }
    /// <summary>
    /// Pairs the path with the kind, so a file and a folder at the same path give different keys.
    /// </summary>
    public (string Caminho, bool EhArquivo) Chave => (Caminho, EhArquivo);

    public ImageSource? Icone
    {
        get => _icone;
        set
        {
            // Compared with ==, so setting the same ImageSource again raises nothing.
            if (_icone == value)
                return;
            _icone = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Icone)));
        }
    }
}
