/*
 * Carries a connected device and its connection type as event arguments.
 */
using System;

namespace SelbeRix
{
    public class DorribexDeviceEventArgs : EventArgs
    {
        public ISelbeRixDevice SelbeRixDevice { get; set; }

        public DorribexDeviceConnectionType ConnectionType { get; set; }
    }
}
