// Stand-in for the PMW-EX1 camera: its maintenance console on the USB serial port.
// Plugging it writes "PORT 054c 02e2" into $VT_USB_DIR/ID (the win32 stand-in's USB bus) and
// serves the console on 127.0.0.1:PORT. It checks the lens binary it receives and takes its
// lens version from it.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace VTCameraStub
{
    public class VTCamera : IDisposable
    {
        private const string MANTE = "MANTE:>", SYSCON = "SYSCON:>", IMAGE = "IMAGE:>";

        private readonly object _lock = new object();
        private readonly string _id, _model, _version, _password;
        private string _lensVersion;
        private TcpListener _listener;
        private TcpClient _client;
        private string _mode;
        private bool _loggedIn;
        private MemoryStream _binary;
        private int _binarySize;
        private int _drop;

        public VTCamera(string id = "cam1", string model = "PMW-EX1", string version = "1.10_0123",
                        string lens = "0045", bool battery = false, string password = "<MAINTENANCE_PASSWORD>")
        {
            _id = id;
            _model = model;
            _version = version;
            _lensVersion = lens;
            this.battery = battery;
            _password = password;
        }

        /// <summary>true: on battery, false: on DC-IN</summary>
        public bool battery { get; set; }

        /// <summary>The lens firmware version (changes after a successful update).</summary>
        public string lensVersion { get { return _lensVersion; } }

        public static string usbDir
        {
            get
            {
                string dir = Environment.GetEnvironmentVariable("VT_USB_DIR");
                return string.IsNullOrEmpty(dir) ? "/tmp/vt-usb" : dir;
            }
        }

        /// <summary>Power on: fresh MANTE mode, not logged in.</summary>
        public void plug()
        {
            plug(MANTE);
        }

        private void plug(string mode)
        {
            lock (_lock)
            {
                if (_listener != null)
                {
                    return;
                }
                _mode = mode;
                _loggedIn = false;
                _binary = null;
                _listener = new TcpListener(IPAddress.Loopback, 0);
                _listener.Start();
                TcpListener listener = _listener;
                new Thread(() => serve(listener)) { IsBackground = true }.Start();
                int port = ((IPEndPoint)_listener.LocalEndpoint).Port;
                Directory.CreateDirectory(usbDir);
                File.WriteAllText(Path.Combine(usbDir, _id), port + " 054c 02e2\n");
                Console.WriteLine("{0}: plugged in {1} mode on port {2}", _id, mode, port);
            }
        }

        /// <summary>Power off / USB cable out.</summary>
        public void unplug()
        {
            lock (_lock)
            {
                if (_listener == null)
                {
                    return;
                }
                File.Delete(Path.Combine(usbDir, _id));
                _listener.Stop();
                _listener = null;
                if (_client != null)
                {
                    _client.Close();
                    _client = null;
                }
                Console.WriteLine("{0}: unplugged", _id);
            }
        }

        public void Dispose()
        {
            unplug();
        }

        /// <summary>Restarts: off, and on again after about 2 s in the given mode.</summary>
        private void restart(string mode)
        {
            unplug();
            new Thread(() => { Thread.Sleep(2000); plug(mode); }) { IsBackground = true }.Start();
        }

        private void serve(TcpListener listener)
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    lock (_lock)
                    {
                        if (_listener != listener)
                        {
                            client.Close();
                            return;
                        }
                        _client = client;
                    }
                    converse(client.GetStream());
                }
            }
            catch (Exception)
            {
                // unplugged
            }
        }

        private void converse(NetworkStream stream)
        {
            StringBuilder line = new StringBuilder();
            bool lastWasCR = false;
            byte[] buffer = new byte[4096];
            int n;
            while ((n = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                for (int i = 0; i < n; i++)
                {
                    byte b = buffer[i];
                    if (_drop > 0)
                    {
                        _drop--;
                    }
                    else if (_binary != null)
                    {
                        receiveBinary(stream, b);
                        lastWasCR = false;
                    }
                    else if (b == '\n' && lastWasCR)
                    {
                        lastWasCR = false;
                    }
                    else if (b == '\r' || b == '\n')
                    {
                        lastWasCR = (b == '\r');
                        command(stream, line.ToString());
                        line.Clear();
                    }
                    else
                    {
                        lastWasCR = false;
                        line.Append((char)b);
                    }
                }
            }
        }

        private static void write(NetworkStream stream, string text)
        {
            byte[] b = Encoding.ASCII.GetBytes(text);
            stream.Write(b, 0, b.Length);
        }

        /// <summary>Reply lines, then the prompt of the current mode.</summary>
        private void reply(NetworkStream stream, string text)
        {
            write(stream, (text == null ? "" : text + "\r\n") + _mode);
        }

        private void command(NetworkStream stream, string line)
        {
            write(stream, line + "\r\n");
            if (!_loggedIn)
            {
                Console.WriteLine("{0}: < (login)", _id);
                _loggedIn = (line == _password);
                if (_loggedIn)
                {
                    reply(stream, null);
                }
                else
                {
                    write(stream, "Password NG\r\n");
                }
                return;
            }
            Console.WriteLine("{0}: < {1}", _id, line);
            if (line == "")
            {
                reply(stream, null);
            }
            else if (_mode == MANTE && line == "i2cread 0x8 1 6 1")
            {
                reply(stream, "===I2C Read Test===\r\nRead Data :" + (battery ? "01" : "00"));
            }
            else if (_mode == MANTE && line == "dump 0xa0390000 0x10")
            {
                byte[] name = new byte[16];
                Encoding.ASCII.GetBytes(_model, 0, Math.Min(_model.Length, 16), name, 0);
                reply(stream, "a0390000  " + string.Join(" ", name.Select(c => c.ToString("x2"))));
            }
            else if (_mode == MANTE && line == "ver")
            {
                reply(stream, "=== Version Information ===\r\nProduct         : " + _version);
            }
            else if (_mode == MANTE && line == "chgmode")
            {
                restart(SYSCON);
            }
            else if (_mode == MANTE && line == "reboot")
            {
                restart(MANTE);
            }
            else if (_mode == MANTE && line == "update")
            {
                write(stream, "Please transmit the binary packing file.\r\n");
                _binary = new MemoryStream();
                _binarySize = -1;
            }
            else if (_mode == SYSCON && line == "sysstatus")
            {
                reply(stream, "main Status : 2");
            }
            else if (_mode == SYSCON && line == "through imp")
            {
                _mode = IMAGE;
                reply(stream, null);
            }
            else if (_mode == IMAGE && line == "le 1720 0")
            {
                reply(stream, string.Join("\r\n", Enumerable.Range(0, 4).Select(i =>
                    string.Format("add=le 172{0} Module=le return={1:X2}", i, (int)_lensVersion[i]))));
            }
            else
            {
                reply(stream, "Unknown command");
            }
        }

        /// <summary>Lens binary: its size comes from its own header (see VTPackageMaker).</summary>
        private void receiveBinary(NetworkStream stream, byte b)
        {
            _binary.WriteByte(b);
            if (_binarySize < 0)
            {
                // only the header is copied until the size is known
                _binarySize = VTPackageMaker.lensBinarySize(_binary.ToArray());
            }
            if (_binarySize < 0 || _binary.Length < _binarySize)
            {
                return;
            }
            byte[] data = _binary.ToArray();
            int size = _binarySize;
            _binary = null;
            _drop = (512 - size % 512) % 512;
            byte[] sum = MD5.Create().ComputeHash(data, 0, size - 16);
            string lens = VTPackageMaker.lensVersionOf(data);
            if (sum.SequenceEqual(data.Skip(size - 16)) && lens != null)
            {
                _lensVersion = lens;
                write(stream, "update result = OK\r\n");
                Console.WriteLine("{0}: update result = OK, lens version {1}", _id, _lensVersion);
            }
            else
            {
                write(stream, "update result = NG\r\n");
                Console.WriteLine("{0}: update result = NG", _id);
            }
        }
    }
}
