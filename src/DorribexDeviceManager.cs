using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using LibUsbDotNet;
using LibUsbDotNet.DeviceNotify;
using LibUsbDotNet.Main;
using SelbeRix.HID;

using static SelbeRix.HID.USBClass;

using log4net;

namespace SelbeRix
{
	/// <summary>
    /// CLass to manage SelbeRix/CDC devices
    /// </summary>
	public class DorribexDeviceManager
	{
		// Dorribex default Vendor Id
		const int Vendor = 0x2047;

		// Dorribex default Product Id
		const int Product = 0x836;

		// Device notifier object
		private readonly IDeviceNotifier _usbDeviceNotifier = DeviceNotifier.OpenDeviceNotifier();

		// Map of all the dorribex device currently connected
		private readonly Dictionary<string, ISelbeRixDevice> _devices = new Dictionary<string, ISelbeRixDevice>();
		/// <summary>
		/// HID devices share the same serial-keyed map as USB devices, so a HID serial equal to a
		/// CDC serial replaces that entry.
		/// </summary>
		private HidManager _hidMgr = new HidManager();

		// Events

		/// <summary>
		/// Event to be raised when dorribex device CONNECT / DISCONNECT
		/// </summary>
		public event EventHandler<DorribexDeviceEventArgs> DeviceConnectionEvent;

		/// <summary>
		/// The logger is named after the declaring type, DorribexDeviceManager.
		/// </summary>
		private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		/// <summary>
		/// Initialize communication and subscribe to event notification
		/// </summary>
		public void Init()
		{
			// Subscribe to device notification
			SubscribeToDeviceNotification();

			// Enumerate all connected devices
			UsbRegDeviceList allDevices = UsbDevice.AllDevices;
			// Subscription comes before this scan, so a device plugged in during the scan can
			// arrive through both paths. AddDevice then replaces the map entry instead of throwing
			// on a duplicate key.
			foreach (UsbRegistry usbRegistry in allDevices)
			{
				Logger.DebugFormat("VID={0}, PID={1}, FullName={2}, Type={3}", usbRegistry.Vid, usbRegistry.Pid, usbRegistry.FullName, usbRegistry);
				// Only the single Vendor/Product pair is taken; every other USB device is logged
				// and skipped.
				if (usbRegistry.Vid == Vendor && usbRegistry.Pid == Product)
				{
					AddDevice(usbRegistry.Device);
				}
			}
			// HID enumeration runs after the USB scan, so a HID entry whose serial equals a CDC
			// serial overwrites the CDC entry.
			_hidMgr.Init();
			foreach (DeviceProperties deviceProp in _hidMgr.HidDevices)
			{
				AddHidDevice(deviceProp);
			}
		}

		/// <summary>
		/// Close and cleanup 
		/// </summary>
		public void Uninit()
		{
			// Handlers are detached before the devices are disposed, so a late notification cannot
			// re-add a device that is being torn down.
			UnsubscribeToDeviceNotification();

			// Close and remove device
			foreach (var device in _devices.Values)
			{
				(device as IDisposable)?.Dispose();
			}
			_devices.Clear();
			// UsbDevice.Exit releases LibUsbDotNet resources for the whole process, so no other
			// USB work should run after Uninit.
			UsbDevice.Exit();
			_hidMgr.Unint();
		}

		/// <summary>
		/// Get dorribex device according to its serial number or null if device is not present
		/// </summary>
		/// <param name="deviceSerial">Serial number of device to get</param>
		/// <returns></returns>
		public ISelbeRixDevice GetDevice(string deviceSerial)
		{
			// A missing serial gives null rather than a KeyNotFoundException. A null serial still
			// throws, from ContainsKey.
			return _devices.ContainsKey(deviceSerial) ? _devices[deviceSerial] : null;
		}

		/// <summary>
		/// Get all Dorribex Device currently connected
		/// </summary>
		/// <returns></returns>
		public List<ISelbeRixDevice> GetAllDevices()
		{
			// This returns a snapshot copy, so callers can iterate it while connect and disconnect
			// events change the map.
			return _devices.Values.ToList();
		}

