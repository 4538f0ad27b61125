/*
 * Object ids that Ret.MakeErr packs into bits 16 to 30 of an error, one for each class that
 * reports errors.
 */
namespace SelneTec {

    internal enum PObj : uint {
        Main,
        Comm,
        CommSerial,
        CommSockIn,
        SVPFuncs,
        Packet,
        Loger
    };

}
