using System;

namespace DriverLibrary
{
    /// <summary>
    /// An alarm reported by a device: its code and message.
    /// </summary>
    public class AlarmEventArgs : EventArgs
    {
        public int Code { get; }

        public string Message { get; }

        public AlarmEventArgs(int code, string message)
        {
            Code = code;
            Message = message;
        }
    }
}
