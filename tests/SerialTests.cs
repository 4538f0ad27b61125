/*
 * Runs the ECR's serial link against a Terminal over a real pseudo-terminal pair. Each test gets
 * its own temporary directory, where socat links the ends a and b; the harness uses end a at 9600
 * baud. SetLines writes the line bits the test wants seen, before socat starts and again while a
 * test runs. Dispose tears all of this down.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace SelneTec {

    /// <summary>
    /// Runs over a pty pair from socat, with the modem lines shim preloaded into the test host
    /// (tests/Ecr.Tests.csproj) and the lines read from the file that ECR_MODEM_LINES names.
    /// </summary>
    public class SerialTests
        : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own directory and socat
        /// process.
        /// </summary>
        readonly string dir = Directory.CreateTempSubdirectory( "ecr" ).FullName;
        readonly string lines = Environment.GetEnvironmentVariable( "ECR_MODEM_LINES" );
        readonly Process socat;
        readonly Harness h = new Harness( null );

        public SerialTests() {
            // Lines start all low, so CTS is down when the port opens.
            SetLines( 0 );
            socat = Process.Start( "socat", "pty,link="+dir+"/a,raw,echo=0 pty,link="+dir+"/b,raw,echo=0" );
            // socat makes the links after it starts, so this polls up to 100 times at 50 ms, 5 s
            // in all, then goes on either way.
            for( int i = 0; i < 100 && !File.Exists( dir+"/b" ); i++ ) Thread.Sleep( 50 );
            h.Set( "comm.type", "serial" );
            h.Set( "comm.port", dir+"/a" );
            h.Set( "comm.baud", "9600" );
        }

        void SetLines( int tiocm ) {
            File.WriteAllText( lines, tiocm.ToString() );
        }

        [Fact]
        public void SaleOverSerialWithNoLineWatched() {
            // The Terminal answers on end b in a background thread, so it does not keep the test
            // process alive.
            new Thread( new Terminal( Terminal.OpenDevice( dir+"/b" ) ).Serve ) { IsBackground = true }.Start();
            Assert.Equal( Ret.Ok, h.Exec( Ecr.ECmd.Open ) );
            h.WaitState( Harness.Ready );
            h.Set( "operation", "sale" );
            Assert.Equal( Ret.Ok, h.Exec( Ecr.ECmd.Start ) );
            Assert.Equal( Ret.Ok, h.Exec( Ecr.ECmd.Continue ) );
            Assert.Equal( "OK", h.Get( "rsp.06" ) );
            h.WaitState( Harness.Ready );
        }

        [Fact]
        public void CtsRisingOpensAndFallingReopens() {
            // The CTS bit of the TIOCM line mask.
            const int Cts = 0x20;
            h.Set( "comm.check", "cts" );
            var open = Task.Run( () => h.Exec( Ecr.ECmd.Open ) );
            h.WaitState( Harness.Opening );
            // Open must still be waiting for CTS after this pause.
            Thread.Sleep( 300 );
            h.WaitState( Harness.Opening );
            SetLines( Cts );
            // Open returns only once CTS has risen.
            Assert.Equal( Ret.Ok, open.Result );
            h.WaitState( Harness.Ready );

            // Dropping CTS sends the link through Closing back to Opening, and raising it again
            // returns it to Ready.
            SetLines( 0 );
            h.WaitState( Harness.Opening );
            SetLines( Cts );
            h.WaitState( Harness.Ready );
            Assert.Equal( new[] { Harness.Opening, Harness.Ready, Harness.Closing, Harness.Opening, Harness.Ready }, h.States.SkipWhile( s => s == Harness.Idle ) );
        }

        [Fact]
        public void OpenRefusesBadSettings() {
            // A separate harness has no comm.port set, so Open fails before any other check.
            using( var bare = new Harness( null ) ) {
                bare.Set( "comm.type", "serial" );
                Assert.Equal( Ret.MakeErr( PObj.CommSerial, (uint)CommSerial.Err.NoPortName ), bare.Exec( Ecr.ECmd.Open ) );
            }
            h.Set( "comm.baud", "fast" );
            Assert.Equal( Ret.MakeErr( PObj.CommSerial, (uint)CommSerial.Err.InvalidBaudRate ), h.Exec( Ecr.ECmd.Open ) );
            h.WaitState( Harness.Idle );
            h.Set( "comm.baud", "9600" );
            // Only cts is accepted as a check signal here, so rts is refused.
            h.Set( "comm.check", "rts" );
            Assert.Equal( Ret.MakeErr( PObj.CommSerial, (uint)CommSerial.Err.InvalidCheckSignal ), h.Exec( Ecr.ECmd.Open ) );
            h.WaitState( Harness.Idle );
        }

        /// <summary>
        /// WaitForExit lets socat release the links before the directory holding them is deleted.
        /// </summary>
        public void Dispose() {
            h.Dispose();
            socat.Kill();
            socat.WaitForExit();
            Directory.Delete( dir, true );
        }

    }

}
