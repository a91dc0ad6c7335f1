/*
 * Holds a 64 KB byte image indexed by absolute address, together with the file name, address range
 * and disk position it belongs to, and edits that image in place. Patch08, Patch16, PatchOffset16,
 * PatchOffset16B and Patch0816 shift their target by ProgOffset, keep the old bytes and log each
 * change through Common.Log. MoveProg copies a block elsewhere, leaves a short stub at the old
 * start and records both addresses. Patch08m and Patch16m use those recorded addresses to send
 * patches aimed at the old location into the copy, so they depend on a prior MoveProg call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace GolfSimulation80
{
    class MemoryImage
    {
        /// <summary>
        /// Added to the address by Patch08, Patch16, PatchOffset16, PatchOffset16B and Patch0816,
        /// but not by Patch08m, Patch16m or MoveProg.
        /// </summary>
        public int ProgOffset = 0;

        // データ本体
        private byte[] dat = new byte[0x10000];
        private int _id;
        private string _file;
        private int _startAddress;
        private int _endAddress;
        private int _track;
        private int _sector;
        private bool _identical;

        /// <summary>
        /// Old and new start of the last block moved by MoveProg; both stay 0 until it runs.
        /// </summary>
        private int srcAddr = 0;
        private int dstAddr = 0;

        public MemoryImage()
        {
        }

        public int Id { get => _id; set => _id = value; }
        public string FileName { get => _file; set => _file = value; }
        public int StartAddress { get => _startAddress; set => _startAddress = value; }
        public int EndAddress { get => _endAddress; set => _endAddress = value; }
        public int Track { get => _track; set => _track = value; }
        public int Sector { get => _sector; set => _sector = value; }
        public int DataSize
        {
            get
            {
                // The range is inclusive: StartAddress 0x8000 and EndAddress 0x80FF give 0x100
                // bytes.
                return this.EndAddress - this.StartAddress + 1;
            }
        }
        public bool Identical { get => _identical; set => _identical = value; }

        public byte GetData(int address)
        {
            return dat[address];
        }

        public byte[] GetBuffer()
        {
            return dat;
        }

        /// <summary>
        /// Copies buf into the image from index 0, so buf must already be laid out by absolute
        /// address and be no longer than 0x10000 bytes. The start and end values only set the
        /// range; they don't pick which bytes are copied.
        /// </summary>
        public void SetData(byte[] buf, int start, int end)
        {
            buf.CopyTo(dat, 0);
            this.StartAddress = start;
            this.EndAddress = end;
        }

        /// <summary>
        /// Copies count bytes from buf[index] to the image at startAddress and leaves the address
        /// range properties unchanged.
        /// </summary>
        public void SetData(int startAddress, byte[] buf, int index, int count)
        {
            Array.Copy(buf, index, dat, startAddress, count);
        }

        public bool Equals(byte[] buf, string fileName, int startAddress, int endAddress)
        {
            // Returns false here when any of the three values differs; otherwise the byte
            // comparison below decides.
            if ((fileName != FileName) || (startAddress != StartAddress) || (endAddress != EndAddress))
                return false;
            // Compares both arrays at the same absolute indices across the inclusive range, so buf
            // must be indexed the same way as the image.
            for (int i = startAddress; i <= endAddress; i++)
                if (dat[i] != buf[i]) return false;
            return true;
        }

        // 1バイト検索
        public int IndexOf(params byte[] key)
        {
            // Checks only the first occurrence of key[0] at or after StartAddress; if the
            // following bytes differ, it returns -1 without trying later occurrences. An empty key
            // throws.
            int p = Array.IndexOf(dat, key[0], StartAddress);
            if ((p < 0)||((p + key.Length)>dat.Length)) return -1;
            for (int i = 1; i < key.Length; i++)
                if (dat[p + i] != key[i])
                    return -1;
            return p;
        }

        public void Patch08(int addr, params byte[] val)
        {
            // Widens each byte to int so that both overloads share one implementation.
            Patch08(addr, val.Select(x => (int)x).ToArray());
        }

        public void Patch08(int addr,params int[] val)
        {
            addr += ProgOffset;
            byte[] tmp = new byte[val.Length];
            for (int i = 0; i < val.Length; i++)
            {
                // The old byte is saved before being overwritten so that the log can show the
                // change.
                tmp[i] = dat[addr + i];
                dat[addr + i] = (byte)val[i];
            }
            // Up to six bytes are logged as old and new hex values; longer patches log only the
            // address, which includes ProgOffset, and the length.
            if (val.Length < 7)
                Common.Log("Patch {3} : 0x{0:X4} : {1} -> {2}", addr, string.Join(" ", tmp.Select(x => x.ToString("X2")).ToArray()), string.Join(" ", val.Select(x => x.ToString("X2")).ToArray()), this.FileName);
            else
                Common.Log("Patch {2} : 0x{0:X4} : (len=0x{1:X})", addr, val.Length, this.FileName);

        }

        public void Patch16(int addr, params int[] val)
        {
            addr += ProgOffset;
            int[] tmp = new int[val.Length];
            for (int i = 0; i < val.Length; i++)
            {
                // Reads the old word in BitConverter's byte order and masks it to 0..0xFFFF for
                // the log. Only the low two bytes of the new value's encoding are written, so
                // values above 0xFFFF are cut to 16 bits.
                tmp[i] = BitConverter.ToInt16(dat, addr + i * 2) & 0xffff;
                Array.Copy(BitConverter.GetBytes(val[i]), 0, dat, addr + i * 2, 2);
            }
            if (val.Length < 5)
                Common.Log("Patch 0x{0:X4} : {1} -> {2}", addr, string.Join(" ", tmp.Select(x => x.ToString("X4")).ToArray()), string.Join(" ", val.Select(x => x.ToString("X4")).ToArray()));
            else
                Common.Log("Patch 0x{0:X4} : (len=0x{1:X})", addr, val.Length * 2);
        }

        public void PatchOffset16(int addr, params int[] offset)
        {
            addr += ProgOffset;
            int[] tmp = new int[offset.Length];
            int[] val = new int[offset.Length];
            for (int i = 0; i < offset.Length; i++)
            {
                tmp[i] = BitConverter.ToInt16(dat, addr + i * 2) & 0xffff;
                // Adds the offset to the stored word, so 0x1234 plus 0x10 becomes 0x1244. A sum
                // past 0xFFFF keeps only its low 16 bits when written.
                val[i] = tmp[i] + offset[i];
                Array.Copy(BitConverter.GetBytes(val[i]), 0, dat, addr + i * 2, 2);
            }
            if (offset.Length < 5)
                Common.Log("Patch 0x{0:X4} : {1} -> {2}", addr, string.Join(" ", tmp.Select(x => x.ToString("X4")).ToArray()), string.Join(" ", val.Select(x => x.ToString("X4")).ToArray()));
            else
                Common.Log("Patch 0x{0:X4} : (len=0x{1:X})", addr, offset.Length * 2);
        }

        public void PatchOffset16B(int addr, params int[] offset)
        {
            addr += ProgOffset;
            int[] tmp = new int[offset.Length];
            int[] val = new int[offset.Length];
            for (int i = 0; i < offset.Length; i++)
            {
                // Works like PatchOffset16, but the word is stored high byte first: bytes 12 34
                // plus an offset of 0x10 become 12 44.
                tmp[i] = ((dat[addr + i * 2] * 256) + dat[addr + i * 2 + 1]) & 0xffff;
                val[i] = tmp[i] + offset[i];
                dat[addr + i * 2] = (byte)((val[i] >> 8) & 0xff);
                dat[addr + i * 2 + 1] = (byte)(val[i] & 0xff);
            }
            if (offset.Length < 5)
                Common.Log("Patch 0x{0:X4} : {1} -> {2}", addr, string.Join(" ", tmp.Select(x => x.ToString("X4")).ToArray()), string.Join(" ", val.Select(x => x.ToString("X4")).ToArray()));
            else
                Common.Log("Patch 0x{0:X4} : (len=0x{1:X})", addr, offset.Length * 2);
        }

        public void Patch0816(int addr, int bdat, int sdat)
        {
            addr += ProgOffset;

            int od = dat[addr];
            // The layout is one byte at addr followed by a 16-bit word at addr+1; both are read
            // before being replaced so the log can show them.
            int os = BitConverter.ToInt16(dat, addr + 1) & 0xffff;

            dat[addr] = (byte)bdat;
            Array.Copy(BitConverter.GetBytes(sdat), 0, dat, addr + 1, 2);

            Common.Log("Patch {5} : 0x{0:X4} : {1:X2} {2:X4} -> {3:X2} {4:X4}", addr,
                od, os, bdat, sdat, this.FileName);
        }

        public void Patch08m(int addr, params int[] val)
        {
            // Maps an address in the old block to the same offset in the copy: with srcAddr 0x4000
            // and dstAddr 0x9000, addr 0x4010 writes at 0x9010.
            int n = addr - this.srcAddr;
            int[] od = new int[val.Length];
            for (int i = 0; i < val.Length; i++)
            {
                od[i] = dat[this.dstAddr + n + i];
                dat[this.dstAddr + n + i] = (byte)val[i];
            }
            if (val.Length < 5)
                Common.Log("Patch 0x{0:X4} : {1} -> {2}", dstAddr + n, string.Join(" ", od.Select(x => x.ToString("X2")).ToArray()), string.Join(" ", val.Select(x => x.ToString("X2")).ToArray()));
            else
                Common.Log("Patch 0x{0:X4} : (len=0x{1:X})", addr, val.Length);
        }

        public void Patch16m(int addr, int val)
        {
            int n = addr - srcAddr;
            int od = BitConverter.ToInt16(dat, dstAddr + n)& 0xffff;
            // Relocates the stored value as well as its place: with the mapping 0x4000 to 0x9000,
            // val 0x4020 becomes 0x9020.
            int ns = val - srcAddr + dstAddr;
            Array.Copy(BitConverter.GetBytes(ns), 0, dat, dstAddr + n, 2);
            Common.Log("Patch 0x{0:X4} : {1:X4} -> {2:X4}", dstAddr + n, od, ns);
        }


        /// <summary>
        /// Copies srcTop..srcEnd inclusive to dst, then overwrites the old start with val, the byte
        /// 0xC3 and dst as a 16-bit value, so the stub takes val.Length + 3 bytes.
        /// </summary>
        public void MoveProg(int srcTop, int srcEnd, ref int dst, params byte[] val)
        {
            Common.Log("Move 0x{0:X4}-0x{1:X4} -> {2:X4}", srcTop, srcEnd, dst);
            int s = srcEnd - srcTop + 1;
            for (int i = 0; i < s; i++)
            {
                dat[dst + i] = dat[srcTop + i];
            }
            for (int i = 0; i < val.Length; i++)
            {
                dat[srcTop + i] = val[i];
            }
            dat[srcTop + val.Length] = 0xc3;
            Array.Copy(BitConverter.GetBytes(dst), 0, dat, srcTop + val.Length + 1, 2);
            // Stored for Patch08m and Patch16m, which map addresses through this move.
            this.srcAddr = srcTop;
            this.dstAddr = dst;
            // Advances the caller's destination past the block so that consecutive moves pack
            // together: moving 0x4000-0x40FF to 0x9000 leaves dst at 0x9100.
            dst += s;
        }


    }
}
