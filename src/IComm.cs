/*
 * The link states a transport reports, and the transport interface that Comm drives.
 */
using System;

namespace SelneTec {

    internal enum ECommState {
        Closed,
        Opening,
        Opened,
        Error
    };

    internal interface IComm
        : IDisposable
    {
        int Open( StrValuePool cfg );
        int Close();
        int Processor( bool cancel );
        ECommState GetState();
        int Read( byte[] buffer, int offset, int count );
        int Write( byte[] buffer, int offset, int count );
        void ReadDrop();
    }

}
