/*
 * Stand-in for the Segmented and SegmentedItem controls of the CommunityToolkit.WinUI.Controls.Segmented
 * package, which the package registry here does not serve. Only what the main window uses: a
 * single-selection horizontal strip of items, with SelectedIndex, SelectionChanged, each item's
 * Content and tooltip, all of which ListView and ListViewItem already give.
 */
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;

namespace CommunityToolkit.WinUI.Controls;

/// <summary>
/// A strip of items side by side, one of them selected.
/// </summary>
public partial class Segmented : ListView
{
    public Segmented()
    {
        SelectionMode = ListViewSelectionMode.Single;
        ItemsPanel = (ItemsPanelTemplate)XamlReader.Load(
            "<ItemsPanelTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'>" +
            "<StackPanel Orientation='Horizontal'/></ItemsPanelTemplate>");
    }
}

/// <summary>
/// One item of a Segmented strip.
/// </summary>
public partial class SegmentedItem : ListViewItem
{
}
