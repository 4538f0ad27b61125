/*
 * Provides a one-shot timeout flag on top of System.Threading.Timer. Restart arms the timer for a
 * number of milliseconds. The timer's callback, on a thread-pool thread, sets the flag under a
 * lock, and IsExpired reads it under the same lock, so a polling loop can check for expiry. A
 * stored timeout lets Restart() reuse the last value.
 */
using System;
using System.Threading;

namespace SelneTec {

    internal class ExpTimer
        : IDisposable
    {
        private int timeout = 0;
        private Timer SysTimer;
        private object is_expired_lock = new object();
        private bool is_expired = false;

        public ExpTimer() {
            // Created without a due time, so nothing fires and IsExpired stays false until the
            // first Restart.
            SysTimer = new Timer( SysTimerCallback );
        }

        private void SysTimerCallback( object state ) {
            lock( is_expired_lock ) {
                is_expired = true;
            }
        }

        public void SetTimeout( int t ) {
            timeout = t;
        }

        public int GetTimeout() {
            return timeout;
        }

        /// <summary>
        /// Stops the timer before clearing the flag, so a callback from the previous run cannot
        /// mark the new run as expired. A value of 0 fires almost at once; Timeout.Infinite never
        /// fires.
        /// </summary>
        public void Restart( int t ) {
            if( SysTimer != null ) {
                SysTimer.Change( Timeout.Infinite, Timeout.Infinite );
                lock( is_expired_lock ) {
                    is_expired = false;
                }
                SysTimer.Change( t, Timeout.Infinite );
            }
        }

        public void Restart() {
            Restart( timeout );
        }

        public bool IsExpired() {
            bool res;
            lock( is_expired_lock ) {
                res = is_expired;
            }
            return res;
        }

        /// <summary>
        /// Marks the timer expired, so any further wait on it ends with a timeout rather than
        /// hanging.
        /// </summary>
        public void Dispose() {
            if( SysTimer != null ) {
                SysTimer.Dispose();
                SysTimer = null;
            }

            lock( is_expired_lock ) {
                is_expired = true;
            }
        }

    }

}
