// Stand-in for LibUsbDotNet 2.x, which no registry here serves: only the members SelbeRix calls.
// The devices are the DeviceStandIn objects plugged on the UsbBus of this folder; endpoint 2
// carries their command frames and replies.
using System;
using System.Collections;
using System.Collections.Generic;
using LibUsbDotNet.Main;
using StandIn;

namespace LibUsbDotNet
{
    public interface IUsbDevice
    {
        bool SetConfiguration(byte config);

        bool ClaimInterface(int interfaceId);

        bool ReleaseInterface(int interfaceId);
    }

    public class UsbDeviceInfo
    {
        public string SerialString { get; internal set; }
    }

    public class UsbDevice : IUsbDevice
    {
        internal readonly DeviceStandIn StandIn;

        // False once the device is unplugged: this object then reaches nothing.
        internal bool Attached = true;

        internal UsbDevice(DeviceStandIn standIn, UsbRegistry registry)
        {
            StandIn = standIn;
            UsbRegistryInfo = registry;
            Info = new UsbDeviceInfo { SerialString = standIn.Serial };
        }

        public static UsbRegDeviceList AllDevices
        {
            get { return UsbBus.CdcDevices(); }
        }

        /// <summary>
        /// Closes every device of the bus.
        /// </summary>
        public static void Exit()
        {
            foreach (UsbRegistry registry in UsbBus.CdcDevices())
                registry.Device.Close();
        }

        public UsbDeviceInfo Info { get; private set; }

        public UsbRegistry UsbRegistryInfo { get; private set; }

        public bool IsOpen { get; private set; }

        public bool Open()
        {
            IsOpen = Attached;
            return IsOpen;
        }

        public bool Close()
        {
            IsOpen = false;
            return true;
        }

        public bool SetConfiguration(byte config)
        {
            return IsOpen && config == 1;
        }

        public bool ClaimInterface(int interfaceId)
        {
            return IsOpen;
        }

        public bool ReleaseInterface(int interfaceId)
        {
            return IsOpen;
        }

        public UsbEndpointWriter OpenEndpointWriter(WriteEndpointID endpointId)
        {
            return new UsbEndpointWriter(this);
        }

        public UsbEndpointReader OpenEndpointReader(ReadEndpointID endpointId)
        {
            return new UsbEndpointReader(this);
        }
    }

    public class UsbEndpointWriter : IDisposable
    {
        private readonly UsbDevice _device;

        internal UsbEndpointWriter(UsbDevice device)
        {
            _device = device;
        }

        /// <summary>
        /// Hands the whole frame to the device, which keeps its reply for the reader.
        /// </summary>
        public ErrorCode Write(byte[] buffer, int timeout, out int transferLength)
        {
            transferLength = 0;
            if (!_device.Attached) return ErrorCode.DeviceNotFound;
            if (!_device.IsOpen) return ErrorCode.DeviceNotOpen;

            _device.StandIn.Receive(buffer);
            transferLength = buffer.Length;
            return ErrorCode.Success;
        }

        public void Dispose() { }
    }

    public class UsbEndpointReader : IDisposable
    {
        private readonly UsbDevice _device;

        internal UsbEndpointReader(UsbDevice device)
        {
            _device = device;
        }

        /// <summary>
        /// Gives what the device has waiting, at once: with nothing waiting, 0 bytes and a time-out.
        /// </summary>
        public ErrorCode Read(byte[] buffer, int timeout, out int transferLength)
        {
            transferLength = 0;
            if (!_device.Attached) return ErrorCode.DeviceNotFound;

            // The timeout is never waited: LibUsbDotNet blocks up to timeout milliseconds for
            // data, while this returns IoTimedOut at once when no reply waits.
            transferLength = _device.StandIn.TakeReply(buffer);
            return transferLength > 0 ? ErrorCode.Success : ErrorCode.IoTimedOut;
        }

        /// <summary>
        /// Drops whatever the device still has waiting.
        /// </summary>
        public ErrorCode Flush()
        {
            _device.StandIn.DropReply();
            return ErrorCode.Success;
        }

        public void Dispose() { }
    }
}

namespace LibUsbDotNet.Main
{
    public enum ErrorCode
    {
        Success = 0,
        IoTimedOut = -5,
        DeviceNotFound = -7,
        DeviceNotOpen = -8
    }

    public enum WriteEndpointID : byte
    {
        Ep02 = 0x02
    }

    public enum ReadEndpointID : byte
    {
        Ep02 = 0x82
    }

    public class UsbRegistry
    {
        internal UsbRegistry(DeviceStandIn standIn, int vid, int pid)
        {
            Vid = vid;
            Pid = pid;
            FullName = "Stand-in USB device " + standIn.Serial;
            DeviceProperties = new Dictionary<string, object> { { "LocationInformation", standIn.Location } };
            Device = new UsbDevice(standIn, this);
        }

        public int Vid { get; private set; }

        public int Pid { get; private set; }

        public string FullName { get; private set; }

        public UsbDevice Device { get; private set; }

        public Dictionary<string, object> DeviceProperties { get; private set; }
    }

    public class UsbRegDeviceList : IEnumerable<UsbRegistry>
    {
        private readonly List<UsbRegistry> _registries;

        internal UsbRegDeviceList(List<UsbRegistry> registries)
        {
            _registries = registries;
        }

        public IEnumerator<UsbRegistry> GetEnumerator()
        {
            return _registries.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}

namespace LibUsbDotNet.DeviceNotify
{
    public enum EventType
    {
        DeviceArrival,
        DeviceRemoveComplete
    }

    public class UsbDeviceNotifyInfo
    {
        public string SerialNumber { get; internal set; }
    }

    public class DeviceNotifyEventArgs : EventArgs
    {
        public EventType EventType { get; internal set; }

        public UsbDeviceNotifyInfo Device { get; internal set; }
    }

    public interface IDeviceNotifier
    {
        event EventHandler<DeviceNotifyEventArgs> OnDeviceNotify;
    }

    public static class DeviceNotifier
    {
        public static IDeviceNotifier OpenDeviceNotifier()
        {
            // Its events fire at once on the thread calling UsbBus.Plug or Unplug, whereas
            // LibUsbDotNet's Windows notifier raises them from its hidden window's message
            // handling.
            return UsbBus.OpenNotifier();
        }
    }
}
