/*
 * Test helper: an Ecr set up for tcp_in on a free loopback port with a temporary session file,
 * the states it reports, and the scripted peer's steps that play the terminal.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace SelneTec {

    internal class Harness
        : IDisposable
    {
        // EPublicState values as onStateChanged and onExecEnd report them.
        public const int Idle = 0, Opening = 1, Ready = 2, WaitContinue = 3, OperationInit = 4,
            OperationStart = 5, ForcedCancel = 6, SendEot = 7, Closing = 8;
        public const byte ACK = (byte)ECtrlSymbols.ACK, EOT = (byte)ECtrlSymbols.EOT;

        public readonly Ecr Ecr = new Ecr();
        /// <summary>
        /// The Idle that the worker reports as it starts may come before the handler is attached.
        /// </summary>
        public readonly List<int> States = new List<int>();
        public readonly string SessionFile = Path.GetTempFileName();
        public readonly int Port = FreePort();

        public Harness( string type = "tcp_in" ) {
            Ecr.onStateChanged += state => {
                lock( States ) {
                    States.Add( state );
                    Monitor.PulseAll( States );
                }
            };
            Set( "session_data_path", SessionFile );
            if( type == null ) return;
            Set( "comm.type", type );
            Set( "comm.ip", "127.0.0.1" );
            Set( "comm.port", Port.ToString() );
        }

        static int FreePort() {
            var l = new TcpListener( IPAddress.Loopback, 0 );
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public void Set( string name, string value ) {
            Assert.Equal( Ret.Ok, Ecr.SetValue( name, value ) );
        }

        public string Get( string name ) {
            string value;
            Ecr.GetValue( name, out value );
            return value;
        }

        public int Exec( Ecr.ECmd cmd ) {
            return Ecr.Exec( (int)cmd, null );
        }

        /// <summary>
        /// Waits until the last reported state is the one given.
        /// </summary>
        public void WaitState( int state ) {
            var end = DateTime.Now.AddSeconds( 15 );
            lock( States ) {
                while( States.Count == 0 || States[States.Count-1] != state ) {
                    var left = end-DateTime.Now;
                    Assert.True( left > TimeSpan.Zero, "state "+state+" not reached" );
                    Monitor.Wait( States, left );
                }
            }
        }

        public Task<Terminal> Connect() {
            return Task.Run( () => new Terminal( Terminal.Connect( "127.0.0.1", Port ) ) );
        }

        /// <summary>
        /// Opens the link in blocking mode with a peer connecting, and waits for Ready.
        /// </summary>
        public Terminal Open() {
            var peer = Connect();
            Assert.Equal( Ret.Ok, Exec( Ecr.ECmd.Open ) );
            WaitState( Ready );
            return peer.Result;
        }

        /// <summary>
        /// Opens the link with the terminal stand-in serving it.
        /// </summary>
        public void OpenStandIn() {
            new Thread( Open().Serve ) { IsBackground = true }.Start();
        }

        public static Packet Pkt( params string[] tag_values ) {
            var pkt = new Packet( null );
            for( int i = 0; i < tag_values.Length; i += 2 ) {
                pkt.SetByTag( tag_values[i], tag_values[i+1] );
            }
            return pkt;
        }

        /// <summary>
        /// The peer's side of an operation's start: the control symbol, its ACK, and the init
        /// packet with a session number, ACKed by the library.
        /// </summary>
        public static void Init( Terminal peer, ECtrlSymbols sym, string session ) {
            Assert.Equal( new[] { (byte)sym }, peer.Receive() );
            peer.Send( ACK );
            Assert.True( peer.SendAndWaitAck( Pkt( "00", session, "03", "?" ) ) );
        }

        /// <summary>
        /// Reads the request and ACKs it.
        /// </summary>
        public static Packet Request( Terminal peer ) {
            var frame = peer.Receive();
            peer.Send( ACK );
            return Terminal.ToPacket( frame );
        }

        /// <summary>
        /// Starts the operation with the peer playing its init, then runs Continue on another
        /// thread and returns that run once the peer has ACKed the request.
        /// </summary>
        public Task<int> StartAndContinue( Terminal peer, string operation, string session ) {
            Set( "operation", operation );
            var start = Task.Run( () => Exec( Ecr.ECmd.Start ) );
            Init( peer, ECtrlSymbols.DC4, session );
            Assert.Equal( Ret.Ok, start.Result );
            var cont = Task.Run( () => Exec( Ecr.ECmd.Continue ) );
            Request( peer );
            return cont;
        }

        public static int CommErr( Comm.Err err ) {
            return Ret.MakeErr( PObj.Comm, (uint)err );
        }

        // Ecr's private error codes, by their position in Ecr.Err.
        public static readonly int UnknownVar = Ret.MakeErr( PObj.Main, 0 ), UnknownPool = Ret.MakeErr( PObj.Main, 1 ),
            UnknownCmd = Ret.MakeErr( PObj.Main, 2 ), UnexpectedCmd = Ret.MakeErr( PObj.Main, 3 ),
            InvalidValue = Ret.MakeErr( PObj.Main, 7 ), InvalidOpType = Ret.MakeErr( PObj.Main, 8 ),
            WaitContinueTimeout = Ret.MakeErr( PObj.Main, 11 ), InvalidRsp = Ret.MakeErr( PObj.Main, 12 );

        public void Dispose() {
            Ecr.Dispose();
            File.Delete( SessionFile );
        }

    }

}
