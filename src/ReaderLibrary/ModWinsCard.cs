/*
 * Declares the constants, two marshalled structs and static extern entry points of the Windows
 * smart card API. Callers establish a context, list readers, poll their state, connect, transmit
 * and disconnect, then release the context. Every handle comes back through a ref IntPtr and is
 * passed to the later calls.
 */
using System;
using System.Runtime.InteropServices;

namespace ReaderLibrary
{
    /// <summary>
    /// P/Invoke declarations of winscard.dll for the calls PCSC makes; DWORD and LONG are int,
    /// handles are IntPtr.
    /// </summary>
    public class ModWinsCard
    {
        public const int SCARD_S_SUCCESS = 0;

        public const int SCARD_SCOPE_USER = 0;

        public const int SCARD_SHARE_SHARED = 2;

        public const int SCARD_PROTOCOL_T0 = 0x0001;
        public const int SCARD_PROTOCOL_T1 = 0x0002;

        public const int SCARD_LEAVE_CARD = 0;

        public const int SCARD_STATE_UNAWARE = 0x0000;
        public const int SCARD_STATE_PRESENT = 0x0020;

        /// <summary>
        /// Laid out as SCARD_READERSTATEA.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct SCARD_READERSTATE
        {
            public string RdrName;
            public IntPtr UserData;
            /// <summary>
            /// The caller sets the state it last saw, such as SCARD_STATE_UNAWARE.
            /// SCardGetStatusChange writes the new flags to RdrEventState, and these are tested
            /// bitwise, for example against SCARD_STATE_PRESENT (0x20).
            /// </summary>
            public int RdrCurrState;
            public int RdrEventState;
            public int ATRLength;
            /// <summary>
            /// Marshalled as 36 bytes inline in the struct; ATRLength says how many of them hold
            /// the card's answer-to-reset.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 36)]
            public byte[] ATRValue;
        }

        /// <summary>
        /// Two 4-byte ints, so cbPciLength is 8; dwProtocol is the active protocol returned by
        /// SCardConnect.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct SCARD_IO_REQUEST
        {
            public int dwProtocol;
            public int cbPciLength;
        }

        [DllImport("winscard.dll")]
        public static extern int SCardEstablishContext(int dwScope, int pvReserved1, int pvReserved2, ref IntPtr phContext);

        [DllImport("winscard.dll")]
        public static extern int SCardReleaseContext(IntPtr hContext);

        /// <summary>
        /// With a null mszReaders only the needed length is returned in pcchReaders.
        /// </summary>
        [DllImport("winscard.dll", CharSet = CharSet.Ansi)]
        public static extern int SCardListReaders(IntPtr hContext, byte[] mszGroups, byte[] mszReaders, ref int pcchReaders);

        /// <summary>
        /// dwTimeout is in milliseconds; [In, Out] copies the filled event states back into the
        /// managed array.
        /// </summary>
        [DllImport("winscard.dll", CharSet = CharSet.Ansi)]
        public static extern int SCardGetStatusChange(IntPtr hContext, int dwTimeout, [In, Out] SCARD_READERSTATE[] rgReaderStates, int cReaders);

        /// <summary>
        /// dwPreferredProtocols can combine flags, e.g. SCARD_PROTOCOL_T0 | SCARD_PROTOCOL_T1 = 3;
        /// the protocol chosen is written to pdwActiveProtocol.
        /// </summary>
        [DllImport("winscard.dll", CharSet = CharSet.Ansi)]
        public static extern int SCardConnect(IntPtr hContext, string szReader, int dwShareMode, int dwPreferredProtocols, ref IntPtr phCard, ref int pdwActiveProtocol);

        /// <summary>
        /// pcbRecvLength goes in as the size of pbRecvBuffer and comes back as the number of bytes
        /// received.
        /// </summary>
        [DllImport("winscard.dll")]
        public static extern int SCardTransmit(IntPtr hCard, ref SCARD_IO_REQUEST pioSendPci, byte[] pbSendBuffer, int cbSendLength, ref SCARD_IO_REQUEST pioRecvPci, byte[] pbRecvBuffer, ref int pcbRecvLength);

        [DllImport("winscard.dll")]
        public static extern int SCardDisconnect(IntPtr hCard, int dwDisposition);
    }
}
