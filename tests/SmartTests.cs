/*
 * Builds raw ATA SMART pages, SCSI sense data, IDENTIFY data and an NVMe health log byte by byte,
 * runs them through SmartReader's parsers and then HealthEvaluator, and checks both the decoded
 * values and the levels judged from them. The ATA test puts its parsed attributes, the failing
 * status taken from sense data and the rpm from IDENTIFY into one SmartData before evaluating. The
 * last test expects a drive that cannot be opened to come back unavailable with a reason.
 */
using System;
using System.Linq;
using Xunit;

namespace DiskProbe.Tests
{
    public class SmartTests
    {
        [Fact]
        public void AtaPagesArePairedByIdAndTheFailingStatusMakesTheDriveBad()
        {
            var values = new byte[512];
            var thresholds = new byte[512];
            void Attr(int slot, int id, int flags, int current, ulong raw)
            {
                // Each attribute entry is 12 bytes after a 2-byte header: id at +0, flags at +1,
                // current at +3, worst at +4 and a 6-byte little-endian raw value at +5, so slot 3
                // starts at byte 38.
                int o = 2 + slot * 12;
                values[o] = (byte)id; values[o + 1] = (byte)flags; values[o + 3] = (byte)current; values[o + 4] = (byte)current;
                for (int k = 0; k < 6; k++) values[o + 5 + k] = (byte)(raw >> (8 * k));
            }
            // Threshold entries use the same stride, with the id at +0 and the value at +1, but in
            // a different slot order, so only pairing by id gives 190 its 45 and 5 its 36.
            void Threshold(int slot, int id, int value) { thresholds[2 + slot * 12] = (byte)id; thresholds[3 + slot * 12] = (byte)value; }

            Attr(0, 5, 0x33, 30, 184);                  // pre-failure, under its threshold
            Attr(1, 194, 0x22, 41, 0x0037_0016_0029);   // 41 °C now, 22 and 55 kept beside it
            Attr(3, 241, 0x32, 99, 0xABCD_EF01_2345);   // slot 2 is empty
            Attr(4, 190, 0x22, 40, 60);                 // advisory, under its threshold
            Attr(5, 9, 0x32, 99, 0x6655_0000_2710);     // 10,000 hours, other data in the upper bytes
            Threshold(0, 190, 45); Threshold(1, 194, 0); Threshold(2, 5, 36);

            var attrs = SmartReader.ParseAttributes(values, thresholds);
            Assert.Equal(new[] { 5, 194, 241, 190, 9 }, attrs.Select(a => a.Id));
            // 241 and 9 have no threshold entry and get -1, while 194's entry is present with 0.
            Assert.Equal(new[] { 36, 0, -1, 45, -1 }, attrs.Select(a => a.Threshold));
            // Only 5 has bit 0 of its flags set (0x33); 0x22 and 0x32 leave it clear.
            Assert.Equal(new[] { true, false, false, false, false }, attrs.Select(a => a.Prefail));
            Assert.Equal(0xABCD_EF01_2345UL, attrs[2].Raw);
            Assert.Equal("Reallocated sectors count", attrs[0].Name);
            Assert.Equal("41 °C", attrs[1].RawText);
            // Only the low 0x2710 counts, which is 10,000 hours, about 1.1 years.
            Assert.Equal("10,000 h (1.1 years)", attrs[4].RawText);
            Assert.Equal(41, attrs[1].Worst);

            // Behind a bridge the status registers come back in the sense data, in either format.
            var descriptor = new byte[32];
            descriptor[0] = 0x72; descriptor[1] = 1; descriptor[3] = 0x1D; descriptor[7] = 14;
            // An ATA status return descriptor (code 0x09) whose LBA mid and high read 0xF4 and
            // 0x2C, the SMART RETURN STATUS answer for a threshold exceeded.
            descriptor[8] = 0x09; descriptor[9] = 0x0C; descriptor[8 + 9] = 0xF4; descriptor[8 + 11] = 0x2C;
            var fixedFormat = new byte[32];
            fixedFormat[0] = 0x70; fixedFormat[2] = 1; fixedFormat[10] = 0x4F; fixedFormat[11] = 0xC2; fixedFormat[13] = 0x1D;
            var refused = new byte[32];
            // Sense key 5 with ASC 0x24 is a refused command, which carries no status, so no
            // verdict is expected.
            refused[0] = 0x70; refused[2] = 5; refused[12] = 0x24;
            // 0x4F and 0xC2 are the not-failing answer, read here from the fixed format.
            Assert.Equal(false, SmartReader.SatStatus(fixedFormat));
            Assert.Null(SmartReader.SatStatus(refused));

            var smart = new SmartData { Available = true, DriveSaysFailing = SmartReader.SatStatus(descriptor) };
            smart.Attributes.AddRange(attrs);
            // IDENTIFY DEVICE word 217: the spindle speed, or 1 for a drive that does not spin.
            var identify = new byte[512];
            BitConverter.GetBytes((ushort)7200).CopyTo(identify, 434);
            var hdd = new DriveInfoEx { Number = 1, BusType = 11 };
            SmartReader.FillRpm(hdd, identify);
            Assert.Equal("HDD 7200 rpm", hdd.KindName);
            // SeekPenalty is set, yet a word 217 value of 1 is still expected to make the drive an
            // SSD.
            var ssd = new DriveInfoEx { BusType = 11, SeekPenalty = true };
            BitConverter.GetBytes((ushort)1).CopyTo(identify, 434);
            SmartReader.FillRpm(ssd, identify);
            Assert.Equal(DriveKind.Ssd, ssd.Kind);

            var report = HealthEvaluator.Evaluate(hdd, smart, null, null);
            Assert.Equal(Level.Bad, report.Level);
            Assert.Contains(report.Findings, f => f.Text.StartsWith("The drive itself predicts its failure"));
            Assert.Equal(Level.Bad, attrs[0].Level);
            // 190 is advisory, so being under its threshold gives only Caution where the
            // pre-failure 5 gave Bad.
            Assert.Equal(Level.Caution, attrs[3].Level);
            // Temperature is 194's lowest raw byte, 41, not the 22 or 55 beside it.
            Assert.Equal(41, report.TemperatureC);
            Assert.Equal(10000, report.PowerOnHours);
        }

