/*
 * Declares plain data holders for agent settings, hardware and disk snapshots, installed software
 * entries and devices found on the network. None has logic or validation, so unset strings and
 * lists stay null, numbers stay 0 and flags stay false until assigned.
 */
using System.Collections.Generic;

namespace TorvaRo {
    /// <summary>
    /// Groups the settings collected from the installer form: API address, organization token,
    /// group and probe switch.
    /// </summary>
    public class AssetConfig {
        public string api_url { get; set; }
        public string org_token { get; set; }
        public string group_name { get; set; }
        public string machine_id { get; set; }
        /// <summary>
        /// Zero unless set; no minimum or default interval is enforced here.
        /// </summary>
        public int interval_sec { get; set; }
        public bool probe_enabled { get; set; }
    }

    public class DiskInfo {
        public string drive { get; set; }
        public string model { get; set; }
        public double total_gb { get; set; }
        public double free_gb { get; set; }
        public string smart_status { get; set; }
    }

    public class SoftwareItem {
        public string name { get; set; }
        public string version { get; set; }
        public string publisher { get; set; }
        public string install_date { get; set; }
    }

    /// <summary>
    /// Aggregates one machine's state, with its disks as a nested list that is null until assigned.
    /// </summary>
    public class HardwareSnapshot {
        public string hostname { get; set; }
        public string os { get; set; }
        public string os_build { get; set; }
        public string cpu { get; set; }
        public int cpu_cores { get; set; }
        public double ram_gb { get; set; }
        public string ram_slots { get; set; }
        public string motherboard { get; set; }
        public string serial_number { get; set; }
        public string ip { get; set; }
        public string mac { get; set; }
        public bool defender_active { get; set; }
        public bool bitlocker_active { get; set; }
        public List<DiskInfo> disks { get; set; }
    }

    /// <summary>
    /// Describes a device found on the network; its fields are independent and any may be left
    /// null.
    /// </summary>
    public class DiscoveredDevice {
        public string ip { get; set; }
        public string mac { get; set; }
        public string hostname { get; set; }
        public string device_type { get; set; }
        public string snmp_sysdescr { get; set; }
    }
}
