/*
 * Runs the D88 tool in a temporary folder with command-line arguments, matches the message it
 * prints and reads the saved image back. It checks header bytes, FAT sectors and data either by
 * offset or through the D88 class, and the later tests call D88 on byte arrays directly. The tool
 * numbers disks from 0, so disk 0 on the command line is diskno 1 in direct calls.
 */
using System;
using System.IO;
using System.Linq;
using D88CS;
using Xunit;
using static Tests.TestData;

namespace Tests
{
    public class D88ToolTests
    {
        /// <summary>
        /// Used for 1D and 1DD images alike, since both keep their tracks in every other slot of
        /// the track table; 2D images pass 0.
        /// </summary>
        const int Type1D = 0x60;

        /// <summary>
        /// Gives the 256 data bytes of sector R = sec, N = 1 on the first disk, just past the
        /// 16-byte record header.
        /// </summary>
        static byte[] Sector(byte[] disk, int trk, int sec, int type = Type1D)
        {
            int ptr = D88.D88GetSector(ref disk, 1, trk, sec, type, 1);
            return disk[(ptr + 16)..(ptr + 272)];
        }

        static string Text(byte[] bytes) => new string(bytes.Select(b => (char)b).ToArray());

        /// <summary>
        /// The listing shows 0/68 because a 1D disk has 70 clusters and the two on the directory
        /// track are reserved.
        /// </summary>
        [Fact]
        public void StartsInAProcessOfItsOwn()
        {
            using var dir = new TempDir();
            var d88tool = typeof(D88TOOL.Program).Assembly;
            Assert.Contains("[x.d88]をBASICフォーマットで作成しました.", dir.Start(d88tool, "x.d88", "-1dbas"));
            Assert.Contains("Cluser (0/68)", dir.Start(d88tool, "x.d88", "-files"));
        }

        /// <summary>
        /// A blank track is 16 records of 16 + 256 bytes, 4352 in all. The image is therefore 688 +
        /// 40 × 4352 = 174768 for 1D and 688 + 80 × 4352 = 348848 for 1DD and 2D, and with step 2
        /// slot 1 (byte 36) stays 0.
        /// </summary>
        [Theory]
        [InlineData(null, 174768, 40, 2, 0, 39, 0)]
        [InlineData("-1dd", 348848, 80, 2, 16, 79, 0)]
        [InlineData("-2d", 348848, 80, 1, 0, 39, 1)]
        public void MakesBlankDisk(string option, int size, int tracks, int step, int media, int lastCylinder, int lastHead)
        {
            using var dir = new TempDir();
            string output = option == null ? dir.D88("x") : dir.D88("x", option);
            Assert.Contains("ディスクイメージ[x.d88]を作成しました.", output);
            byte[] disk = File.ReadAllBytes(dir["x.d88"]);
            Assert.Equal(size, disk.Length);
            Assert.Equal(size, BitConverter.ToInt32(disk, 28));
            Assert.Equal(media, disk[27]);
            for (int t = 0; t < tracks; t++)
            {
                Assert.Equal(688 + 4352 * t, BitConverter.ToInt32(disk, 32 + t * 4 * step));
            }
            Assert.Equal(0, BitConverter.ToInt32(disk, 32 + tracks * 4 * step));
            if (step == 2)
            {
                Assert.Equal(0, BitConverter.ToInt32(disk, 36));
            }
            // This is the header of the last sector: cylinder, head, R = 16, N = 1 and a count of
            // 16. Track 79 of 2D shows as cylinder 39 head 1, while track 79 of 1DD shows as
            // cylinder 79 head 0.
            int last = 688 + 4352 * (tracks - 1) + 15 * 272;
            Assert.Equal(new byte[] { (byte)lastCylinder, (byte)lastHead, 16, 1, 16, 0 }, disk[last..(last + 6)]);
            Assert.Equal(256, BitConverter.ToUInt16(disk, last + 14));
            Assert.All(disk[(last + 16)..(last + 272)], b => Assert.Equal(255, b));
        }

        /// <summary>
        /// A cluster is half a track, so the reserved pair is fatTrack × 2 and the cluster after
        /// it: 36 for 1D and 74 for the others. Sector 1 is all 255 and sector 13 is zeroed, while
        /// sectors 14-16 each hold the FAT: 255 for free clusters, 254 for the reserved pair and 0
        /// past the count.
        /// </summary>
        [Theory]
        [InlineData("-1dbas", Type1D, 18, 70, 36)]
        [InlineData("-1ddbas", Type1D, 37, 160, 74)]
        [InlineData("-2dbas", 0, 37, 160, 74)]
        public void BasicFormatWritesDirectoryAndThreeFats(string option, int type, int fatTrack, int clusters, int reserved)
        {
            using var dir = new TempDir();
            Assert.Contains("をBASICフォーマットで作成しました.", dir.D88("x.d88", option));
            byte[] disk = File.ReadAllBytes(dir["x.d88"]);
            Assert.All(Sector(disk, fatTrack, 13, type), b => Assert.Equal(0, b));
            Assert.All(Sector(disk, fatTrack, 1, type), b => Assert.Equal(255, b));
            byte[] expected = Enumerable.Range(0, 256)
                .Select(k => (byte)(k == reserved || k == reserved + 1 ? 254 : k < clusters ? 255 : 0)).ToArray();
            for (int sec = 14; sec <= 16; sec++)
            {
                Assert.Equal(expected, Sector(disk, fatTrack, sec, type));
            }
        }

