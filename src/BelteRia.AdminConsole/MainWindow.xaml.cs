/*
 * Main window code-behind: InitializeComponent builds the XAML layout, and App then sets its
 * DataContext.
 */
using System.Windows;

namespace BelteRia.AdminConsole;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }
}
