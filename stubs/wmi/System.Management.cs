// Stand-in for WMI (System.Management), which Mono's own copy leaves unimplemented: only what
// VTDeviceManager calls for the custom port (the customport line of vtlog.bin). Get() lists each
// device of the USB bus folder ($VT_USB_DIR, default /tmp/vt-usb, as stubs/win32 reads it) as a
// Win32_PnPEntity serial port: DeviceID "USB\VID_VID&PID_PID\ID" and Name
// "USB Serial Device (COMPORT)"; the kernel32 stand-in opens "COMPORT" as that device's console.
// stubs/build.sh builds it with the public key of Mono's System.Management.dll, and Mono loads it
// in that one's place from the folder named by MONO_PATH.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

[assembly: AssemblyVersion("4.0.0.0")]

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        /// <summary>Every device of the bus is a serial port, so both of the tool's queries list them all.</summary>
        public ManagementObjectSearcher(string scope, string queryString)
        {
        }

        public ManagementObjectCollection Get()
        {
            string dir = Environment.GetEnvironmentVariable("VT_USB_DIR");
            if (string.IsNullOrEmpty(dir))
            {
                dir = "/tmp/vt-usb";
            }
            List<ManagementBaseObject> ports = new List<ManagementBaseObject>();
            foreach (string file in Directory.Exists(dir) ? Directory.GetFiles(dir) : new string[0])
            {
                string id = Path.GetFileName(file);
                if (id.StartsWith("."))
                {
                    continue;
                }
                string[] device; // PORT VID PID
                try
                {
                    device = File.ReadAllText(file).Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                }
                catch (IOException)
                {
                    continue; // unplugged meanwhile
                }
                if (device.Length != 3)
                {
                    continue;
                }
                ManagementObject port = new ManagementObject();
                port._properties["DeviceID"] = ("USB\\VID_" + device[1] + "&PID_" + device[2] + "\\" + id).ToUpperInvariant();
                port._properties["Name"] = "USB Serial Device (COM" + device[0] + ")";
                ports.Add(port);
            }
            return new ManagementObjectCollection(ports);
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectCollection
    {
        private readonly List<ManagementBaseObject> _objects;

        internal ManagementObjectCollection(List<ManagementBaseObject> objects)
        {
            _objects = objects;
        }

        public ManagementObjectEnumerator GetEnumerator()
        {
            return new ManagementObjectEnumerator(_objects);
        }

        public class ManagementObjectEnumerator : IDisposable
        {
            private readonly List<ManagementBaseObject> _objects;
            private int _index = -1;

            internal ManagementObjectEnumerator(List<ManagementBaseObject> objects)
            {
                _objects = objects;
            }

            public ManagementBaseObject Current
            {
                get { return _objects[_index]; }
            }

            public bool MoveNext()
            {
                return ++_index < _objects.Count;
            }

            public void Dispose()
            {
            }
        }
    }

    public class ManagementBaseObject
    {
        internal readonly Dictionary<string, object> _properties = new Dictionary<string, object>();

        public object this[string propertyName]
        {
            get { return _properties[propertyName]; }
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
    }

    public class ManagementException : SystemException
    {
    }
}
