// 替身：Windows WMI（System.Management）的最小替代，只含 Program.cs 调用的成员，供 Mono 下运行。
// 替身电脑的状态在 STUB_PC 目录：plugged（烧写器已插上）、failing-drivers（无法启动设备的驱动版本，
// 一行一个）、drivers（驱动库，一行一个包：oemN.inf 原始名 提供者 版本）。
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace System.Management
{
    public class ManagementObject
    {
        private readonly Dictionary<string, object> props = new Dictionary<string, object>();

        public object this[string name]
        {
            // An unknown property name gives null in this stub, whereas the real
            // ManagementBaseObject indexer throws ManagementException.
            get { return props.ContainsKey(name) ? props[name] : null; }
            internal set { props[name] = value; }
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> items;

        internal ManagementObjectCollection(List<ManagementObject> items)
        {
            this.items = items;
        }

        public IEnumerator GetEnumerator()
        {
            return items.GetEnumerator();
        }

        /// <summary>
        /// Empty here; the real collection releases the WMI objects it holds.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private const string Serial = "FT5A1B2C";
        private readonly string query;

        public ManagementObjectSearcher(string query)
        {
            this.query = query;
        }

        public ManagementObjectCollection Get()
        {
            var list = new List<ManagementObject>();
            if (query.IndexOf("FROM Win32_OperatingSystem", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                var os = new ManagementObject();
                os["Caption"] = "Microsoft Windows " + Environment.OSVersion.Version;
                list.Add(os);
            }
            else if (query.IndexOf("FROM Win32_PnPEntity", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                list.Add(Device("USB Root Hub (USB 3.0)", "USB\\ROOT_HUB30\\4&2B1C3D4&0&0", 0));
                string pc = Environment.GetEnvironmentVariable("STUB_PC") ?? "";
                if (File.Exists(Path.Combine(pc, "plugged")))
                {
                    // 驱动库：原始名 → 最新（oem 编号最大）的版本
                    var newest = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    var newestOem = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                    foreach (var line in ReadLines(Path.Combine(pc, "drivers")))
                    {
                        var f = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                        if (f.Length < 4) continue;
                        int oem;
                        int.TryParse(f[0].Substring(3).Replace(".inf", ""), out oem);
                        if (!newestOem.ContainsKey(f[1]) || oem > newestOem[f[1]])
                        {
                            newestOem[f[1]] = oem;
                            newest[f[1]] = f[3];
                        }
                    }
                    var failing = new List<string>(ReadLines(Path.Combine(pc, "failing-drivers")));

                    int busError = 0;
                    if (!newest.ContainsKey("ftdibus.inf")) busError = 28;
                    else if (failing.Contains(newest["ftdibus.inf"])) busError = 10;
                    list.Add(Device("USB Serial Converter", "USB\\VID_0403&PID_6001\\" + Serial, busError));
                    if (busError == 0)
                    {
                        list.Add(Device("USB Serial Port (COM3)", "FTDIBUS\\VID_0403+PID_6001+" + Serial + "A\\0000",
                            newest.ContainsKey("ftdiport.inf") ? 0 : 28));
                    }
                }
            }
            return new ManagementObjectCollection(list);
        }

        public void Dispose()
        {
        }

        private static ManagementObject Device(string name, string pnpId, int error)
        {
            var o = new ManagementObject();
            o["Name"] = name;
            o["PNPDeviceID"] = pnpId;
            o["ConfigManagerErrorCode"] = error;
            return o;
        }

        private static IEnumerable<string> ReadLines(string path)
        {
            var lines = new List<string>();
            if (File.Exists(path))
            {
                foreach (var line in File.ReadAllLines(path))
                {
                    if (line.Trim().Length > 0) lines.Add(line.Trim());
                }
            }
            return lines;
        }
    }
}
