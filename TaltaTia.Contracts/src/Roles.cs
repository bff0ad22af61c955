/*
 * Names the two account roles, each spelled with a capital first letter.
 */
namespace TaltaTia.Contracts;

/// <summary>
/// Role names.
/// </summary>
public static class Roles
{
    public const string Admin = "Admin";
    public const string Developer = "Developer";
}
