// Stands in for Windows' WMI (System.Management) on Mono, whose ManagementClass throws
// NotImplementedException. Only what sg_mac_selector uses: the instances of
// Win32_NetworkAdapterConfiguration with their "Caption" and "MacAddress", taken from this
// machine's network adapters (System.Net.NetworkInformation).
using System.Collections.Generic;
using System.Net.NetworkInformation;

namespace System.Management
{
	public class ManagementClass
	{
		public ManagementClass(string path)
		{
		}

		public ManagementObjectCollection GetInstances()
		{
			List<ManagementObject> list = new List<ManagementObject>();
			NetworkInterface[] adapters = NetworkInterface.GetAllNetworkInterfaces();
			for (int i = 0; i < adapters.Length; i++)
			{
				// WMI's caption form "[00000001] Name"; the address as "AA:BB:CC:DD:EE:FF", or
				// null when the adapter has none.
				byte[] bytes = adapters[i].GetPhysicalAddress().GetAddressBytes();
				string mac = Array.Exists(bytes, b => b != 0) ? BitConverter.ToString(bytes).Replace('-', ':') : null;
				list.Add(new ManagementObject(string.Format("[{0:D8}] {1}", i + 1, adapters[i].Name), mac));
			}
			return new ManagementObjectCollection(list);
		}
	}

	public class ManagementObjectCollection : IEnumerable<ManagementObject>
	{
		private readonly List<ManagementObject> mObjects;

		internal ManagementObjectCollection(List<ManagementObject> objects)
		{
			mObjects = objects;
		}

		public IEnumerator<ManagementObject> GetEnumerator()
		{
			return mObjects.GetEnumerator();
		}

		Collections.IEnumerator Collections.IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}

	public class ManagementObject
	{
		private readonly string mCaption;
		private readonly string mMacAddress;

		internal ManagementObject(string caption, string macAddress)
		{
			mCaption = caption;
			mMacAddress = macAddress;
		}

		public object this[string propertyName]
		{
			get { return propertyName == "Caption" ? mCaption : propertyName == "MacAddress" ? (object) mMacAddress : null; }
		}
	}
}
