using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace SelneTec {

    public class OperationTests {

        [Fact]
        public void OpenAndCloseOverTcpIn() {
            using( var h = new Harness() ) {
                h.Open();
                Assert.Equal( Ret.Ok, h.Exec( Ecr.ECmd.Close ) );
                h.WaitState( Harness.Idle );
            }
        }

        [Fact]
        public void SaleRunsFromStartToEot() {
            using( var h = new Harness() ) {
                h.OpenStandIn();
                h.Set( "operation", "sale" );
                h.Set( "req.04", "100" );
                Assert.Equal( Ret.Ok, h.Exec( Ecr.ECmd.Start ) );
                Assert.Equal( "000001", h.Get( "rsp.00" ) );
                Assert.Equal( Ret.Ok, h.Exec( Ecr.ECmd.Continue ) );
                Assert.Equal( "OK", h.Get( "rsp.06" ) );
                Assert.Equal( "100", h.Get( "rsp.04" ) );
                Assert.Equal( "04=100\n03=S\n00=000001\n62=2.0.1\n63=IIW 2016", h.Get( "rsp.BinDATA" ) );
                h.WaitState( Harness.Ready );
                Assert.Equal( string.Empty, File.ReadAllText( h.SessionFile ) );
            }
        }

        [Fact]
        public void Dc2SynAndCanOperations() {
            using( var h = new Harness() ) {
                h.OpenStandIn();
                h.Set( "operation", "sale_crb" );
                Assert.Equal( Ret.Ok, h.Exec( Ecr.ECmd.Start ) );
                Assert.Equal( Ret.Ok, h.Exec( Ecr.ECmd.Continue ) );
                Assert.Equal( "S", h.Get( "rsp.03" ) );
                h.WaitState( Harness.Ready );

                h.Set( "operation", "run_app" );
                Assert.Equal( Ret.Ok, h.Exec( Ecr.ECmd.Start ) );
                Assert.Equal( "000002", h.Get( "rsp.00" ) );
                Assert.Equal( Ret.Ok, h.Exec( Ecr.ECmd.Continue ) );
                h.WaitState( Harness.Ready );

                h.Set( "operation", "return_to_amm" );
                // return_to_amm runs with Start alone and goes back to Ready without a Continue.
                Assert.Equal( Ret.Ok, h.Exec( Ecr.ECmd.Start ) );
                h.WaitState( Harness.Ready );
            }
        }

        [Fact]
        public void CancelWhileWaitingForTheResultSendsEot() {
            using( var h = new Harness() ) {
                var peer = h.Open();
                var cont = h.StartAndContinue( peer, "balance", "000005" );
                // StartAndContinue returns once the peer has ACKed the request, so Continue is
                // waiting for the result; Cancel returns Ret.None at once, and the pending
                // Continue ends with UserCancel.
                Assert.Equal( Ret.None, h.Exec( Ecr.ECmd.Cancel ) );
                Assert.Equal( Harness.CommErr( Comm.Err.UserCancel ), cont.Result );
                Assert.Equal( new[] { Harness.EOT }, peer.Receive() );
            }
        }

        [Fact]
        public void NoContinueInTimeEndsWithEot() {
            using( var h = new Harness() ) {
                var peer = h.Open();
                var results = new BlockingCollection<int>();
                h.Ecr.onExecEnd += ( r, state, arg ) => results.Add( r );
                h.Set( "operation", "sale" );
                // With t_continue at 300 ms and no Continue run, the wait after Start's Ok
                // expires: the peer gets an EOT, and onExecEnd reports WaitContinueTimeout as a
                // second result.
                h.Set( "t_continue", "300" );
                Assert.Equal( Ret.None, h.Exec( Ecr.ECmd.Start ) );
                Harness.Init( peer, ECtrlSymbols.DC4, "000005" );
                Assert.Equal( Ret.Ok, results.Take() );
                Assert.Equal( new[] { Harness.EOT }, peer.Receive() );
                Assert.Equal( Harness.WaitContinueTimeout, results.Take() );
                h.WaitState( Harness.Ready );
            }
        }

        [Fact]
        public void WrongTag03SavesTheSessionForAForcedCancel() {
            using( var h = new Harness() ) {
                var peer = h.Open();
                // Shortens the ACK wait to 500 ms; this peer never answers the DC4 that the
                // library sends at the end.
                h.Set( "t_ack", "500" );
                var cont = h.StartAndContinue( peer, "sale", "000009" );
                // A sale request carries 03 = S, so a result with 03 = R fails with InvalidRsp
                // even though the library ACKed the packet.
                Assert.True( peer.SendAndWaitAck( Harness.Pkt( "00", "000009", "03", "R", "06", "OK" ) ) );
                Assert.Equal( Harness.InvalidRsp, cont.Result );
                Assert.Equal( new[] { Harness.EOT }, peer.Receive() );
                // After the EOT the library starts a forced cancel with DC4, and it has saved
                // session 000009 to the file.
                Assert.Equal( new[] { (byte)ECtrlSymbols.DC4 }, peer.Receive() );
                Assert.Equal( "000009", File.ReadAllText( h.SessionFile ) );
            }
        }

        [Fact]
        public void ForcedCancelOnReadyCancelsTheSavedSession() {
            using( var h = new Harness() ) {
                // A session left in the file makes Open run a forced cancel before reaching Ready.
                File.WriteAllText( h.SessionFile, "000042" );
                var results = new BlockingCollection<int>();
                h.Ecr.onExecEnd += ( r, state, arg ) => results.Add( r );
                var connect = h.Connect();
                Assert.Equal( Ret.None, h.Exec( Ecr.ECmd.Open ) );
                // The first result is the Open itself; the second, after the peer's result, is the
                // forced cancel's.
                Assert.Equal( Ret.Ok, results.Take() );
                var peer = connect.Result;
                Harness.Init( peer, ECtrlSymbols.DC4, "000043" );
                var req = Harness.Request( peer );
                string value;
                req.GetByTag( "03", out value );
                Assert.Equal( "r", value );
                req.GetByTag( "18", out value );
                Assert.Equal( "000042", value );
                Assert.True( peer.SendAndWaitAck( Harness.Pkt( "00", "000043", "03", "r", "06", "OK" ) ) );
                Assert.Equal( Ret.Ok, results.Take() );
                // The library sends its EOT unasked after the forced cancel, then clears the
                // session file.
                Assert.Equal( new[] { Harness.EOT }, peer.Receive() );
                h.WaitState( Harness.Ready );
                Assert.Equal( "OK", h.Get( "rsp.06" ) );
                Assert.Equal( string.Empty, File.ReadAllText( h.SessionFile ) );
            }
        }

        [Fact]
        public void EventsReportStatesPosStateAndResults() {
            using( var h = new Harness() ) {
                var results = new BlockingCollection<int>();
                var pos = new List<string>();
                h.Ecr.onExecEnd += ( r, state, arg ) => results.Add( r );
                h.Ecr.onPosStateChanged += ( state, msg ) => pos.Add( state+"/"+msg );
                var connect = h.Connect();
                Assert.Equal( Ret.None, h.Exec( Ecr.ECmd.Open ) );
                Assert.Equal( Ret.Ok, results.Take() );
                h.WaitState( Harness.Ready );
                var peer = connect.Result;
                var serve = Task.Run( peer.Serve );
                h.Set( "operation", "sale" );
                Assert.Equal( Ret.None, h.Exec( Ecr.ECmd.Start ) );
                Assert.Equal( Ret.Ok, results.Take() );
                Assert.Equal( Ret.None, h.Exec( Ecr.ECmd.Continue ) );
                Assert.Equal( Ret.Ok, results.Take() );
                h.WaitState( Harness.Ready );
                Assert.Equal( Ret.None, h.Exec( Ecr.ECmd.Close ) );
                Assert.Equal( Ret.Ok, results.Take() );
                h.WaitState( Harness.Idle );
                Assert.Equal( new[] { "card/insert card" }, pos );
                Assert.Equal( new[] { Harness.Opening, Harness.Ready, Harness.OperationInit, Harness.WaitContinue,
                    Harness.OperationStart, Harness.SendEot, Harness.Ready, Harness.Closing, Harness.Idle }, h.States.SkipWhile( s => s == Harness.Idle ) );
                // Serve ends once Close has shut the link.
                Assert.True( serve.Wait( 5000 ) );
            }
        }

        [Fact]
        public void DroppedLinkReopensAndCloseFromWaitContinueSendsEot() {
            using( var h = new Harness() ) {
                // Disposing the peer drops the link; the library falls back to Opening and accepts
                // a new connection without another Open.
                h.Open().Dispose();
                h.WaitState( Harness.Opening );
                var peer = h.Connect().Result;
                h.WaitState( Harness.Ready );

                h.Set( "operation", "sale" );
                var start = Task.Run( () => h.Exec( Ecr.ECmd.Start ) );
                Harness.Init( peer, ECtrlSymbols.DC4, "000001" );
                Assert.Equal( Ret.Ok, start.Result );
                // Start has returned, so the library is waiting for Continue; Close from there
                // sends the peer an EOT before going Idle.
                Assert.Equal( Ret.Ok, h.Exec( Ecr.ECmd.Close ) );
                Assert.Equal( new[] { Harness.EOT }, peer.Receive() );
                h.WaitState( Harness.Idle );
            }
        }

        [Fact]
        public void ExecAndOpenRefuseWhatTheyCannotRun() {
            using( var h = new Harness( null ) ) {
                Assert.Equal( Harness.UnknownCmd, h.Exec( (Ecr.ECmd)7 ) );
                // Start before Open is refused, while Close on an idle Ecr returns Ok.
                Assert.Equal( Harness.UnexpectedCmd, h.Exec( Ecr.ECmd.Start ) );
                Assert.Equal( Ret.Ok, h.Exec( Ecr.ECmd.Close ) );

                // Each step adds one setting, and Open fails on the next thing missing or wrong: a
                // comm pool with no type, an unknown type, no ip, an ip given as a host name, no
                // port, then a port that is not a number.
                var steps = new (string, string, int)[] {
                    ( "comm.x", "", Harness.CommErr( Comm.Err.TypeNotSpecified ) ),
                    ( "comm.type", "modem", Harness.CommErr( Comm.Err.InvalidCommType ) ),
                    ( "comm.type", "tcp_in", Ret.MakeErr( PObj.CommSockIn, (uint)CommTcpIn.Err.NoAdr ) ),
                    ( "comm.ip", "localhost", Ret.MakeErr( PObj.CommSockIn, (uint)CommTcpIn.Err.InvalidAdr ) ),
                    ( "comm.ip", "127.0.0.1", Ret.MakeErr( PObj.CommSockIn, (uint)CommTcpIn.Err.NoPort ) ),
                    ( "comm.port", "port", Ret.MakeErr( PObj.CommSockIn, (uint)CommTcpIn.Err.InvalidPort ) ),
                };
                foreach( var (name, value, err) in steps ) {
                    h.Set( name, value );
                    Assert.Equal( err, h.Exec( Ecr.ECmd.Open ) );
                    // Each failed Open leaves the Ecr Idle before the next step.
                    h.WaitState( Harness.Idle );
                }
            }
        }

    }

}
