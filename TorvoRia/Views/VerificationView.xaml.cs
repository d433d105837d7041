/*
 * Code-behind for a view that only loads its XAML.
 */
using System.Windows.Controls;

namespace TorvoRia.Views;

public partial class VerificationView : UserControl
{
    public VerificationView()
    {
        InitializeComponent();
    }
}
