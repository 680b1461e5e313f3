/*
 * Power-of-two state values combine bitwise into one value; None means no state is set.
 */
using System;

namespace TransferService.NFC.Enum;

[Flags]
public enum NFCParams
{
	None = 0,
	DorlaDexOnline = 1,
	FIDO2Transaction = 2,
	FIDO2AwaitingTap = 4,
}
