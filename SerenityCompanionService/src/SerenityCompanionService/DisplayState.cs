namespace SerenityCompanionService
{
    /// <summary>
    /// Display states
    /// </summary>
    internal enum DisplayState
    {
        /// <summary>Off.</summary>
        Off = 0,
        /// <summary>On.</summary>
        On = 1,
        /// <summary>Dimmed.</summary>
        Dimmed = 2,
    }
}
