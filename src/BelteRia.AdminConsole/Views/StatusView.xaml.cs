/*
 * Status view code-behind, whose constructor only loads the control's XAML markup.
 */
using System.Windows.Controls;

namespace BelteRia.AdminConsole.Views;

public partial class StatusView : UserControl
{
    public StatusView()
    {
        InitializeComponent();
    }
}
