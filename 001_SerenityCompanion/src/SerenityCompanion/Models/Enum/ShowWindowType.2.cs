namespace SerenityCompanion.Models.Enum
{
    public enum ShowWindowType
    {
        /// <summary>
        /// Order sets each member's underlying value, starting at Main = 0, so add new members only
        /// at the end.
        /// </summary>
        Main, About, CredentialManager, Settings
    }
}
