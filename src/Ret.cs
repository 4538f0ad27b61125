/*
 * Defines the shared result convention: 1 (Ok) is success, 0 (None) means still in progress, and
 * negative values are errors. Positive values other than 1, such as a received control symbol,
 * also count as success. An error packs bit 31 with a 15-bit object id in bits 16 to 30 and a
 * 16-bit code in bits 0 to 15.
 */
namespace SelneTec {

    internal static class Ret {

        internal static readonly int Ok   = 1;
        internal static readonly int None = 0;

        internal static int MakeErr( PObj obj, uint err ) {
            // Example: object value 3 with error 5 gives 0x8003_0005, which is negative as an int.
            uint res = 0x8000_0000 | (((uint)obj & 0x7fff)<<16) | (err & 0xffff);
            return (int)res;
        }

        /// <summary>
        /// Formats an error as object and code in hex; the example above prints "E:0003:0005".
        /// </summary>
        internal static string ToString( int r ) {
            if( r > 0 ) return "ok ("+r+")";
            if( r == None ) return "none";
            return 
                string.Format("E:{0,4:X4}:{1,4:X4}",
                (((uint)r)>>16) & 0x7fff, (uint)r & 0xffff );
        }

    }

}