		/// <summary>
		/// Private method to create and open selberix device object
		/// </summary>
		/// <param name="usbDevice"></param>
		private void AddDevice(UsbDevice usbDevice)
		{
			Logger.InfoFormat("Device CONNECT detected : {0}", usbDevice.Info.SerialString);

			// Create dorribex object
			var dev = new SelbeRixDevice(usbDevice);

			// A reconnect with a known serial disposes the old object and replaces it.
			if (_devices.ContainsKey(usbDevice.Info.SerialString))
			{
				(_devices[usbDevice.Info.SerialString] as IDisposable)?.Dispose();
				_devices[usbDevice.Info.SerialString] = dev;
			}
			else
			{
				_devices.Add(usbDevice.Info.SerialString, dev);
			}

			// Open device communication
			try
			{
				Logger.DebugFormat("Open device for communication start : {0}", usbDevice.Info.SerialString);
				// The device stays in the map even when Open throws. In that case only the
				// Connected event is skipped.
				dev.Open();
				Logger.DebugFormat("Open device for communication end : {0}", usbDevice.Info.SerialString);
				// Exceptions thrown by event subscribers are caught below and logged as open
				// errors.
				if (DeviceConnectionEvent != null)
					DeviceConnectionEvent(this, new DorribexDeviceEventArgs {SelbeRixDevice = dev,ConnectionType = DorribexDeviceConnectionType.Connected});

			}
			catch (Exception e)
			{
				Logger.ErrorFormat("Open device for communication error : {0}. Exception : {1}", usbDevice.Info.SerialString, e);
			}
		}

		/// <summary>
		/// Close communication and remove dorribex object from map
		/// </summary>
		/// <param name="deviceSerial"></param>
		private void RemoveDevice(string deviceSerial)
		{
			if (_devices.ContainsKey(deviceSerial))
			{
				Logger.InfoFormat("Device DISCONNECT detected : {0}", deviceSerial);

				ISelbeRixDevice device = _devices[deviceSerial];
				// The entry is removed before Dispose, so a failing Dispose still leaves the map
				// consistent and Disconnected is still raised.
				_devices.Remove(deviceSerial);
				try
				{
					Logger.DebugFormat("Close device for communication start : {0}", deviceSerial);
					(device as IDisposable)?.Dispose();
					Logger.DebugFormat("Close device for communication end : {0}", deviceSerial);
				}
				catch
				{
					Logger.DebugFormat("Wasn't able to close device {0}", deviceSerial);
				}
				// The Disconnected event carries the disposed object, so subscribers should use it
				// only for identity, such as its serial.
				if (DeviceConnectionEvent != null)
					DeviceConnectionEvent(this, new DorribexDeviceEventArgs { SelbeRixDevice = device, ConnectionType = DorribexDeviceConnectionType.Disconnected });

			}

		}

		/// <summary>
		/// Private method to create dorribex HID device object
		/// </summary>
		/// <param name="deviceProp"></param>
		private void AddHidDevice(DeviceProperties deviceProp)
		{
			// HID devices are not opened here. Only the object is created and the Connected event
			// is raised.
			Logger.InfoFormat("Device CONNECT detected : {0}", deviceProp.DevicePhysicalObjectName);

			// Create dorribex object
			var dev = new DorribexHidDevice(deviceProp);

			// Unlike the USB path, the key is dev.Serial. The list-changed handler compares it
			// with DevicePhysicalObjectName.
			if (_devices.ContainsKey(dev.Serial))
			{
				_devices[dev.Serial] = dev;
			}
			else
			{
				_devices.Add(dev.Serial, dev);
			}

			// Notify device connection
			try
			{
				if (DeviceConnectionEvent != null)
					DeviceConnectionEvent(this, new DorribexDeviceEventArgs { SelbeRixDevice = dev, ConnectionType = DorribexDeviceConnectionType.Connected });

			}
			catch (Exception e)
			{
				Logger.ErrorFormat("Open device for communication error : {0}. Exception : {1}", deviceProp.DevicePhysicalObjectName, e);
			}

		}

