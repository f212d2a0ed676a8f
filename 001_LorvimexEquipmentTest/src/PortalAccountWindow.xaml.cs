/*
 * Shows the signed-in portal user's name and role label. It closes as a dialog when one of three
 * account actions is picked, and the caller reads that choice from Action.
 */
using System.Windows;
using Lorvimex.EquipmentTest.Models;

namespace Lorvimex.EquipmentTest;

public partial class PortalAccountWindow : Window
{
    public AccountAction Action { get; private set; }

    public PortalAccountWindow(PortalUser user)
    {
        InitializeComponent();
        NameText.Text = user.FullName;
        // Only the two listed role strings get their own label; any other value, including an
        // empty one, displays as the technician label.
        RoleText.Text = user.Role switch
        {
            "estoque" => "Estoque",
            "administrador" => "Administrador",
            _ => "Técnico"
        };
    }

    /// <summary>
    /// Action is assigned before DialogResult, because setting DialogResult closes the dialog and
    /// the caller reads Action right after ShowDialog returns true.
    /// </summary>
    private void Complete(AccountAction action) { Action = action; DialogResult = true; }
    private void Profile_Click(object sender, RoutedEventArgs e) => Complete(AccountAction.Profile);
    private void Logout_Click(object sender, RoutedEventArgs e) => Complete(AccountAction.Logout);
    private void Forget_Click(object sender, RoutedEventArgs e) => Complete(AccountAction.Forget);
}
