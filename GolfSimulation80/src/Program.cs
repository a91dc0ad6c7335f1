/*
 * Builds PC-8801 tape images and disk files from two N88-BASIC programs, GSOUT and GSIN, which are
 * read from a T88 package. Each program's BASIC text is split by line number: ordinary lines, hex
 * DATA bytes for two machine-code images, and float DATA that is packed into a pattern-data
 * stream, all collected in one shared GolfSimInfo. Depending on flags set on that object, the
 * program is rewritten for the mkII target, the SR target, or both. For each target the BASIC
 * lines are edited and the machine code is patched at fixed addresses inside a MemoryImage. Loader
 * BASIC files are read from the work folder and tokenized, and everything is then appended to that
 * target's tape image. GolfSimInfo must get CreateT88 before any conversion and CloseT88 after all
 * of them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;

namespace GolfSimulation80
{
    class Program
    {
        // Read Data Address
        const int ReadDataPos = 0xE43E;

        /// <summary>
        /// A 27-byte machine-code routine that is written at 0x8000 in the flat image. Bytes 2–3
        /// and 24–25 are overwritten with ReadDataPos before each use. The array is static and is
        /// changed in place, but every caller writes the same two values into it.
        /// </summary>
        static byte[] readSub = {
            0xEB,0x2A,0xDE,0xE5,0x3E,0x06,0x46,0x23,
            0x90,0x4F,0xAF,0x05,0x28,0x04,0x12,0x13,
            0x18,0xF9,0x0D,0x28,0x02,0xED,0xB0,0x22,
            0xDE,0xE5,0xC9
        };

        /// <summary>
        /// Runs the whole conversion once. Any exception is printed instead of ending the process,
        /// the log is always closed, and the console waits for ENTER before exiting.
        /// </summary>
        static void Main(string[] args)
        {
            // Makes the legacy code-page encodings available on .NET Core. Later text handling can
            // then request them by code page or name.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            try
            {
                Common.StartLog();
                ConvertT88();
                Console.WriteLine("Finish");
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }
            finally
            {
                Common.EndLog();
            }
            Console.WriteLine("\nPress ENTER");
            Console.ReadLine();
        }

        /// <summary>
        /// Opens the package named by Common.PackageFileName and converts each BASIC file in it.
        /// Only GSOUT and GSIN are converted; any other name only prints a message. The tape images
        /// are created before the loop and closed after it, so both programs append to the same
        /// images.
        /// </summary>
        private static void ConvertT88()
        {
            var gsInfo = new GolfSimInfo();
            gsInfo.CreateT88();

            var t88 = new T88();
            t88.Open(Common.PackageFileName);

            T88.BasicData data;
            while (t88.TryGetBasic(out data))
            {
                Console.WriteLine("Get basic '{0}'.({1}bytes)", data.FileName, data.Data.Length);

                // The tokenized N88 program is turned back into text lines such as "10 PRINT ...".
                // ConvertText splits each line at its first space.
                var lines = N8xBasText.N8xToStringText(data.Data, N8xBasText.BasicType.N88);

                switch (data.FileName)
                {
                    case "GSOUT":
                        // The last argument becomes gsInfo.loadGturbo. GSOUT is converted with
                        // gturbo/TPAINT loading and GSIN without it, which picks the loader file
                        // and the tape contents later on.
                        ConvertText(data.FileName, lines, gsInfo, true);
                        break;
                    case "GSIN":
                        ConvertText(data.FileName, lines, gsInfo, false);
                        break;
                    default:
                        Console.WriteLine("Unknown file name");
                        break;
                }
            }

            gsInfo.CloseT88();
        }

        /// <summary>
        /// Sorts one program's lines into gsInfo, then runs whichever target patches gsInfo's flags
        /// ask for. Each line must be "&lt;number&gt; &lt;text&gt;". A missing space or a number
        /// that does not parse throws, with the line's text appended to the message.
        /// </summary>
        private static void ConvertText(string fileName, string[] texts, GolfSimInfo gsInfo, bool loadGturbo)
        {
            // Resets gsInfo's per-program buffers. Because one gsInfo is shared across the GSOUT
            // and GSIN calls, leftover lines or bytes would otherwise carry over.
            gsInfo.InitializeProgram();
            gsInfo.loadGturbo = loadGturbo;

            foreach (string text in texts)
            {
                int lineSp = text.IndexOf(' ');
                if (lineSp < 0) throw new Exception("行の内容が不正です\r\n" + text);
                int lineNumber;
                if (!int.TryParse(text.Substring(0, lineSp), out lineNumber)) throw new Exception("行番号が不正です\r\n" + text);
                string data = text.Substring(lineSp + 1);

                // Lines below 10000 are BASIC kept as text. Lines at 10000 or above are used only
                // when they start with DATA; any others are dropped.
                if (lineNumber < 10000)
                {
                    // Normal language
                    gsInfo.bas.Add(new KeyValuePair<int, string>(lineNumber, data));
                }
                else
                {
                    // Machine language or special format
                    if (lineNumber < 11210 && data.StartsWith("DATA"))
                    {
                        MemoryStream ms = lineNumber < 10540 ? gsInfo.msbin1 : gsInfo.msbin2;
                        foreach (string hex in data.Substring(4).Trim().Split(','))
                        {
                            ms.WriteByte(Convert.ToByte(hex, 16));
                        }
                    }
                    else if(data.StartsWith("DATA"))
                    {
                        // fHY,fHX,n([1-6]/36)
                        foreach (string number in data.Substring(4).Split(','))
                        {
                            // A trailing "m" is removed before parsing, so "12.5m" is read as
                            // 12.5.
                            float fv = float.Parse(number.EndsWith("m") ? number.Substring(0, number.Length - 1) : number);
                            byte[] n88 = N8xBasText.GetN88Single(fv);

                            // Compressing N88-BASIC Float format
                            byte zeroCount;
                            // Counts the leading zero bytes of the N88 single-precision value.
                            // That count plus one is written as a length prefix, followed only by
                            // the remaining bytes up to index 3. For example, {00,00,40,81} is
                            // written as 03,40,81.
                            for (zeroCount = 0; zeroCount < n88.Length && n88[zeroCount] == 0; zeroCount++);
                            gsInfo.msdat.WriteByte((byte)(zeroCount + 1));
                            gsInfo.msdat.Write(n88, zeroCount, 4 - zeroCount);
                        }
                    }
                }
            }

            // Runs after every line has been read, because the patch steps below read gsInfo.bin1,
            // bin2, dat and bas rather than the streams.
            gsInfo.SetArray();

            // The two flags are tested independently, so one program can produce output for both
            // the mkII and the SR targets.
            if (gsInfo.tpaintExists)
            {
                Patch80mkII(fileName, gsInfo);
            }
            if (gsInfo.gturboExists)
            {
                Patch80SR(fileName, gsInfo);
            }
        }

        /// <summary>
        /// Produces the mkII output. It edits the BASIC, patches a flat memory image, tokenizes the
        /// BASIC for tape and for disk, builds the two machine-code blocks bin801 and bin802,
        /// appends everything to the mkII tape image, and writes the disk loader to the work
        /// folder.
        /// </summary>
        private static void Patch80mkII(string fileName, GolfSimInfo gsInfo)
        {
            var basic = new List<string>();
            PatchBasicCodeMkII(gsInfo.bas, basic);

            var flat = new MemoryImage();
            // Only the first 0x30 bytes of bin2 go to address 0. The part of bin2 from byte 576
            // (0x240) onward is placed at 0xE440, so bin2 must be longer than 576 bytes.
            flat.SetData(0x0000, gsInfo.bin2, 0, 0x0030);
            flat.SetData(0xE440, gsInfo.bin2, 576, gsInfo.bin2.Length - 576);
            PatchMachineCodeMk2(flat);

            // GSOUT, which has loadGturbo set, uses the OUT loader and GSIN uses the IN loader.
            string loaderFileName = gsInfo.loadGturbo ? "GS_LOADER_OUT_MK2.txt" : "GS_LOADER_IN_MK2.txt";
            var loader = Common.ReadTextFile(GetWorkPath(loaderFileName));
            var loadBinary = N8xBasText.TextToN8x(loader, N8xBasText.BasicType.N80, 0, true);

            gsInfo.bin80bas = N8xBasText.TextToN8x(basic.ToArray(), N8xBasText.BasicType.N80, 0, true);

            // To make the disk version
            gsInfo.bin80basDisk = N8xBasText.TextToN8x(GetDiskTextMk2(basic), N8xBasText.BasicType.N80, 0, false);

            // graphics pattern data
            gsInfo.bin801 = new byte[240 + gsInfo.dat.Length];
            // bin801 is the first 240 bytes of the patched flat image, followed by the whole
            // pattern-data array dat.
            byte[] flatImage = flat.GetBuffer();
            Array.Copy(flatImage, 0, gsInfo.bin801, 0, 240);
            Array.Copy(gsInfo.dat, 0, gsInfo.bin801, 240, gsInfo.dat.Length);

            // OUT/IN structure
            byte[] bin1Header = new byte[]{
                0x11,0x00,0x00,0x18,0x12,0x11,0xD0,0x00,
                0x18,0x0D,0x11,0x25,0x00,0x18,0x08,0x11,
                0x5D,0x00,0x18,0x03,0x11,0x00,0x00,0x3E,
                0x11,0xD3,0xE2,0x01,0x31,0xE4,0xC5,0xD5,
                0xC9,0xAF,0xD3,0xE2,0xC9
            };
            // bin802 has 48 bytes for the 37-byte header, leaving 11 zero bytes, and then the
            // relocated part of bin2. It is loaded at 0xE410, and 0xE410 + 48 = 0xE440, so the
            // copied code lands at the address it was patched for.
            gsInfo.bin802 = new byte[48 + gsInfo.bin2.Length - 576];
            bin1Header.CopyTo(gsInfo.bin802, 0);
            // 0xE440 is the address where the relocated part of bin2 was placed in the flat image.
            Array.Copy(flatImage, 0xE440, gsInfo.bin802, 48, gsInfo.bin2.Length - 576);

            // Tape order is: loader, optional TPAINT, bin801, bin802, MAIN.
            CreateTapeImage80mkII(fileName, gsInfo, loadBinary, 0xE410);

            string diskloaderfilename = gsInfo.loadGturbo ? "GS_LOADER_OUT_MK2_DISK.txt" : "GS_LOADER_IN_MK2_DISK.txt";
            var diskloader = Common.ReadTextFile(GetWorkPath(diskloaderfilename));
            var diskloadBinary = N8xBasText.TextToN8x(diskloader, N8xBasText.BasicType.N80, 0, false);
            // The disk loader is written under the program's own name, so GSOUT and GSIN each get
            // a file in the work folder.
            Common.WriteBinaryFile(GetWorkPath(fileName), diskloadBinary);

        }

        static string[] GetDiskTextMk2(List<string> list)
        {
            return list.Select(x =>
            {
                if (x.StartsWith("840 "))
                {
                    return "840 KEY 1,\"run\"+CHR$(34)+\"GSIN\"+CHR$(13)";
                }
                return x;
            }).ToArray();
        }

        /// <summary>
        /// Produces the SR output in the same order as Patch80mkII, with three differences: the
        /// BASIC and machine patches are SR-specific, the first 0x240 bytes of bin2 plus all of
        /// bin1 go into bin801, and no disk files are written.
        /// </summary>
        private static void Patch80SR(string fileName, GolfSimInfo gsInfo)
        {
            var basic = new List<string>();
            PatchBasicCodeSR(gsInfo.bas, basic);

            var flat = new MemoryImage();
            // Layout: bin2[0..0x240) at 0, bin1 directly after it at 0x240, and the rest of bin2
            // at 0xE440. The offset 0x240 equals the 576 bytes skipped in bin2.
            flat.SetData(0x0000, gsInfo.bin2, 0, 0x0240);
            flat.SetData(0x0240, gsInfo.bin1, 0, gsInfo.bin1.Length);
            flat.SetData(0xE440, gsInfo.bin2, 576, gsInfo.bin2.Length - 576);
            PatchMachineCodeSR(flat);

            string loaderFileName = gsInfo.loadGturbo ? "GS_LOADER_OUT_SR.txt" : "GS_LOADER_IN_SR.txt";
            var loader = Common.ReadTextFile(GetWorkPath(loaderFileName));
            var loadBinary = N8xBasText.TextToN8x(loader, N8xBasText.BasicType.N80sr, 512, true);

            gsInfo.bin80bas = N8xBasText.TextToN8x(basic.ToArray(), N8xBasText.BasicType.N80sr, 512, true);

            // graphics pattern data
            gsInfo.bin801 = new byte[0x0240 + gsInfo.bin1.Length + gsInfo.dat.Length];
            byte[] flatImage = flat.GetBuffer();
            // bin801 holds the image from 0 through the end of bin1 (0x240 + bin1.Length bytes),
            // followed by dat.
            int flatLength = 0x0240 + gsInfo.bin1.Length;
            Array.Copy(flatImage, 0, gsInfo.bin801, 0, flatLength);
            Array.Copy(gsInfo.dat, 0, gsInfo.bin801, flatLength, gsInfo.dat.Length);

            // OUT/IN structure
            byte[] bin1Header = new byte[]{
                0x11,0x00,0x00,0x18,0x12,0x11,0x40,0x02,
                0x18,0x0D,0x11,0x93,0x00,0x18,0x08,0x11,
                0xCD,0x04,0x18,0x03,0x11,0xFD,0x04,0x3E,
                0x11,0xD3,0xE2,0x01,0x31,0xE4,0xC5,0xD5,
                0xC9,0xAF,0xD3,0xE2,0xC9
            };
            // Built the same way as in Patch80mkII: a 37-byte header padded to 48 bytes, then the
            // part of bin2 patched at 0xE440.
            gsInfo.bin802 = new byte[48 + gsInfo.bin2.Length - 576];
            bin1Header.CopyTo(gsInfo.bin802, 0);
            Array.Copy(flatImage, 0xE440, gsInfo.bin802, 48, gsInfo.bin2.Length - 576);

            CreateTapeImage80SR(fileName, gsInfo, loadBinary, 0xE410);
        }

        /// <summary>
        /// Appends the mkII tape entries in load order and also writes each machine block to the
        /// work folder. TPAINT is included only for GSOUT (loadGturbo). The disk form of MAIN is
        /// written as "MAIN" plus the program name.
        /// </summary>
        private static void CreateTapeImage80mkII(string fileName, GolfSimInfo gsInfo, byte[] binLoader, int bin2Address)
        {
            gsInfo.t88mkII.AddBasic(fileName, binLoader);
            if (gsInfo.loadGturbo)
            {
                // load gturbo
                var tpaint = LoadTpaint();

                // The 0x2600-byte TPAINT block is placed at 0x8800, the address LoadTpaint patched
                // it for.
                gsInfo.t88mkII.AddMachine(tpaint, 0x8800, 0, tpaint.Length);
                Common.WriteBinaryFile(GetWorkPath("TPAINT.bin"), tpaint);
            }
            gsInfo.t88mkII.AddMachine(gsInfo.bin801, 0x0000, 0, gsInfo.bin801.Length);
            Common.WriteBinaryFile(GetWorkPath(string.Format("{0}1.bin", fileName)), gsInfo.bin801);
            gsInfo.t88mkII.AddMachine(gsInfo.bin802, bin2Address, 0, gsInfo.bin802.Length);
            Common.WriteBinaryFile(GetWorkPath(string.Format("{0}2.bin", fileName)), gsInfo.bin802);
            gsInfo.t88mkII.AddBasic("MAIN", gsInfo.bin80bas);

            Common.WriteBinaryFile(GetWorkPath("MAIN" + fileName), gsInfo.bin80basDisk);
        }

        /// <summary>
        /// The SR version of the tape builder. When loadGturbo is set, gturbo is added as a BASIC
        /// entry rather than as a machine block, and no files are written to the work folder.
        /// </summary>
        private static void CreateTapeImage80SR(string fileName, GolfSimInfo gsInfo, byte[] binLoader, int bin2Address)
        {
            gsInfo.t88sr.AddBasic(fileName, binLoader);
            if (gsInfo.loadGturbo)
            {
                // load gturbo
                gsInfo.t88sr.AddBasic("gturbo", LoadGturbo());
            }
            gsInfo.t88sr.AddMachine(gsInfo.bin801, 0x0000, 0, gsInfo.bin801.Length);
            gsInfo.t88sr.AddMachine(gsInfo.bin802, bin2Address, 0, gsInfo.bin802.Length);
            gsInfo.t88sr.AddBasic("MAIN", gsInfo.bin80bas);
        }

        /// <summary>
        /// Returns the first BASIC entry named exactly "gturbo" from the gturbo package. The
        /// returned array is one byte longer than the entry, and that last byte is zero. If no such
        /// entry exists, it throws.
        /// </summary>
        private static byte[] LoadGturbo()
        {
            var t88 = new T88();
            t88.Open(Common.GturboFileName);

            T88.BasicData data;
            while (t88.TryGetBasic(out data))
            {
                Console.WriteLine("Get basic '{0}'.({1}bytes)", data.FileName, data.Data.Length);
                if (data.FileName == "gturbo")
                {
                    var gturbo = new byte[data.Data.Length + 1];
                    data.Data.CopyTo(gturbo, 0);
                    return gturbo;
                }
            }

            throw new Exception("Cannot find BASIC file 'gturbo'");            
        }

        /// <summary>
        /// Reads machine blocks from the TPAINT package into one MemoryImage buffer. It stops at
        /// the first block that covers 0x8800–0xADFF, relocates that block with a series of 16-bit
        /// patches, and returns 0x2600 bytes taken from the block's start address. If no block
        /// qualifies, it throws.
        /// </summary>
        private static byte[] LoadTpaint()
        {
            var t88 = new T88();
            t88.Open(Common.TpaintFileName);

            var memory = new MemoryImage();
            int adr, endAdr;
            // Each block is loaded into the same buffer at its own address, so earlier blocks stay
            // in memory while the loop continues.
            while (t88.ReadMachine(memory.GetBuffer(), out adr, out endAdr))
            {
                // Only a block that starts at or below 0x8800 and ends at or above 0xADFF is taken;
                // the image is patched in place and then 0x2600 bytes are cut from its start
                // address.
                if (adr <= 0x8800 && endAdr >= 0xADFF)
                {
                    // Almost every relocation in this block uses the same delta, -0xA5E. The three
                    // 0x88xx fixes run with whatever ProgOffset the fresh MemoryImage starts with.
                    // The later groups depend on the ProgOffset assigned just before them, so the
                    // assignments must stay in this order.
                    memory.PatchOffset16(0x8816, -0xA5E);
                    memory.PatchOffset16(0x8826, -0xA5E);
                    memory.PatchOffset16(0x8836, -0xA5E);
                    memory.Patch08(0x88F9, 0x3E, 0x10, 0xD3, 0xE2, 0xC3, 0x66, 0x5C);
                    memory.ProgOffset = -0x64CE;
                    // Patches the 16-bit operand one byte after each of nine 3-byte entries:
                    // 0xEDCF, 0xEDD2, and so on up to 0xEDE7.
                    for (int i = 0; i < 9; ++i)
                        memory.PatchOffset16(0xEDCE + i * 3 + 1, -0xA5E);

                    memory.PatchOffset16(0xEDED, -0xA5E);
                    // Four 9-byte records. In each, the words at offsets 1 and 7 are patched:
                    // 0xEE02/0xEE08, 0xEE0B/0xEE11, 0xEE14/0xEE1A and 0xEE1D/0xEE23.
                    for (int i = 0; i < 4; ++i)
                    {
                        memory.PatchOffset16(0xEE01 + i * 9 + 1, -0xA5E);
                        memory.PatchOffset16(0xEE01 + i * 9 + 7, -0xA5E);
                    }
                    memory.PatchOffset16(0xEE27, -0xA5E);
                    memory.PatchOffset16(0xEE32, -0xA5E);
                    memory.PatchOffset16(0xEE38, -0xA5E);
                    memory.PatchOffset16(0xEE3E, -0xA5E);
                    memory.PatchOffset16(0xEE41, -0xA5E);
                    memory.PatchOffset16(0xEE45, -0xA5E);
                    memory.ProgOffset = 0x4200;
                    var list = new int[]
                    {
                        0x4806,0x481A,0x4954,0x495A,0x496B,0x498F,
                        0x4995,0x4A00,0x4A0E,0x4A12,0x4A1A,0x4A31,
                        0x4A35,0x4A39,0x4A42,0x4A46,0x4A4A,0x4A68,
                        0x4A79,0x4A7E,0x4A96,0x4E40,0x4E4A,0x4E4D,
                        0x4E52,0x4E64,0x5805,0x5811,0x5815,0x5843,
                        0x589B,0x58A6,0x58B7,0x6023,0x605A,0x6060,
                        0x606E,0x6095,0x60D1,0x60E9,0x6107,0x6116,
                        0x612E,0x616E,0x6173,0x61BC,0x61D2,0x6214,
                        0x6218,0x6229,0x631A,0x632A,0x6334,0x6343,
                        0x6348,0x635C,0x6371,0x6384,0x6392,0x639D,
                        0x63B4,0x63D9,0x6495,0x649D
                    };

                    // Each listed address is taken as the start of an instruction, and the word
                    // right after its first byte is patched.
                    foreach (var v in list)
                        memory.PatchOffset16(v + 1, -0xA5E);

                    // 0x2600 bytes taken from 0x8800 end at 0xADFF, which is exactly the end
                    // address the block test demands.
                    byte[] tpaint = new byte[0x2600];
                    Array.Copy(memory.GetBuffer(), adr, tpaint, 0, tpaint.Length);
                    return tpaint;
                }
            }

            throw new Exception("Cannot find machine code for TILING PAINT V2");
        }

        /// <summary>
        /// Rewrites the source lines for mkII and appends them to list. Three things happen: new
        /// lines are inserted before certain source lines, table entries replace or drop lines
        /// through ChangeLine.Check, and per-line fixes cover the remaining lines, mostly halving
        /// coordinates. The input must be in ascending line order, because the table is scanned
        /// forward only once.
        /// </summary>
        private static void PatchBasicCodeMkII(List<KeyValuePair<int, string>> bas, List<string> list)
        {
            // Entries must stay in ascending line order for the forward scan below. The trailing
            // terminator stops that scan.
            var changeLine = new ChangeLine[]
            {
                new ChangeLine(10, ",&HDBFF", "100,&HE36F"),   // Position of messages after removing the pallet
                new ChangeLine(40, "POKE &HE43E,&HF0:POKE &HE43F,&H0:CMD SCREEN 2,0,5"),
                new ChangeLine(50, "CHR$(0)+CHR$(85)+CHR$(0)+CHR$(0)+CHR$(170)+CHR$(0)", "CHR$(&HCC)+CHR$(&H33)"),

                new ChangeLine(90),
                new ChangeLine(91, "E043", "E410"),
                new ChangeLine(93, "2=&HE051", "1=&HE415"),
                new ChangeLine(94, "E240", "E440"),
                new ChangeLine(95, "DC00", "E41A"),
                new ChangeLine(96, "DC0E", "E41F"),
                new ChangeLine(113, ",2,B", ",1,B"),
                new ChangeLine(220, "DU%=USR4(JJ%)", "GOSUB 8980"),
                new ChangeLine(221, "CMD HLINE(264,16)-(279,23),0,BF:JJ%=264:DU%=16:P%=B1:GOSUB 8990"),
                new ChangeLine(222),
                new ChangeLine(223),
                new ChangeLine(224),
                new ChangeLine(228),
                new ChangeLine(380, "PP=POINT(I1,J1)", "GOSUB 640"),
                new ChangeLine(383, ",6", ",1"),
                new ChangeLine(385, "478", "239"),
                new ChangeLine(510),
                new ChangeLine(580, "DU%=USR4(JJ%)", "GOSUB 8980"),
                new ChangeLine(730, "CMD HLINE(0,0)-(239,199),0,BF:LOCATE 0,1"),
                new ChangeLine(750, "21", "20"),
                new ChangeLine(840, "KEY 1,\"cload\"+CHR$(34)+\"GSIN\"+CHR$(13)+\"run\"+CHR$(13)"),
                new ChangeLine(940, ",2", ",1"),
                new ChangeLine(1010, "COLOR 7:CMD HLINE(304,16)-(319,23),0,BF:CMD SYMBOL(304,16),C$(CL),1,1,3"),
                new ChangeLine(1120, "GOSUB 9600"),
                new ChangeLine(2030, "READ DI(I)", "DI(I)=USR1(H)"),
                new ChangeLine(3010, "DU%=USR4(JJ%)", "GOSUB 8980"),
                new ChangeLine(3040, "PP=POINT(I1,J1)", "GOSUB 641"),
                new ChangeLine(4010, "I=2:CQ=2:TN=0:J=0"),
                new ChangeLine(4020, "RETURN", "GOTO 4210"),
                new ChangeLine(4050, "CQ", "CP"),
                new ChangeLine(4070, "4200", "4300"),
                new ChangeLine(4100, "I1=USR1(H):J1=USR1(H):GOSUB 7000:CMD PAINT(I1,J1),CP,CP"),
                new ChangeLine(5161, "479,199),7", "239,199),3"),
                new ChangeLine(5167, "DI(I+3)*10", "INT(DI(I+3)*10)"),
                new ChangeLine(5670, "CMD HLINE(X1,Y1)-(X2,Y2),3"),
                new ChangeLine(5690),
                new ChangeLine(5710, "RETURN", "5810"),
                new ChangeLine(5790, "CMD PAINT(PX,PY),T$(CQ),3"),
                new ChangeLine(7010, "639", "319"),
                new ChangeLine(7020, "639", "319"),
                new ChangeLine(9010, "CMD SYMBOL(248,0),\"HOLE\",1,1,2"),
                new ChangeLine(9042),
                new ChangeLine(9045),
                new ChangeLine(9048),
                new ChangeLine(9050, "JJ%=288:DU%=0:P%=H:GOSUB 8990"),
                new ChangeLine(9051, "CMD SYMBOL(272,8),HEX$(USR1(H)),1,1,3"),
                new ChangeLine(9052, "JJ%=288:DU%=8:P%=USR1(H):GOSUB 8990"),
                new ChangeLine(9053, "CMD SYMBOL(312,8),\"m\",1,1,3"),



                new ChangeLine()  // Terminator
            };

            // ci only moves forward. Table entries whose line numbers are below the current source
            // line are skipped, and the scan cannot pass the terminator.
            int ci = 0;
            foreach (var keyvalue in bas)
            {
                while (changeLine[ci].LineNumber < keyvalue.Key && changeLine[ci].LineNumber > 0)
                {
                    ci++;
                }

                // Inserting new text
                switch (keyvalue.Key)
                {
                    // Large Array declaration
                    case 40: // 40
                        list.Add("30 DIM CR(8),JJ$(8),T$(8),PS%(4),TX(16),TY(16),FC%(48):WX%=&HE3F0:WY%=&HE3F1");
                        list.Add("31 CR(0)=0:CR(1)=3:CR(2)=1:CR(3)=1:CR(4)=2:CR(5)=3:CR(6)=1:CR(7)=3");
                        list.Add("32 JJ$(1)=\"TEE SHOT\":JJ$(2)=\"FAIR WAY\":JJ$(3)=\"ROUGH\":JJ$(4)=\"GREEN\"");
                        list.Add("33 JJ$(5)=\"BUNKER\":JJ$(6)=\"WATER\":JJ$(7)=\"O.B !!\":JJ$(8)=\"CUP IN !\"");
                        list.Add("34 T$(0)=CHR$(0):T$(1)=CHR$(&HC0)+CHR$(&H0C):T$(2)=CHR$(&H11)+CHR$(&H44):T$(3)=CHR$(&H55)");
                        list.Add("35 T$(4)=CHR$(&HAA):T$(5)=CHR$(&HFF):T$(6)=CHR$(&H99)+CHR$(&H66):T$(7)=CHR$(&H66)+CHR$(&H99)");
                        break;
                    // New Subroutine
                    case 700: // 640
                        list.Add("640 IF TN>0 THEN FOR J=0 TO TN-1:IF TX(J)=I1 AND TY(J)=J1 THEN PP=3:RETURN ELSE NEXT");

                        list.Add("641 POKE WX%,I1-252:POKE WY%,J1:P%=USR5(VARPTR(PS%(0)))");
                        list.Add("642 IF PS%(0)=2 THEN PP=4:RETURN");
                        list.Add("643 IF PS%(0)=0 THEN IF PS%(1)=0 AND PS%(4)>0 THEN PP=1:RETURN ELSE PP=0:RETURN");
                        list.Add("644 IF PS%(0)=3 THEN IF PS%(4)>0 THEN PP=7:RETURN ELSE PP=1:RETURN");
                        list.Add("645 PP=2:RETURN");
                        break;

                    // In waiting loop
                    case 1015: // 1015
                    case 1125: // 1125
                        // For key 1015 this adds "1014 K$=INKEY$:IF K$="" THEN 1014", a line that
                        // loops until a key is pressed.
                        list.Add(string.Format("{0} K$=INKEY$:IF K$=\"\" THEN {0}", keyvalue.Key - 1));
                        break;
                    case 4040:
                        list.Add("4030 CP=CR(CQ)");
                        break;
                    case 4060:
                        list.Add("4055 IF CQ=3 THEN GOSUB 4300");
                        break;

                    // Earn
                    case 4200: // 4110
                        list.Add("4110 IF CQ=1 THEN CMD PAINT(I1,J1),TI$,0,1,2");
                        list.Add("4120 CQ=INT(DI(I+3)*10)");
                        list.Add("4130 IF CQ=6 AND J=0 THEN P%=USR4(0):J=1");
                        break;

                    // Print Bincle
                    case 5000: // 5000
                        list.Add("4210 IF H=1 THEN CMD PSET(265,120),3");
                        list.Add("4220 IF H=6 THEN CMD PSET(270,102),3:CMD PSET(275,135),3:CMD PAINT(306,137),1,1");
                        list.Add("4230 IF H=8 THEN CMD PSET(267,160),3:CMD PSET(272,173),3");
                        list.Add("4240 IF H=15 THEN CMD PSET(273,130),3");
                        list.Add("4250 RETURN");

                        list.Add("4300 J=0");
                        list.Add("4310 IF J>=TN THEN TX(TN)=I1:TY(TN)=J1:TN=TN+1:RETURN");
                        list.Add("4320 IF I1=TX(J) AND J1=TY(J) THEN RETURN");
                        list.Add("4330 J=J+1:GOTO 4310");
                        break;


                    case 5010: // 5010
                        list.Add("5005 P%=0:CQ=0");
                        break;
                    case 5680:
                        list.Add("5675 IF CQ=6 THEN FC%(P%)=X1:FC%(P%+1)=Y1:FC%(P%+2)=X2:FC%(P%+3)=Y2:P%=P%+4");
                        break;
                    case 6000:
                        list.Add("5810 IF P%>0 THEN FOR JJ%=0 TO P%-1 STEP 4:CMD HLINE(FC%(JJ%),FC%(JJ%+1))-(FC%(JJ%+2),FC%(JJ%+3)),1:NEXT");
                        list.Add("5820 RETURN");
                        break;
                    case 9000: // 8980
                        list.Add("8980 CMD HLINE(248,24)-(319,31),0,BF:CMD SYMBOL(248,24),JJ$(JJ%),1,1,3:RETURN");
                        list.Add("8990 L$=STR$(P%):CMD SYMBOL(JJ%,DU%),RIGHT$(L$,LEN(L$)-1),1,1,3:RETURN");
                        break;
                    case 9040:
                        list.Add("9020 CMD SYMBOL(248,8),\"PAR\",1,1,2");
                        list.Add("9030 CMD SYMBOL(248,16),\"ST\",1,1,2:CMD SYMBOL(288,16),\"CL\",1,1,1");
                        break;
                }

                // Converts the source text first, so the change-table strings and the fixes below
                // must match the converted text (for example "CMD HLINE", "JJ%", "I1") and not the
                // source spelling.
                string data = Convert80mkIIword(keyvalue.Value);
                // When Check returns true, the table entry is used up and this loop adds nothing
                // for the line; any output for it comes from Check, which receives the list.
                if (changeLine[ci].Check(keyvalue.Key, data, list))
                {
                    ci++;
                }
                else
                {
                    // The fixes use plain substring Replace, so a pattern such as ",2" also
                    // matches at the start of a longer token. The result depends on the exact text
                    // of each line.
                    switch(keyvalue.Key)
                    {
                        case 20: // Repair due to PLAYER 2
                                        // 540 becomes 270, then 615 becomes 307 (integer halving).
                                        data = HalfVal(HalfVal(data, 540), 615);
                                        break;
                                    case 117: // READ statement position
                                        data = data.Replace("READ HX,HZ", "HX=USR1(H):HZ=USR1(H)");
                                        data = data.Replace(",7", ",3").Replace(",4", ",2");
                                        break;
                                    case 390://390
                                        data = HalfVal(data, 240).Replace(",2", ",0").Replace(",6", ",1");
                                        break;
                                    case 392: // 392
                                        data = data.Replace("R,6", "R,1").Replace("6,6", "1,1");
                                        break;
                                    case 3070: // 3030
                                        data = data.Replace("SCO", "BO").Replace(",6", ",1");
                                        break;
                                    case 372: // 372
                                    case 5730: // 5690
                                        // 240 is halved to 120 first, then 239 becomes 119. Both
                                        // values come from the same line.
                                        data = HalfVal(HalfVal(data, 240), 239);
                                        break;
                                    case 920: // 920
                                    case 5750: // 5710
                                        data = HalfVal(data, 478);
                                        break;
                                    case 930: // 930
                                        data = HalfVal(data, 478);
                                        break;
                                    case 5620:
                                    case 5650:
                                        data = HalfVal(data, 239);
                                        break;
                                    case 7000:
                                        // Constants are folded and halved: 136/250 is .544, halved
                                        // to .272; 572/2 is 286; 144/600 is .24.
                                        data = data.Replace("136/250+572", ".272+286").Replace("144/600", ".24");
                                        break;
                                    case 9040:
                                        data = HalfX(data).Replace(",20,6", ",10,2").Replace(",5,6", ",3,2");
                                        break;
                                    case 9510:
                                        // 532 becomes 266, and each cosine term gets the factor
                                        // .4495.
                                        data = HalfVal(data, 532).Replace("*COS(", "*.4495*COS(");
                                        data = data.Replace(",5", ",3").Replace(",2", ",1");
                                        break;
                                    case 9610: // 9600
                                        data = HalfVal(data, 612).Replace("*COS(", "*.4495*COS(");
                                        // After the COS rewrite, "20*COS(" has become
                                        // "20*.4495*COS(". The second Replace folds 20*.4495 into
                                        // 8.99.
                                        data = data.Replace("20*.4495", "8.99").Replace(",5", ",3").Replace(",1", ",0");
                                        break;
                                }

                list.Add(string.Format("{0} {1}", keyvalue.Key, data));
            }
        }
        }

        /// <summary>
        /// Halves every number that fills the three characters after a '('. For example, "(320,8)"
        /// becomes "(160,8)". A group that does not parse, such as "(20,", is left as is, so
        /// two-digit values are not changed. The search continues after each '(' on the rewritten
        /// line.
        /// </summary>
        static string HalfX(string line)
        {
            int ps = line.IndexOf('(', 0);
            while (ps >= 0) {
                int val;
                if (int.TryParse(line.Substring(ps + 1, 3), out val)) {
                    val /= 2;
                    line = line.Substring(0, ps + 1) + val.ToString() + line.Substring(ps + 4);
                }

                ps = line.IndexOf('(', ps + 1);
            }

            return line;
        }

        /// <summary>
        /// Replaces every occurrence of val's digits with half of val, using integer division,
        /// including digits inside longer numbers. For example, HalfVal("X=2400", 240) gives
        /// "X=1200", and 239 becomes 119.
        /// </summary>
        static string HalfVal(string line, int val)
        {
            return line.Replace(val.ToString(), (val / 2).ToString());
        }

        /// <summary>
        /// The SR version of PatchBasicCodeMkII. It uses the same forward scan over a sorted table
        /// ending in a terminator, but inserts only one line and applies no per-line fixes beyond
        /// Convert80word.
        /// </summary>
        private static void PatchBasicCodeSR(List<KeyValuePair<int, string>> bas, List<string> list)
        {
            var changeLine = new ChangeLine[]
            {
                new ChangeLine(10, ",&HDBFF", "100,&HE3EF"),   // Position of messages after removing the pallet
                new ChangeLine(40, "POKE &HE43E,&H60:POKE &HE43F,&H5"),

                new ChangeLine(90),
                new ChangeLine(91, "E043", "E410"),
                new ChangeLine(93, "E051", "E41A"),
                new ChangeLine(94, "E240", "E440"),
                new ChangeLine(95, "DC00", "E41F"),
                new ChangeLine(96, "DC0E", "E424"),

                new ChangeLine(117, "READ HX,HZ", "HX=USR1(H):HZ=USR1(H)"),

                new ChangeLine(750, "21", "20"),
                new ChangeLine(840, "KEY 1,\"cload\"+CHR$(34)+\"GSIN\"+CHR$(13)+\"run\"+CHR$(13)"),

                new ChangeLine(2030, "READ DI(I)", "DI(I)=USR1(H)"),

                new ChangeLine(3070, "SCO", "BO"),

                new ChangeLine(4100, "READ I1,J1", "I1=USR1(H):J1=USR1(H)"),

                new ChangeLine(9050, "READ P%,L$", "P%=USR1(H):L$=STR$(USR1(H))"),
                new ChangeLine(9051, "L$,I,1", "L$,I+1,1"),

                new ChangeLine()  // Terminator
            };

            int ci = 0;
            foreach (var keyvalue in bas)
            {
                while (changeLine[ci].LineNumber < keyvalue.Key && changeLine[ci].LineNumber > 0)
                {
                    ci++;
                }

                // Inserting new text
                switch (keyvalue.Key)
                {
                    // Earn
                    case 93: // 93
                        list.Add("92 DEF USR1=&HE415");
                        break;
                }

                string data = Convert80word(keyvalue.Value);
                if (changeLine[ci].Check(keyvalue.Key, data, list))
                {
                    ci++;
                }
                else
                {
                    list.Add(string.Format("{0} {1}", keyvalue.Key, data));
                }            
            }
        }

        /// <summary>
        /// Runs the common conversion, then prefixes graphics statements with CMD. The order
        /// matters: "CLS 2" first becomes "CMD CLS 2" and only then "CMD HCLS", and "CLS 3" ends as
        /// "CMD CLS:CMD HCLS".
        /// </summary>
        static string Convert80mkIIword(string text)
        {
            text = Convert80word(text);
            text = text.Replace("LINE", "CMD HLINE");
            text = text.Replace("CLS", "CMD CLS");
            text = text.Replace("PAINT", "CMD PAINT");
            text = text.Replace("PSET", "CMD PSET");
            text = text.Replace("CIRCLE", "CMD CIRCLE");
            text = text.Replace("SCREEN 0,2", "CMD SCREEN ,1");
            text = text.Replace("SCREEN ,2", "CMD SCREEN ,1");
            text = text.Replace("SCREEN ,0", "CMD SCREEN ,0");
            text = text.Replace("COLOR 7,0,0,0", "COLOR 7,0,0");
            text = text.Replace("CMD CLS 2", "CMD HCLS");
            text = text.Replace("CMD CLS 3", "CMD CLS:CMD HCLS");
            return text;
        }

        /// <summary>
        /// Converts source text for both targets. Each LOCATE's first argument is lowered by one,
        /// some &amp;H key codes and one hex address are rewritten, and long variable names are
        /// shortened. Every change is a plain substring replace applied to the whole line.
        /// </summary>
        static string Convert80word(string text)
        {
            #region LOCATE
            // LOCATE n -> LOCATE n-1
            int ps = text.IndexOf("LOCATE");
            while (ps >= 0)
            {
                string s = text.Substring(ps);
                // The first argument ends at the first ',' or '+' after "LOCATE", or at the end of
                // the text if neither appears.
                int p1 = s.IndexOf(',', 6);
                int p2 = s.IndexOf('+', 6);
                if (p2 >= 0)
                {
                    p1 = p1 < 0 ? p2 : Math.Min(p1, p2);
                }
                if (p1 >= 0)
                {
                    s = s.Substring(0, p1);
                }
                string s2 = s.Substring(6);
                int pos;
                // int.TryParse accepts the leading space. So "LOCATE 5,10" has s2=" 5" and becomes
                // "LOCATE 4,10", while "LOCATE X,3" fails the parse and becomes "LOCATE X-1,3".
                if (int.TryParse(s2, out pos))
                {
                    // A literal of 0 is left alone. Only this occurrence is rewritten.
                    if (pos > 0)
                    {
                        pos -= 1;
                        text = text.Remove(ps, s.Length).Insert(ps, "LOCATE " + pos.ToString());
                    }
                }
                else
                {
                    // Appends "-1" to the whole non-literal argument of this occurrence.
                    text = text.Insert(ps + s.Length, "-1");
                }
                // The search resumes after this LOCATE, so text just inserted is never scanned
                // again.
                ps = text.IndexOf("LOCATE", ps + 6);
            }
            #endregion

            text = text.Replace("&H1C", "&H36");
            text = text.Replace("&H1D", "&H34");
            text = text.Replace("&H1E", "&H38");
            text = text.Replace("&H1F", "&H32");

            text = text.Replace("&HF32", "&HE3F");

            // Renames act on any substring, so a longer name containing one of these patterns is
            // changed too.
            text = text.Replace("COC", "CO");
            text = text.Replace("DUMMY", "JJ%");
            text = text.Replace("IX1", "I1");
            text = text.Replace("IX2", "I2");
            text = text.Replace("IY1", "J1");
            text = text.Replace("IY2", "J2");
            text = text.Replace("OUTT", "OT");
            text = text.Replace("POX", "QX");
            text = text.Replace("POZ", "QZ");
            text = text.Replace("PPO", "PP");
            text = text.Replace("SC0", "B0");
            text = text.Replace("SC1", "B1");
            text = text.Replace("SIC", "SI");
            text = text.Replace("TILE$", "TI$");
            text = text.Replace("XP1", "M1");
            text = text.Replace("XP2", "M2");
            text = text.Replace("XP9", "M9");
            text = text.Replace("YP1", "N1");
            text = text.Replace("YP2", "N2");
            text = text.Replace("YP9", "N9");
            text = text.Replace("YPP", "NP");
            text = text.Replace("ZP1", "O1");
            text = text.Replace("ZP2", "O2");
            text = text.Replace("ZP9", "O9");

            return text;
        }

        /// <summary>
        /// Floating-point patches shared by both targets. It sets ProgOffset to 0x200 itself, so
        /// calling it after the target-specific patches overrides their offset. fac, subSingle,
        /// addSingle and mulSingle are written as absolute 16-bit values: mkII passes
        /// 0xF0A8/0x240F/0x2412/0x2541 and SR passes 0xEBFF/0x466D/0x4670/0x4798. All other words
        /// are moved by -0xF30 or 0x200.
        /// </summary>
        private static void PatchMachineCode(MemoryImage img, int fac, int subSingle, int addSingle, int mulSingle)
        {
            img.ProgOffset = 0x0200;
            img.PatchOffset16(0xE245, -0xF30); // SINE
            img.PatchOffset16(0xE248, -0xF30); // COSINE
            img.Patch16   (0xE24E, fac); // FAC
            img.PatchOffset16(0xE252, -0xF30); // TANGENT

            img.PatchOffset16(0xE2D5, 0x200);
            img.PatchOffset16(0xE2DA, -0xF30);
            img.PatchOffset16(0xE2DD, 0x200);
            img.PatchOffset16(0xE2E0, 0x200);
            img.Patch16      (0xE2E3, subSingle); // FSUB
            img.PatchOffset16(0xE2E6, 0x200);

            img.PatchOffset16(0xE2EE, -0xF30);
            img.PatchOffset16(0xE2F1, 0x200);
            img.PatchOffset16(0xE2F4, 0x200);
            img.Patch16      (0xE2F7, subSingle); // FSUB
            img.PatchOffset16(0xE2FA, 0x200);

            img.PatchOffset16(0xE302, -0xF30);
            img.PatchOffset16(0xE305, 0x200);
            img.PatchOffset16(0xE308, 0x200);
            img.Patch16      (0xE30B, subSingle); // FSUB
            img.PatchOffset16(0xE30E, 0x200);

            img.PatchOffset16(0xE316, -0xF30);
            img.PatchOffset16(0xE319, 0x200);
            img.PatchOffset16(0xE31C, 0x200);
            img.Patch16      (0xE31F, mulSingle); // FMUL
            img.PatchOffset16(0xE322, -0xF30);

            img.PatchOffset16(0xE325, 0x200);
            img.PatchOffset16(0xE32B, 0x200);
            img.PatchOffset16(0xE32E, 0x200);
            img.Patch16      (0xE331, mulSingle); // FMUL
            img.PatchOffset16(0xE328, -0xF30); // TANGENT

            img.PatchOffset16(0xE334, -0xF30);
            img.PatchOffset16(0xE337, 0x200);
            img.PatchOffset16(0xE33F, -0xF30);
            img.PatchOffset16(0xE342, 0x200);
            img.PatchOffset16(0xE345, 0x200);
            img.Patch16      (0xE348, mulSingle); // FMUL
            img.PatchOffset16(0xE34B, -0xF30);
            img.PatchOffset16(0xE34E, 0x200);

            img.PatchOffset16(0xE351, -0xF30);
            img.PatchOffset16(0xE354, 0x200);
            img.PatchOffset16(0xE357, 0x200);
            img.Patch16      (0xE35A, mulSingle); // FMUL
            img.PatchOffset16(0xE35D, -0xF30);
            img.PatchOffset16(0xE360, 0x200);

            img.PatchOffset16(0xE36B, -0xF30);
            img.PatchOffset16(0xE36E, 0x200);
            img.PatchOffset16(0xE371, -0xF30);
            img.PatchOffset16(0xE374, 0x200);
            img.Patch16      (0xE377, subSingle);
            img.PatchOffset16(0xE37C, 0x200);

            img.PatchOffset16(0xE387, -0xF30);
            img.PatchOffset16(0xE38A, 0x200);
            img.PatchOffset16(0xE38D, -0xF30);
            img.PatchOffset16(0xE390, 0x200);
            img.Patch16      (0xE393, addSingle);
            img.PatchOffset16(0xE398, 0x200);
            img.PatchOffset16(0xE39B, 0x200);
        }

        /// <summary>
        /// Patches for mkII. The ProgOffset of -0x8000 applies to the first group, including the
        /// 0xC9 byte at 0x8024 and GS_SUB.bin, which is written directly after it at 0x8025.
        /// readSub is then written at 0x8000 under -0x7F30, and the shared float patches run last.
        /// </summary>
        private static void PatchMachineCodeMk2(MemoryImage img)
        {
            // Change lable position of machine code
            img.ProgOffset = -0x8000;
            img.PatchOffset16(0x8001, -0x4000); // XJJ
            img.Patch08(0x800a, 0x80); // XJJ+9
            img.Patch08(0x800f, 0x5C); // XJJ+14
            img.Patch08(0x8017, 8); // XJJ+22

            img.Patch08(0x8024, 0xC9);
            var gsSub = Common.ReadBinaryFile(GetWorkPath("GS_SUB.bin"));
            img.Patch08(0x8025, gsSub);

            // Patch binary for 0xE410 (Change lable and floating point subroutine positions)
            img.ProgOffset = -0x7F30;
            // The first two bytes of BitConverter.GetBytes go into readSub, in the host's byte
            // order. On little-endian hosts, 0xE43E is stored as 3E E4.
            byte[] readDataPosBytes = BitConverter.GetBytes(ReadDataPos);
            Array.Copy(readDataPosBytes, 0, readSub, 2, 2);
            Array.Copy(readDataPosBytes, 0, readSub, 24, 2);
            img.Patch08(0x8000, readSub);
            PatchMachineCode(img, 0xF0A8, 0x240F, 0x2412, 0x2541);
        }

        /// <summary>
        /// Patches for SR, in this order: label fixes under ProgOffset -0x8000, then readSub, the
        /// PSET, SET and CIRCLE call sites under -0x7DC0, and finally the shared float patches. The
        /// address lists are tied to this exact binary layout, so every patch depends on the offset
        /// set before it.
        /// </summary>
        private static void PatchMachineCodeSR(MemoryImage img)
        {
            // Change lable position of machine code
            img.ProgOffset = -0x8000;
            img.PatchOffset16(0x8001, -0x4000); // XJJ
            img.PatchOffset16(0x8028, -0x4000); // BJGYOU
            img.PatchOffset16(0x8066, -0x1BF0); // BTORIK
            img.PatchOffset16(0x806C, -0x1BF0); // CSIN
            img.PatchOffset16(0x8094, -0x8000); // CSIN+13
            img.PatchOffset16(0x8098, -0x4000); // CSIN+17
            img.PatchOffset16(0x809B, -0x8000); // CSIN+20
            img.PatchOffset16(0x809F, -0x4000); // CSIN+24
            img.PatchOffset16(0x80A2, -0x8000); // CSIN+27
            img.PatchOffset16(0x80A6, -0x4000); // CSIN+31
            img.PatchOffset16(0x80A9, -0x8000); // CSIN+34
            img.PatchOffset16(0x80AD, -0x4000); // CSIN+38
            img.PatchOffset16(0x80B0, -0x8000); // CSIN+41

            // Patch binary for 0xE410 (Change lable and floating point subroutine positions)
            img.ProgOffset = -0x7DC0;
            byte[] readDataPosBytes = BitConverter.GetBytes(ReadDataPos);
            Array.Copy(readDataPosBytes, 0, readSub, 2, 2);
            Array.Copy(readDataPosBytes, 0, readSub, 24, 2);
            img.Patch08(0x8000, readSub);

            // PSET
            img.PatchOffset16B(0x801D, -0x7DC0); // PSET call
            img.PatchOffset16B(0x8020, -0x7DC0); // PSET call
            img.PatchOffset16B(0x8023, -0x7DC0); // PSET call
            img.PatchOffset16B(0x8026, -0x7DC0); // PSET call
            img.PatchOffset16B(0x8029, -0x7DC0); // PSET call
            img.PatchOffset16B(0x802C, -0x7DC0); // PSET call
            img.PatchOffset16B(0x802F, -0x7DC0); // PSET call
            img.PatchOffset16B(0x8032, -0x7DC0); // PSET call
            // Unlike the PatchOffset16 calls around it, these Patch16 calls (here and at 0x8291
            // and 0x82C1) write fixed 16-bit values.
            img.Patch16       (0x826D, 0xE661);
            img.PatchOffset16 (0x8271, -0x3FFF); // LABEL_DBG
            img.PatchOffset16 (0x828E, -0x7DC0); // PSET call

            // SET
            img.Patch16       (0x8291, 0xEBFF);
            img.PatchOffset16 (0x8298, -0x7DC0); // PSET call

            // CIRCLE
            img.PatchOffset16 (0x82A1, -0x1BF0);
            img.PatchOffset16 (0x82A6, -0x1BF0);
            img.PatchOffset16 (0x82AA, -0x1BF0);
            img.PatchOffset16 (0x82AE, -0x4000);  // LABEL_DBG
            img.PatchOffset16 (0x82B1, -0x7DC0);  // PSET call
            img.PatchOffset16 (0x82BE, -0x7DC0);  // PSET call
            img.Patch16       (0x82C1, 0xEBFF);
            img.PatchOffset16 (0x82C6, -0x7DC0);  // PSET call
            img.PatchOffset16 (0x82D0, -0x7DC0);  // PSET call
            img.PatchOffset16 (0x82DF, -0x1BF0);
            img.PatchOffset16 (0x82E3, -0x1BF0);
            img.PatchOffset16 (0x82E7, -0x1BF0);
            img.PatchOffset16 (0x82EB, -0x1BF0);
            img.PatchOffset16 (0x830F, -0x7DC0);  // PSET call
            img.PatchOffset16 (0x8313, -0x4000);  // LABEL_DBG
            img.PatchOffset16 (0x8318, -0x7DC0);  // PSET call

            // MAIN
            PatchMachineCode(img, 0xEBFF, 0x466D, 0x4670, 0x4798);
        }

        /// <summary>
        /// Every loader, helper binary and output file is resolved against Common.WorkPath.
        /// </summary>
        private static string GetWorkPath(string fileName)
        {
            return Path.Combine(Common.WorkPath, fileName);
        }
    }
}
