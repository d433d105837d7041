/*
 * Code-behind for the batches table view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace TorvoRia.Views;

/// <summary>Batches table.</summary>
public partial class BatchesView : UserControl
{
    public BatchesView()
    {
        InitializeComponent();
    }
}
