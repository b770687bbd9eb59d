/*
 * Finds an ALSA capture card number from its name. It runs arecord -l, splits the listing into
 * card and device entries, and returns the first card whose name matches exactly; SearchCardId
 * throws when none does.
 */
using System.Diagnostics;

namespace dorvovik.Util
{
    /// <summary>
    /// arecord によるオーディオデバイス検索
    /// </summary>
    public class ARecord
    {
        /// <summary>
        /// Only fully parsed entries are added to the list, so the -1 and empty defaults are never
        /// returned.
        /// </summary>
        public class Device
        {
            public int card { get; set; } = -1;
            public int device { get; set; } = -1;
            public string card_name { get; set; } = "";
            public string device_name { get; set; } = "";
        }

        private static string LaunchArecord()
        {
            using var process = new Process()
            {
                StartInfo = new ProcessStartInfo()
                {
                    FileName = "arecord",
                    Arguments = "-l",
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardInput = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = false,
                }
            };
            try
            {
                process.Start();
                using (StreamReader reader = process.StandardOutput)
                {
                    string output = reader.ReadToEnd();
                    // Output is read to the end before waiting, so a full pipe buffer cannot stall
                    // the child while the parent waits for it.
                    process.WaitForExit();
                    return output;
                }
            }
            catch (Exception ex)
            {
                // A missing arecord binary or any other start failure yields an empty listing,
                // which makes SearchCardId throw.
                Log.Error(ex);
                return "";
            }
        }

        private static List<Device> CreateDeviceList(string output)
        {
            List<Device> devices = new List<Device>();
            foreach (string line in output.Split("\n"))
            {
                // Example: "card 1: Foo [Bar], device 0: Baz [Qux]" splits into four parts, giving
                // card 1, device 0, card name Foo [Bar] and device name Baz [Qux]. Subdevice
                // lines, and names containing a colon or comma, fail the count of four and are
                // skipped.
                string[] items = line.Split(new char[] { ':', ',' });
                if (items.Length == 4)
                {
                    Device device = new Device();
                    string[] cardItems = items[0].Trim().Split(' ');
                    if (cardItems.Length == 2)
                    {
                        string[] deviceItems = items[2].Trim().Split(' ');
                        if (deviceItems.Length == 2)
                        {
                            device.card = int.Parse(cardItems[1]);
                            device.device = int.Parse(deviceItems[1]);
                            device.card_name = items[1].Trim();
                            device.device_name = items[3].Trim();
                            devices.Add(device);
                        }
                    }
                }
            }
            return devices;
        }

        public static List<Device> ListDevices()
        {
            return CreateDeviceList(LaunchArecord());
        }

        public static int SearchCardId(string name)
        {
            foreach (Device device in ListDevices())
            {
                // Compared exactly, so the name must include the bracketed part, such as Foo
                // [Bar].
                if (device.card_name == name)
                {
                    return device.card;
                }
            }
            throw new Exception("Cloud not find audio card! [" + name + "]");
        }
    }
}
