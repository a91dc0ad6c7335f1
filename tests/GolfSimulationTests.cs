/*
 * Tests GolfSimulation80 end to end and in parts. Inputs builds a folder with the shipped work
 * files and tapes made with T88 and N8xBasText from a small program. Convert runs the converter in
 * that folder, and Files and Payloads decode the tapes it writes by walking their T88 blocks. The
 * unit tests cover BASIC text encoding in each dialect, ChangeLine rules, machine-code records
 * with their checksums, and MemoryImage offset patches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using GolfSimulation80;
using Xunit;
using Basic = GolfSimulation80.N8xBasText.BasicType;

namespace Tests
{
    public class GolfSimulationTests
    {
        /// <summary>
        /// A small N88 program: lines the change tables rewrite, hex DATA for bin1 (10000-10539)
        /// and bin2 (10540-11209, 640 bytes), and a float DATA line.
        /// </summary>
        static string[] Source(string name)
        {
            var lines = new List<string>
            {
                "10 CLEAR ,&HDBFF",
                "100 LOCATE 5,3:LOCATE 3,1:LOCATE 5,2:LOCATE 4,1:PRINT \"" + name + "\"",
                "200 LINE (0,0)-(100,50),7",
                "840 PRINT \"NEXT\"",
            };
            for (int n = 0; n < 24; n++)
            {
                int line = n < 4 ? 10000 + n * 10 : 10540 + (n - 4) * 10;
                lines.Add(line + " DATA " + string.Join(",", Enumerable.Range(0, 32).Select(k => ((n * 32 + k) & 255).ToString("X2"))));
            }
            lines.Add("11210 DATA 1.5,-2,.25");
            return lines.ToArray();
        }

        /// <summary>
        /// AddEnd closes the blocks the caller added before the tape is saved.
        /// </summary>
        static void Tape(string path, Action<T88> add)
        {
            var t88 = new T88(path);
            add(t88);
            t88.AddEnd();
            t88.Save();
        }

        /// <summary>
        /// Payloads of the data blocks of a T88 file, in order.
        /// </summary>
        static List<byte[]> Payloads(string path)
        {
            byte[] t88 = File.ReadAllBytes(path);
            var list = new List<byte[]>();
            // Blocks start at 0x18, each being a 2-byte tag, a 2-byte length and that many bytes,
            // and a zero tag ends the walk. Only blocks tagged 0x0101 are kept, minus the 12 bytes
            // after their length.
            for (int p = 0x18; BitConverter.ToUInt16(t88, p) != 0; p += 4 + BitConverter.ToUInt16(t88, p + 2))
            {
                if (BitConverter.ToUInt16(t88, p) == 0x0101)
                {
                    list.Add(t88[(p + 16)..(p + 4 + BitConverter.ToUInt16(t88, p + 2))]);
                }
            }
            return list;
        }

        /// <summary>
        /// The files of a tape: a BASIC file as its name and program, a machine block as its load
        /// address.
        /// </summary>
        static List<(string Name, byte[] Data)> Files(string path)
        {
            var files = new List<(string, byte[])>();
            var payloads = Payloads(path);
            for (int i = 0; i < payloads.Count; i++)
            {
                byte[] d = payloads[i];
                // A payload starting with 0xD3 is a BASIC header with its name in bytes 10-15, and
                // its program is the next payload, which ++i consumes. Any other payload is named
                // by the big-endian address in its bytes 1-2, such as 8800.
                files.Add(d[0] == 0xD3 ? (Encoding.ASCII.GetString(d, 10, 6).TrimEnd('\0'), payloads[++i]) : ((d[1] * 256 + d[2]).ToString("X4"), d));
            }
            return files;
        }

        /// <summary>
        /// A folder with the shipped work/ files and the input tapes asked for.
        /// </summary>
        static TempDir Inputs(bool tpaint, bool gturbo)
        {
            var dir = new TempDir();
            Directory.CreateDirectory(dir["work"]);
            // Copies the shipped work/ files next to the tapes; the converter's outputs in work/
            // are checked afterwards.
            foreach (string file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "work")))
            {
                File.Copy(file, Path.Combine(dir["work"], Path.GetFileName(file)));
            }
            Tape(dir["3dGolfSimulation.t88"], t =>
            {
                t.AddBasic("GSOUT", N8xBasText.TextToN8x(Source("GSOUT"), Basic.N88, 0, true));
                // GSIN ends with just the nine zero bytes that end a program, at the end of the data.
                t.AddBasic("GSIN", N8xBasText.TextToN8x(Source("GSIN"), Basic.N88, 0, true)[..^3]);
            });
            if (tpaint)
            {
                // 0x2600 bytes are loaded at 0x8800, the same length that is later checked in
                // work/TPAINT.bin.
                byte[] code = Enumerable.Range(0, 0x2600).Select(k => (byte)(k * 3)).ToArray();
                Tape(dir["tpaint2.t88"], t => t.AddMachine(code, 0x8800, 0, code.Length));
            }
            if (gturbo)
            {
                Tape(dir["gturbo.t88"], t => t.AddBasic("gturbo", N8xBasText.TextToN8x(new[] { "10 END" }, Basic.N80sr, 512, true)));
            }
            return dir;
        }

        /// <summary>
        /// Runs the converter in the folder with no arguments and returns what it prints.
        /// </summary>
        static string Convert(TempDir dir) => dir.Run(typeof(GolfSimulation80.Program).Assembly, new string[0]);

        [Fact]
        public void StartsInAProcessOfItsOwn()
        {
            using var dir = Inputs(false, false);
            string output = dir.Start(typeof(GolfSimulation80.Program).Assembly);
            Assert.Contains("Get basic 'GSIN'.(", output);
            Assert.Contains("Finish", output);
        }

        [Fact]
        public void ConvertsTheSourceTapeIntoMkIIAndSrTapesAndDiskFiles()
        {
            using var dir = Inputs(true, true);
            Assert.Contains("Finish", Convert(dir));

            var mk2 = Files(dir["3dGolfSimulation80mkII.t88"]);
            // The mkII tape carries the TPAINT block at 8800 after GSOUT, and the SR tape carries
            // the gturbo program in its place. Each game half then has a 0000 block, an E410 block
            // and its MAIN program.
            Assert.Equal(new[] { "GSOUT", "8800", "0000", "E410", "MAIN", "GSIN", "0000", "E410", "MAIN" }, mk2.Select(f => f.Name));
            var sr = Files(dir["3dGolfSimulation80SR.t88"]);
            Assert.Equal(new[] { "GSOUT", "gturbo", "0000", "E410", "MAIN", "GSIN", "0000", "E410", "MAIN" }, sr.Select(f => f.Name));

            Assert.Equal(File.ReadAllLines(dir["work/GS_LOADER_OUT_MK2.txt"]), N8xBasText.N8xToStringText(mk2[0].Data, Basic.N80));
            Assert.Equal(File.ReadAllLines(dir["work/GS_LOADER_IN_SR.txt"]), N8xBasText.N8xToStringText(sr[5].Data, Basic.N80sr));
            string[] main = N8xBasText.N8xToStringText(mk2[4].Data, Basic.N80);
            Assert.Equal(new[] { "10 CLEAR 100,&HE36F", "100 LOCATE 4,3:LOCATE 2,1:LOCATE 4,2:LOCATE 3,1:PRINT \"GSOUT\"", "200 CMD HLINE (0,0)-(100,50),7",
                "840 KEY 1,\"cload\"+CHR$(34)+\"GSIN\"+CHR$(13)+\"run\"+CHR$(13)" }, main);
            main = N8xBasText.N8xToStringText(sr[4].Data, Basic.N80sr);
            Assert.Equal(new[] { "10 CLEAR 100,&HE3EF", "100 LOCATE 4,3:LOCATE 2,1:LOCATE 4,2:LOCATE 3,1:PRINT \"GSOUT\"", "200 LINE (0,0)-(100,50),7",
                "840 KEY 1,\"cload\"+CHR$(34)+\"GSIN\"+CHR$(13)+\"run\"+CHR$(13)" }, main);

            Assert.Equal("840 KEY 1,\"run\"+CHR$(34)+\"GSIN\"+CHR$(13)", N8xBasText.N8xToStringText(File.ReadAllBytes(dir["work/MAINGSOUT"]), Basic.N80)[3]);
            Assert.Equal("50 RUN \"MAINGSIN\"", N8xBasText.N8xToStringText(File.ReadAllBytes(dir["work/GSIN"]), Basic.N80)[4]);
            byte[] bin1 = File.ReadAllBytes(dir["work/GSOUT1.bin"]);
            Assert.Equal(new byte[] { 0xC9, 0xEB, 0x2A, 0x3E, 0xE4 }, new[] { bin1[0x25], bin1[0xD0], bin1[0xD1], bin1[0xD2], bin1[0xD3] });
            Assert.Equal(new byte[] { 0x11, 0x00, 0x00, 0x18 }, File.ReadAllBytes(dir["work/GSIN2.bin"])[0..4]);
            Assert.Equal(0x2600, File.ReadAllBytes(dir["work/TPAINT.bin"]).Length);
            Assert.True(File.Exists(dir["work/LOG.TXT"]));
        }

        [Fact]
        public void CmtSourceGivesTheSameTapes()
        {
            using var t88 = Inputs(true, true);
            using var cmt = Inputs(true, true);
            // A .cmt file is the data payloads of the t88 joined end to end, and converting it is
            // expected to give byte-identical output tapes.
            File.WriteAllBytes(cmt["3dGolfSimulation.cmt"], Payloads(cmt["3dGolfSimulation.t88"]).SelectMany(p => p).ToArray());
            File.Delete(cmt["3dGolfSimulation.t88"]);

            Convert(t88);
            Assert.Contains("Open 3dGolfSimulation.cmt", Convert(cmt));
            Assert.Equal(File.ReadAllBytes(t88["3dGolfSimulation80mkII.t88"]), File.ReadAllBytes(cmt["3dGolfSimulation80mkII.t88"]));
            Assert.Equal(File.ReadAllBytes(t88["3dGolfSimulation80SR.t88"]), File.ReadAllBytes(cmt["3dGolfSimulation80SR.t88"]));
        }

        [Fact]
        public void OnlyTheTapeWhoseToolTapeIsPresentIsWritten()
        {
            using (var dir = Inputs(true, false))
            {
                Assert.Contains("Finish", Convert(dir));
                Assert.True(File.Exists(dir["3dGolfSimulation80mkII.t88"]));
                Assert.False(File.Exists(dir["3dGolfSimulation80SR.t88"]));
            }
            using (var dir = Inputs(false, true))
            {
                Assert.Contains("Finish", Convert(dir));
                Assert.False(File.Exists(dir["3dGolfSimulation80mkII.t88"]));
                Assert.True(File.Exists(dir["3dGolfSimulation80SR.t88"]));
                // Without the mkII tool tape, the disk file MAINGSOUT is not made either.
                Assert.False(File.Exists(dir["work/MAINGSOUT"]));
            }
        }

        [Fact]
        public void BasicTextEncodesAndDecodesBack()
        {
            string[] text =
            {
                "10 A=5:B=200:C=1000:D=&HFF:E=&O17:F=1.5:G=3!:H=0!",
                "20 DATA 1,ABC,&H10",
                "30 REM A=1:GOTO 10",
                "40 PRINT \"X\" 'COMMENT",
                "50 IF A THEN 10 ELSE 20",
                "60 GOSUB 30:GOTO 10",
                "70 PRINT \"`80`E0\"",
                "80 DATA 1,2 'NOTE",
            };
            foreach (Basic type in Enum.GetValues<Basic>())
            {
                // Each dialect decodes its own encoding back to the same text.
                Assert.Equal(text, N8xBasText.N8xToStringText(N8xBasText.TextToN8x(text, type, 0, true), type));
            }
            byte[] bas = N8xBasText.TextToN8x(new[] { "10 A=7:B=70:C=700:GOTO 10" }, Basic.N88, 0, false);
            Assert.Equal(new byte[] { 0x1A, 0x00, 0x0A, 0x00, 0x41, 0xF1, 0x18, 0x3A, 0x42, 0xF1, 0x0F, 70, 0x3A, 0x43, 0xF1, 0x1C, 0xBC, 0x02,
                0x3A, 0x89, 0x20, 0x0E, 0x0A, 0x00, 0x00, 0x00, 0x00 }, bas);
        }

        [Fact]
        public void ChangeLineDropsReplacesOrLeavesALine()
        {
            var list = new List<string>();
            Assert.True(new ChangeLine(90).Check(90, "PRINT", list));
            Assert.Empty(list);
            Assert.True(new ChangeLine(840, "KEY 1,\"run\"").Check("840 PRINT \"NEXT\"", list, out int number, out string line));
            Assert.Equal((840, "PRINT \"NEXT\""), (number, line));
            Assert.True(new ChangeLine(91, "E043", "E410").Check(91, "A=&HE043:B=&HE043", list));
            Assert.False(new ChangeLine(91, "E043", "E410").Check(92, "A=&HE043", list));
            Assert.Equal(new[] { "840 KEY 1,\"run\"", "91 A=&HE410:B=&HE410" }, list);

            // A missing space after the number throws, and so does a number part that is not
            // numeric.
            Assert.Throws<Exception>(() => new ChangeLine(10).Check("10PRINT", list, out number, out line));
            Assert.Throws<Exception>(() => new ChangeLine(10).Check("1O PRINT", list, out number, out line));
        }

        [Fact]
        public void MachineRecordsReadBackWithTheirChecksums()
        {
            using var dir = new TempDir();
            byte[] code = Enumerable.Range(0, 600).Select(k => (byte)(k * 7 + 1)).ToArray();
            Tape(dir["m.t88"], t => t.AddMachine(code, 0x1234, 0, code.Length));
            byte[] memory = new byte[0x10000];
            string output = dir.Run(() =>
            {
                var t88 = new T88();
                t88.Open("m");
                Assert.True(t88.ReadMachine(memory, out int start, out int end));
                Assert.Equal((0x1234, 0x1234 + 599), (start, end));
                // The tape holds one machine record, so a second read returns false.
                Assert.False(t88.ReadMachine(memory, out start, out end));
            });
            Assert.Equal(code, memory[0x1234..(0x1234 + 600)]);
            Assert.DoesNotContain("Invalid", output);

            // The first data byte follows 3A 12 34, the address checksum, 3A and the length.
            byte[] image = File.ReadAllBytes(dir["m.t88"]);
            int top = Enumerable.Range(0, image.Length).First(i => image[i] == 0x3A && image[i + 1] == 0x12 && image[i + 2] == 0x34);
            // Bumping the first data byte breaks the checksum of the record.
            image[top + 6]++;
            File.WriteAllBytes(dir["m.t88"], image);
            output = dir.Run(() =>
            {
                var t88 = new T88();
                t88.Open("m");
                t88.ReadMachine(memory, out _, out _);
            });
            Assert.Contains("Invalid check sum", output);
            // The reader still stores the altered byte, code[0] + 1 = 2, and only reports the
            // mismatch.
            Assert.Equal(code[0] + 1, memory[0x1234]);
        }

        [Fact]
        public void PatchOffsetsUseOppositeByteOrdersAndTheProgramOffset()
        {
            var image = new MemoryImage();
            image.SetData(0x8100, new byte[] { 0x34, 0x12, 0x12, 0x34 }, 0, 4);
            image.ProgOffset = 0x8000;
            // Both offsets are relative to ProgOffset, so 0x100 reaches 0x8100. PatchOffset16
            // reads 34 12 as 0x1234 and writes 0x1434 back as 34 14, while PatchOffset16B reads 12
            // 34 big-endian and writes 14 34.
            image.PatchOffset16(0x100, 0x200);
            image.PatchOffset16B(0x102, 0x200);
            Assert.Equal(new byte[] { 0x34, 0x14, 0x14, 0x34 }, image.GetBuffer()[0x8100..0x8104]);
        }
    }
}
