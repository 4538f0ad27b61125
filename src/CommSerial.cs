/*
 * Serial transport for the link layer. Open reads the port name, baud rate and an optional line to
 * watch ("cts", "dsr" or "dcd") from the pool. It opens the port at 8 data bits, no parity, one
 * stop bit, no handshake, with DTR and RTS raised. With no watched line the link is up at once.
 * Otherwise it stays Opening until the line is asserted, which is detected either at open time or
 * by the pin-change event. That event also drops the state to Error when the line falls while
 * Opened. Reads and writes work on the port directly, and reads return only bytes already
 * buffered.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;

namespace SelneTec {
    internal class CommSerial
        : IComm
        , IDisposable
    {
        /// <summary>
        /// Values count from 0 and form the low 16 bits of the codes built by MakeErr.
        /// </summary>
        internal enum Err : uint {
            NoPortName,
            NoBaudRate,
            InvalidBaudRate,
            InvalidCheckSignal,
            NotOpened,
            OpenError,
            UserCancel,
            WriteError,
            ReadError
        };

        private int MakeErr( Err err ) {
            return Ret.MakeErr( PObj.CommSerial, (uint)err );
        }

        /// <summary>
        /// Pool keys for the port name and baud rate, plus the key whose value picks the watched
        /// line.
        /// </summary>
        const string Param_Port    = "port";
        const string Param_Baud    = "baud";
        const string Param_Check   = "check";
        const string Param_Check_Cts = "cts";
        const string Param_Check_Dsr = "dsr";
        const string Param_Check_Dcd = "dcd";

        public ECommState GetState() {
            return CommState;
        }

        private LogWrap Log = new LogWrap();
        SerialPort ComPort = new SerialPort();
        /// <summary>
        /// 0 means no line is watched; otherwise it is the pin-change kind taken from
        /// SignalCheckDict.
        /// </summary>
        SerialPinChange CheckSignal;
        /// <summary>
        /// Starts as the enum's default value, Open sets Opening, Opened or Error, and the
        /// pin-change event can move it from another thread.
        /// </summary>
        ECommState CommState;
        Func<bool,int> Proc;
        Dictionary<string,SerialPinChange>
        SignalCheckDict = new Dictionary<string, SerialPinChange>() {
            {Param_Check_Cts, SerialPinChange.CtsChanged},
            {Param_Check_Dsr, SerialPinChange.DsrChanged},
            {Param_Check_Dcd, SerialPinChange.CDChanged}
        };

        public CommSerial( Loger log ) {
            Log.Init( log, "serial" );
        }

        /// <summary>
        /// Returns Ok when the link is up at once, None when it must wait for the watched line, or
        /// a negative error. Any error also sets CommState to Error.
        /// </summary>
        public int Open( StrValuePool cfg ) {
            int res;

            if( !cfg.ContainsKey( Param_Port ) ) {
                res = MakeErr( Err.NoPortName );
            } else {
                ComPort.PortName = cfg[Param_Port];
                Log.Info( "port name:"+ComPort.PortName );

                int baud;
                if( !cfg.ContainsKey( Param_Baud ) ) {
                    res = MakeErr( Err.NoBaudRate );
                } else if( !Int32.TryParse( cfg[Param_Baud], out baud ) ) {
                    res = MakeErr( Err.InvalidBaudRate );
                } else {
                    ComPort.BaudRate = baud;
                    Log.Info( "port baud:"+ComPort.BaudRate );

                    // Reset before parsing, so an absent or empty "check" value means no line is
                    // watched.
                    CheckSignal = 0;
                    bool check_ok = true;
                    if( cfg.ContainsKey( Param_Check ) && cfg[Param_Check].Length != 0) {
                        // An unknown name such as "rts" fails the lookup and gives
                        // InvalidCheckSignal.
                        check_ok = SignalCheckDict.TryGetValue( cfg[Param_Check], out CheckSignal );
                        if( check_ok ) {
                            Log.Info( "check signal:"+cfg[Param_Check] );
                        }
                    }

                    if( !check_ok ) {
                        res = MakeErr( Err.InvalidCheckSignal );
                    } else {
                        ComPort.DataBits    = 8;
                        ComPort.Parity      = Parity.None;
                        ComPort.StopBits    = StopBits.One;
                        ComPort.Handshake   = Handshake.None;
                        // Handlers are attached before Open so no pin change after opening is
                        // missed.
                        ComPort.ErrorReceived += new SerialErrorReceivedEventHandler(evtErrorReceived);
                        ComPort.PinChanged    += new SerialPinChangedEventHandler(evtPinChanged);
                        try {
                            ComPort.DtrEnable = true;
                            ComPort.RtsEnable = true;
                            ComPort.Open();
                            Log.Info( "port opened" );

                            // With no watched line, GetSignalState(0) returns false, so even then
                            // Open returns None and Proc_Opening finishes on the first Processor
                            // call.
                            if( GetSignalState( CheckSignal ) ) {
                                Log.Info( "link up" );
                                CommState = ECommState.Opened;
                                res = Ret.Ok;
                            } else {
                                Log.Info( "waiting signal..." );
                                Proc = Proc_Opening;
                                CommState = ECommState.Opening;
                                res = Ret.None;
                            }
                        } catch( Exception e ) {
                            Log.Error( "open exception: "+e.ToString() );
                            res = MakeErr( Err.OpenError );
                        }
                    }
                }
            }

            if( res < 0 ) {
                CommState = ECommState.Error;
            }
            return res;
        }

        /// <summary>
        /// With no watched line it succeeds at once. Otherwise it returns None until the pin-change
        /// handler clears Proc, after which Processor returns Ok. Cancel ends the wait with
        /// UserCancel.
        /// </summary>
        public int Proc_Opening( bool cancel ) {
            if( CheckSignal == 0 ) {
                CommState = ECommState.Opened;
                return Ret.Ok;
            }
            if( cancel ) {
                CommState = ECommState.Error;
                return MakeErr( Err.UserCancel );
            }
            return Ret.None;
        }

        /// <summary>
        /// Always succeeds; a port that is not open only has its state and step reset.
        /// </summary>
        public int Close() {
            if( ComPort.IsOpen ) {
                ComPort.DtrEnable = true;
                ComPort.RtsEnable = true;
                ComPort.Close();
            }
            CommState = ECommState.Closed;
            Proc = null;
            return Ret.Ok;
        }

        /// <summary>
        /// Blocks until the port has taken all bytes, then reports the full count; any exception
        /// turns into WriteError and the Error state.
        /// </summary>
        public int Write( byte[] buffer, int offset, int count ) {
            try {
                ComPort.Write( buffer, offset, count );
                return count;
            } catch( Exception e ) {
                Log.Error( "write exception: "+e.ToString() );
                CommState = ECommState.Error;
                return MakeErr( Err.WriteError );
            }
        }

        /// <summary>
        /// Never waits: it asks for at most BytesToRead bytes, so it returns 0 when nothing has
        /// arrived. For example, with 5 bytes buffered and count 1024, it reads 5.
        /// </summary>
        public int Read( byte[] buffer, int offset, int count ) {
            int res;
            try {
                var max = ComPort.BytesToRead;
                if( max < count ) count = max;
                if( count > 0 ) {
                    count = ComPort.Read( buffer, offset, count );
                }
                res = count;
            } catch( Exception e ) {
                Log.Error( "read exception: "+e.ToString() );
                CommState = ECommState.Error;
                res = MakeErr( Err.ReadError );
            }
            return res;
        }

        public void Dispose() {
            Log.Dispose();
            ComPort.Close();
            ComPort.Dispose();
        }

        // evt handling

        void evtErrorReceived( object sender, SerialErrorReceivedEventArgs e ) {
            Log.Error( "err evt: "+e.ToString() );
        }

        /// <summary>
        /// Ignores changes of any line other than the watched one, and does nothing at all when no
        /// line is watched.
        /// </summary>
        void evtPinChanged( object sender, SerialPinChangedEventArgs e ) {
            if( CheckSignal == 0 || e.EventType != CheckSignal ) {
                return;
            }
            var changed = GetSignalState( e.EventType );
            if( CommState == ECommState.Opening ) {
                if( changed ) {
                    Log.Info( "link up" );
                    CommState = ECommState.Opened;
                    // Clearing Proc makes the next Processor call return Ok, which completes a
                    // pending open.
                    Proc = null;
                    return;
                }
            }
            else
            if( CommState == ECommState.Opened ) {
                // The link only drops from Opened to Error; nothing here brings it back to Opened.
                if( ! changed ) {
                    Log.Error( "link down" );
                    CommState = ECommState.Error;
                }
            }
        }

        /// <summary>
        /// Maps a pin-change kind to the current level of that line; any other value, including 0,
        /// gives false.
        /// </summary>
        bool GetSignalState( SerialPinChange st ) {
            switch( st ) {
                case SerialPinChange.CtsChanged:
                    return ComPort.CtsHolding;
                case SerialPinChange.DsrChanged:
                    return ComPort.DsrHolding;
                case SerialPinChange.CDChanged:
                    return ComPort.CDHolding;
            }
            return false;
        }

        /// <summary>
        /// With no step pending it reports Ok, which lets the open and close sequences finish.
        /// </summary>
        public int Processor( bool cancel ) {
            // Read once, since the pin-change handler can clear Proc from its own thread.
            var proc = Proc;
            if( proc == null ) {
                return Ret.Ok;
            }
            int res = proc( cancel );
            if( res != Ret.None ) {
                Proc = null;
            }
            return res;
        }

        /// <summary>
        /// Discards bytes the port has received but not yet read.
        /// </summary>
        public void ReadDrop() {
            ComPort.DiscardInBuffer();
        }

    }

}
