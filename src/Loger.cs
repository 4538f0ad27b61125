/*
 * The shared log sink. Its one setting, "path", names the file that lines are appended to; while
 * it is empty nothing is written. Each line holds the time, the level, the module name and the
 * text. A lock serialises writers, since the worker thread, the TCP accept callback and the serial
 * pin events all log.
 */
using System;
using System.IO;

namespace SelneTec {

    internal class Loger
        : IStrValue
        , IDisposable
    {
        internal enum Err : uint {
            UnknownVar
        };

        const string Param_Path = "path";

        object write_lock = new object();
        string path = string.Empty;

        public int SetValue( string name, string value ) {
            if( name != Param_Path ) {
                return Ret.MakeErr( PObj.Loger, (uint)Err.UnknownVar );
            }
            lock( write_lock ) {
                path = value;
            }
            return Ret.Ok;
        }

        public int GetValue( string name, out string value ) {
            if( name != Param_Path ) {
                value = string.Empty;
                return Ret.MakeErr( PObj.Loger, (uint)Err.UnknownVar );
            }
            lock( write_lock ) {
                value = path;
            }
            return value.Length;
        }

        /// <summary>
        /// Appends one line; a failed write is dropped, so logging never breaks the caller.
        /// </summary>
        public void Write( string level, string module, string text ) {
            lock( write_lock ) {
                if( path.Length == 0 ) return;
                try {
                    File.AppendAllText( path,
                        DateTime.Now.ToString( "yyyy-MM-dd HH:mm:ss.fff" )+" "+level+" "+module+": "+text+Environment.NewLine );
                } catch( Exception ) {
                }
            }
        }

        public void Dispose() {
            lock( write_lock ) {
                path = string.Empty;
            }
        }

    }

}
