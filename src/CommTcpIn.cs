/*
 * TCP transport in which the register listens and the terminal connects. Open starts a listener on
 * the configured address and port and begins an asynchronous accept. The accept callback runs on a
 * thread-pool thread: it replaces any current connection with the new one, marks the link Opened
 * and starts the next accept. A later connection therefore always takes over from the previous
 * one. Reads and writes go to the current client socket, and GetState detects a peer that has
 * closed.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace SelneTec {

    internal class CommTcpIn
        : IComm
        , IDisposable
    {
        internal enum Err : uint {
            NoAdr,
            InvalidAdr,
            NoPort,
            InvalidPort,
            OpenError,
            AcceptError,
            ReadError,
            WriteError,
            UserCancel
        };

        private int MakeErr( Err err ) {
            return Ret.MakeErr( PObj.CommSockIn, (uint)err );
        }

        /// <summary>
        /// tcpListener lives from Open until Close or a cancelled open. tcpClient is swapped by the
        /// accept callback, under ClientLock.
        /// </summary>
        TcpListener tcpListener;
        TcpClient   tcpClient;

        const string Param_Ip      = "ip";
        const string Param_Port    = "port";

        /// <summary>
        /// Read and written both by the caller's thread and by the accept callback, under
        /// ClientLock like tcpClient.
        /// </summary>
        ECommState CommState = ECommState.Closed;
        readonly object ClientLock = new object();
        Func<bool,int> Proc;
        LogWrap Log = new LogWrap();

        public CommTcpIn( Loger log ) {
            Log.Init( log, "tcp_in" );
        }

        /// <summary>
        /// Inspected only while Opened. A socket that polls readable with 0 bytes available means
        /// the peer has closed, and the state then turns to Error.
        /// </summary>
        public ECommState GetState() {
            lock( ClientLock ) {
                if( CommState == ECommState.Opened ) {
                    if( tcpClient == null ||
                        (tcpClient.Client.Poll( 0, SelectMode.SelectRead ) &&
                        tcpClient.Client.Available == 0))
                    {
                        Log.Info( "link down" );
                        CommState = ECommState.Error;
                    }
                }
                return CommState;
            }
        }

        /// <summary>
        /// Returns None on success, because the link is up only after a client connects.
        /// Proc_Opening reports when that happens.
        /// </summary>
        public int Open( StrValuePool cfg ) {
            int res;
            IPAddress ip;
            int port;
            if( !cfg.ContainsKey( Param_Ip ) ) {
                res = MakeErr( Err.NoAdr );
            } else if( !IPAddress.TryParse( cfg[Param_Ip], out ip ) ) {
                res = MakeErr( Err.InvalidAdr );
            } else if( !cfg.ContainsKey( Param_Port ) ) {
                res = MakeErr( Err.NoPort );
            } else if( !Int32.TryParse( cfg[Param_Port], out port ) ) {
                res = MakeErr( Err.InvalidPort );
            } else {
                try {
                    Log.Info( "{0}:{1}", cfg[Param_Ip], cfg[Param_Port] );
                    tcpListener = new TcpListener( ip, port );
                    // The backlog of 10 lets up to 10 pending connections queue while the previous
                    // accept is handled.
                    tcpListener.Start( 10 );
                    CommState = ECommState.Opening;
                    Proc = Proc_Opening;
                    tcpListener.BeginAcceptTcpClient( new AsyncCallback(AcceptCallback), tcpListener );
                    res = Ret.None;
                } catch( Exception e ) {
                    Log.Error( "open exception: "+e.ToString() );
                    res = MakeErr( Err.OpenError );
                }
            }

            if( res < 0 ) {
                CommState = ECommState.Error;
            }

            return res;
        }

        // callback for accept
        private void AcceptCallback( IAsyncResult ar ) {
            // Runs outside the caller's thread; the listener arrives through AsyncState.
            try {
                TcpListener listener = (TcpListener)ar.AsyncState;
                // Only one client is kept: the earlier connection is closed before the new one is
                // taken, under the lock, so the caller's thread never sees the swap half done.
                lock( ClientLock ) {
                    CloseClient();
                    tcpClient = listener.EndAcceptTcpClient( ar );

                    if( CommState == ECommState.Opened ) {
                        Log.Info( "new link up" );
                    } else {
                        CommState = ECommState.Opened;
                        Log.Info( "link up" );
                    }
                }
                // Re-arms the accept so a reconnecting terminal can replace the current link.
                listener.BeginAcceptTcpClient( new AsyncCallback(AcceptCallback), listener );
            } catch( Exception e ) {
                // A failed accept leaves no new accept pending; Proc_Opening then reports
                // AcceptError, and an open link reports Error.
                Log.Error( "accept exception: "+e.ToString() );
                CommState = ECommState.Error;
            }
        }

        /// <summary>
        /// Polls the state set by the accept callback: Ok once a client is connected, AcceptError
        /// if the accept failed, otherwise None. Cancel stops the listener.
        /// </summary>
        public int Proc_Opening( bool cancel ) {
            if( cancel ) {
                CloseListener();
                CommState = ECommState.Error;
                return MakeErr( Err.UserCancel );
            }
            if( CommState == ECommState.Opened ) {
                return Ret.Ok;
            }
            if( CommState == ECommState.Error ) {
                return MakeErr( Err.AcceptError );
            }
            return Ret.None;
        }

        private void CloseListener() {
            if( tcpListener !=  null ) {
                tcpListener.Stop();
                tcpListener = null;
            }
        }

        private void CloseClient() {
            lock( ClientLock ) {
                if( tcpClient != null ) {
                    tcpClient.Close();
                    tcpClient = null;
                }
            }
        }

        /// <summary>
        /// Stops listening and drops the client. CommState is left unchanged.
        /// </summary>
        public int Close() {
            CloseListener();
            CloseClient();
            Proc = null;
            return Ret.Ok;
        }

        /// <summary>
        /// Sends the whole range with a blocking Send; any exception, including one from a missing
        /// client, becomes WriteError and the Error state.
        /// </summary>
        public int Write( byte[] buffer, int offset, int count ) {
            lock( ClientLock ) {
                try {
                    tcpClient.Client.Send( buffer, offset, count, SocketFlags.None );
                    return count;
                } catch( Exception e ) {
                    Log.Error( "write exception: "+e.ToString() );
                    CommState = ECommState.Error;
                    return MakeErr( Err.WriteError );
                }
            }
        }

        /// <summary>
        /// Non-blocking like the serial Read: it takes at most Available bytes, so it returns 0
        /// when nothing is waiting. Without a client the exception becomes ReadError.
        /// </summary>
        public int Read( byte[] buffer, int offset, int count ) {
            int res;
            lock( ClientLock ) {
                try {
                    var max = tcpClient.Client.Available;
                    if( max < count ) count = max;

                    if( count > 0 ) {
                        count = tcpClient.Client.Receive( buffer, offset, count, SocketFlags.None );
                    }
                    res = count;
                } catch( Exception e ) {
                    Log.Error( "read exception: "+e.ToString() );
                    CommState = ECommState.Error;
                    res = MakeErr( Err.ReadError );
                }
            }
            return res;
        }

        /// <summary>
        /// With no step pending it reports Ok, which lets a close finish at once.
        /// </summary>
        public int Processor( bool cancel ) {
            if( Proc == null ) {
                return Ret.Ok;
            }
            int res = Proc( cancel );
            if( res != Ret.None ) {
                Proc = null;
            }
            return res;
        }

        public void Dispose() {
            Log.Dispose();
        }

        /// <summary>
        /// Reads and throws away whatever is waiting. Failures are only logged.
        /// </summary>
        public void ReadDrop() {
            try {
                var max = tcpClient.Client.Available;
                if( max > 0 ) {
                    var buf = new byte[max];
                    tcpClient.Client.Receive( buf, 0, max, SocketFlags.None );
                }
            } catch( Exception e ) {
                Log.Error( "drop exception: "+e.ToString() );
            }
        }

    }

}
