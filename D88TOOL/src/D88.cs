using System;

namespace D88CS
{
    /// <summary>
    /// Reads and writes sectors of D88 disk images held in memory. A file may hold several disks
    /// one after another, numbered from 1. Each disk has a 688-byte header with its size in bytes
    /// 28-31 and 4-byte track offsets from byte 32, relative to the start of the disk. A track is a
    /// run of sector records: a 16-byte header (R in byte 2, N in byte 3, the sector count in bytes
    /// 4-5 and the data length in bytes 14-15) followed by the data.
    /// </summary>
    static class D88
    {
        /// <summary>
        /// Sectors moved by the last write or read, and the track and sector it ended on.
        /// </summary>
        public static int SectorTotal;
        public static int TrackEnd;
        public static int SectorEnd;

        public static int D88GetDiskCount(ref byte[] disk)
        {
            int count = 0;
            while (DiskTop(disk, count + 1) != -1)
            {
                count++;
            }
            return count;
        }

        /// <summary>
        /// Counts consecutive tracks present from track 0. 1D and 1DD (0x60, 0x66) use every other
        /// slot of the track table; the other types use every slot.
        /// </summary>
        public static int D88GetTrackCount(ref byte[] disk, int diskno, int type)
        {
            int count = 0;
            while (TrackTop(disk, diskno, count, type) != -1)
            {
                count++;
            }
            return count;
        }

        public static int D88GetSectorCount(ref byte[] disk, int diskno, int trk, int type)
        {
            int top = TrackTop(disk, diskno, trk, type);
            return top == -1 ? 0 : BitConverter.ToUInt16(disk, top + 4);
        }

        /// <summary>
        /// Gives the file offset of the record of sector R = sec with size code N = NSize; the data
        /// starts 16 bytes further on. -1 when the track holds no such record.
        /// </summary>
        public static int D88GetSector(ref byte[] disk, int diskno, int trk, int sec, int type, int NSize)
        {
            int ptr = TrackTop(disk, diskno, trk, type);
            if (ptr == -1)
            {
                return -1;
            }
            int count = BitConverter.ToUInt16(disk, ptr + 4);
            for (int i = 0; i < count && ptr + 16 <= disk.Length; i++)
            {
                int length = BitConverter.ToUInt16(disk, ptr + 14);
                if (ptr + 16 + length > disk.Length)
                {
                    return -1;
                }
                if (disk[ptr + 2] == sec && disk[ptr + 3] == NSize)
                {
                    return ptr;
                }
                ptr += 16 + length;
            }
            return -1;
        }

        public static int D88GetSectorSize(ref byte[] disk, int diskno, int trk, int sec, int type, int NSize)
        {
            int ptr = D88GetSector(ref disk, diskno, trk, sec, type, NSize);
            return ptr == -1 ? -1 : BitConverter.ToUInt16(disk, ptr + 14);
        }

        /// <summary>
        /// Writes data from (trk, sec) on in sectors of 128 &lt;&lt; NSize bytes, going on at sector 1
        /// of the next track after the last sector of a track. False as soon as a sector is missing.
        /// </summary>
        public static bool D88WriteAllByte(ref byte[] disk, ref byte[] data, int diskno, int trk, int sec, int type, int NSize)
        {
            return Transfer(disk, data, diskno, trk, sec, type, NSize, true);
        }

        /// <summary>
        /// Reads byteLength bytes from (trk, sec) on, in the same order as D88WriteAllByte. An empty
        /// array when a sector is missing.
        /// </summary>
        public static byte[] D88ReadSectorContents(byte[] disk, int diskno, int trk, int sec, int type, int NSize, int byteLength)
        {
            byte[] contents = new byte[byteLength];
            return Transfer(disk, contents, diskno, trk, sec, type, NSize, false) ? contents : new byte[0];
        }

        private static bool Transfer(byte[] disk, byte[] data, int diskno, int trk, int sec, int type, int NSize, bool write)
        {
            int size = 128 << NSize;
            SectorTotal = 0;
            for (int pos = 0; pos < data.Length; pos += size)
            {
                int ptr = D88GetSector(ref disk, diskno, trk, sec, type, NSize);
                if (ptr == -1)
                {
                    return false;
                }
                int length = Math.Min(size, data.Length - pos);
                if (write)
                {
                    Array.Copy(data, pos, disk, ptr + 16, length);
                }
                else
                {
                    Array.Copy(disk, ptr + 16, data, pos, length);
                }
                TrackEnd = trk;
                SectorEnd = sec;
                SectorTotal++;
                sec++;
                if (sec > D88GetSectorCount(ref disk, diskno, trk, type))
                {
                    sec = 1;
                    trk++;
                }
            }
            return true;
        }

        /// <summary>
        /// Offset of disk number diskno in the file, or -1. The walk stops at a size under 688 or
        /// one that runs past the end of the file.
        /// </summary>
        private static int DiskTop(byte[] disk, int diskno)
        {
            int top = 0;
            for (int n = 1; top + 688 <= disk.Length; n++)
            {
                int size = BitConverter.ToInt32(disk, top + 28);
                if (size < 688 || size > disk.Length - top)
                {
                    return -1;
                }
                if (n == diskno)
                {
                    return top;
                }
                top += size;
            }
            return -1;
        }

        /// <summary>
        /// Offset of the first record of a track, or -1 when its entry is 0 or out of the disk.
        /// </summary>
        private static int TrackTop(byte[] disk, int diskno, int trk, int type)
        {
            int top = DiskTop(disk, diskno);
            int slot = type == 0x60 || type == 0x66 ? trk * 2 : trk;
            if (top == -1 || trk < 0 || 32 + slot * 4 + 4 > 688)
            {
                return -1;
            }
            int offset = BitConverter.ToInt32(disk, top + 32 + slot * 4);
            if (offset <= 0 || offset + 16 > BitConverter.ToInt32(disk, top + 28))
            {
                return -1;
            }
            return top + offset;
        }
    }
}
