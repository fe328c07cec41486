/*
 * Keeps this machine's agent record in one HKLM key, read through the 64-bit registry view: a
 * stable AgentId, a DPAPI-protected token, the last check-in time and a restart check-in gap. It
 * also gathers machine facts such as IPv4 adapter details, a MAC address, the domain, the OS
 * version, a ClientID read from fixed registry paths and a per-agent delay. GetOrCreateAgentId
 * ties the AgentId to the WMI hardware UUID and the machine name. When the hardware no longer
 * matches, it clears the stored token before minting a new ID. Registry, WMI and network errors
 * are logged and turned into null, zero, empty-string or no-op results instead of reaching the
 * caller.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace SmartClass_Student_AGENT
{
    public static class AgentIdentity
    {
        private const string REGISTRY_KEY_PATH = "SOFTWARE\\SmartClass_Student_AGENT";

        /// <summary>
        /// Compares the current machine name and WMI UUID with the values stored beside the
        /// AgentId, then either keeps the ID, refreshes the stored facts or replaces the ID; the
        /// cases are traced below.
        /// </summary>
        public static string GetOrCreateAgentId()
        {
            try
            {
                string currentMachineName = Environment.MachineName;
                // A null UUID, from a WMI failure or only placeholder values, means the hardware
                // cannot be compared on this run.
                string currentHardwareUuid = GetHardwareUuid();

                // Opened read-only here; every write below goes through CreateSubKey, which opens
                // or creates the key with write access.
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey existingKey = baseKey.OpenSubKey(REGISTRY_KEY_PATH, false))
                {
                    if (existingKey != null)
                    {
                        object existingId = existingKey.GetValue("AgentId");
                        object storedMachineName = existingKey.GetValue("MachineName");
                        object storedHardwareUuid = existingKey.GetValue("HardwareUuid");

                        if (existingId != null && !string.IsNullOrWhiteSpace(existingId.ToString()))
                        {
                            string storedMachine = storedMachineName != null ? storedMachineName.ToString() : "";
                            string storedUuid = storedHardwareUuid != null ? storedHardwareUuid.ToString() : "";

                            // A blank stored name never counts as a rename, and names compare
                            // case-insensitively, so PC-01 and pc-01 are the same machine.
                            bool machineChanged = !string.IsNullOrWhiteSpace(storedMachine)
                                && !string.Equals(storedMachine, currentMachineName, StringComparison.OrdinalIgnoreCase);
                            bool uuidComparisonPossible = !string.IsNullOrWhiteSpace(storedUuid) && !string.IsNullOrWhiteSpace(currentHardwareUuid);
                            bool uuidChanged = uuidComparisonPossible
                                && !string.Equals(storedUuid, currentHardwareUuid, StringComparison.OrdinalIgnoreCase);

                            // Decision examples: stored UUID A with current B resets. Stored A
                            // with current A keeps the ID even after a rename. No stored UUID plus
                            // a renamed machine resets. A stored UUID with no readable current
                            // UUID and the same name keeps the ID.
                            if (uuidChanged || (machineChanged && !uuidComparisonPossible))
                            {
                                // Hardware identity differs (or the machine was renamed and no UUID is available
                                // to compare): clear the stored token and fall through to create a fresh AgentId.
                                OnlineLogger.Log("AGENT ID RESET : machine changed from '" + storedMachine + "' to '" + currentMachineName +
                                    "' | hw uuid changed from '" + storedUuid + "' to '" + currentHardwareUuid +
                                    "' | machineChanged=" + machineChanged + " | uuidChanged=" + uuidChanged +
                                    " | uuidAvailableForComparison=" + uuidComparisonPossible);
                                // Only the token is deleted here; the old AgentId is overwritten
                                // by the new value written further down.
                                ClearAgentToken();
                            }
                            else
                            {
                                // Rewrites the identity values when the machine was renamed, when
                                // no name was stored yet, or when a UUID is now readable but none
                                // was stored. Otherwise an unchanged start writes nothing.
                                if (machineChanged || string.IsNullOrWhiteSpace(storedMachine) || (string.IsNullOrWhiteSpace(storedUuid) && !string.IsNullOrWhiteSpace(currentHardwareUuid)))
                                {
                                    using (RegistryKey updateKey = baseKey.CreateSubKey(REGISTRY_KEY_PATH))
                                    {
                                        updateKey.SetValue("MachineName", currentMachineName, RegistryValueKind.String);
                                        // A missing current UUID leaves any stored HardwareUuid in
                                        // place rather than erasing it.
                                        if (!string.IsNullOrWhiteSpace(currentHardwareUuid))
                                        {
                                            updateKey.SetValue("HardwareUuid", currentHardwareUuid, RegistryValueKind.String);
                                        }
                                    }

                                    if (machineChanged)
                                    {
                                        OnlineLogger.Log("AGENT ID MACHINE RENAMED (same hardware, no reset) : '" + storedMachine + "' -> '" + currentMachineName + "'");
                                    }
                                    else
                                    {
                                        OnlineLogger.Log("AGENT ID MACHINE STORED : " + currentMachineName + " | uuid=" + currentHardwareUuid);
                                    }
                                }

                                // The stored text is returned as it is; nothing here checks its
                                // format.
                                return existingId.ToString();
                            }
                        }
                    }

                    // Reached when there is no key, no AgentId or a reset; the GUID is 32
                    // uppercase hex digits in hyphenated 8-4-4-4-12 groups.
                    string newId = Guid.NewGuid().ToString("D").ToUpperInvariant();

                    using (RegistryKey key = baseKey.CreateSubKey(REGISTRY_KEY_PATH))
                    {
                        key.SetValue("AgentId", newId, RegistryValueKind.String);
                        key.SetValue("MachineName", Environment.MachineName, RegistryValueKind.String);
                        if (!string.IsNullOrWhiteSpace(currentHardwareUuid))
                        {
                            key.SetValue("HardwareUuid", currentHardwareUuid, RegistryValueKind.String);
                        }
                    }

                    OnlineLogger.Log("AGENT ID CREATED : " + newId + " | Machine=" + Environment.MachineName + " | uuid=" + currentHardwareUuid);

                    return newId;
                }
            }
            catch (Exception exception)
            {
                OnlineLogger.Log("AGENT ID ERROR : " + exception.Message);
                // On any error a fresh random ID is returned without being stored, so repeated
                // failing calls yield different IDs.
                return Guid.NewGuid().ToString("D").ToUpperInvariant();
            }
        }

        public static string GetAgentToken()
        {
            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey key = baseKey.OpenSubKey(REGISTRY_KEY_PATH, false))
                {
                    if (key == null)
                    {
                        return null;
                    }

                    object encoded = key.GetValue("AgentToken");
                    if (encoded == null || string.IsNullOrWhiteSpace(encoded.ToString()))
                    {
                        return null;
                    }

                    // The value is Base64 of DPAPI-protected UTF-8 bytes under CurrentUser scope,
                    // so only the Windows account that saved it can unprotect it.
                    byte[] protectedBytes = Convert.FromBase64String(encoded.ToString());
                    byte[] bytes = ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser);
                    return Encoding.UTF8.GetString(bytes);
                }
            }
            catch (Exception exception)
            {
                OnlineLogger.Log("AGENT TOKEN READ ERROR : " + exception.Message);
                // A missing key, a blank value, invalid Base64 and a failed unprotect all come
                // back as null; only the exceptions are logged.
                return null;
            }
        }

        public static void SaveAgentToken(string token)
        {
            try
            {
                // A null token makes GetBytes throw, which lands in the catch and leaves any
                // stored token unchanged.
                byte[] bytes = Encoding.UTF8.GetBytes(token);
                byte[] protectedBytes = ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser);
                string encoded = Convert.ToBase64String(protectedBytes);

                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey key = baseKey.CreateSubKey(REGISTRY_KEY_PATH))
                {
                    // CreateSubKey makes the key if nothing has created it yet.
                    key.SetValue("AgentToken", encoded, RegistryValueKind.String);
                }

                OnlineLogger.Log("AGENT TOKEN SAVED");
            }
            catch (Exception exception)
            {
                OnlineLogger.Log("AGENT TOKEN SAVE ERROR : " + exception.Message);
            }
        }

        public static void ClearAgentToken()
        {
            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey key = baseKey.OpenSubKey(REGISTRY_KEY_PATH, true))
                {
                    // Deleting only when the value exists keeps the log line to real removals; a
                    // missing key or value is a silent no-op.
                    if (key != null && key.GetValue("AgentToken") != null)
                    {
                        key.DeleteValue("AgentToken", false);
                        OnlineLogger.Log("AGENT TOKEN CLEARED");
                    }
                }
            }
            catch (Exception exception)
            {
                OnlineLogger.Log("AGENT TOKEN CLEAR ERROR : " + exception.Message);
            }
        }

        private static string GetHardwareUuid()
        {
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT UUID FROM Win32_ComputerSystemProduct"))
                {
                    // The first WMI row with an acceptable UUID wins; surrounding whitespace is
                    // trimmed before the checks.
                    foreach (ManagementBaseObject management in searcher.Get())
                    {
                        object uuid = management["UUID"];

                        if (uuid != null)
                        {
                            string value = uuid.ToString().Trim();

                            // Ignore invalid/placeholder UUIDs common on unusual BIOS/VMs.
                            if (!string.IsNullOrWhiteSpace(value) &&
                                !value.Equals("FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF", StringComparison.OrdinalIgnoreCase) &&
                                !value.Equals("00000000-0000-0000-0000-000000000000", StringComparison.OrdinalIgnoreCase) &&
                                !value.Equals("03000200-0400-0500-0006-000700080009", StringComparison.OrdinalIgnoreCase))
                            {
                                return value;
                            }
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                OnlineLogger.Log("HARDWARE UUID READ ERROR : " + exception.Message);
            }

            // Null covers no rows, only rejected values and WMI errors; GetOrCreateAgentId then
            // skips the UUID comparison.
            return null;
        }

        public static DateTime? GetLastCheckinAt()
        {
            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey key = baseKey.OpenSubKey(REGISTRY_KEY_PATH, false))
                {
                    if (key == null)
                    {
                        return null;
                    }

                    object value = key.GetValue("LastCheckinAt");
                    if (value == null || string.IsNullOrWhiteSpace(value.ToString()))
                    {
                        return null;
                    }

                    DateTime parsed;
                    // DateTime.TryParse uses the current culture and gives a value with
                    // unspecified Kind; text that does not parse returns null rather than
                    // throwing.
                    if (DateTime.TryParse(value.ToString(), out parsed))
                    {
                        return parsed;
                    }

                    return null;
                }
            }
            catch (Exception exception)
            {
                OnlineLogger.Log("LAST CHECKIN READ ERROR : " + exception.Message);
                return null;
            }
        }

        public static void SaveLastCheckinAt(DateTime when)
        {
            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey key = baseKey.CreateSubKey(REGISTRY_KEY_PATH))
                {
                    // Saved with seconds precision and no offset or Kind, so milliseconds are
                    // dropped and the DateTimeKind is lost on the way back through
                    // GetLastCheckinAt.
                    key.SetValue("LastCheckinAt", when.ToString("yyyy-MM-dd HH:mm:ss"), RegistryValueKind.String);
                }
            }
            catch (Exception exception)
            {
                OnlineLogger.Log("LAST CHECKIN SAVE ERROR : " + exception.Message);
            }
        }

        public static int GetRestartCheckinGapMinutes()
        {
            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey key = baseKey.OpenSubKey(REGISTRY_KEY_PATH, false))
                {
                    if (key == null)
                    {
                        return 0;
                    }

                    object value = key.GetValue("RestartCheckinGapMinutes");
                    if (value == null)
                    {
                        return 0;
                    }

                    int parsed;
                    // Missing, non-numeric and negative values all read as 0; values above the
                    // 1440 cap that the saver applies are returned as stored.
                    if (int.TryParse(value.ToString(), out parsed) && parsed >= 0)
                    {
                        return parsed;
                    }

                    return 0;
                }
            }
            catch (Exception exception)
            {
                OnlineLogger.Log("RESTART CHECKIN GAP READ ERROR : " + exception.Message);
                return 0;
            }
        }

        public static void SaveRestartCheckinGapMinutes(int minutes)
        {
            try
            {
                // Clamps to 0..1440, one day in minutes: -5 stores 0, 30 stores 30, 2000 stores
                // 1440.
                int clamped = minutes < 0 ? 0 : Math.Min(minutes, 1440);
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey key = baseKey.CreateSubKey(REGISTRY_KEY_PATH))
                {
                    key.SetValue("RestartCheckinGapMinutes", clamped.ToString(), RegistryValueKind.String);
                }
            }
            catch (Exception exception)
            {
                OnlineLogger.Log("RESTART CHECKIN GAP SAVE ERROR : " + exception.Message);
            }
        }

        /// <summary>
        /// Builds one entry per non-loopback adapter that is up and has at least one IPv4 address;
        /// IPv6 addresses, gateways and DNS servers are left out. On an exception, the adapters
        /// gathered so far are returned.
        /// </summary>
        public static List<NetworkAdapterInfo> GetNetworkAdapters()
        {
            List<NetworkAdapterInfo> result = new List<NetworkAdapterInfo>();

            try
            {
                foreach (System.Net.NetworkInformation.NetworkInterface adapter in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (adapter.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback)
                    {
                        continue;
                    }

                    // Adapters that are down or not yet connected at the moment of the call are
                    // left out entirely.
                    if (adapter.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up)
                    {
                        continue;
                    }

                    System.Net.NetworkInformation.IPInterfaceProperties props = adapter.GetIPProperties();

                    NetworkAdapterInfo info = new NetworkAdapterInfo();
                    info.Name = adapter.Name;
                    info.Description = adapter.Description;
                    // PhysicalAddress.ToString gives bare hex digits without separators, 12 for an
                    // Ethernet address, and can be empty for adapters without one.
                    info.MacAddress = adapter.GetPhysicalAddress().ToString();

                    foreach (System.Net.NetworkInformation.UnicastIPAddressInformation address in props.UnicastAddresses)
                    {
                        // Only IPv4 entries are kept, so an adapter with only IPv6 addresses ends
                        // up empty and is dropped below.
                        if (address.Address.AddressFamily == AddressFamily.InterNetwork)
                        {
                            info.IpAddresses.Add(address.Address.ToString());
                            // An empty string keeps SubnetMasks aligned by index with IpAddresses
                            // when a mask is unavailable.
                            info.SubnetMasks.Add(address.IPv4Mask != null ? address.IPv4Mask.ToString() : "");
                        }
                    }

                    foreach (System.Net.NetworkInformation.GatewayIPAddressInformation gateway in props.GatewayAddresses)
                    {
                        if (gateway.Address.AddressFamily == AddressFamily.InterNetwork)
                        {
                            info.Gateways.Add(gateway.Address.ToString());
                        }
                    }

                    foreach (IPAddress dns in props.DnsAddresses)
                    {
                        if (dns.AddressFamily == AddressFamily.InterNetwork)
                        {
                            info.DnsServers.Add(dns.ToString());
                        }
                    }

                    info.DnsSuffix = props.DnsSuffix ?? "";

                    if (info.IpAddresses.Count > 0)
                    {
                        result.Add(info);
                    }
                }
            }
            catch (Exception exception)
            {
                OnlineLogger.Log("NETWORK ADAPTERS ERROR : " + exception.Message);
            }

            return result;
        }

        /// <summary>
        /// Prefers the first adapter, in enumeration order, that has an IPv4 gateway and a MAC. It
        /// falls back to the first listed adapter if that one has a MAC, and otherwise returns an
        /// empty string.
        /// </summary>
        public static string GetPrimaryMacAddress()
        {
            try
            {
                List<NetworkAdapterInfo> adapters = GetNetworkAdapters();

                foreach (NetworkAdapterInfo adapter in adapters)
                {
                    if (adapter.Gateways.Count > 0 && !string.IsNullOrEmpty(adapter.MacAddress))
                    {
                        return adapter.MacAddress;
                    }
                }

                if (adapters.Count > 0 && !string.IsNullOrEmpty(adapters[0].MacAddress))
                {
                    return adapters[0].MacAddress;
                }
            }
            catch
            {
            }

            return "";
        }

        public static string GetMacAddressForRemote(IPAddress remoteAddress)
        {
            try
            {
                if (remoteAddress == null || remoteAddress.AddressFamily != AddressFamily.InterNetwork)
                {
                    return GetPrimaryMacAddress();
                }

                foreach (System.Net.NetworkInformation.NetworkInterface adapter in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (adapter.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback)
                    {
                        continue;
                    }

                    if (adapter.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up)
                    {
                        continue;
                    }

                    foreach (System.Net.NetworkInformation.UnicastIPAddressInformation address in adapter.GetIPProperties().UnicastAddresses)
                    {
                        if (address.Address.AddressFamily != AddressFamily.InterNetwork)
                        {
                            continue;
                        }
                        // Without a mask the subnet cannot be computed, so the address is skipped.
                        if (address.IPv4Mask == null)
                        {
                            continue;
                        }
                        if (IsSameSubnet(remoteAddress, address.Address, address.IPv4Mask))
                        {
                            return adapter.GetPhysicalAddress().ToString();
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                AgentLogger.Log("MATCH MAC ERROR : " + exception.Message);
            }

            return GetPrimaryMacAddress();
        }

        private static bool IsSameSubnet(IPAddress first, IPAddress second, IPAddress mask)
        {
            byte[] a = first.GetAddressBytes();
            byte[] b = second.GetAddressBytes();
            byte[] m = mask.GetAddressBytes();
            if (a.Length != b.Length || a.Length != m.Length)
            {
                return false;
            }
            for (int i = 0; i < a.Length; i++)
            {
                if ((a[i] & m[i]) != (b[i] & m[i]))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Tries the DNS domain from the IP stack first, then the logon domain unless it equals the
        /// machine name, as it does for a local account, and finally the machine name itself;
        /// errors give an empty string.
        /// </summary>
        public static string GetDomainOrWorkgroup()
        {
            try
            {
                string ipGlobal = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().DomainName;
                if (!string.IsNullOrWhiteSpace(ipGlobal))
                {
                    return ipGlobal;
                }

                string userDomain = Environment.UserDomainName;
                if (!string.IsNullOrWhiteSpace(userDomain) && !userDomain.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase))
                {
                    return userDomain;
                }

                return Environment.MachineName;
            }
            catch
            {
                return "";
            }
        }

        public static string GetOsVersion()
        {
            try
            {
                // The result is the platform name followed by the version number.
                return Environment.OSVersion.ToString();
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Checks both listed key paths under the 32-bit view first and then the 64-bit view,
        /// returning the first ClientID found as a decimal string, or an empty string.
        /// </summary>
        public static string GetTeamViewerClientId()
        {
            try
            {
                RegistryView[] views = new RegistryView[] { RegistryView.Registry32, RegistryView.Registry64 };
                string[] paths = new string[] { "SOFTWARE\\TeamViewer", "SOFTWARE\\WOW6432Node\\TeamViewer" };

                foreach (RegistryView view in views)
                {
                    using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                    {
                        foreach (string keyPath in paths)
                        {
                            using (RegistryKey key = baseKey.OpenSubKey(keyPath))
                            {
                                if (key == null)
                                {
                                    continue;
                                }

                                object value = key.GetValue("ClientID");
                                if (value == null)
                                {
                                    continue;
                                }

                                // Convert.ToInt64 accepts a DWORD or numeric-string value;
                                // anything else throws and ends the whole search with an empty
                                // string.
                                string clientId = Convert.ToInt64(value).ToString();
                                OnlineLogger.Log("TV CLIENT ID FOUND : view=" + view.ToString() + " | path=" + keyPath + " | id=" + clientId);
                                return clientId;
                            }
                        }
                    }
                }

                OnlineLogger.Log("TV CLIENT ID : not found");
            }
            catch (Exception exception)
            {
                OnlineLogger.Log("TV CLIENT ID ERROR : " + exception.Message);
            }

            return "";
        }

        /// <summary>
        /// Maps the ID to a stable 0..599 second offset: the first four bytes of its SHA-256 hash,
        /// read as a uint in machine byte order, modulo 600. Each agent gets the same offset on
        /// every run, while different IDs spread over ten minutes. A null ID makes GetBytes throw
        /// and yields 0.
        /// </summary>
        public static int GetThrottleOffsetSeconds(string agentId)
        {
            try
            {
                using (SHA256 sha = SHA256.Create())
                {
                    byte[] hash = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(agentId));
                    uint value = BitConverter.ToUInt32(hash, 0);
                    return (int)(value % 600u);
                }
            }
            catch
            {
                return 0;
            }
        }
    }

    /// <summary>
    /// Plain holder filled by GetNetworkAdapters; the constructor creates every list, so none is
    /// null on a new instance, and IpAddresses and SubnetMasks pair up by index.
    /// </summary>
    public class NetworkAdapterInfo
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string MacAddress { get; set; }
        public string DnsSuffix { get; set; }
        public List<string> IpAddresses { get; set; }
        public List<string> SubnetMasks { get; set; }
        public List<string> Gateways { get; set; }
        public List<string> DnsServers { get; set; }

        public NetworkAdapterInfo()
        {
            IpAddresses = new List<string>();
            SubnetMasks = new List<string>();
            Gateways = new List<string>();
            DnsServers = new List<string>();
        }
    }
}
