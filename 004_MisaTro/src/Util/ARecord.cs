/*
 * Runs `arecord -l`, parses its output into Device records and looks up a card number by card
 * name. ListDevices chains LaunchArecord into CreateDeviceList, and SearchCardId scans that list.
 * Nothing is cached, so each call starts a new arecord process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace MisaTro.Util;

public class ARecord
{
    public class Device
    {
        public int card { get; set; } = -1;
        public int device { get; set; } = -1;
        public string card_name { get; set; } = "";
        public string device_name { get; set; } = "";
    }

    private static string LaunchArecord()
    {
        var process = new Process
        {
            StartInfo = new ProcessStartInfo
            {
                FileName = "arecord",
                Arguments = "-l",
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardInput  = false,
                RedirectStandardOutput = true,
                RedirectStandardError  = false,
            }
        };
        try
        {
            process.Start();
            using var sr = process.StandardOutput;
            return sr.ReadToEnd();
        }
        catch (Exception e)
        {
            // A failure to start or read is logged and becomes empty output, which parses to an
            // empty list.
            Log.Error(e);
            return "";
        }
    }

    private static List<Device> CreateDeviceList(string output)
    {
        var devices = new List<Device>();
        foreach (var line in output.Split("\n"))
        {
            // "card 1: X, device 0: Y" gives the tokens "card 1", " X", " device 0" and " Y", so
            // card is 1 and device is 0; any extra ':' or ',' skips the line.
            var tokens = line.Split(new char[] { ':', ',' });
            if (tokens.Length != 4)
            {
                continue;
            }
            var device = new Device();
            var card_tokens = tokens[0].Trim().Split(' ');
            if (card_tokens.Length != 2)
            {
                continue;
            }
            var dev_tokens = tokens[2].Trim().Split(' ');
            if (dev_tokens.Length != 2)
            {
                continue;
            }
            // int.Parse throws on a non-numeric second word, and nothing here catches it.
            device.card = int.Parse(card_tokens[1]);
            device.device = int.Parse(dev_tokens[1]);
            device.card_name = tokens[1].Trim();
            device.device_name = tokens[3].Trim();
            devices.Add(device);
        }
        return devices;
    }

    public static List<Device> ListDevices()
    {
        var audio_resource = LaunchArecord();
        return CreateDeviceList(audio_resource);
    }

    public static int SearchCardId(string name)
    {
        foreach (var device in ListDevices())
        {
            // The match is exact and case-sensitive against the trimmed name, and the first match
            // wins.
            if (device.card_name == name)
                return device.card;
        }
        // Also reached when arecord could not run, since that yields no devices.
        throw new Exception($@"Cloud not find audio card! [{name}]");
    }
}
