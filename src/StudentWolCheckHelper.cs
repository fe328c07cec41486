/*
 * Estimates whether this PC can be woken from the collector's network. It picks the active adapter
 * whose IPv4 subnet contains the collector address, then checks in order: listed in powercfg
 * wake_armed gives OK; driver registry *WakeOnMagicPacket of 1 gives OK and 0 gives FAIL; listed
 * in wake_programmable gives FAIL; anything else gives UNKNOWN. Exceptions also become UNKNOWN,
 * carrying the exception message.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using Microsoft.Win32;

namespace SmartClass_Student_AGENT
{
    public static class StudentWolCheckHelper
    {
        public static WolCheckResult Check(IPAddress collectorAddress)
        {
            try
            {
                NetworkInterface adapter = FindAdapterForRemote(collectorAddress);

                // No adapter shares a subnet with the collector, or the collector address is null
                // or not IPv4.
                if (adapter == null)
                {
                    return WolCheckResult.Unknown("", "", "Adapter pro sit collectoru nebyl nalezen.");
                }

                // PhysicalAddress.ToString yields hex digits without separators.
                string mac = adapter.GetPhysicalAddress().ToString();
                string name = adapter.Name;
                string description = adapter.Description ?? "";

                // NEJDIV: je sitovka ve Windows armovana k probuzeni (wake_armed)?
                string armed = RunPowerCfg("/devicequery wake_armed");
                // An adapter counts as listed when any output line contains its name or its
                // description; powercfg lists devices by their display names.
                if (!string.IsNullOrWhiteSpace(armed) &&
                    (ContainsLine(armed, name) || ContainsLine(armed, description)))
                {
                    return WolCheckResult.Ok(mac, name, "Sitovka je ve Windows armovana k probuzeni (wake_armed).");
                }

                // Driver muze mit buzeni magic packetem zapnute i mimo armed seznam.
                WakeMagicState magicPacketState = ReadWakeOnMagicPacket(adapter);
                if (magicPacketState == WakeMagicState.Enabled)
                {
                    return WolCheckResult.Ok(mac, name, "Driver sitovky ma zapnute buzeni magic packetem (Wake on Magic Packet).");
                }

                if (magicPacketState == WakeMagicState.Disabled)
                {
                    return WolCheckResult.Fail(mac, name,
                        "Driver sitovky ma buzeni magic packetem vypnute (*WakeOnMagicPacket=0).");
                }

                // Unknown v cistem stavu - overime wake_programmable.
                string programmable = RunPowerCfg("/devicequery wake_programmable");
                // Capable but not armed is reported as FAIL, because Windows would not arm this
                // adapter for wake as configured.
                if (!string.IsNullOrWhiteSpace(programmable) &&
                    (ContainsLine(programmable, name) || ContainsLine(programmable, description)))
                {
                    return WolCheckResult.Fail(mac, name,
                        "Sitovka umi probouzeni, ale ve Windows neni armovana pro probuzeni.");
                }

                return WolCheckResult.Unknown(mac, name,
                    "WOL z vypnuteho stavu (S5) resi BIOS/UEFI a firmware sitovky - z Windows nelze spolehlive overit.");
            }
            catch (Exception ex)
            {
                return WolCheckResult.Unknown("", "", ex.Message);
            }
        }

        /// <summary>
        /// The first up, non-loopback adapter that has an IPv4 address in the remote's subnet wins,
        /// in the order GetAllNetworkInterfaces returns them.
        /// </summary>
        private static NetworkInterface FindAdapterForRemote(IPAddress remoteAddress)
        {
            if (remoteAddress == null || remoteAddress.AddressFamily != AddressFamily.InterNetwork)
            {
                return null;
            }

            foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (adapter.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    continue;
                if (adapter.OperationalStatus != OperationalStatus.Up)
                    continue;

                IPInterfaceProperties props = adapter.GetIPProperties();

                foreach (UnicastIPAddressInformation unicast in props.UnicastAddresses)
                {
                    IPAddress local = unicast.Address;
                    if (local.AddressFamily != AddressFamily.InterNetwork)
                        continue;
                    // Without a mask the subnet cannot be compared, so the address is skipped.
                    if (unicast.IPv4Mask == null)
                        continue;

                    if (IsSameSubnet(remoteAddress, local, unicast.IPv4Mask))
                    {
                        return adapter;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Returns stdout and stderr joined by a newline. On any error it returns "", which makes
        /// the membership checks in Check fail.
        /// </summary>
        private static string RunPowerCfg(string arguments)
        {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = "powercfg";
                psi.Arguments = arguments;
                psi.CreateNoWindow = true;
                psi.UseShellExecute = false;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                psi.StandardOutputEncoding = Encoding.Default;
                psi.StandardErrorEncoding = Encoding.Default;

                using (Process process = Process.Start(psi))
                {
                    string stdout = process.StandardOutput.ReadToEnd();
                    string stderr = process.StandardError.ReadToEnd();
                    // Both streams are read to the end before waiting, so the 5 s limit applies
                    // only after the output has closed.
                    process.WaitForExit(5000);
                    return stdout + Environment.NewLine + stderr;
                }
            }
            catch (Exception ex)
            {
                AgentLogger.Log("WOL CHECK powercfg ERROR : " + ex.Message);
                return "";
            }
        }

        private enum WakeMagicState
        {
            Unknown,
            Enabled,
            Disabled
        }

        // Drivery popisuji WOL capability v registru (*WakeOnMagicPacket),
        // ne ve Windows armed seznamu.
        private static WakeMagicState ReadWakeOnMagicPacket(NetworkInterface adapter)
        {
            try
            {
                string netCfgInstanceId = adapter.Id;
                if (string.IsNullOrWhiteSpace(netCfgInstanceId))
                {
                    return WakeMagicState.Unknown;
                }

                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(
                    RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey classKey = baseKey.OpenSubKey(
                    @"SYSTEM\CurrentControlSet\Control\Class\{4d36e972-e325-11ce-bfc1-08002be10318}"))
                {
                    if (classKey == null)
                    {
                        return WakeMagicState.Unknown;
                    }

                    string[] subKeys = classKey.GetSubKeyNames();
                    foreach (string subKeyName in subKeys)
                    {
                        int parsed;
                        // Only numeric subkeys such as "0001" are driver instances; others, such
                        // as "Properties", are skipped.
                        if (!int.TryParse(subKeyName, out parsed))
                        {
                            continue;
                        }

                        using (RegistryKey driverKey = classKey.OpenSubKey(subKeyName))
                        {
                            if (driverKey == null)
                            {
                                continue;
                            }

                            string id = Convert.ToString(driverKey.GetValue("NetCfgInstanceId"));
                            if (!string.Equals(id, netCfgInstanceId, StringComparison.OrdinalIgnoreCase))
                            {
                                continue;
                            }

                            // The first matching subkey decides: a missing value gives Unknown,
                            // "1" gives Enabled, "0" gives Disabled, and anything else gives
                            // Unknown. Convert.ToString lets a DWORD and a string value compare
                            // the same way.
                            object value = driverKey.GetValue("*WakeOnMagicPacket");
                            if (value == null)
                            {
                                return WakeMagicState.Unknown;
                            }

                            string text = Convert.ToString(value).Trim();
                            if (text == "1")
                            {
                                return WakeMagicState.Enabled;
                            }

                            if (text == "0")
                            {
                                return WakeMagicState.Disabled;
                            }

                            return WakeMagicState.Unknown;
                        }
                    }
                }

                return WakeMagicState.Unknown;
            }
            catch (Exception ex)
            {
                AgentLogger.Log("WOL CHECK registry ERROR : " + ex.Message);
                return WakeMagicState.Unknown;
            }
        }

        /// <summary>
        /// Case-insensitive substring test on each line, so a value such as "Ethernet" matches any
        /// line containing that word.
        /// </summary>
        private static bool ContainsLine(string text, string value)
        {
            if (string.IsNullOrWhiteSpace(text) || string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            string[] lines = text.Split(
                new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string line in lines)
            {
                if (line.Trim().IndexOf(value.Trim(), StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Compares the network parts byte by byte: a mask byte of 255 requires equal bytes and 0
        /// ignores them. Addresses of different lengths never match.
        /// </summary>
        private static bool IsSameSubnet(IPAddress first, IPAddress second, IPAddress mask)
        {
            byte[] firstBytes = first.GetAddressBytes();
            byte[] secondBytes = second.GetAddressBytes();
            byte[] maskBytes = mask.GetAddressBytes();

            if (firstBytes.Length != secondBytes.Length || firstBytes.Length != maskBytes.Length)
            {
                return false;
            }

            for (int i = 0; i < firstBytes.Length; i++)
            {
                if ((firstBytes[i] & maskBytes[i]) != (secondBytes[i] & maskBytes[i]))
                {
                    return false;
                }
            }

            return true;
        }
    }

    /// <summary>
    /// Built only through Ok, Fail and Unknown, which set Status and turn null fields into "".
    /// </summary>
    public class WolCheckResult
    {
        /// <summary>OK | FAIL | UNKNOWN</summary>
        public string Status { get; set; }

        public string MacAddress { get; set; }

        public string AdapterName { get; set; }

        public string Detail { get; set; }

        public static WolCheckResult Ok(string mac, string adapter, string detail)
        {
            return Create("OK", mac, adapter, detail);
        }

        public static WolCheckResult Fail(string mac, string adapter, string detail)
        {
            return Create("FAIL", mac, adapter, detail);
        }

        public static WolCheckResult Unknown(string mac, string adapter, string detail)
        {
            return Create("UNKNOWN", mac, adapter, detail);
        }

        private static WolCheckResult Create(string status, string mac, string adapter, string detail)
        {
            return new WolCheckResult
            {
                Status = status,
                MacAddress = mac ?? "",
                AdapterName = adapter ?? "",
                Detail = detail ?? ""
            };
        }
    }
}
