/*
 * Print agents view code-behind, whose constructor only loads the XAML markup.
 */
using System.Windows.Controls;

namespace BelteRia.AdminConsole.Views;

public partial class PrintAgentsView : UserControl
{
    public PrintAgentsView()
    {
        InitializeComponent();
    }
}
