/*
 * Stand-in for the card payment terminal, a device that can't be had here: not a terminal, only
 * a peer that lets the library's code run. It connects to the library's tcp_in listener, or opens
 * a serial device, and answers with the library's framing (2-byte big-endian length, then the
 * payload) and Packet format. Everything it answers is computed from what the library sends, and
 * it prints one line for each frame it sends or receives.
 *   dotnet run --project stubs/Terminal -- <ip> <port>
 *   dotnet run --project stubs/Terminal -- <device>
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SelneTec {

    internal class Terminal
        : IDisposable
    {

        const byte STX = (byte)ECtrlSymbols.STX;
        const byte EOT = (byte)ECtrlSymbols.EOT;
        const byte ACK = (byte)ECtrlSymbols.ACK;
        const byte ETB = (byte)ECtrlSymbols.ETB;

        Stream link;
        int session = 0;

        public Terminal( Stream link ) {
            this.link = link;
        }

        public static int Main( string[] args ) {
            Console.WriteLine( "terminal stand-in (not a payment terminal): answers the library's requests" );
            if( args.Length != 1 && args.Length != 2 ) {
                Console.WriteLine( "usage: Terminal <ip> <port> | Terminal <device>" );
                return 2;
            }
            using( var terminal = new Terminal( args.Length == 2 ? Connect( args[0], int.Parse( args[1] ) ) : OpenDevice( args[0] ) ) ) {
                terminal.Serve();
            }
            return 0;
        }

        /// <summary>
        /// The library listens only after Open, so the connect is retried for a while.
        /// </summary>
        public static Stream Connect( string ip, int port ) {
            for( int i = 0; ; i++ ) {
                try {
                    var client = new TcpClient( ip, port );
                    Console.WriteLine( "connected to "+ip+":"+port );
                    return client.GetStream();
                } catch( SocketException ) {
                    if( i >= 600 ) throw;
                    Thread.Sleep( 100 );
                }
            }
        }

        public static Stream OpenDevice( string path ) {
            Console.WriteLine( "opened "+path );
            return new FileStream( path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1 );
        }

        /// <summary>
        /// Answers control symbols until the library closes the link.
        /// </summary>
        public void Serve() {
            byte[] frame;
            while( (frame = Receive()) != null ) {
                if( frame.Length == 1 && (frame[0] == (byte)ECtrlSymbols.DC4 ||
                    frame[0] == (byte)ECtrlSymbols.DC2 || frame[0] == (byte)ECtrlSymbols.SYN) )
                {
                    Operation( frame[0] );
                }
            }
            Console.WriteLine( "link closed" );
        }

        void Operation( byte sym ) {
            Send( ACK );
            session++;
            var init = new Packet( null );
            init.SetByTag( "00", session.ToString( "D6" ) );
            init.SetByTag( "03", "?" );
            if( !SendAndWaitAck( init ) ) return;

            var frame = Receive();
            if( frame == null || frame[0] != STX ) return;
            Send( ACK );
            var req = ToPacket( frame );
            string op;
            req.GetByTag( "03", out op );
            // run_app and terminal_block get no result.
            if( sym == (byte)ECtrlSymbols.SYN || op == "O" ) return;

            // Results echo the request's fields, with this session's number and 06 = OK.
            var res = new Packet( null );
            req.CopyTo( res );
            res.SetByTag( "00", session.ToString( "D6" ) );
            res.SetByTag( "06", "OK" );
            if( op == "r" ) {
                // A reversal or the forced cancel: one result. After a forced cancel the library
                // sends its EOT unasked and drops the one below.
                if( !SendAndWaitAck( res ) ) return;
            } else {
                var state = new Packet( null );
                state.SetByName( "PosState", "card" );
                state.SetByName( "PosStateMsg", "insert card" );
                state.Make( true );
                state.GetStream().GetBuffer()[2] = ETB;
                Send( state.GetStream().ToArray() );

                // The receipt is the request's own text, one line a field, sent in two halves.
                var receipt = Encoding.UTF8.GetString( frame, 1, frame.Length-2 ).Replace( (char)0x1C, '\n' );
                int half = receipt.Length/2;
                foreach( var part in new[] { receipt.Substring( 0, half ), receipt.Substring( half ) } ) {
                    res.SetByName( "BinDATA", part );
                    if( !SendAndWaitAck( res ) ) return;
                }
            }
            Send( EOT );
            Receive();
        }

        public static Packet ToPacket( byte[] payload ) {
            var pkt = new Packet( null );
            pkt.GetStream().Write( payload, 0, payload.Length );
            pkt.Parse( false );
            return pkt;
        }

        /// <summary>
        /// Sends the packet and reads the reply; true when it is an ACK.
        /// </summary>
        public bool SendAndWaitAck( Packet pkt ) {
            pkt.Make( true );
            Send( pkt.GetStream().ToArray() );
            var frame = Receive();
            return frame != null && frame.Length == 1 && frame[0] == ACK;
        }

        public void Send( byte sym ) {
            Send( new byte[] { 0, 1, sym } );
        }

        /// <summary>
        /// Writes a whole frame, its 2-byte length included.
        /// </summary>
        public void Send( byte[] frame ) {
            Console.WriteLine( "tx "+Show( frame, 2 ) );
            link.Write( frame, 0, frame.Length );
            link.Flush();
        }

        /// <summary>
        /// Reads one frame and returns its payload, or null once the link is closed.
        /// </summary>
        public byte[] Receive() {
            var hdr = ReadExactly( 2 );
            if( hdr == null ) return null;
            var payload = ReadExactly( (hdr[0]<<8)|hdr[1] );
            if( payload != null ) Console.WriteLine( "rx "+Show( payload, 0 ) );
            return payload;
        }

        byte[] ReadExactly( int size ) {
            var buf = new byte[size];
            try {
                for( int pos = 0; pos < size; ) {
                    int n = link.Read( buf, pos, size-pos );
                    if( n <= 0 ) return null;
                    pos += n;
                }
            } catch( IOException ) {
                return null;
            }
            return buf;
        }

        public void Dispose() {
            link.Dispose();
        }

        /// <summary>
        /// Shows control bytes by name, as in "<STX>00=000001<FS>03=?<ETX>".
        /// </summary>
        static string Show( byte[] buf, int from ) {
            var sb = new StringBuilder();
            var text = Encoding.UTF8.GetString( buf, from, buf.Length-from );
            foreach( var c in text ) {
                if( c == 0x1C ) sb.Append( "<FS>" );
                else if( c < 0x20 ) sb.Append( "<"+(Enum.IsDefined( typeof(ECtrlSymbols), (int)c ) ? ((ECtrlSymbols)c).ToString() : ((int)c).ToString( "X2" ))+">" );
                else sb.Append( c );
            }
            return sb.ToString();
        }

    }

}
