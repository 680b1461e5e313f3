namespace SerenityCompanionService
{
    /// <summary>
    /// WTS Connect States
    /// </summary>
    internal enum WtsConnectState
    {
        /// <summary>Active.</summary>
        Active = 0,
        /// <summary>Connected.</summary>
        Connected = 1,
        /// <summary>ConnectQuery.</summary>
        ConnectQuery = 2,
        /// <summary>Shadow.</summary>
        Shadow = 3,
        /// <summary>Disconnected.</summary>
        Disconnected = 4,
        /// <summary>Idle.</summary>
        Idle = 5,
        /// <summary>Listen.</summary>
        Listen = 6,
        /// <summary>Reset.</summary>
        Reset = 7,
        /// <summary>Down.</summary>
        Down = 8,
        /// <summary>Init.</summary>
        Init = 9
    }
}