        [Fact]
        public void NvmeHealthLogIsReadAndJudged()
        {
            // STORAGE_PROTOCOL_DATA_DESCRIPTOR, the log page 40 bytes into its protocol data.
            var answer = new byte[8 + 40 + 512];
            BitConverter.GetBytes(48).CopyTo(answer, 0);
            BitConverter.GetBytes(48 + 512).CopyTo(answer, 4);
            // Offsets 24 and 28 hold the data offset and length in the protocol-specific block,
            // which starts at byte 8, so the page begins at 8 + 40 = 48.
            BitConverter.GetBytes(40).CopyTo(answer, 24);
            BitConverter.GetBytes(512).CopyTo(answer, 28);
            const int p = 48;
            answer[p] = 0x01;                                      // spare below threshold
            // Composite temperature in kelvin: 320 − 273 gives the 47 °C expected.
            BitConverter.GetBytes((ushort)320).CopyTo(answer, p + 1);
            answer[p + 3] = 5; answer[p + 4] = 10; answer[p + 5] = 7;
            BitConverter.GetBytes(1000UL).CopyTo(answer, p + 48);  // data units written: 2^64 + 1000
            // The high half of the 128-bit counter, worth 2^64 on top of the low 1000.
            BitConverter.GetBytes(1UL).CopyTo(answer, p + 56);
            BitConverter.GetBytes(6318UL).CopyTo(answer, p + 128);
            BitConverter.GetBytes(3UL).CopyTo(answer, p + 160);
            BitConverter.GetBytes(12).CopyTo(answer, p + 192);
            BitConverter.GetBytes(2).CopyTo(answer, p + 196);

            var n = SmartReader.ParseHealthLog(answer);
            Assert.Equal(47, n.TemperatureC);
            Assert.Equal((5, 10, 7), (n.AvailableSpare, n.SpareThreshold, n.PercentUsed));
            Assert.Equal(18446744073709551616.0 + 1000, n.DataUnitsWritten);
            Assert.Equal((6318.0, 3.0, 0.0), (n.PowerOnHours, n.MediaErrors, n.DataUnitsRead));
            Assert.Equal((12u, 2u), (n.WarningTempMinutes, n.CriticalTempMinutes));
            // 48 bytes end where the page would start, so no log is expected.
            Assert.Null(SmartReader.ParseHealthLog(new byte[48]));

            var smart = new SmartData { Available = true, Nvme = n };
            SmartReader.FillNvmeRows(smart);
            var report = HealthEvaluator.Evaluate(new DriveInfoEx { Number = 0, BusType = 17 }, smart, null, null);
            // Spare at 5 under its threshold of 10 is expected to make both that row and the drive
            // Bad.
            Assert.Equal(Level.Bad, report.Level);
            Assert.Equal("spare low", smart.Attributes.First(a => a.Name == "Critical warning").Note);
            Assert.Equal(Level.Bad, smart.Attributes.First(a => a.Name == "Available spare").Level);
            Assert.Equal(47, report.TemperatureC);
        }

        [Fact]
        public void AnUnopenableDriveGivesAReasonInsteadOfThrowing()
        {
            // An open failure is expected to come back as an error text and a trace entry rather
            // than an exception.
            var smart = SmartReader.Read(new DriveInfoEx { Number = 0, Path = @"\\.\PhysicalDrive0", BusType = 17 });
            Assert.False(smart.Available);
            Assert.NotEqual("", smart.Error);
            Assert.Contains(smart.Trace, t => t.StartsWith(@"Open \\.\PhysicalDrive0: error"));
        }
    }
}
