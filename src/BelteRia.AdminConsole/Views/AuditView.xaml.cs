/*
 * Audit view code-behind, whose constructor only loads the control's XAML markup.
 */
using System.Windows.Controls;

namespace BelteRia.AdminConsole.Views;

public partial class AuditView : UserControl
{
    public AuditView()
    {
        InitializeComponent();
    }
}
