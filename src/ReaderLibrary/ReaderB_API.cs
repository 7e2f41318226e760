//////////////////////////////////////////////////////////////////////////
//Delegate from UHF COMINF
//////////////////////////////////////////////////////////////////////////
using System;

namespace ReaderLibrary
{
    #region"COMMON FUNCTION DEFINE"
    /// <summary>
    /// Declares the handler signature for tag events and gives each supported reader product a
    /// fixed numeric code. Nothing here runs at runtime: the enum only maps names to values, and
    /// the delegate fixes the parameters every tag event subscriber must accept.
    /// </summary>
    public delegate void TagEventHandler(object sender, TagEventArgs e);
    #endregion

    #region "Product Code Define"
    /// <summary>
    /// Codes run from 0x01 to 0x30 with no gaps and none for zero, so a default READER_PRODUCT
    /// value matches no named member; adding a product at 0x31 leaves every existing code
    /// unchanged.
    /// </summary>
    public enum READER_PRODUCT
    {
        TIR2450H = 0X00000001,
        SmartReader = 0X00000002,
        JT250 = 0x00000003,
        JT7720 = 0x00000004,
        U1600 = 0x00000005,
        AT870 = 0x00000006,
        /// <summary>
        /// The ALR9990 variants have separate, non-adjacent codes (0x07, 0x10, 0x11).
        /// </summary>
        ALR9990_GATEA = 0x00000007,
        IB02 = 0x00000008,
        MAGELLAN = 0x00000009,
        ASI4300 = 0x0000000A,
        CR310D = 0x0000000B,
        MRFID = 0x0000000C,
        CIDSReader = 0x0000000D,
        AMBReader = 0x0000000E,
        ASIKEY = 0x0000000F,
        ALR9990_GATEB = 0x00000010,
        ALR9990_BOX = 0x00000011,
        ACR122 = 0x00000012,
        ALR9900 = 0x00000013,
        DHT126S = 0x00000014,
        PASORI = 0x00000015,
        JT300 = 0x00000016,
        JT320 = 0x00000017,
        DOTR = 0x00000018,
        REVOLUTION = 0x00000019,
        UR20 = 0x0000001A,
        Morphic = 0x0000001B,
        IU9061 = 0x0000001C,
        XIT200 = 0x0000001D,
        DTX8 = 0x0000001E,
        ACR1251 = 0x0000001F,
        BALTECH = 0x00000020,
        SAMPO = 0x00000021,
        Blaster = 0x00000022,
        AT388 = 0x00000023,
        Stix = 0x00000024,
        UR30 = 0x00000025,
        SOBAL = 0x00000026,
        ATD100 = 0x00000027,
        MASPRO = 0x00000028,
        XSPAN = 0x00000029,
        ALR_F800 = 0x0000002A,
        BHT1281 = 0x0000002B,
        PSRWU9000 = 0x0000002C,
        CIR215 = 0x0000002D,
        HUM1900 = 0x0000002E,
        HUM1900LAN = 0x0000002F,
        TR3 = 0x00000030,
    };
    #endregion
}
