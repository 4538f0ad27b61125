/*
 * The cash register's part, in short: hands each name=value argument to Ecr.SetValue, then runs
 * Open, Start, Continue and Close in blocking mode and prints each result. Bare rsp.<tag>
 * arguments are read back after Start and after Continue.
 *   dotnet run --project examples -- comm.type=tcp_in comm.ip=127.0.0.1 comm.port=5000 operation=sale req.04=100 rsp.00 rsp.06
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace SelneTec {

    internal static class Example {

        /// <summary>
        /// The Ready state as onStateChanged reports it. A result comes before the steps that
        /// follow it (an EOT, the return to Ready), so Start and Close wait for Ready first.
        /// </summary>
        const int Ready = 2;

        static int Main( string[] args ) {
            var rsp = new List<string>();
            var ready = new ManualResetEvent( false );
            using( var ecr = new Ecr() ) {
                ecr.onStateChanged += state => { if( state == Ready ) ready.Set(); else ready.Reset(); };
                foreach( var arg in args ) {
                    int eq = arg.IndexOf( '=' );
                    if( eq < 0 ) {
                        rsp.Add( arg );
                        continue;
                    }
                    int r = ecr.SetValue( arg.Substring( 0, eq ), arg.Substring( eq+1 ) );
                    Console.WriteLine( "set "+arg+": "+Ret.ToString( r ) );
                }
                foreach( var cmd in new[] { Ecr.ECmd.Open, Ecr.ECmd.Start, Ecr.ECmd.Continue, Ecr.ECmd.Close } ) {
                    if( cmd == Ecr.ECmd.Start || cmd == Ecr.ECmd.Close ) ready.WaitOne( 10000 );
                    int r = ecr.Exec( (int)cmd, null );
                    Console.WriteLine( cmd+": "+Ret.ToString( r ) );
                    if( cmd == Ecr.ECmd.Start || cmd == Ecr.ECmd.Continue ) {
                        foreach( var name in rsp ) {
                            string value;
                            ecr.GetValue( name, out value );
                            Console.WriteLine( "  "+name+" = "+value );
                        }
                    }
                }
            }
            return 0;
        }

    }

}