        [Fact]
        public void RawWriteWithAndWithoutFat()
        {
            using var dir = new TempDir();
            dir.D88("x.d88", "-1dbas");
            byte[] data = Bytes(5000, 1);
            File.WriteAllBytes(dir["raw.bin"], data);

            // 5000 bytes need 20 sectors of 256, which are sectors 1-16 of track 1 and then 1-4 of
            // track 2.
            Assert.Contains("[x.d88]にDisk0,Trk1,Sec1からTrk2,Sec4まで20セクタ書き込みました.", dir.D88("x.d88", "raw.bin", "0", "1", "1"));
            byte[] disk = File.ReadAllBytes(dir["x.d88"]);
            Assert.Equal(data, D88.D88ReadSectorContents(disk, 1, 1, 1, Type1D, 1, 5000));
            Assert.Equal(255, Sector(disk, 18, 14)[2]);

            Assert.Contains("20セクタ書き込みました.", dir.D88("x.d88", "raw.bin", "0", "1", "1", "-fat"));
            disk = File.ReadAllBytes(dir["x.d88"]);
            for (int sec = 14; sec <= 16; sec++)
            {
                // With -fat, clusters 2-4 (track 1 and the first half of track 2) become 254,
                // while 0, 1 and 5 stay free; without the option, cluster 2 was still 255.
                Assert.Equal(new byte[] { 255, 255, 254, 254, 254, 255 }, Sector(disk, 18, sec)[0..6]);
            }
        }

        [Fact]
        public void RawWriteRejectsPlacesOffTheDisk()
        {
            using var dir = new TempDir();
            dir.D88("x.d88");
            File.WriteAllBytes(dir["raw.bin"], Bytes(5000, 2));
            byte[] before = File.ReadAllBytes(dir["x.d88"]);

            // Only tracks 0-39, sectors 1-16 and disk 0 are accepted. From track 39 sector 16 just
            // one of the 20 sectors fits, so that write fails as well, and none of the rejected
            // calls changes the file.
            Assert.Contains("トラック指定が不正です.", dir.D88("x.d88", "raw.bin", "0", "40", "1"));
            Assert.Contains("トラックは 0-39(1D)", dir.D88("x.d88", "raw.bin", "0", "80", "1"));
            Assert.Contains("セクタは 1-16 を指定してください.", dir.D88("x.d88", "raw.bin", "0", "1", "17"));
            Assert.Contains("ディスク番号は 0 を指定してください.", dir.D88("x.d88", "raw.bin", "1", "1", "1"));
            Assert.Contains("書き込みできませんでした.", dir.D88("x.d88", "raw.bin", "0", "39", "16"));
            Assert.Equal(before, File.ReadAllBytes(dir["x.d88"]));
        }

