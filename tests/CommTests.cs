using System;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace SelneTec {

    public class CommTests {

        /// <summary>
        /// Drives the operation as the worker thread does, until it ends or the time runs out.
        /// </summary>
        static int Run( Comm comm, int ms ) {
            // Returns the last Processor result, so Ret.None means the deadline passed with the
            // step still running.
            var end = DateTime.Now.AddMilliseconds( ms );
            int r;
            while( (r = comm.Processor( false )) == Ret.None && DateTime.Now < end ) Thread.Sleep( 1 );
            return r;
        }

        [Fact]
        public void ReceiveRestartAfterAnAckedPacketKeepsTheTimeout() {
            using( var h = new Harness() )
            using( var comm = new Comm( null ) ) {
                comm.SetValue( "type", "tcp_in" );
                comm.SetValue( "ip", "127.0.0.1" );
                comm.SetValue( "port", h.Port.ToString() );
                Assert.Equal( Ret.None, comm.Open_Init() );
                var connect = h.Connect();
                Assert.Equal( Ret.Ok, Run( comm, 5000 ) );
                var peer = connect.Result;

                var pkt = new Packet( null );
                comm.Receive_Init( pkt.GetStream(), 5000 );
                // Runs on another task because SendAndWaitAck blocks until the ACK, which comes
                // while Run drives Processor.
                var acked = Task.Run( () => peer.SendAndWaitAck( Harness.Pkt( "00", "000001" ) ) );
                Assert.Equal( Ret.Ok, Run( comm, 5000 ) );
                Assert.True( acked.Result );

                comm.Receive_Restart();
                Assert.Equal( Ret.None, Run( comm, 300 ) );
            }
        }

    }

}
