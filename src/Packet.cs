/*
 * A packet of the terminal protocol: an ordered set of fields, each a tag and a text value, and
 * one stream that Comm receives into and sends from. On the wire, after Comm's 2-byte big-endian
 * length, the payload starts with STX for a data packet or ETB for a status packet, holds the
 * fields as "tag=value" separated by FS, and ends with ETX, or with ETB for one block of a
 * multi-block packet. Text is UTF-8.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SelneTec {

    internal class Packet
        : IDisposable
    {
        internal enum Err : uint {
            NoField,
            TooShort,
            InvalidSize,
            InvalidFirstByte,
            InvalidLastByte,
            InvalidField
        };

        private int MakeErr( Err err ) {
            return Ret.MakeErr( PObj.Packet, (uint)err );
        }

        const byte FS = 0x1C;

        OrderedDictionary<string,string> Fields = new OrderedDictionary<string,string>();
        /// <summary>
        /// The same object for the packet's life, since Comm keeps a reference to it.
        /// </summary>
        MemoryStream Strm = new MemoryStream();
        LogWrap Log = new LogWrap();

        public Packet( Loger log ) {
            Log.Init( log, "pkt" );
        }

        public MemoryStream GetStream() {
            return Strm;
        }

        public int SetByName( string name, string value ) {
            Fields[name] = value;
            return Ret.Ok;
        }

        public int SetByTag( string tag, string value ) {
            return SetByName( tag, value );
        }

        /// <summary>
        /// Returns the value's length, or NoField with value empty for an absent field.
        /// </summary>
        public int GetByName( string name, out string value ) {
            if( !Fields.TryGetValue( name, out value ) ) {
                value = string.Empty;
                return MakeErr( Err.NoField );
            }
            return value.Length;
        }

        public int GetByTag( string tag, out string value ) {
            return GetByName( tag, out value );
        }

        public void Clear( bool fields, bool stream ) {
            if( fields ) Fields.Clear();
            if( stream ) Strm.SetLength( 0 );
        }

        public void CopyTo( Packet other ) {
            other.Fields = new OrderedDictionary<string,string>( Fields );
        }

        /// <summary>
        /// Rewrites the stream from offset 0 as STX, the fields and ETX, after the 2-byte
        /// big-endian payload length when with_size is set.
        /// </summary>
        public void Make( bool with_size ) {
            Strm.SetLength( 0 );
            if( with_size ) {
                Strm.WriteByte( 0 );
                Strm.WriteByte( 0 );
            }
            Strm.WriteByte( (byte)ECtrlSymbols.STX );
            bool first = true;
            foreach( var f in Fields ) {
                if( !first ) Strm.WriteByte( FS );
                first = false;
                var b = Encoding.UTF8.GetBytes( f.Key+"="+f.Value );
                Strm.Write( b, 0, b.Length );
            }
            Strm.WriteByte( (byte)ECtrlSymbols.ETX );
            if( with_size ) {
                var buf = Strm.GetBuffer();
                int size = (int)Strm.Length-2;
                buf[0] = (byte)(size>>8);
                buf[1] = (byte)size;
            }
        }

        /// <summary>
        /// Replaces the fields with those in the stream and returns the EPacketType as an int:
        /// PosState for an ETB first byte, Multi for STX ... ETB, Simple for STX ... ETX.
        /// </summary>
        public int Parse( bool with_size ) {
            var buf = Strm.GetBuffer();
            int len = (int)Strm.Length;
            int pos = 0;
            if( with_size ) {
                if( len < 2 ) return ParseErr( Err.TooShort );
                if( ((buf[0]<<8)|buf[1]) != len-2 ) return ParseErr( Err.InvalidSize );
                pos = 2;
            }
            if( len-pos < 2 ) return ParseErr( Err.TooShort );

            EPacketType type;
            byte last = buf[len-1];
            if( last != (byte)ECtrlSymbols.ETX && last != (byte)ECtrlSymbols.ETB ) {
                return ParseErr( Err.InvalidLastByte );
            }
            if( buf[pos] == (byte)ECtrlSymbols.ETB ) {
                type = EPacketType.PosState;
            } else if( buf[pos] == (byte)ECtrlSymbols.STX ) {
                type = last == (byte)ECtrlSymbols.ETB ? EPacketType.Multi : EPacketType.Simple;
            } else {
                return ParseErr( Err.InvalidFirstByte );
            }

            var fields = new OrderedDictionary<string,string>();
            var text = Encoding.UTF8.GetString( buf, pos+1, len-pos-2 );
            if( text.Length != 0 ) {
                foreach( var f in text.Split( (char)FS ) ) {
                    int eq = f.IndexOf( '=' );
                    if( eq < 0 ) return ParseErr( Err.InvalidField );
                    fields[f.Substring( 0, eq )] = f.Substring( eq+1 );
                }
            }
            Fields = fields;
            return (int)type;
        }

        private int ParseErr( Err err ) {
            Log.Debug( "parse err: "+err );
            return MakeErr( err );
        }

        public void Dispose() {
            Log.Dispose();
            Strm.Dispose();
        }

    }

}
