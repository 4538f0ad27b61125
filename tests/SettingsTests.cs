/*
 * Checks how Ecr stores settings by name: plain names go to the main pool, and a prefix such as
 * comm., log. or req. picks another pool. SetValue returns a code, and GetValue returns the
 * value's length or a negative code. The second test checks that log lines are written to the file
 * named by log.path.
 */
using System.IO;
using Xunit;

namespace SelneTec {

    public class SettingsTests {

        [Fact]
        public void SetValueAndGetValueReachEveryPool() {
            using( var h = new Harness() ) {
                var ecr = h.Ecr;
                string value;
                // GetValue returns the value's length, so a positive result means a version string
                // is there.
                Assert.True( ecr.GetValue( "version", out value ) > 0 );
                h.Set( "name", "pos1" );
                Assert.Equal( "pos1", h.Get( "name" ) );
                Assert.Equal( h.SessionFile, h.Get( "session_data_path" ) );

                // The timeout settings accept digits ("1234" reads back with length 4) and refuse
                // a non-numeric value with InvalidValue.
                foreach( var name in new[] { "t_init", "t_init_crb", "t_continue", "t_make", "t_ack" } ) {
                    h.Set( name, "1234" );
                    Assert.Equal( 4, ecr.GetValue( name, out value ) );
                    Assert.Equal( "1234", value );
                    Assert.Equal( Harness.InvalidValue, ecr.SetValue( name, "soon" ) );
                }

                h.Set( "operation", "sale" );
                Assert.Equal( "sale", h.Get( "operation" ) );
                Assert.Equal( Harness.InvalidOpType, ecr.SetValue( "operation", "lunch" ) );
                // After the rejected value, operation reads back with length 0, so the earlier
                // "sale" is not kept.
                Assert.Equal( 0, ecr.GetValue( "operation", out value ) );

                Assert.Equal( Harness.UnknownVar, ecr.SetValue( "colour", "red" ) );
                Assert.True( ecr.GetValue( "colour", out value ) < 0 );
                // The rsp pool is read elsewhere through Get, but SetValue treats it as an unknown
                // pool.
                Assert.Equal( Harness.UnknownPool, ecr.SetValue( "rsp.00", "1" ) );
                Assert.Equal( Harness.UnknownPool, ecr.GetValue( "x.00", out value ) );

                h.Set( "comm.baud", "9600" );
                Assert.Equal( "9600", h.Get( "comm.baud" ) );
                // comm.check is unset here, so reading it fails, while log.path reads back as
                // empty with length 0.
                Assert.True( ecr.GetValue( "comm.check", out value ) < 0 );
                Assert.Equal( 0, ecr.GetValue( "log.path", out value ) );
                Assert.True( ecr.SetValue( "log.level", "1" ) < 0 );

                h.Set( "req.04", "100" );
                Assert.Equal( "100", h.Get( "req.04" ) );
                // Setting the bare pool name to empty clears the req pool, so req.04 is gone
                // afterwards.
                h.Set( "req", "" );
                Assert.True( ecr.GetValue( "req.04", out value ) < 0 );
            }
        }

        [Fact]
        public void LogLinesGoToTheFileAtLogPath() {
            var path = Path.GetTempFileName();
            using( var h = new Harness( "modem" ) ) {
                h.Set( "log.path", path );
                Assert.Equal( path, h.Get( "log.path" ) );
                // Open fails here, yet the state change and the end of the main loop are still
                // logged.
                Assert.True( h.Exec( Ecr.ECmd.Open ) < 0 );
            }
            var lines = File.ReadAllLines( path );
            File.Delete( path );
            Assert.Contains( lines, l => l.Contains( "DBG main: new state: Opening" ) );
            Assert.Contains( lines, l => l.Contains( "INF main: main loop ended" ) );
        }

    }

}
