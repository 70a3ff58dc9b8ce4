namespace DiskProbe
{
    // How bad a finding is. The order matters: a report keeps the highest level it was given.
    internal enum Level { None, Good, Caution, Bad }

    // What kind of storage a drive is, as far as the bus, spindle and seek penalty tell.
    internal enum DriveKind { Unknown, Hdd, Ssd, Nvme, Flash }
}
