using System;

namespace DriverLibrary
{
    /// <summary>
    /// A signal (the sender, an HXDI) changed its value.
    /// </summary>
    public delegate void SignalChangedEventHandler(object sender, EventArgs e);
}
