// Stand-in for the device library's iPhone class and the device on USB, which can't be had here.
// A folder of this machine plays the device's file system: DEVICE_ROOT names it (unset, or no
// such folder: no device is plugged in) and DEVICE_SERIAL gives the device's serial number.
using System;
using System.IO;
using System.Threading;

namespace SolroNo
{
    public delegate void ConnectEventHandler(object sender, ConnectEventArgs args);

    public class ConnectEventArgs : EventArgs
    {
    }

    /// <summary>
    /// What is known of the connected device.
    /// </summary>
    public class AMDevice
    {
        public String serial;
    }

    public class iPhone
    {
        public IntPtr iPhoneHandle;
        public AMDevice Device;

        private readonly String root;
        private String currentDirectory = "/";
        private volatile bool connected;
        private ConnectEventHandler connect;

        public iPhone()
        {
            String folder = Environment.GetEnvironmentVariable("DEVICE_ROOT");
            if (!String.IsNullOrEmpty(folder) && Directory.Exists(folder))
                root = Path.GetFullPath(folder).TrimEnd('/');
        }

        /// <summary>
        /// Raised on another thread, as a device's arrival is, once a handler subscribes while a
        /// device is plugged in.
        /// </summary>
        public event ConnectEventHandler Connect
        {
            add
            {
                connect += value;
                if (root == null)
                    return;
                Thread arrival = new Thread(() =>
                {
                    Device = new AMDevice { serial = Environment.GetEnvironmentVariable("DEVICE_SERIAL") ?? "" };
                    iPhoneHandle = MobileDevice.NewHandle();
                    connected = true;
                    ConnectEventHandler handler = connect;
                    if (handler != null)
                        handler(this, new ConnectEventArgs());
                });
                arrival.IsBackground = true;
                arrival.Start();
            }
            remove
            {
                connect -= value;
            }
        }

        public bool IsConnected
        {
            get { return connected; }
        }

        /// <summary>
        /// The path on this machine of a device path such as /iTunes_Control/iTunes/iTunesDB.
        /// </summary>
        internal String Local(String path)
        {
            if (!path.StartsWith("/"))
                path = currentDirectory.TrimEnd('/') + "/" + path;
            return root + path;
        }

        public void SetCurrentDirectory(String path)
        {
            currentDirectory = path;
        }

        public String[] GetFiles(String path)
        {
            return Array.ConvertAll(Directory.GetFiles(Local(path)), Path.GetFileName);
        }

        public String[] GetDirectories(String path)
        {
            return Array.ConvertAll(Directory.GetDirectories(Local(path)), Path.GetFileName);
        }

        /// <summary>
        /// The size of a file on the given device, 0 when there is no such file.
        /// </summary>
        public UInt64 FileSize(String path, iPhone phone)
        {
            FileInfo file = new FileInfo(phone.Local(path));
            return file.Exists ? (UInt64)file.Length : 0;
        }

        public bool Exists(String path)
        {
            String local = Local(path);
            return File.Exists(local) || Directory.Exists(local);
        }

        public bool CreateDirectory(String path)
        {
            try
            {
                Directory.CreateDirectory(Local(path));
                return true;
            }
            catch (IOException)
            {
                return false;
            }
        }

        /// <summary>
        /// Deletes a file; false when there is none.
        /// </summary>
        public bool DeleteFile(String path)
        {
            String local = Local(path);
            if (!File.Exists(local))
                return false;
            File.Delete(local);
            return true;
        }

        /// <summary>
        /// Renames a file, replacing the target when there is one.
        /// </summary>
        public void Rename(String sourceName, String destName)
        {
            File.Move(Local(sourceName), Local(destName), true);
        }
    }
}
