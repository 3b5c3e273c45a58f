/*
 * Event argument types: one carries an I/O exception with the time passed in, the other a
 * connection state flag; both are set only through their constructors.
 */
namespace UPScom.Lib.IO
{
    using System;

    public class IOErrorEventArgs : EventArgs
    {
        public IOErrorEventArgs(Exception e, DateTime time)
        {
            this.Exception = e;
            this.Time = time;
        }

        public Exception Exception { get; private set; }

        public DateTime Time { get; private set; }
    }

    public class OnConnectionChangedArgs : EventArgs
    {
        public OnConnectionChangedArgs(bool isConnected)
        {
            this.IsConnected = isConnected;
        }
        public bool IsConnected { get; private set; }
    }



}
