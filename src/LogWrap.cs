/*
 * A class's handle on the shared Loger, carrying that class's module name. Before Init and after
 * Dispose every call does nothing, since an accept callback can still log after its owner let go.
 */
namespace SelneTec {

    internal class LogWrap {

        Loger log;
        string module;

        public void Init( Loger log, string module ) {
            this.log = log;
            this.module = module;
        }

        public Loger GetLogObject() {
            return log;
        }

        public void Debug( string text, params object[] args ) {
            Write( "DBG", text, args );
        }

        public void Info( string text, params object[] args ) {
            Write( "INF", text, args );
        }

        public void Warning( string text, params object[] args ) {
            Write( "WRN", text, args );
        }

        public void Error( string text, params object[] args ) {
            Write( "ERR", text, args );
        }

        /// <summary>
        /// Formats only when args are given, as many texts carry braces or bytes from the wire.
        /// </summary>
        void Write( string level, string text, object[] args ) {
            var l = log;
            if( l == null ) return;
            l.Write( level, module, args.Length == 0 ? text : string.Format( text, args ) );
        }

        /// <summary>
        /// Drops the reference only; the owner of the Loger disposes it.
        /// </summary>
        public void Dispose() {
            log = null;
        }

    }

}
