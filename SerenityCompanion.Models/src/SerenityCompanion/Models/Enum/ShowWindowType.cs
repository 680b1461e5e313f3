/*
 * Names four window kinds. Main is 0, the value an unset field takes.
 */
namespace SerenityCompanion.Models.Enum
{
    public enum ShowWindowType
    {
        Main,
        About,
        Settings,
        CredentialManager,
    }
}