        [Fact]
        public void SavesAscBasAndBinAndOverwritesTheSameName()
        {
            using var dir = new TempDir();
            dir.D88("x.d88", "-1dbas");
            File.WriteAllText(dir["hello.asc"], "10 PRINT");
            byte[] bas = Bytes(300, 3);
            File.WriteAllBytes(dir["game.bas"], bas);
            File.WriteAllBytes(dir["prog.bin"], Bytes(1000, 4));

            Assert.Contains("x.d88 に hello.asc を書き込みました.", dir.D88("x.d88", "hello.asc", "-asc"));
            dir.D88("x.d88", "game.bas", "-bas");
            dir.D88("x.d88", "prog.bin", "-bin", "0xc000");
            byte[] prog = Bytes(3000, 5);
            File.WriteAllBytes(dir["prog.bin"], prog);
            dir.D88("x.d88", "prog.bin", "-bin", "0xc000");

            byte[] disk = File.ReadAllBytes(dir["x.d88"]);
            byte[] entries = Sector(disk, 18, 1);
            Assert.Equal("hello asc", Text(entries[0..9]));
            Assert.Equal("game  bas", Text(entries[16..25]));
            Assert.Equal("prog  bin", Text(entries[32..41]));
            Assert.Equal(new byte[] { 0, 0, 128, 1, 1, 2, 255 }, new[] { entries[9], entries[10], entries[25], entries[26], entries[41], entries[42], entries[48] });
            // 0xC1 and 0xC2 end chains that use 1 and 2 sectors (11 bytes of text and 300 of
            // program). Cluster 2 links to 3, and 0xC4 ends the 3004-byte bin as 2048 + 956 bytes
            // in 4 sectors.
            Assert.Equal(new byte[] { 0xC1, 0xC2, 3, 0xC4, 255 }, Sector(disk, 18, 14)[0..5]);

            Assert.Equal("\r\n10 PRINT\u001a", Text(Sector(disk, 0, 1)[0..11]));
            Assert.Equal(bas, Sector(disk, 0, 9).Concat(Sector(disk, 0, 10)).Take(300));
            Assert.All(Sector(disk, 0, 10)[44..], b => Assert.Equal(32, b));
            // A bin file opens with its load address and then start plus length, 0xC000 + 3000 =
            // 0xCBB8, both little-endian.
            byte[] bin = D88.D88ReadSectorContents(disk, 1, 1, 1, Type1D, 1, 3004);
            Assert.Equal(new byte[] { 0x00, 0xC0, 0xB8, 0xCB }, bin[0..4]);
            Assert.Equal(prog, bin[4..]);
        }

        [Fact]
        public void KillFreesTheEntryAndItsClusters()
        {
            using var dir = new TempDir();
            dir.D88("x.d88", "-1dbas");
            File.WriteAllBytes(dir["big.bin"], Bytes(5000, 6));
            File.WriteAllText(dir["hello.asc"], "10 END");
            // The 5004 bytes take clusters 0-2, so hello.asc gets cluster 3 with one sector
            // (0xC1), which the kill leaves in place.
            dir.D88("x.d88", "big.bin", "-bin", "0x9000");
            dir.D88("x.d88", "hello.asc", "-asc");

            Assert.Contains("x.d88 から big   bin を削除しました.", dir.D88("x.d88", "big.bin", "-kill"));
            byte[] disk = File.ReadAllBytes(dir["x.d88"]);
            Assert.Equal(0, Sector(disk, 18, 1)[0]);
            Assert.Equal(new byte[] { 255, 255, 255, 0xC1 }, Sector(disk, 18, 16)[0..4]);
            Assert.DoesNotContain("big", dir.D88("x.d88", "-files"));

            Assert.Contains("big.binが見つかりませんでした.", dir.D88("x.d88", "big.bin", "-kill"));
            Assert.Equal(disk, File.ReadAllBytes(dir["x.d88"]));
        }

        [Fact]
        public void FilesListsNamesClustersKindsAndFreeBytes()
        {
            using var dir = new TempDir();
            dir.D88("x.d88", "-2dbas");
            File.WriteAllText(dir["hello.asc"], "10 PRINT");
            File.WriteAllBytes(dir["prog.bin"], Bytes(5000, 7));
            File.WriteAllBytes(dir["game.bas"], Bytes(2048, 8));
            dir.D88("x.d88", "hello.asc", "-asc");
            dir.D88("x.d88", "prog.bin", "-bin", "0xc000");
            dir.D88("x.d88", "game.bas", "-bas");

            string[] lines = dir.D88("x.d88", "-files").Split(Environment.NewLine);
            // 158 clusters less the 1 + 3 + 1 in use leaves 153 × 2048 = 313,344 bytes; the
            // 2048-byte program fills exactly one cluster.
            Assert.Equal(new[] { "hello .asc   1 ASC", "prog  .bin   3 BIN", "game  .bas   1 BAS", "-------------------",
                "Cluser (5/158)", "Free (313,344) bytes", "" }, lines);
        }

        [Fact]
        public void CutOutGivesTheBytesWrittenBefore()
        {
            using var dir = new TempDir();
            dir.D88("x.d88", "-2d");
            byte[] data = Bytes(5000, 9);
            File.WriteAllBytes(dir["raw.bin"], data);
            dir.D88("x.d88", "raw.bin", "0", "78", "1");

            Assert.Contains("out.binを出力しました.", dir.D88("x.d88", "out.bin", "0", "78", "1", "4000"));
            Assert.Equal(data[0..4000], File.ReadAllBytes(dir["out.bin"]));
            Assert.Contains("指定バイト数が不正です.", dir.D88("x.d88", "none.bin", "0", "79", "1", "0"));
            // Only 16 sectors remain from track 79 sector 1, so 5000 bytes cannot be read and no
            // file is made.
            Assert.Contains("読み込みできませんでした.", dir.D88("x.d88", "none.bin", "0", "79", "1", "5000"));
            Assert.False(File.Exists(dir["none.bin"]));
        }

