/*
 * Holds shared enumerations: flag values for a Windows exit call and two kinds of notification
 * message.
 */
namespace SerenityCompanionService.Enum
{
    /// <summary>
    /// Flags for ExitWindowsEx
    /// </summary>
    public enum ExitWindowsFlags : uint
    {
        /// <summary>Logoff.</summary>
        EWX_LOGOFF = 0x00000000,
        /// <summary>Force.</summary>
        EWX_FORCE = 0x00000004,
    }

    public enum NotifyType
    {
        StatusMessage,
        ErrorMessage
    }
}
