/*
 * A pool of named string values, and the helpers that read and write it and split a
 * "pool.name" into its two parts.
 */
using System.Collections.Generic;

namespace SelneTec {

    internal class StrValuePool
        : Dictionary<string,string>
    {
    }

    internal static class SVPFuncs {

        internal enum Err : uint {
            UnknownName
        };

        /// <summary>
        /// Adds the value or replaces the one already stored under that name.
        /// </summary>
        internal static int SetValue( StrValuePool pool, string name, string value ) {
            pool[name] = value;
            return Ret.Ok;
        }

        /// <summary>
        /// Returns the value's length, so 0 for an empty value, or UnknownName with value empty.
        /// </summary>
        internal static int GetValue( StrValuePool pool, string name, out string value ) {
            if( !pool.TryGetValue( name, out value ) ) {
                value = string.Empty;
                return Ret.MakeErr( PObj.SVPFuncs, (uint)Err.UnknownName );
            }
            return value.Length;
        }

        /// <summary>
        /// "comm.port" gives "comm" and "port"; a name with no dot gives null and the whole name.
        /// </summary>
        internal static string GetPoolName( string name, out string val_name ) {
            int dot = name.IndexOf( '.' );
            if( dot < 0 ) {
                val_name = name;
                return null;
            }
            val_name = name.Substring( dot+1 );
            return name.Substring( 0, dot );
        }

    }

}
