/*
 * Checks that a Packet writes its fields as one framed byte sequence and reads them back, and that
 * Parse sorts frames by their first and last marker bytes and rejects bad ones. Load fills a new
 * packet's stream with raw bytes for Parse to read, and Frame builds the exact bytes a packet is
 * expected to hold.
 */
using System.Text;
using Xunit;

namespace SelneTec {

    public class PacketTests {

        static Packet Load( params byte[] bytes ) {
            var pkt = new Packet( null );
            pkt.GetStream().Write( bytes, 0, bytes.Length );
            return pkt;
        }

        /// <summary>
        /// The two-byte big-endian length counts the body plus the two marker bytes but not itself;
        /// for "00=1" it is 6, giving 0x00 0x06 and an 8-byte frame.
        /// </summary>
        static byte[] Frame( byte first, string text, byte last ) {
            var body = Encoding.UTF8.GetBytes( text );
            var frame = new byte[body.Length+4];
            frame[0] = (byte)((body.Length+2)>>8);
            frame[1] = (byte)(body.Length+2);
            frame[2] = first;
            body.CopyTo( frame, 3 );
            frame[frame.Length-1] = last;
            return frame;
        }

        [Fact]
        public void MakeWritesTheWireFormatAndParseReadsItBack() {
            var pkt = Harness.Pkt( "00", "000001", "03", "?" );
            pkt.Make( true );
            // Fields are written as name=value, joined by 0x1C, between 0x02 and 0x03.
            Assert.Equal( Frame( 0x02, "00=000001\u001c03=?", 0x03 ), pkt.GetStream().ToArray() );

            var back = Load( pkt.GetStream().ToArray() );
            Assert.Equal( (int)EPacketType.Simple, back.Parse( true ) );
            string value;
            // GetByName returns the value's length, here 6 for "000001".
            Assert.Equal( 6, back.GetByName( "00", out value ) );
            Assert.Equal( "000001", value );
            back.GetByTag( "03", out value );
            Assert.Equal( "?", value );
            // A missing name gives a negative result and an empty value.
            Assert.True( back.GetByName( "06", out value ) < 0 );
            Assert.Equal( string.Empty, value );

            // The value holds a non-ASCII letter and an '=', and the test checks it comes back
            // unchanged after Make(false) and Parse(false).
            pkt.SetByTag( "BinDATA", "čeks=1" );
            pkt.Make( false );
            back = Load( pkt.GetStream().ToArray() );
            Assert.Equal( (int)EPacketType.Simple, back.Parse( false ) );
            back.GetByName( "BinDATA", out value );
            Assert.Equal( "čeks=1", value );
        }

        [Fact]
        public void ParseTellsPacketKindsAndRejectsMalformedOnes() {
            // A 0x17 start byte marks a PosState frame, a 0x17 end byte marks Multi, and an empty
            // body is still Simple.
            Assert.Equal( (int)EPacketType.PosState, Load( Frame( 0x17, "PosState=1", 0x03 ) ).Parse( true ) );
            Assert.Equal( (int)EPacketType.Multi, Load( Frame( 0x02, "00=1", 0x17 ) ).Parse( true ) );
            Assert.Equal( (int)EPacketType.Simple, Load( Frame( 0x02, "", 0x03 ) ).Parse( true ) );

            Assert.True( Load( 0x00 ).Parse( true ) < 0 );
            Assert.True( Load( 0x00, 0x01, 0x02 ).Parse( true ) < 0 );
            // The length field claims 5 bytes, but only 2 follow it.
            Assert.True( Load( 0x00, 0x05, 0x02, 0x03 ).Parse( true ) < 0 );
            Assert.True( Load( Frame( 0x04, "00=1", 0x03 ) ).Parse( true ) < 0 );
            Assert.True( Load( Frame( 0x02, "00=1", 0x04 ) ).Parse( true ) < 0 );
            // The second field has no '=', so the whole frame is rejected.
            Assert.True( Load( Frame( 0x02, "00=1\u001c03", 0x03 ) ).Parse( true ) < 0 );
        }

    }

}
