/*
 * Writes and reads PC-8801 cassette images. A T88 image is a header string followed by tag/length
 * records that hold tape time in ticks or data bytes, while a .cmt file is the plain byte stream.
 * To write, the constructor lays down the header and a version record, AddBasic or AddMachine
 * append tick and data records through AddTick and AddData, AddEnd closes the record list and Save
 * writes the image. To read, Open loads a file and ConvertToCmt reduces a T88 image to its data
 * bytes. TryGetBasic and ReadMachine then scan that stream from a shared cursor, one file per
 * call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace GolfSimulation80
{
    class T88
    {
        /// <summary>
        /// The string is 23 characters long; with the zero byte after it, the header fills 0x18
        /// bytes, which is the offset Open skips when reading a .t88 file.
        /// </summary>
        private const string header = "PC-8801 Tape Image(T88)";
        private byte[] headerBin = header.Select(x => (byte)x).ToArray();

        public struct BasicData
        {
            public string FileName;
            public byte[] Data;
        }

        private string _imageFileName;
        public string ImageFileName { get => _imageFileName; private set => _imageFileName = value; }

        /// <summary>
        /// Shared buffer. When writing, length is the next free byte and pos is the running tape
        /// time in ticks. When reading, pos marks the end of the data and length is the read
        /// cursor.
        /// </summary>
        private byte[] dat = new byte[1048576];
        private int pos = 0;
        private int length = 0;
        /// <summary>
        /// Ticks per data byte and the mode word written into data records; SetBaudrate changes
        /// both.
        /// </summary>
        private int dataTick = 88;
        private int mode = 0xCC;

        public T88()
        {
            Array.Copy(headerBin, dat, headerBin.Length);
            dat[header.Length] = 0;
            length += header.Length + 1;

            // Every image starts with the header followed by a version record.
            this.AddVersion(0x100);
        }

        public T88(string fileName)
            : this()
        {
            this.ImageFileName = fileName;
        }

        public void Open(string fileName)
        {
            string t88File = fileName + ".t88";
            string cmtFile = fileName + ".cmt";

            // A .t88 file is used when present; otherwise the .cmt file with the same base name is
            // read.
            if (File.Exists(t88File))
            {
                Console.WriteLine("Open {0}", t88File);
                // Replaces the buffer with the file contents, then skips the 0x18-byte header
                // before ConvertToCmt walks the records.
                dat = Common.ReadBinaryFile(t88File);
                length = 0x18;
                this.ConvertToCmt();
            }
            else
            {
                Console.WriteLine("Open {0}", cmtFile);
                byte[] src = Common.ReadBinaryFile(cmtFile);
                // A .cmt file is already a plain byte stream, so it is copied in as is; it must
                // fit the 1 MB buffer.
                Array.Copy(src, dat, src.Length);
                pos = src.Length;
                length = 0x00;
            }
        }

        /// <summary>
        /// Walks the tag/length records from the read cursor and keeps only the payload of data
        /// records, which gives the same plain stream a .cmt file holds. It stops at a record with
        /// tag 0.
        /// </summary>
        public void ConvertToCmt()
        {
            byte[] newDat = new byte[0x100000];
            int newLength = 0;
            bool end = false;

            do
            {
                int id = this.GetI16();
                int len = this.GetI16();

                switch (id)
                {
                    case 0x0000:
                        end = true;
                        break;
                    case 0x0101:
                        // Skips the 12-byte prefix that AddData writes (start tick, duration, byte
                        // count, mode): a record of length 28 yields 16 payload bytes.
                        length += 0x0c;
                        len -= 12;
                        Array.Copy(dat, length, newDat, newLength, len);
                        length += len;
                        newLength += len;
                        break;

                    default:
                        // Any other record, such as a tick or version record, is skipped by its
                        // length.
                        length += len;
                        break;
                }
            } while (!end);

            // Afterwards pos marks the end of the payload stream and the cursor restarts at 0.
            this.pos = newLength;
            this.dat = newDat;
            this.length = 0;
        }

        /// <summary>
        /// Moves the cursor to the next byte equal to d; returns false when pos is reached first.
        /// </summary>
        private bool SearchByte(byte d)
        {
            while (dat[length] != d && length < pos) length++;
            return (length < pos);
        }

        /// <summary>
        /// Reads the next BASIC file: ten 0xD3 bytes (fewer throws), a six-byte name, then the
        /// program body up to and including nine zero bytes in a row.
        /// </summary>
        public bool TryGetBasic(out BasicData basic)
        {
            basic = new BasicData();

            if (!SearchByte(0xD3)) return false ;
            for (int i = 0; i < 10; i++)
            {
                if (dat[length] != 0xd3) throw new Exception("Tape data broken (BASIC file header)");
                length++;
            }
            string fileName = "";
            for (int j = 0; j < 6; j++)
            {
                // Control bytes, including the zero padding that AddBasic writes, are dropped from
                // the name.
                if (dat[length] >= 32)
                {
                    fileName += Convert.ToChar(dat[length]);
                }
                length++;
            }

            int top = length;

            int nul = 0;
            // Counts a run of zeros. The body ends after the ninth zero in a row and includes it;
            // running out of data first returns false.
            while (nul < 9)
            {
                if (dat[length] == 0x00) nul++; else nul = 0;
                length++;
                if (nul < 9 && length >= pos) return false;
            }

            basic.FileName = fileName;
            basic.Data = new byte[length - top];
            Array.Copy(dat, top, basic.Data, 0, length - top);
            return true;
        }

        /// <summary>
        /// Reads a machine-code file in the layout AddMachine writes into dst at its load address
        /// and reports the inclusive address range. Header or checksum mismatches are only printed
        /// to the console, and reading carries on.
        /// </summary>
        public bool ReadMachine(byte[] dst, out int startAddr, out int endAddr)
        {
            // ヘッダ部にデータが全く無い場合を考慮していない…

            startAddr = endAddr = 0;

            if (!SearchByte(0x3a)) return false;

            length++;
            // The load address is stored high byte first and is followed by its checksum.
            int adr = dat[length + 0] * 256 + dat[length + 1];

            int dstAdr = adr;
            int v = dat[length + 2];
            if (v != CalcSum(dat, length, 2, 0))
            {
                Console.WriteLine("Invalid adrs check sum {0}({1})", v, length);
            }
            length += 3;

            int size = 0;
            do
            {
                if (dat[length] != 0x3a)
                {
                    Console.WriteLine("Invalid header {0}({1})", dat[length], length);
                }

                // Each block is 0x3A, a length byte, that many data bytes and a checksum seeded
                // with the length. A length of 0 ends the file.
                size = dat[length + 1];
                length += 2;

                if (size > 0)
                {
                    for (int i = 0; i < size; i++)
                    {
                        dst[dstAdr++] = dat[length + i];
                    }

                    if (dat[length + size] != CalcSum(dat, length, size, size))
                    {
                        Console.WriteLine("Invalid check sum {0}({1})", dat[length + size], length + size);
                    }

                    length += size + 1;
                }
            } while (size > 0);

            Console.WriteLine("Read machine code {0:X4}-{1:X4}", adr, dstAdr - 1);

            startAddr = adr;
            // dstAdr has moved one past the last byte written, so the resulting range is
            // inclusive.
            endAddr = dstAdr - 1;
            return true;
        }

        public void Save()
        {
            using (var f = new FileStream(ImageFileName, FileMode.Create, FileAccess.Write))
            {
                // Writes only the first length bytes, the part filled by the Add methods.
                // ConvertToCmt stops only at a tag-0 record, which AddEnd appends.
                f.Write(dat, 0, length);
            }
            Console.WriteLine("Save {0} ({1}bytes)", ImageFileName, length);
        }

        private int GetI16()
        {
            // Reads an unsigned 16-bit value so that tags and lengths stay in 0..0xFFFF.
            int v = BitConverter.ToUInt16(dat, length);
            length += 2;
            return v;
        }

        private int GetI32()
        {
            int v = BitConverter.ToInt32(dat, length);
            length += 4;
            return v;
        }

        private void AddI16(int val)
        {
            // CopyTo writes all four bytes of the int, but the cursor moves only two. The extra
            // bytes lie past length and are either overwritten by the next append or left out by
            // Save.
            BitConverter.GetBytes(val).CopyTo(dat, length);
            length += 2;
        }

        private void AddI32(int val)
        {
            BitConverter.GetBytes(val).CopyTo(dat, length);
            length += 4;
        }

        /// <summary>
        /// Appends an 8-byte record holding the start tick and the duration; pos moves on by the
        /// duration so that each record starts where the previous one ended.
        /// </summary>
        private void AddTick(int tag, int tick)
        {
            this.AddI16(tag);
            this.AddI16(8);
            this.AddI32(pos);
            this.AddI32(tick);
            pos += tick;
        }

        public void AddEnd()
        {
            // A record with tag 0 and length 0 ends the list.
            this.AddI16(0);
            this.AddI16(0);
        }

        public void AddVersion(int version)
        {
            this.AddI16(1);
            this.AddI16(2);
            this.AddI16(version);
        }

        public void AddBlank(int tick)
        {
            this.AddTick(0x0100, tick);
        }

        public void AddSpace(int tick)
        {
            this.AddTick(0x0102, tick);
        }

        public void AddMark(int tick)
        {
            this.AddTick(0x0103, tick);
        }


        /// <summary>
        /// Only 600 and 1200 are recognised; any other value leaves the current settings unchanged.
        /// </summary>
        public void SetBaudrate(int baud)
        {
            switch (baud)
            {
                case 600:
                    dataTick = 88;
                    mode = 0xCC;
                    break;
                case 1200:
                    dataTick = 44;
                    mode = 0x1CC;
                    break;
            }
        }

        /// <summary>
        /// Appends one data record. Its length counts the 12-byte prefix plus the payload, and its
        /// duration is bytes times ticks per byte, so 16 bytes at 600 baud take 16 × 88 = 1408
        /// ticks.
        /// </summary>
        public void AddData(byte[] val)
        {
            this.AddI16(0x0101);
            this.AddI16(12 + val.Length);
            this.AddI32(pos);
            this.AddI32(val.Length * dataTick);
            this.AddI16(val.Length);
            this.AddI16(mode); // mode 600bps:0x00cc 1200bps:0x1cc
            val.CopyTo(dat, length);
            pos += val.Length * dataTick;
            length += val.Length;
        }

        /// <summary>
        /// Writes a BASIC file as leader space and mark, a 16-byte header of ten 0xD3 bytes plus a
        /// six-byte name, a short mark, the body, then a trailing mark and space. TryGetBasic reads
        /// this layout back.
        /// </summary>
        public void AddBasic(string fileName, byte[] val)
        {
            this.AddSpace(0x1c20);
            this.AddMark(2400);

            byte[] header = new byte[16];
            for (int i = 0; i < 10; i++)
            {
                header[i] = 0xd3;
            }
            byte[] nameBin = fileName.Select(x => (byte)x).ToArray();
            for (int i = 0; i < 6; i++)
            {
                // Names are cut to six bytes or padded with zeros.
                header[i + 10] = (i < nameBin.Length) ? nameBin[i] : (byte)0;
            }
            AddData(header);
            AddMark(0x1e0);
            AddData(val);
            AddMark(1200 * 4);
            this.AddSpace(1200 * 8);
        }

        public void AddMachine(byte[] val, int address, int top, int size)
        {
            // Staging buffer; the whole encoded file becomes a single data record.
            byte[] bin = new byte[0x10000];
            int adr = 0;
            Action<byte> addByte = x =>
            {
                bin[adr] = x;
                adr++;
            };

            this.AddSpace(0x1c20);
            this.AddMark(2400);

            addByte(0x3A);
            byte[] adrB = BitConverter.GetBytes(address);
            // Taking index 1 before index 0 stores the address high byte first, as ReadMachine
            // expects. The checksum adds the same two bytes, so their order doesn't affect it.
            addByte(adrB[1]);
            addByte(adrB[0]);
            addByte(CalcSum(adrB, 0, 2, 0));

            while (size > 0)
            {
                addByte(0x3a);
                // A block holds at most 255 bytes because its length is one byte, so 600 bytes
                // split into blocks of 255, 255 and 90.
                int s = (size < 255) ? size : 255;
                addByte((byte)s);
                for (int i = 0; i < s; i++)
                {
                    addByte(val[top + i]);
                }
                addByte(CalcSum(val, top, s, s));
                top += s;
                size -= s;
            }

            // A zero-length block ends the file; ReadMachine stops when it reads the zero length.
            addByte(0x3a);
            addByte(0);
            addByte(0);

            byte[] cmd = new byte[adr];
            Array.Copy(bin, 0, cmd, 0, adr);
            this.AddData(cmd);
            AddMark(1200 * 4);
            this.AddSpace(1200 * 8);
        }

        /// <summary>
        /// Returns the byte that makes iniVal, the summed bytes and the result total 0 modulo 256.
        /// For example, bytes 0x12 and 0x34 with iniVal 0 sum to 0x46, which gives 0xBA.
        /// </summary>
        private byte CalcSum(byte[] val, int top, int size, int iniVal)
        {
            int s = iniVal;
            for (int i = 0; i < size; i++)
            {
                s += val[top + i];
            }
            s = (256 - (s & 0xff)) & 0xff;
            return (byte)s;
        }

    }
}
