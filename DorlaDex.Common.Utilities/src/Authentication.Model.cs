/*
 * Names the kind of security-key ceremony and the transport hints as bit flags, so hints combine
 * with OR, for example UsbCtap | Nfc = 3.
 */
using System;
using Newtonsoft.Json;

namespace DorlaDex.Common.Utilities
{
    public enum CeremonyOperation
    {
        Unknown = 0,
        Registration = 1,
        Authentication = 2
    }

    /// <summary>
    /// Bit-flag set of FIDO2 authenticator transport hints.
    /// </summary>
    [Flags]
    public enum AuthenticatorTransport
    {
        None = 0,
        UsbCtap = 1 << 0,
        Nfc = 1 << 1,
        Ble = 1 << 2,
    }
}
