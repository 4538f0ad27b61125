/*
 * Runs the link protocol as a step machine on top of one transport. The transport is chosen by the
 * pool's "type" value. Each *_Init method prepares an operation and stores its step function in
 * Proc. The caller then calls Processor repeatedly until the result is not Ret.None. Outgoing
 * packets are written from a buffer and, if asked, followed by a wait for a one-byte ACK packet.
 * Incoming packets are read as a 2-byte big-endian length followed by that many bytes. The first
 * of those bytes is returned as a control symbol, and an STX packet is answered with an ACK. Read
 * and write progress lives in shared fields, so only one operation runs at a time.
 */
using System;
using System.IO;
using System.IO.Ports;

namespace SelneTec {
    internal class Comm
        : IStrValue
        , IDisposable
    {
        /// <summary>
        /// Values count from 0 in declaration order and become the low 16 bits of the error code
        /// that MakeErr builds.
        /// </summary>
        internal enum Err : uint {
            TypeNotSpecified,
            InvalidCommType,
            InternalError,
            NoIo,
            UserCancel,
            RxTimeout,
            RxPktToBig,
            RxEot,
            UnexpectedPkt,
            InvalidRxCtrlSym
        };

        /// <summary>
        /// Caps a single Io.Read, so a larger payload is gathered over several receive steps.
        /// </summary>
        const int RdBufSize = 0x400;
        /// <summary>
        /// Largest length a 2-byte header can express; used as the packet size limit by
        /// Receive_Init.
        /// </summary>
        const int MaxPktSize = 0x_FFFF;

        /// <summary>
        /// Pool key that selects the transport; Open_Init hands the whole pool to the transport's
        /// Open for its own keys.
        /// </summary>
        const string Comm_Type    = "type";
        const string CommType_Serial = "serial";
        const string CommType_TcpIn  = "tcp_in";

        internal int MakeErr(Err err) {
            return Ret.MakeErr( PObj.Comm, (uint)err );
        }

        StrValuePool pool = new StrValuePool();
        LogWrap Log = new LogWrap();

        public Comm( Loger log ) {
            Log.Init( log, "llp");
        }

        public int SetValue(string name, string value) {
            return SVPFuncs.SetValue( pool, name, value );
        }
        public int GetValue(string name, out string value) {
            return SVPFuncs.GetValue( pool, name, out value );
        }

        /// <summary>
        /// Releases the small control stream and the transport; the packet stream passed by the
        /// caller is not disposed here.
        /// </summary>
        public void Dispose() {
            Log.Dispose();

            if( SmallStrm != null ) {
                SmallStrm.Dispose();
                SmallStrm = null;
            }
            if( Io != null ) {
                Io.Dispose();
                Io = null;
            }
            WrBuf = null;
        }

        public ECommState GetState() {
            // Before Open_Init, and after a finished close, there is no transport, so the state is
            // reported as Closed.
            if( Io == null ) return ECommState.Closed;
            return Io.GetState();
        }

        public void ReadDrop() {
            if( Io != null ) Io.ReadDrop();
        }

        /// <summary>
        /// Drives the current operation by one step. Any result other than Ret.None ends the
        /// operation and clears Proc, so further calls return InternalError until another *_Init
        /// starts a new one. When cancel is true, the step functions return UserCancel.
        /// </summary>
        public int Processor( bool cancel ) {
            if( Proc == null ) {
                return MakeErr( Err.InternalError );
            }

            int res = Proc( cancel );
            if( res != Ret.None ) {
                Proc = null;
            }
            return res;
        }

        //############################################################
        #region io_proc
        public int Open_Init() {
            // The type must match "serial" or "tcp_in" exactly; any other value gives
            // InvalidCommType and leaves Io unchanged.
            if( !pool.ContainsKey( Comm_Type ) ) {
                return MakeErr( Err.TypeNotSpecified );
            }
            if( pool[Comm_Type] == CommType_Serial ) {
                Io = new CommSerial( Log.GetLogObject() );
            } else if( pool[Comm_Type] == CommType_TcpIn ) {
                Io = new CommTcpIn( Log.GetLogObject() );
            }
            else {
                return MakeErr( Err.InvalidCommType );
            }
            // Proc is set before Io.Open, so later Processor calls forward to the transport's
            // Processor whether Open finished at once or is still waiting.
            Proc = Proc_Opening;
            return Io.Open( pool );
        }

        private int Proc_Opening( bool cancel ) {
            if( Io != null ) {
                return Io.Processor( cancel );
            }
            return MakeErr( Err.NoIo );
        }

        public int Close_Init() {
            if( Io == null ) {
                return MakeErr( Err.NoIo );
            }
            // Closing goes through Processor too; Proc_Closing disposes the transport once it
            // reports completion.
            Proc = Proc_Closing;
            return Io.Close();
        }

        private int Proc_Closing( bool cancel ) {
            if( Io == null ) {
                return MakeErr( Err.NoIo );
            }

            // Once the transport reports anything other than None, it is disposed and Io is
            // cleared, so GetState says Closed and a new Open_Init is needed.
            int res = Io.Processor( cancel );
            if( res != Ret.None ) {
                Io.Dispose();
                Io = null;
            }
            return res;
        }

        /// <summary>
        /// Builds the 3-byte frame 00 01 symbol: a length of 1 followed by the symbol byte. With
        /// ack_timeout 0 no ACK is awaited afterwards.
        /// </summary>
        private void transmit_simple_init( ECtrlSymbols symbol, int ack_timeout = 0 ) {
            SmallStrm.SetLength( 0 );
            SmallStrm.WriteByte( 0x00 );
            SmallStrm.WriteByte( 0x01 );
            SmallStrm.WriteByte( (byte)symbol );
            // GetBuffer exposes the stream's whole backing array, which can be longer than the
            // data, so the size is taken from Length.
            WrBuf = SmallStrm.GetBuffer();
            WrSize = (int)SmallStrm.Length;
            WrPos = 0;
            WrWaitAck = (ack_timeout != 0);
            // Stores a nonzero ack_timeout as RdTimer's timeout; Proc_Transmit_WaitAck_Init relies
            // on this by passing 0 to receive_init. 0 keeps the receive timeout, so the ACK that
            // Proc_Receive sends leaves it for Receive_Restart.
            if( ack_timeout != 0 ) RdTimer.SetTimeout( ack_timeout );
        }

        /// <summary>
        /// Returns Ret.Ok once all WrSize bytes are written, None while some remain, or a negative
        /// error from cancel, a missing transport or Io.Write.
        /// </summary>
        private int transmit( bool cancel ) {
            if( cancel ) {
                return MakeErr( Err.UserCancel );
            }
            if( Io == null ) {
                return MakeErr( Err.NoIo );
            }
            // Both transports either write the full count or return a negative error; partial
            // progress is still handled by advancing WrPos.
            int res = Io.Write( WrBuf, WrPos, WrSize );
            if( res > 0 ) {
                WrPos += res;
                WrSize -= res;
                res = WrSize <= 0 ? Ret.Ok : Ret.None;
            }
            return res;
        }

        /// <summary>
        /// The stream is sent exactly as it stands from offset 0 to Length. Its buffer is
        /// referenced rather than copied, so the caller must not change it until the operation
        /// ends.
        /// </summary>
        public int Transmit_Init( MemoryStream strm, int ack_timeout ) {
            WrBuf = strm.GetBuffer();
            WrSize = (int)strm.Length;
            WrPos = 0;
            WrWaitAck = (ack_timeout != 0);
            if( ack_timeout != 0 ) RdTimer.SetTimeout( ack_timeout );
            Proc = Proc_Transmit;
            Log.Debug( "transmit started" );
            return Ret.None;
        }

        /// <summary>
        /// Sends a lone control symbol as a 1-byte packet; rd_strm is not used.
        /// </summary>
        public int TransmitSimple_Init( ECtrlSymbols symbol, MemoryStream rd_strm, int ack_timeout ) {
            transmit_simple_init( symbol, ack_timeout );
            Proc = Proc_Transmit;
            Log.Debug( "simple transmit started" );
            return Ret.None;
        }

        private int Proc_Transmit( bool cancel ) {
            int res = transmit( cancel );
            // res > 0 means every byte was written; with an ACK wanted the operation continues
            // instead of finishing.
            if( res > 0 ) {
                // transmit ok
                if( WrWaitAck ) {
                    Proc = Proc_Transmit_WaitAck_Init;
                    res = Ret.None;
                } else {
                    Log.Debug( "transmit ok" );
                }
            }
            if( res < 0 ) {
                Log.Debug( "transmit err: "+Ret.ToString(res) );
            }
            return res;
        }

        /// <summary>
        /// Runs as its own step after the write completes, so the ACK wait starts on the next
        /// Processor call.
        /// </summary>
        private int Proc_Transmit_WaitAck_Init( bool cancel ) {
            Log.Debug( "transmit ok, waiting ACK" );
            // Reuses SmallStrm, whose frame has already been fully sent, and allows at most a
            // 1-byte payload. Timeout 0 keeps the ack_timeout stored by the transmit init, which
            // is nonzero whenever WrWaitAck is set, and restarts the timer.
            receive_init( SmallStrm, 1, 0 );
            Proc = Proc_Transmit_WaitAck;
            return Ret.None;
        }

        private int Proc_Transmit_WaitAck( bool cancel ) {
            int res = receive( cancel );
            if( res > 0 ) {
                // A received symbol arrives as its positive byte value; only ACK turns into
                // Ret.Ok.
                if( res == (int)ECtrlSymbols.ACK ) {
                    Log.Debug( "ACK received" );
                    res = Ret.Ok; // transmit ok'ed by ack
                } else
                if( res == (int)ECtrlSymbols.EOT ) {
                    Log.Debug( "EOT received" );
                    res = MakeErr( Err.RxEot );
                }
                else {
                    Log.Debug( "unexpected '0x"+res.ToString("X2")+"' pkt received" );
                    res = MakeErr( Err.UnexpectedPkt );
                }
            }
            return res;
        }

        /// <summary>
        /// Resets the receive state to wait for a new 2-byte header. A nonzero timeout replaces the
        /// stored one; 0 keeps the previous value. The timer restarts in both cases.
        /// </summary>
        private void receive_init( MemoryStream strm, int max_pkt_size, int timeout ) {
            RdStrm = strm;
            RdStrm.SetLength(0);
            if( timeout != 0 ) RdTimer.SetTimeout( timeout );
            RdTimer.Restart();
            RdMaxPktSize = max_pkt_size;
            RdState_WaitSize = true;
            RdIsValid = true;
            Log.Debug( "rx pkt init, max_size:"+max_pkt_size+", t:"+RdTimer.GetTimeout() );
        }

        /// <summary>
        /// Same as receive_init, but keeps the stream, size limit and timeout from the previous
        /// call.
        /// </summary>
        private void receive_restart() {
            RdStrm.SetLength(0);
            RdTimer.Restart();
            RdState_WaitSize = true;
            RdIsValid = true;
            Log.Debug( "rx pkt restart" );
        }

        /// <summary>
        /// Makes one non-blocking read attempt. It returns None while the packet is incomplete, the
        /// first payload byte when a packet ends, or a negative error.
        /// </summary>
        private int receive( bool cancel ) {
            if( cancel ) {
                return MakeErr( Err.UserCancel );
            }
            if( Io == null ) {
                return MakeErr( Err.NoIo );
            }
            // Expiry is only noticed here, so a timeout surfaces on the first Processor call after
            // the timer fires.
            if( RdTimer.IsExpired() ) {
                return MakeErr( Err.RxTimeout );
            }

            int read_size;
            if( RdState_WaitSize ) {
                // Reads no further than the end of the header, so payload bytes are never mixed
                // into the size. For example, with 1 header byte already stored, exactly 1 more is
                // requested.
                read_size = 2-(int)RdStrm.Length;
            } else {
                read_size = RdRest;
            }
            if( read_size > RdBufSize ) {
                read_size = RdBufSize;
            }

            int res = Io.Read( RdBuf, 0, read_size );
            // 0 means no data is waiting yet; a negative value is a transport error passed through
            // unchanged.
            if( res <= 0 ) {
                return res;
            }

            // For an oversized packet, bytes are still read and counted but not stored, so the
            // whole packet is consumed before RxPktToBig is reported.
            if( RdIsValid ) {
                RdStrm.Write( RdBuf, 0, res );
            }

            if( RdState_WaitSize ) {
                if( RdStrm.Length >= 2 ) {
                    var hdr = RdStrm.GetBuffer();
                    // The length is big-endian: header bytes 0x01 0x02 give 0x0102 = 258 payload
                    // bytes.
                    RdRest = hdr[0];
                    RdRest <<= 8;
                    RdRest |= hdr[1];
                    Log.Debug( "rx pkt size:"+RdRest );
                    // A zero-length packet is skipped: the stream is emptied and the header state
                    // stays on, so waiting continues under the same timer.
                    if( RdRest == 0 ) {
                        Log.Debug( "zero size pkt received" );
                        RdStrm.SetLength(0);
                    } else {
                        RdIsValid = (RdRest <= RdMaxPktSize);
                        RdState_WaitSize = false;
                        if( !RdIsValid ) {
                            Log.Debug( "to big pkt detected" );
                        }
                    }
                }
                res = Ret.None;
            } else {
                // For example, with RdRest 258, a read of 256 leaves 2 and returns None; the next
                // read of 2 reaches 0 and ends the packet.
                RdRest -= res;
                if( RdRest <= 0 ) {
                    // eop
                    if( RdIsValid ) {
                        // Index 2 is the first payload byte, right after the 2-byte header.
                        res = RdStrm.GetBuffer()[2];
                        if( res == 0 ) { // 0x00 = invalid symbol
                            res = MakeErr( Err.InvalidRxCtrlSym );
                        }
                    } else {
                        res = MakeErr( Err.RxPktToBig );
                    }
                } else {
                    res = Ret.None;
                }
            }
            return res;
        }

        /// <summary>
        /// On success the stream holds the whole packet, header included, starting at offset 0.
        /// </summary>
        public int Receive_Init( MemoryStream strm, int timeout ) {
            receive_init( strm, MaxPktSize, timeout );
            Proc = Proc_Receive;
            return Ret.None;
        }

        /// <summary>
        /// Waits for another packet in the same stream, discarding what it held, and restarts the
        /// timer with the stored timeout.
        /// </summary>
        public void Receive_Restart() {
            receive_restart();
            Proc = Proc_Receive;
        }

        private int Proc_Receive( bool cancel ) {
            int res = receive( cancel );
            if( res > 0 ) {
                switch( res ) {
                    case (int)ECtrlSymbols.STX:
                        Log.Debug( "pkt received, transmiting ack..." );
                        // With ack_timeout 0, the ACK is sent without waiting for any reply.
                        transmit_simple_init( ECtrlSymbols.ACK );
                        Proc = Proc_Receive_TxAck;
                        res = Ret.None;
                        break;
                    case (int)ECtrlSymbols.EOT:
                        Log.Debug( "EOT received" );
                        res = MakeErr( Err.RxEot );
                        break;
                    // Finishes with Ret.Ok and sends no ACK, unlike STX.
                    case (int)ECtrlSymbols.ETB:
                        Log.Debug( "status pkt received" );
                        res = Ret.Ok; // 0x17 always correct, no resp
                        break;
                    default:
                        Log.Debug( "unexpected '0x"+res.ToString("X2")+"' pkt received" );
                        res = MakeErr( Err.UnexpectedPkt );
                        break;
                }
            }
            if( res < 0 ) {
                Log.Debug( "receive err:"+Ret.ToString(res) );
            }
            return res;
        }

        /// <summary>
        /// Returns Ret.Ok once the ACK is fully written; the received packet stays in the stream
        /// given to Receive_Init.
        /// </summary>
        private int Proc_Receive_TxAck( bool cancel ) {
            int res = transmit( cancel );
            if( res != Ret.None ) {
                Log.Debug( "transmit ack r:"+Ret.ToString(res) );
            }
            return res;
        }

        #endregion

        /// <summary>
        /// Set by Open_Init, cleared after a completed close or on Dispose.
        /// </summary>
        IComm Io = null;

        /// <summary>
        /// WrBuf is not owned here: it is the backing array of the caller's stream or of SmallStrm.
        /// WrPos and WrSize are the next offset and the bytes still to send.
        /// </summary>
        byte[] WrBuf;
        int WrSize;
        int WrPos;
        bool WrWaitAck;

        /// <summary>
        /// RdStrm is the caller's stream (or SmallStrm during an ACK wait). RdRest holds payload
        /// bytes still expected once RdState_WaitSize is false. RdIsValid turns false when the
        /// announced length exceeds RdMaxPktSize.
        /// </summary>
        MemoryStream RdStrm;
        MemoryStream SmallStrm = new MemoryStream(16);
        byte[] RdBuf = new byte[RdBufSize];
        int RdRest;
        int RdMaxPktSize;
        bool RdIsValid;
        ExpTimer RdTimer = new ExpTimer();
        bool RdState_WaitSize;

        /// <summary>
        /// Current step function; null when no operation is running.
        /// </summary>
        Func<bool,int> Proc;
    }

}