        [Fact]
        public void TypeIsTakenFromTheTrackCounts()
        {
            using var dir = new TempDir();
            dir.D88("d1");
            dir.D88("dd", "-1dd");
            dir.D88("d2", "-2d");
            byte[] d1 = File.ReadAllBytes(dir["d1.d88"]);
            byte[] dd = File.ReadAllBytes(dir["dd.d88"]);
            byte[] d2 = File.ReadAllBytes(dir["d2.d88"]);
            // With type 0 a 1D or 1DD image counts only 1 track, because slot 1 is empty.
            Assert.Equal((40, 1), (D88.D88GetTrackCount(ref d1, 1, Type1D), D88.D88GetTrackCount(ref d1, 1, 0)));
            Assert.Equal((80, 1), (D88.D88GetTrackCount(ref dd, 1, Type1D), D88.D88GetTrackCount(ref dd, 1, 0)));
            Assert.Equal(80, D88.D88GetTrackCount(ref d2, 1, 0));
            Assert.Equal(16, D88.D88GetSectorCount(ref d2, 1, 79, 0));
            Assert.Equal(0, D88.D88GetSectorCount(ref d1, 1, 40, Type1D));

            // A 1D image missing its last track is no type the tool knows.
            Array.Clear(d1, 32 + 39 * 8, 4);
            // Byte 32 + 39 × 8 = 344 is the slot of track 39 under 1D stepping.
            File.WriteAllBytes(dir["d1.d88"], d1);
            Assert.Contains("ディスクが不正です.", dir.D88("d1.d88", "-files"));
        }

        [Fact]
        public void WriteWrapsOntoTheNextTrackAndStopsAtTheLast()
        {
            using var dir = new TempDir();
            dir.D88("x");
            byte[] disk = File.ReadAllBytes(dir["x.d88"]);
            byte[] data = Bytes(300, 10);

            // Of 300 bytes written from track 0 sector 16, 256 go there and the other 44 wrap to
            // track 1 sector 1, whose rest keeps the blank 255.
            Assert.True(D88.D88WriteAllByte(ref disk, ref data, 1, 0, 16, Type1D, 1));
            Assert.Equal((2, 1, 1), (D88.SectorTotal, D88.TrackEnd, D88.SectorEnd));
            Assert.Equal(data[0..256], Sector(disk, 0, 16));
            Assert.Equal(data[256..], Sector(disk, 1, 1)[0..44]);
            Assert.All(Sector(disk, 1, 1)[44..], b => Assert.Equal(255, b));
            Assert.Equal(256, D88.D88GetSectorSize(ref disk, 1, 1, 1, Type1D, 1));
            Assert.Equal(-1, D88.D88GetSector(ref disk, 1, 1, 1, Type1D, 2));

            byte[] empty = new byte[0];
            // Empty data never enters the loop, so the call succeeds and the disk is unchanged.
            Assert.True(D88.D88WriteAllByte(ref disk, ref empty, 1, 0, 1, Type1D, 1));
            // From track 39 sector 16 one sector is written before track 40 turns out to be
            // missing. Reading 300 bytes fails the same way, while 256 bytes fit in that one
            // sector.
            Assert.False(D88.D88WriteAllByte(ref disk, ref data, 1, 39, 16, Type1D, 1));
            Assert.Empty(D88.D88ReadSectorContents(disk, 1, 39, 16, Type1D, 1, 300));
            Assert.Equal(256, D88.D88ReadSectorContents(disk, 1, 39, 16, Type1D, 1, 256).Length);
        }

        [Fact]
        public void FileWithTwoDisks()
        {
            using var dir = new TempDir();
            dir.D88("d1");
            dir.D88("d2", "-2d");
            byte[] d1 = File.ReadAllBytes(dir["d1.d88"]);
            byte[] both = d1.Concat(File.ReadAllBytes(dir["d2.d88"])).ToArray();
            byte[] data = Bytes(256, 11);

            Assert.Equal(2, D88.D88GetDiskCount(ref both));
            Assert.Equal(80, D88.D88GetTrackCount(ref both, 2, 0));
            Assert.Equal(0, D88.D88GetTrackCount(ref both, 3, 0));
            Assert.True(D88.D88WriteAllByte(ref both, ref data, 2, 0, 1, 0, 1));
            Assert.Equal(d1, both[0..d1.Length]);
            // Disk 2 starts at d1.Length, and its sector 1 data sits past the 688-byte disk header
            // and the 16-byte record header.
            Assert.Equal(data, both[(d1.Length + 688 + 16)..(d1.Length + 688 + 272)]);

            // Without its last byte the second disk's size runs past the end of the file, so the
            // walk stops after disk 1.
            byte[] cut = both[..^1];
            Assert.Equal(1, D88.D88GetDiskCount(ref cut));
        }
    }
}
