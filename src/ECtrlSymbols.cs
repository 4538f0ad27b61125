/*
 * The ASCII control codes of the terminal protocol, at their ASCII values, and the packet kinds
 * that Packet.Parse tells apart.
 */
namespace SelneTec {

    internal enum ECtrlSymbols {
        STX = 0x02,
        ETX = 0x03,
        EOT = 0x04,
        ACK = 0x06,
        DC2 = 0x12,
        DC4 = 0x14,
        SYN = 0x16,
        ETB = 0x17,
        CAN = 0x18
    };

    internal enum EPacketType {
        Simple,
        Multi,
        PosState
    };

}
