/*
 * Enumerates account actions; None, listed first, is the enum's default zero value.
 */
namespace Lorvimex.EquipmentTest;

public enum AccountAction
{
    None,
    Profile,
    Logout,
    Forget
}
