/*
 * Command-line tool that builds and edits D88 floppy-disk images. Main picks a command from the
 * argument count and a trailing option, then calls one of these: MakeP6D88 for a new blank or
 * BASIC-formatted image, PasteSectors/WriteFAT for a raw sector write, CutOutFile for a raw read,
 * PasteBAS/KillBAS/FilesP6BAS for files in the BASIC directory, or the udos routines. Each editing
 * command reads the whole image into a byte array and uses DetectDiskType to choose the FAT track
 * (18 or 37). It copies the FAT from sector 14 and the 12-sector directory from sector 1, edits
 * those copies, writes them back into the array and only then rewrites the image file.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace D88TOOL
{
    class Program
    {
        /// <summary>
        /// Layout codes handed as the integer type argument to every D88CS.D88 call; Unknown is
        /// what DetectDiskType returns when no track count matches.
        /// </summary>
        private enum DiskType
        {
            Disk2D = 0,
            Disk2DD = 16,
            Disk2HD = 32,
            Disk1D = 96,
            Disk1DD = 102,
            Unknown = -1,
        }

        private static void Main(string[] args)
        {
            // Makes the Shift_JIS encoding available to Encoding.GetEncoding, which the BASIC-file
            // commands and RestoreFileName call; runtimes that ship only Unicode encodings by
            // default would throw there without it.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            if (args.Length == 1)
            {
                if (args[0].ToLower() == "-u")
                {
                    Console.WriteLine("d88tool disk.d88 file.bin -ua        (overwrite/add file.bin)");
                    Console.WriteLine("        disk.d88 file.bin -ud               (delete file.bin)");
                    Console.WriteLine("        disk.d88 -ul                         (list all files)");
                    Console.WriteLine("        disk.d88 dir -uo             (output all files to dir)");
                    Console.WriteLine("        disk.d88 dir trk sec -uw      (write all files in dir)");
                    Console.WriteLine("-------------------------------------------------------------");
                    Console.WriteLine("                                  Only For NEC PC-6000 Series");
                    return;
                }
                // Any single argument other than -u is taken as the image name, so a bare name
                // creates a blank 1D image.
                MakeP6D88(args[0], false, DiskType.Disk1D, 1);
                return;
            }
            if (args.Length == 2)
            {
                // ToUpper makes options case-insensitive; a two-argument call with an unknown
                // option matches no later branch and ends at the usage text.
                string option = args[1].ToUpper();
                if (option == "-1D") { MakeP6D88(args[0], false, DiskType.Disk1D, 1); return; }
                if (option == "-1DD") { MakeP6D88(args[0], false, DiskType.Disk1DD, 1); return; }
                if (option == "-1DBAS") { MakeP6D88(args[0], true, DiskType.Disk1D, 1); return; }
                if (option == "-1DDBAS") { MakeP6D88(args[0], true, DiskType.Disk1DD, 1); return; }
                if (option == "-FILES") { FilesP6BAS(args[0], 1); return; }
                if (option == "-2D") { MakeP6D88(args[0], false, DiskType.Disk2D, 1); return; }
                if (option == "-2DBAS") { MakeP6D88(args[0], true, DiskType.Disk2D, 1); return; }
                if (option == "-UL") { udos.UDOSFiles(args[0]); return; }
            }
            if (args.Length == 3)
            {
                string option = args[2].ToUpper();
                if (option == "-ASC") { PasteBAS(args[0], args[1], "ASC", 0, 1); return; }
                if (option == "-BAS") { PasteBAS(args[0], args[1], "BAS", 0, 1); return; }
                if (option == "-KILL") { KillBAS(args[0], args[1], 1); return; }
                if (option == "-UA")
                {
                    // A name containing * or ? goes to the wildcard variant; anything else is
                    // added as a single file.
                    if (args[1].IndexOf("*") == -1 && args[1].IndexOf("?") == -1)
                    {
                        udos.UDOSAddFile(args[0], args[1]);
                        return;
                    }
                    udos.UDOSAddWildCard(args[0], args[1]);
                    return;
                }
                if (option == "-UD") { udos.UDOSKillFile(args[0], args[1]); return; }
                if (option == "-UO") { udos.UDOSOutAllFiles(args[0], args[1]); return; }
            }
            if (args.Length == 4 && args[2].ToUpper() == "-BIN")
            {
                // StrToVal reports any unparsable text as -1, which is the only value rejected
                // here; values above 65535 are refused later by PasteBAS.
                int address = StrToVal(args[3]);
                if (address == -1)
                {
                    Console.WriteLine("Address Error.");
                    return;
                }
                PasteBAS(args[0], args[1], "BIN", address, 1);
                return;
            }
            // Tested before the generic five-argument branch below, otherwise "-uw" would be
            // parsed as a sector number; the track and sector values are passed on without range
            // checks.
            if (args.Length == 5 && args[4].ToUpper() == "-UW")
            {
                udos.UDOSWriteDir(args[0], args[1], StrToVal(args[2]), StrToVal(args[3]));
                return;
            }
            // && binds tighter than ||, so every five-argument call reaches this branch, but a
            // six-argument call reaches it only when it ends in -fat.
            if (args.Length == 5 || args.Length == 6 && args[5].ToUpper() == "-FAT")
            {
                string opt = args.Length == 5 ? "" : "-FAT";
                string diskname = args[0];
                string infile = args[1];
                int diskno = StrToVal(args[2]);
                int trkno = StrToVal(args[3]);
                int secno = StrToVal(args[4]);
                // Bad numbers come back from StrToVal as -1 and are caught by these range checks
                // too.
                if (diskno != 0)
                {
                    Console.WriteLine("ディスク番号は 0 を指定してください.");
                    return;
                }
                if (secno < 1 || secno > 16)
                {
                    Console.WriteLine("セクタは 1-16 を指定してください.");
                    return;
                }
                if (trkno < 0 || trkno > 79)
                {
                    Console.WriteLine("トラックは 0-39(1D) または 0-79(1DD/2D) を指定してください.");
                    return;
                }
                // The user's disk number 0 becomes 1 here, and PasteSectors subtracts 1 again when
                // printing.
                PasteSectors(diskname, infile, diskno + 1, trkno, secno, 1, opt);
                return;
            }
            // Six arguments without -fat are read as outfile, disk, track, sector and byte length.
            if (args.Length == 6)
            {
                CutOutFile(args[0], args[1], StrToVal(args[2]), StrToVal(args[3]), StrToVal(args[4]), StrToVal(args[5]));
                return;
            }
            Console.WriteLine("d88tool disk.d88             (make new 1D  disk)");
            Console.WriteLine("        disk.d88 -1dd        (make new 1DD disk)");
            Console.WriteLine("        disk.d88 -2d         (make new 2d  disk)");
            Console.WriteLine("        disk.d88 -1dbas      (make new 1D  BASIC format disk)");
            Console.WriteLine("        disk.d88 -1ddbas     (make new 1DD BASIC format disk)");
            Console.WriteLine("        disk.d88 -2dbas      (make new 2D  BASIC format disk)");
            Console.WriteLine("        disk.d88 infile diskno track sector       (write bin)");
            Console.WriteLine("        disk.d88 infile diskno track sector -fat     (w/ fat)");
            Console.WriteLine("        disk.d88 infile -asc           (save as ASCII format)");
            Console.WriteLine("        disk.d88 infile -bas           (save as BASIC format)");
            Console.WriteLine("        disk.d88 infile -bin loadaddress          (bsave bin)");
            Console.WriteLine("        disk.d88 infile -kill               (kill BASIC file)");
            Console.WriteLine("        disk.d88 -files        (show directory in BASIC disk)");
            Console.WriteLine("        disk.d88 outfile dskno trk sec length   (cutout file)");
            Console.WriteLine("-------------------------------------------------------------");
            Console.WriteLine("                                  Only For NEC PC-6000 Series");
        }

        /// <summary>
        /// Accepts only lowercase-prefixed hex "0x" with 1–6 digits (at most 0xFFFFFF) or 1–8
        /// decimal digits, so the result always fits in an int; for example "0xC000" gives 49152,
        /// while "-5", "0XC000" or "" give -1.
        /// </summary>
        private static int StrToVal(string s)
        {
            Match match = Regex.Match(s, "^0x[0-9a-fA-F]{1,6}$");
            if (match.Success)
            {
                return Convert.ToInt32(s, 16);
            }
            match = Regex.Match(s, "^[0-9]{1,8}$");
            if (match.Success)
            {
                return Convert.ToInt32(s);
            }
            return -1;
        }

        /// <summary>
        /// Asks the image for its track count under each layout code: 80 under the 2D code means
        /// 2D; otherwise 40 or 80 under the 1D code means 1D or 1DD; any other count gives Unknown.
        /// </summary>
        private static DiskType DetectDiskType(ref byte[] disk)
        {
            DiskType type = DiskType.Unknown;
            if (D88CS.D88.D88GetTrackCount(ref disk, 1, (int)DiskType.Disk2D) == 80)
            {
                type = DiskType.Disk2D;
            }
            else
            {
                // The two 1D-code checks are independent and at most one count can match, so the
                // order of these two ifs does not change the result.
                if (D88CS.D88.D88GetTrackCount(ref disk, 1, (int)DiskType.Disk1D) == 40)
                {
                    type = DiskType.Disk1D;
                }
                if (D88CS.D88.D88GetTrackCount(ref disk, 1, (int)DiskType.Disk1D) == 80)
                {
                    type = DiskType.Disk1DD;
                }
            }
            return type;
        }

        /// <summary>
        /// Writes an arbitrary file into consecutive sectors starting at trkno/secno, optionally
        /// marking the covered clusters as used in the BASIC FAT. The diskno argument is used only
        /// in the final message, because all D88 calls use drive 1.
        /// </summary>
        private static void PasteSectors(string diskname, string infile, int diskno, int trkno, int secno, int NSize, string opt)
        {
            if (!FileAccessible(diskname))
            {
                Console.WriteLine("ファイルにアクセスできません.");
                return;
            }
            if (!File.Exists(diskname))
            {
                Console.WriteLine("disk:{0}が見つかりません.", diskname);
                return;
            }
            if (!File.Exists(infile))
            {
                Console.WriteLine("infile:{0}が見つかりません.", infile);
                return;
            }
            // Size caps reject oversized input before it is read into memory: 20 MiB for the
            // image, 2 MiB for the data.
            FileInfo fi = new FileInfo(diskname);
            if (fi.Length > 20971520L)
            {
                Console.WriteLine("ディスクが不正です.");
                return;
            }
            fi = new FileInfo(infile);
            if (fi.Length > 2097152L)
            {
                Console.WriteLine("ファイルが大きすぎます.");
                return;
            }
            byte[] disk;
            byte[] data;
            try
            {
                disk = File.ReadAllBytes(diskname);
                data = File.ReadAllBytes(infile);
            }
            catch
            {
                Console.WriteLine("読み込みできませんでした.");
                return;
            }
            // Requires at least one disk in the image before layout detection reads disk 1.
            if (D88CS.D88.D88GetDiskCount(ref disk) < 1)
            {
                Console.WriteLine("disk:{0}が不正です.", diskname);
                return;
            }
            DiskType type = DetectDiskType(ref disk);
            if (type == DiskType.Unknown)
            {
                Console.WriteLine("ディスクが不正です.");
                return;
            }
            // The start track must lie below the image's real track count, a tighter test than the
            // 0–79 range checked in Main.
            if (D88CS.D88.D88GetTrackCount(ref disk, 1, (int)type) <= trkno)
            {
                Console.WriteLine("トラック指定が不正です.");
                return;
            }
            if (!D88CS.D88.D88WriteAllByte(ref disk, ref data, 1, trkno, secno, (int)type, NSize))
            {
                Console.WriteLine("書き込みできませんでした.");
                return;
            }
            // Runs only after D88WriteAllByte, because it reads D88.SectorTotal, which is static
            // state on the D88 class read right after that write; the final message reads TrackEnd
            // and SectorEnd the same way.
            if (opt == "-FAT" && !WriteFAT(ref disk, trkno, secno, D88CS.D88.SectorTotal, type, NSize))
            {
                Console.WriteLine("FATの書き込みに失敗しました.");
                return;
            }
            try
            {
                // The image file is rewritten only here, so every earlier return leaves it
                // unchanged.
                File.WriteAllBytes(diskname, disk);
            }
            catch
            {
                Console.WriteLine("書き込みできませんでした.");
                return;
            }
            Console.WriteLine("[{0}]にDisk{1},Trk{2},Sec{3}からTrk{4},Sec{5}まで{6}セクタ書き込みました.\n",
                diskname, diskno - 1, trkno, secno, D88CS.D88.TrackEnd, D88CS.D88.SectorEnd, D88CS.D88.SectorTotal);
        }

        /// <summary>
        /// Marks each cluster touched by a raw write of sectotal sectors as 254, which the other
        /// commands count as not free (only 255 counts as free), and stores the FAT in all three of
        /// its sectors.
        /// </summary>
        private static bool WriteFAT(ref byte[] SrcDsk, int trkno, int secno, int sectotal, DiskType D88Type, int NSize)
        {
            int fatTrack = D88Type == DiskType.Disk1D ? 18 : 37;
            if (D88CS.D88.D88GetSectorCount(ref SrcDsk, 1, fatTrack, (int)D88Type) != 16)
            {
                return false;
            }
            // The FAT lives in sector 14 of the FAT track and must be exactly 256 bytes; -1 from
            // D88GetSector means the sector could not be found.
            int fatOffset = D88CS.D88.D88GetSector(ref SrcDsk, 1, fatTrack, 14, (int)D88Type, NSize);
            int fatSize = D88CS.D88.D88GetSectorSize(ref SrcDsk, 1, fatTrack, 14, (int)D88Type, NSize);
            if (fatOffset == -1 || fatSize != 256)
            {
                return false;
            }
            byte[] fat = new byte[256];
            // The +16 skips the sector's 16-byte header and reaches its 256 data bytes, the same
            // layout MakeP6D88 builds.
            Array.Copy(SrcDsk, fatOffset + 16, fat, 0, 256);
            // Each track holds two clusters of 8 sectors, so cluster = track*2 + (sector-1)/8; for
            // example track 3 sector 10 gives 6 + 1 = 7, and after sector 16 the walk wraps to
            // sector 1 of the next track.
            while (sectotal > 0)
            {
                int cluster = trkno * 2 + (secno - 1) / 8;
                fat[cluster] = 254;
                secno++;
                sectotal--;
                if (secno > 16)
                {
                    secno = 1;
                    trkno++;
                }
            }
            // Sectors 15 and 16 are reached by adding 272 and 544 to sector 14's offset, which
            // assumes the three sectors lie back to back as 272-byte records.
            Array.Copy(fat, 0, SrcDsk, fatOffset + 16, 256);
            Array.Copy(fat, 0, SrcDsk, 272 + fatOffset + 16, 256);
            Array.Copy(fat, 0, SrcDsk, 544 + fatOffset + 16, 256);
            return true;
        }

        /// <summary>
        /// Builds a complete image in memory: header, track table, 16 sectors of 256 bytes per
        /// track filled with 255, and for FormatBas an initialised FAT. It writes the file only
        /// once the whole image is built.
        /// </summary>
        private static void MakeP6D88(string diskname, bool FormatBas, DiskType D88Type, int NSize)
        {
            char[] invalidChars = Path.GetInvalidFileNameChars();
            // These defaults equal the 1D settings, so a type matched by none of the ifs below
            // (Disk2HD) gets a 1D-sized image with an empty type name.
            int trackCount = 40;
            int trackStep = 2;
            string typeName = "";
            if (D88Type == DiskType.Disk1D)
            {
                trackCount = 40;
                trackStep = 2;
                typeName = "1D";
            }
            if (D88Type == DiskType.Disk1DD)
            {
                trackCount = 80;
                trackStep = 2;
                typeName = "1DD";
            }
            if (D88Type == DiskType.Disk2D)
            {
                trackCount = 80;
                trackStep = 1;
                typeName = "2D";
            }
            foreach (char ch in invalidChars)
            {
                if (diskname.IndexOf(ch) != -1)
                {
                    Console.WriteLine("ファイル名が不正です.");
                    return;
                }
            }
            try
            {
                // A 688-byte header plus 16 × 272 bytes per track; for example 1D gives 688 +
                // 4352*40 = 174768 bytes, and 1DD or 2D give 348848.
                int diskSize = 688 + 4352 * trackCount;
                byte[] image = new byte[diskSize];
                // The total image size is stored little-endian in header bytes 28–31.
                image[28] = (byte)(diskSize & 255);
                image[29] = (byte)(diskSize >> 8 & 255);
                image[30] = (byte)(diskSize >> 16 & 255);
                image[31] = (byte)(diskSize >> 24 & 255);
                // Header byte 27 gets 0 for 1D and 2D and 16 for 1DD; Disk2DD never reaches this
                // method from Main.
                if (D88Type == DiskType.Disk1D || D88Type == DiskType.Disk2D)
                {
                    image[27] = 0;
                }
                if (D88Type == DiskType.Disk1DD || D88Type == DiskType.Disk2DD)
                {
                    image[27] = 16;
                }
                for (int trk = 0; trk < trackCount; trk++)
                {
                    int trackOffset = 688 + 4352 * trk;
                    // Track offsets go into the table at byte 32. With trackStep 2 (1D/1DD) only
                    // every other 4-byte slot is filled and the slots between stay 0; 2D fills
                    // consecutive slots. Track 1 starts at 688 + 4352 = 5040.
                    image[32 + trk * 4 * trackStep] = (byte)(trackOffset & 255);
                    image[32 + trk * 4 * trackStep + 1] = (byte)(trackOffset >> 8 & 255);
                    image[32 + trk * 4 * trackStep + 2] = (byte)(trackOffset >> 16 & 255);
                    image[32 + trk * 4 * trackStep + 3] = (byte)(trackOffset >> 24 & 255);
                    for (int sec = 0; sec < 16; sec++)
                    {
                        int sectorOffset = trackOffset + sec * 272;
                        // 2D spreads the tracks over two sides, so cylinder is trk/2 and head is
                        // trk&1 (track 5 becomes cylinder 2, head 1); single-sided layouts use
                        // cylinder = trk and head 0.
                        if (trackStep == 1)
                        {
                            image[sectorOffset] = (byte)(trk >> 1);
                            image[sectorOffset + 1] = (byte)(trk & 1);
                        }
                        else
                        {
                            image[sectorOffset] = (byte)trk;
                            image[sectorOffset + 1] = 0;
                        }
                        // Sector IDs run from 1 to 16, and size code N=1 means 256-byte sectors.
                        image[sectorOffset + 2] = (byte)(sec + 1);
                        image[sectorOffset + 3] = 1;
                        // Bytes 4–5 hold the sector count 16 and bytes 14–15 the little-endian
                        // data length 0x0100 = 256.
                        image[sectorOffset + 4] = 16;
                        image[sectorOffset + 14] = 0;
                        image[sectorOffset + 15] = 1;
                        // Filling data with 255 also leaves every directory entry starting with
                        // 255, which the directory scans treat as an empty slot.
                        for (int k = 0; k < 256; k++)
                        {
                            image[sectorOffset + 16 + k] = 255;
                        }
                    }
                }
                // The FAT has one byte per cluster, 255 meaning free. The two clusters of the FAT
                // track itself (track*2 and track*2+1) are set to 254 so they are never allocated.
                if (FormatBas)
                {
                    byte[] sector = new byte[256];
                    int fatTrack = D88Type == DiskType.Disk1D ? 18 : 37;
                    int clusterCount = D88Type == DiskType.Disk1D ? 70 : 160;
                    // Sector 13 of the FAT track is cleared to zeros before the same buffer is
                    // reused for the FAT contents.
                    if (!D88CS.D88.D88WriteAllByte(ref image, ref sector, 1, fatTrack, 13, (int)D88Type, NSize))
                    {
                        Console.WriteLine("書き込みできませんでした.");
                        return;
                    }
                    for (int k = 0; k < clusterCount; k++)
                    {
                        sector[k] = 255;
                    }
                    // 36/37 are track 18's clusters and 74/75 are track 37's, matching fatTrack.
                    if (D88Type == DiskType.Disk1D)
                    {
                        sector[36] = 254;
                        sector[37] = 254;
                    }
                    if (D88Type == DiskType.Disk1DD || D88Type == DiskType.Disk2D)
                    {
                        sector[74] = 254;
                        sector[75] = 254;
                    }
                    // The same FAT is written into sectors 14, 15 and 16; the other commands read
                    // sector 14 and write all three.
                    for (int sec = 14; sec <= 16; sec++)
                    {
                        if (!D88CS.D88.D88WriteAllByte(ref image, ref sector, 1, fatTrack, sec, (int)D88Type, NSize))
                        {
                            Console.WriteLine("書き込みできませんでした.");
                            return;
                        }
                    }
                }
                // ".d88" is appended only when the name has no extension at all.
                if (Path.GetExtension(diskname) == "")
                {
                    diskname += ".d88";
                }
                try
                {
                    File.WriteAllBytes(diskname, image);
                }
                catch
                {
                    Console.WriteLine("書き込みできませんでした.");
                    return;
                }
                if (!FormatBas)
                {
                    Console.WriteLine("PC-6001用{0}ディスクイメージ[{1}]を作成しました.\n", typeName, diskname);
                }
                else
                {
                    Console.WriteLine("PC-6001用{0}ディスクイメージ[{1}]をBASICフォーマットで作成しました.\n", typeName, diskname);
                }
            }
            catch
            {
                Console.WriteLine("書き込みできませんでした.");
            }
        }

        /// <summary>
        /// Saves a host file into the BASIC directory as ASC, BAS or BIN. It frees the clusters of
        /// an existing entry with the same name, allocates free clusters in FAT order, writes the
        /// data 256 bytes at a time, then writes back the directory and the three FAT copies.
        /// </summary>
        private static void PasteBAS(string diskname, string infile, string Op, int Address, int NSize)
        {
            Encoding sjis = Encoding.GetEncoding("Shift_JIS");
            if (!FileAccessible(diskname))
            {
                Console.WriteLine("ファイルにアクセスできません");
                return;
            }
            if (!File.Exists(diskname))
            {
                Console.WriteLine("disk:{0} が見つかりません.", diskname);
                return;
            }
            if (!File.Exists(infile))
            {
                Console.WriteLine("ファイル:{0}が見つかりません.", infile);
                return;
            }
            // Both the image and the input file are capped at 409600 bytes, which is above the
            // largest image MakeP6D88 builds (348848 bytes).
            FileInfo fi = new FileInfo(diskname);
            if (fi.Length > 409600L)
            {
                Console.WriteLine("ディスクが不正です.");
                return;
            }
            fi = new FileInfo(infile);
            if (fi.Length > 409600L)
            {
                Console.WriteLine("ファイルが大きすぎます.");
                return;
            }
            if (Address > 65535)
            {
                Console.WriteLine("アドレス指定が不正です.");
                return;
            }
            long length = fi.Length;
            byte[] data = new byte[length];
            byte[] src;
            // BIN data gets a 4-byte header of little-endian start address and end address (start
            // + length), so 1000 bytes at 0xC000 give 00 C0 E8 C3.
            if (Op == "BIN")
            {
                try { src = File.ReadAllBytes(infile); }
                catch { Console.WriteLine("読み込みできませんでした."); return; }
                long total = 4L + length;
                // Rounds up to whole 256-byte sectors; 4 + 1000 = 1004 becomes 1024, while a total
                // already divisible by 256 stays as it is.
                data = new byte[total + (total % 256L == 0L ? 0L : 256L - total % 256L)];
                data[0] = (byte)(Address & 255);
                data[1] = (byte)(Address >> 8);
                data[2] = (byte)(Address + length & 255L);
                data[3] = (byte)((Address + length & 65280L) >> 8);
                Array.Copy(src, 0L, data, 4L, length);
            }
            // ASC data becomes CR LF, the text, then byte 26 (Ctrl-Z) at index 2+length; the extra
            // byte is counted in total = 3 + length.
            if (Op == "ASC")
            {
                try { src = File.ReadAllBytes(infile); }
                catch { Console.WriteLine("読み込みできませんでした."); return; }
                long total = 3L + length;
                data = new byte[total + (total % 256L == 0L ? 0L : 256L - total % 256L)];
                data[0] = 13;
                data[1] = 10;
                Array.Copy(src, 0L, data, 2L, length);
                data[2L + length] = 26;
            }
            // BAS data is stored as given, with the tail padded by spaces (32); 300 bytes become
            // 512 with bytes 300–511 set to 32, and a length already divisible by 256 is not
            // padded.
            if (Op == "BAS")
            {
                try { src = File.ReadAllBytes(infile); }
                catch { Console.WriteLine("読み込みできませんでした."); return; }
                if (length % 256L != 0L)
                {
                    data = new byte[length + 256L - length % 256L];
                    for (int k = 0; k < data.Length; k++)
                    {
                        data[k] = 32;
                    }
                }
                Array.Copy(src, 0L, data, 0L, length);
            }
            byte[] disk;
            byte[] name;
            try
            {
                disk = File.ReadAllBytes(diskname);
                name = sjis.GetBytes(RestoreFileName(infile));
            }
            catch
            {
                Console.WriteLine("読み込みできませんでした.");
                return;
            }
            // Directory names hold 9 bytes (6 name + 3 extension), so more than 9 Shift_JIS bytes
            // cannot be stored.
            if (name.Length > 9)
            {
                Console.WriteLine("ファイル名が不正です.");
                return;
            }
            DiskType type = DetectDiskType(ref disk);
            if (type == DiskType.Unknown)
            {
                Console.WriteLine("ディスクが不正です.");
                return;
            }
            int fatTrack = type == DiskType.Disk1D ? 18 : 37;
            int clusterCount = type == DiskType.Disk1D ? 70 : 160;
            if (D88CS.D88.D88GetSectorCount(ref disk, 1, fatTrack, (int)type) != 16)
            {
                Console.WriteLine("ディスクが不正です.");
                return;
            }
            int fatOffset = D88CS.D88.D88GetSector(ref disk, 1, fatTrack, 14, (int)type, NSize);
            int fatSize = D88CS.D88.D88GetSectorSize(ref disk, 1, fatTrack, 14, (int)type, NSize);
            if (fatOffset == -1 || fatSize != 256)
            {
                Console.WriteLine("ディスクが不正です.");
                return;
            }
            byte[] fat = new byte[256];
            Array.Copy(disk, fatOffset + 16, fat, 0, 256);
            int dirOffset = D88CS.D88.D88GetSector(ref disk, 1, fatTrack, 1, (int)type, NSize);
            // 3264 = 12 × 272: the 12 directory sectors, each with its 16-byte header, must fit
            // inside the image.
            if (disk.Length < dirOffset + 3264)
            {
                Console.WriteLine("ディスクが不正です.");
                return;
            }
            byte[] dir = new byte[3072];
            // Gathers the 12 sectors' data into 3072 bytes, 192 entries of 16: bytes 0–8 name,
            // byte 9 attribute, byte 10 first cluster.
            for (int k = 0; k < 12; k++)
            {
                Array.Copy(disk, dirOffset + 16, dir, k * 256, 256);
                dirOffset += 272;
            }

            // The first entry whose leading bytes equal the name is reused; after the loop, match
            // still holds the count from the last entry compared, which the test below relies on.
            int entry = -1;
            int cluster = 0;
            int match = 0;
            for (int e = 0; e < 192; e++)
            {
                match = 0;
                for (int k = 0; k < name.Length; k++)
                {
                    if (dir[e * 16 + k] == name[k]) match++;
                }
                if (match == name.Length)
                {
                    entry = e;
                    cluster = dir[e * 16 + 10];
                    break;
                }
            }
            // Free space before freeing counts FAT entries equal to 255 among the first
            // clusterCount.
            int free = 0;
            for (int k = 0; k < clusterCount; k++)
            {
                if (fat[k] == 255) free++;
            }
            if (match == name.Length)
            {
                // 既存ファイルのクラスタチェーンを解放する
                bool end = false;
                int count = 0;
                while (!end)
                {
                    // Aborts on a chain longer than the cluster count (a loop), on the FAT track's
                    // own clusters, or on an index past the table, so a damaged FAT is never
                    // written back.
                    if (count >= clusterCount || cluster == fatTrack * 2 || cluster == fatTrack * 2 + 1)
                    {
                        Console.WriteLine("FATが壊れています.");
                        return;
                    }
                    if (cluster >= clusterCount)
                    {
                        Console.WriteLine("FATが壊れています.");
                        return;
                    }
                    int link = fat[cluster];
                    fat[cluster] = 255;
                    // A link whose top three bits are 110 (192–223) ends the chain; any other
                    // value is the next cluster's index.
                    if ((link & 224) == 192)
                    {
                        end = true;
                    }
                    else
                    {
                        cluster = link;
                    }
                    count++;
                    free++;
                }
            }
            else
            {
                // Without a name match, the first entry whose first byte is 0 or 255 is taken; if
                // there is none, entry stays -1 and the save is refused.
                for (int e = 0; e < 192; e++)
                {
                    if (dir[e * 16] == 0 || dir[e * 16] == 255)
                    {
                        entry = e;
                        break;
                    }
                }
            }
            if (entry == -1)
            {
                Console.WriteLine("空き容量が不足しています.");
                return;
            }
            // One cluster is 8 sectors × 256 = 2048 bytes.
            if (data.Length > free * 8 * 256)
            {
                Console.WriteLine("空き容量が不足しています.");
                return;
            }

            // For 4608 bytes (18 sectors), lastSectors = 511/256 + 1 = 2 and clusterNeed =
            // 4607/2048 + 1 = 3, so the clusters hold 8, 8 and 2 sectors.
            int lastSectors = (data.Length - 1) % 2048 / 256 + 1;
            int clusterNeed = (data.Length - 1) / 2048 + 1;
            // Clusters are handed out lowest free index first, and the first is recorded for the
            // directory entry.
            int current = Array.IndexOf<byte>(fat, 255, 0, clusterCount);
            int first = current;
            for (int c = 0; c < clusterNeed; c++)
            {
                if (current == -1)
                {
                    Console.WriteLine("空き容量が不足しています.");
                    return;
                }
                for (int s = 0; s < 8; s++)
                {
                    int pos = c * 2048 + s * 256;
                    byte[] buf = new byte[256];
                    // Cluster c covers track c/2: even clusters use sectors 1–8 and odd clusters
                    // 9–16, so cluster 7 is track 3 sectors 9–16.
                    int sector = (current & 1) * 8 + s + 1;
                    // Handles a tail shorter than a sector by zero-filling the rest of buf; data
                    // built above is always a multiple of 256, so here the remainder is 0 and the
                    // loop simply stops. The write results in this loop are not checked.
                    if (data.Length - pos < 256)
                    {
                        if (data.Length - pos == 0) break;
                        Array.Copy(data, pos, buf, 0, data.Length - pos);
                        D88CS.D88.D88WriteAllByte(ref disk, ref buf, 1, current / 2, sector, (int)type, NSize);
                        break;
                    }
                    Array.Copy(data, pos, buf, 0, 256);
                    D88CS.D88.D88WriteAllByte(ref disk, ref buf, 1, current / 2, sector, (int)type, NSize);
                }
                // The current cluster is marked as an end first so that the IndexOf search below
                // cannot return it again; the mark is then replaced by the link unless this is the
                // last cluster.
                fat[current] = (byte)(192 | lastSectors);
                if (c != clusterNeed - 1)
                {
                    int next = Array.IndexOf<byte>(fat, 255, 0, clusterCount);
                    if (next == -1)
                    {
                        Console.WriteLine("空き容量が不足しています.");
                        return;
                    }
                    fat[current] = (byte)next;
                    current = next;
                }
            }

            // Attribute byte 9 is 0 for ASC, 1 for BIN and 128 for BAS; the name field is cleared
            // to spaces before the name bytes are copied over it.
            dir[entry * 16 + 10] = (byte)first;
            if (Op == "ASC") dir[entry * 16 + 9] = 0;
            if (Op == "BIN") dir[entry * 16 + 9] = 1;
            if (Op == "BAS") dir[entry * 16 + 9] = 128;
            for (int k = 0; k < 9; k++)
            {
                dir[entry * 16 + k] = 32;
            }
            for (int k = 0; k < name.Length; k++)
            {
                dir[entry * 16 + k] = name[k];
            }

            // The 3072-byte directory is written starting at sector 1 and the FAT into sectors
            // 14–16; any failed write stops before the file is touched.
            bool failed = false;
            if (!D88CS.D88.D88WriteAllByte(ref disk, ref dir, 1, fatTrack, 1, (int)type, NSize)) failed = true;
            if (!D88CS.D88.D88WriteAllByte(ref disk, ref fat, 1, fatTrack, 14, (int)type, NSize)) failed = true;
            if (!D88CS.D88.D88WriteAllByte(ref disk, ref fat, 1, fatTrack, 15, (int)type, NSize)) failed = true;
            if (!D88CS.D88.D88WriteAllByte(ref disk, ref fat, 1, fatTrack, 16, (int)type, NSize)) failed = true;
            if (failed)
            {
                Console.WriteLine("書き込みに失敗しました.");
                return;
            }
            try
            {
                File.WriteAllBytes(diskname, disk);
            }
            catch
            {
                Console.WriteLine("書き込みできませんでした.");
                return;
            }
            Console.WriteLine("{0} に {1} を書き込みました.", diskname, infile);
        }

        /// <summary>
        /// Deletes a directory entry by setting its first byte to 0 and returns every cluster in
        /// its chain to 255. It returns true only when the updated image has been written back to
        /// the file.
        /// </summary>
        private static bool KillBAS(string diskname, string infile, int NSize)
        {
            Encoding sjis = Encoding.GetEncoding("Shift_JIS");
            if (!FileAccessible(diskname))
            {
                Console.WriteLine("ファイルにアクセスできません");
                return false;
            }
            if (!File.Exists(diskname))
            {
                Console.WriteLine("disk:{0} が見つかりません.", diskname);
                return false;
            }
            FileInfo fi = new FileInfo(diskname);
            if (fi.Length > 409600L)
            {
                Console.WriteLine("ディスクが不正です.");
                return false;
            }
            // infile here is only the name on the disk image; no host file is opened, so
            // RestoreFileName just reduces it to the 9-byte directory form.
            byte[] name = sjis.GetBytes(RestoreFileName(infile));
            byte[] disk;
            try
            {
                disk = File.ReadAllBytes(diskname);
            }
            catch
            {
                Console.WriteLine("読み込みできませんでした.");
                return false;
            }
            DiskType type = DetectDiskType(ref disk);
            if (type == DiskType.Unknown)
            {
                Console.WriteLine("ディスクが不正です.");
                return false;
            }
            int fatTrack = type == DiskType.Disk1D ? 18 : 37;
            int clusterCount = type == DiskType.Disk1D ? 70 : 160;
            if (D88CS.D88.D88GetSectorCount(ref disk, 1, fatTrack, (int)type) != 16)
            {
                Console.WriteLine("ディスクが不正です.");
                return false;
            }
            int fatOffset = D88CS.D88.D88GetSector(ref disk, 1, fatTrack, 14, (int)type, NSize);
            int fatSize = D88CS.D88.D88GetSectorSize(ref disk, 1, fatTrack, 14, (int)type, NSize);
            if (fatOffset == -1 || fatSize != 256)
            {
                Console.WriteLine("ディスクが不正です.");
                return false;
            }
            byte[] fat = new byte[256];
            Array.Copy(disk, fatOffset + 16, fat, 0, 256);
            int dirOffset = D88CS.D88.D88GetSector(ref disk, 1, fatTrack, 1, (int)type, NSize);
            if (disk.Length < dirOffset + 3264)
            {
                Console.WriteLine("ディスクが不正です.");
                return false;
            }
            byte[] dir = new byte[3072];
            for (int k = 0; k < 12; k++)
            {
                Array.Copy(disk, dirOffset + 16, dir, k * 256, 256);
                dirOffset += 272;
            }
            // entry starts at 0, but the match test below stops the delete before entry is used
            // when no name matched.
            int entry = 0;
            int cluster = 0;
            int match = 0;
            for (int e = 0; e < 192; e++)
            {
                match = 0;
                for (int k = 0; k < name.Length; k++)
                {
                    if (dir[e * 16 + k] == name[k]) match++;
                }
                if (match == name.Length)
                {
                    entry = e;
                    cluster = dir[e * 16 + 10];
                    break;
                }
            }
            if (match != name.Length)
            {
                Console.WriteLine("{0}が見つかりませんでした.", infile);
                return false;
            }
            // A first byte of 0 is one of the two markers the directory scans treat as free.
            dir[entry * 16] = 0;
            bool end = false;
            int count = 0;
            // Walks and frees the chain with the same end-marker rule and the same damage checks
            // as PasteBAS, so a corrupt FAT stops the command before anything is saved.
            while (!end)
            {
                if (count >= clusterCount || cluster == fatTrack * 2 || cluster == fatTrack * 2 + 1)
                {
                    Console.WriteLine("FATが壊れています.");
                    return false;
                }
                if (cluster >= clusterCount)
                {
                    Console.WriteLine("FATが壊れています.");
                    return false;
                }
                int link = fat[cluster];
                fat[cluster] = 255;
                if ((link & 224) == 192)
                {
                    end = true;
                }
                else
                {
                    cluster = link;
                }
                count++;
            }
            bool failed = false;
            if (!D88CS.D88.D88WriteAllByte(ref disk, ref dir, 1, fatTrack, 1, (int)type, NSize)) failed = true;
            if (!D88CS.D88.D88WriteAllByte(ref disk, ref fat, 1, fatTrack, 14, (int)type, NSize)) failed = true;
            if (!D88CS.D88.D88WriteAllByte(ref disk, ref fat, 1, fatTrack, 15, (int)type, NSize)) failed = true;
            if (!D88CS.D88.D88WriteAllByte(ref disk, ref fat, 1, fatTrack, 16, (int)type, NSize)) failed = true;
            if (failed)
            {
                Console.WriteLine("ディスクが不正です.");
                return false;
            }
            try
            {
                File.WriteAllBytes(diskname, disk);
            }
            catch
            {
                Console.WriteLine("書き込みできませんでした.");
                return false;
            }
            Console.WriteLine("{0} から {1} を削除しました.", diskname, sjis.GetString(name));
            return true;
        }

        /// <summary>
        /// Lists the BASIC directory with each file's cluster count and type, then totals used and
        /// free space. The counts come from following each chain, not from counting 255 entries in
        /// the FAT.
        /// </summary>
        private static void FilesP6BAS(string diskname, int NSize)
        {
            Encoding sjis = Encoding.GetEncoding("Shift_JIS");
            if (!FileAccessible(diskname))
            {
                Console.WriteLine("ファイルにアクセスできません");
                return;
            }
            if (!File.Exists(diskname))
            {
                Console.WriteLine("disk:{0} が見つかりません.", diskname);
                return;
            }
            FileInfo fi = new FileInfo(diskname);
            if (fi.Length > 409600L)
            {
                Console.WriteLine("ディスクが不正です.");
                return;
            }
            byte[] disk;
            try
            {
                disk = File.ReadAllBytes(diskname);
            }
            catch
            {
                Console.WriteLine("読み込みできませんでした.");
                return;
            }
            DiskType type = DetectDiskType(ref disk);
            if (type == DiskType.Unknown)
            {
                Console.WriteLine("ディスクが不正です.");
                return;
            }
            int fatTrack = type == DiskType.Disk1D ? 18 : 37;
            int clusterCount = type == DiskType.Disk1D ? 70 : 160;
            if (D88CS.D88.D88GetSectorCount(ref disk, 1, fatTrack, (int)type) != 16)
            {
                Console.WriteLine("ディスクが不正です.");
                return;
            }
            int fatOffset = D88CS.D88.D88GetSector(ref disk, 1, fatTrack, 14, (int)type, NSize);
            int fatSize = D88CS.D88.D88GetSectorSize(ref disk, 1, fatTrack, 14, (int)type, NSize);
            if (fatOffset == -1 || fatSize != 256)
            {
                Console.WriteLine("ディスクが不正です.");
                return;
            }
            byte[] fat = new byte[256];
            Array.Copy(disk, fatOffset + 16, fat, 0, 256);
            int dirOffset = D88CS.D88.D88GetSector(ref disk, 1, fatTrack, 1, (int)type, NSize);
            if (disk.Length < dirOffset + 3264)
            {
                Console.WriteLine("ディスクが不正です.");
                return;
            }
            byte[] dir = new byte[3072];
            for (int k = 0; k < 12; k++)
            {
                Array.Copy(disk, dirOffset + 16, dir, k * 256, 256);
                dirOffset += 272;
            }
            // The capacity excludes the two FAT-track clusters: 68 for 1D and 158 for the 80-track
            // layouts.
            int free = clusterCount - 2;
            for (int e = 0; e < 192; e++)
            {
                if (dir[e * 16] == 0 || dir[e * 16] == 255) continue;

                // Builds "NNNNNN.EEE" from the 6 name bytes, a '.' (46) and the 3 extension bytes.
                byte[] fileName = new byte[10];
                Array.Copy(dir, e * 16, fileName, 0, 6);
                fileName[6] = 46;
                Array.Copy(dir, e * 16 + 6, fileName, 7, 3);
                int attribute = dir[e * 16 + 9];
                int cluster = dir[e * 16 + 10];
                // A file always takes at least one cluster, and each link followed adds one more;
                // the walk is capped at clusterCount - 2 steps, so a looping chain cannot run
                // forever.
                int used = 1;
                for (int k = 0; k < clusterCount - 2; k++)
                {
                    if (cluster >= clusterCount || cluster == fatTrack * 2 || cluster == fatTrack * 2 + 1)
                    {
                        Console.WriteLine("FATが壊れています.");
                        return;
                    }
                    if ((fat[cluster] & 224) == 192) break;
                    cluster = fat[cluster];
                    used++;
                }
                free -= used;
                string kind = "???";
                if (attribute == 0) kind = "ASC";
                if (attribute == 1) kind = "BIN";
                if (attribute == 128) kind = "BAS";
                try
                {
                    Console.WriteLine("{0} {1,3} {2}", sjis.GetString(fileName), used, kind);
                }
                catch
                {
                    Console.WriteLine("{0} {1,3} {2}", "??????.???", used, kind);
                }
            }
            Console.WriteLine("-------------------");
            // For a 1D disk whose files use 10 clusters this prints (10/68) and 58 × 2048 =
            // 118,784 free bytes.
            Console.WriteLine("Cluser ({0}/{1})", clusterCount - 2 - free, clusterCount - 2);
            Console.WriteLine("Free ({0:#,0}) bytes", free * 8 * 256);
        }

        /// <summary>
        /// Turns a host path into the 9-character directory name. Dots are removed, the body is
        /// padded with spaces, and the result is cut to 6 name + 3 extension bytes, or 9 body bytes
        /// when there is no extension. "GAME.BAS" becomes "GAME  BAS" and "LONGNAME.X" becomes
        /// "LONGNAX  ".
        /// </summary>
        private static string RestoreFileName(string s)
        {
            Encoding sjis = Encoding.GetEncoding("Shift_JIS");
            // The padding spaces make sure at least 9 body bytes and 3 extension bytes exist for
            // the Array.Copy calls.
            string ext = Path.GetExtension(s) + "   ";
            string body = Path.GetFileNameWithoutExtension(s) + "         ";
            ext = ext.Replace(".", "");
            body = body.Replace(".", "");
            byte[] bodyBytes = sjis.GetBytes(body);
            byte[] extBytes = sjis.GetBytes(ext);
            byte[] result = new byte[9];
            if (Path.GetExtension(s) == "")
            {
                Array.Copy(bodyBytes, 0, result, 0, 9);
            }
            else
            {
                Array.Copy(bodyBytes, 0, result, 0, 6);
                Array.Copy(extBytes, 0, result, 6, 3);
            }
            return sjis.GetString(result);
        }

        /// <summary>
        /// Opens the file for read and write and reads one byte; a missing, locked or read-only
        /// file throws, and any exception gives false.
        /// </summary>
        private static bool FileAccessible(string filename)
        {
            byte[] buf = new byte[1];
            try
            {
                using (FileStream fs = new FileStream(filename, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite))
                {
                    fs.Read(buf, 0, 1);
                }
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Copies byteLength bytes of raw sector data, starting at trkno/secno on drive 1, into
        /// outfile.
        /// </summary>
        private static void CutOutFile(string diskname, string outfile, int diskno, int trkno, int secno, int byteLength)
        {
            if (diskno != 0)
            {
                Console.WriteLine("ディスク番号は 0 を指定してください.");
                return;
            }
            if (secno < 1 || secno > 16)
            {
                Console.WriteLine("セクタは 1-16 を指定してください.");
                return;
            }
            if (trkno < 0 || trkno > 79)
            {
                Console.WriteLine("トラックは 0-39(1D) または 0-79(1DD/2D) を指定してください.");
                return;
            }
            if (!FileAccessible(diskname))
            {
                Console.WriteLine("ファイルにアクセスできません.");
                return;
            }
            if (!File.Exists(diskname))
            {
                Console.WriteLine("disk:{0}が見つかりません.", diskname);
                return;
            }
            FileInfo fi = new FileInfo(diskname);
            if (fi.Length > 20971520L)
            {
                Console.WriteLine("ディスクが不正です.");
                return;
            }
            byte[] disk;
            try
            {
                disk = File.ReadAllBytes(diskname);
            }
            catch
            {
                Console.WriteLine("読み込みできませんでした.");
                return;
            }
            if (D88CS.D88.D88GetDiskCount(ref disk) < 1)
            {
                Console.WriteLine("disk:{0}が不正です.", diskname);
                return;
            }
            DiskType type = DetectDiskType(ref disk);
            if (type == DiskType.Unknown)
            {
                Console.WriteLine("ディスクが不正です.");
                return;
            }
            if (D88CS.D88.D88GetTrackCount(ref disk, 1, (int)type) <= trkno)
            {
                Console.WriteLine("トラック指定が不正です.");
                return;
            }
            // Length must be between 1 and 327680 bytes.
            if (byteLength < 1 || byteLength > 327680)
            {
                Console.WriteLine("指定バイト数が不正です.");
                return;
            }
            byte[] contents = D88CS.D88.D88ReadSectorContents(disk, 1, trkno, secno, (int)type, 1, byteLength);
            // An empty array from D88ReadSectorContents is the failure signal, and nothing is
            // written in that case.
            if (contents.Length == 0)
            {
                Console.WriteLine("読み込みできませんでした.");
                return;
            }
            try
            {
                File.WriteAllBytes(outfile, contents);
            }
            catch
            {
                Console.WriteLine("書き込みできませんでした.");
                return;
            }
            Console.WriteLine("{0}を出力しました.", outfile);
        }
    }
}
