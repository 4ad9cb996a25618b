/*
 * Stand-in for the GridSplitter control of the CommunityToolkit.WinUI.Controls.Sizers package,
 * which the package registry here does not serve. Only what the main window uses: placed in a
 * Grid column, dragging it sideways sets the width of the column to its left, never below that
 * column's MinWidth.
 */
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

namespace CommunityToolkit.WinUI.Controls;

/// <summary>
/// A vertical bar that resizes the Grid column to its left as it is dragged.
/// </summary>
public partial class GridSplitter : Grid
{
    private double _larguraInicial;

    public GridSplitter()
    {
        Background = new SolidColorBrush(Colors.Transparent);
        ProtectedCursor = InputSystemCursor.Create(InputSystemCursorShape.SizeWestEast);
        ManipulationMode = ManipulationModes.TranslateX;
        ManipulationStarted += (_, _) => _larguraInicial = ColunaAEsquerda()?.ActualWidth ?? 0;
        ManipulationDelta += (_, e) =>
        {
            if (ColunaAEsquerda() is { } coluna)
                coluna.Width = new Microsoft.UI.Xaml.GridLength(
                    Math.Max(coluna.MinWidth, _larguraInicial + e.Cumulative.Translation.X));
        };
    }

    /// <summary>
    /// The column before this one in the parent Grid, or null when there is none.
    /// </summary>
    private ColumnDefinition? ColunaAEsquerda()
    {
        int indice = Grid.GetColumn(this) - 1;
        return Parent is Grid grade && indice >= 0 && indice < grade.ColumnDefinitions.Count
            ? grade.ColumnDefinitions[indice]
            : null;
    }
}