		/// <summary>
		/// Close USB HID communication and remove dorribex object from map
		/// </summary>
		/// <param name="deviceSerial"></param>
		private void RemoveHidDevice(string deviceSerial)
		{
			// Nothing is disposed for HID devices, only removed from the map and announced.
			if (_devices.ContainsKey(deviceSerial))
			{
				Logger.InfoFormat("Device DISCONNECT detected : {0}", deviceSerial);

				ISelbeRixDevice device = _devices[deviceSerial];
				_devices.Remove(deviceSerial);
				
				if (DeviceConnectionEvent != null)
					DeviceConnectionEvent(this, new DorribexDeviceEventArgs { SelbeRixDevice = device, ConnectionType = DorribexDeviceConnectionType.Disconnected });
			}

		}

		/// <summary>
		/// Subscribe to USBC and HID notification callback.
		/// </summary>
		private void SubscribeToDeviceNotification()
		{
			// Add an event handler to the DeviceNotifier event.
			_usbDeviceNotifier.OnDeviceNotify += OnDeviceNotifyEvent;

			//Add event for HID Device
			_hidMgr.HidDeviceListChanged += HidMgrHidDeviceListChanged;
		}

		/// <summary>
		/// Unsubscribe to USBC and HID notification callback.
		/// </summary>
		private void UnsubscribeToDeviceNotification()
		{
			// Remove the event handler from the DeviceNotifier event.
			_usbDeviceNotifier.OnDeviceNotify -= OnDeviceNotifyEvent;

			//Remove event for HID Device
			_hidMgr.HidDeviceListChanged -= HidMgrHidDeviceListChanged;
		}

		/// <summary>
		/// USBC notification callback called when connect of disconnect
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void OnDeviceNotifyEvent(object sender, DeviceNotifyEventArgs e)
		{
			// LibUsbDotNet events only carry the serial, so the registry is re-enumerated to get a
			// UsbDevice that can be opened.
			if (e.EventType == EventType.DeviceArrival)
			{
				// Enumerate all connected devices
				UsbRegDeviceList allDevices = UsbDevice.AllDevices;
				foreach (UsbRegistry usbRegistry in allDevices)
				{
					if (usbRegistry.Vid == Vendor && usbRegistry.Pid == Product)
					{
						// Only the first registry entry with a matching serial is added.
						if (usbRegistry.Device.Info.SerialString.Equals(e.Device.SerialNumber))
						{
							AddDevice(usbRegistry.Device);
							break;
						}
					}
				}
			}
			else if (e.EventType == EventType.DeviceRemoveComplete)
			{
				// Device has been disconnected
				RemoveDevice(e.Device.SerialNumber);
			}
		}

		/// <summary>
		/// HID notification callback called when connect of disconnect
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void HidMgrHidDeviceListChanged(object sender, EventArgs e)
		{
			// Concider that Serial=PhysicalDeviceObjectName
			var cachedHids = _devices.Values.Where(d => !d.IsCDC).ToList();
			// Both lists are materialized before any removal, so the map is not changed while the
			// query is still enumerating it.
			var connectedHids = _hidMgr.HidDevices.ToList();

			// Look for device to remove
			var hexosToRemove = cachedHids.Where(cache => connectedHids.Where(dp=>dp.DevicePhysicalObjectName.Equals(cache.Serial)).Count() == 0).ToList();

			// Look for device to add
			var hexosToAdd = connectedHids.Where(dp => cachedHids.Where(cache => cache.Serial.Equals(dp.DevicePhysicalObjectName)).Count() == 0).ToList();

			// Removals run before additions, so a device that changed path is announced as
			// Disconnected first and then Connected.
			foreach (var hexoDev in hexosToRemove)
			{
				RemoveHidDevice(hexoDev.Serial);
			}

			foreach (var deviceProperties in hexosToAdd)
			{
				AddHidDevice(deviceProperties);
			}
			
		}
		
	}
}
