/*
 * Code-behind for the events table view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace TorvoRia.Views;

/// <summary>LTE Events table.</summary>
public partial class EventsView : UserControl
{
    public EventsView()
    {
        InitializeComponent();
    }
}
