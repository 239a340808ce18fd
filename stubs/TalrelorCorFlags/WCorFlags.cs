// Stand-in for the maker's TalrelorCorFlags.exe (not part of the product), which Setup.RunTalrelorCorFlags
// loads from <ICS>/Utilities/TalrelorCorFlags/ and then runs.
// new WCorFlags().FindAssemblies(binDir): the count of AnyCPU managed assemblies in binDir.
// TalrelorCorFlags -p<binDir> -convert: sets the 32-bit-required flag of each of them.
using System;
using System.IO;

namespace TalrelorCorFlags
{
    public class WCorFlags
    {
        private const int IlOnly = 0x1;
        private const int Required32Bit = 0x2;

        public static int Main(string[] args)
        {
            string binDir = null;
            bool convert = false;
            foreach (string arg in args)
            {
                if (arg.StartsWith("-p"))
                {
                    binDir = arg.Substring(2).Trim('"');
                }
                else if (arg == "-convert")
                {
                    convert = true;
                }
            }

            if (binDir == null || !convert)
            {
                Console.Error.WriteLine("TalrelorCorFlags -p<folder> -convert");
                return 1;
            }

            foreach (string file in AnyCpuAssemblies(binDir))
            {
                long flagsOffset = CliFlagsOffset(file);
                using (FileStream stream = new FileStream(file, FileMode.Open, FileAccess.ReadWrite))
                {
                    BinaryReader reader = new BinaryReader(stream);
                    stream.Position = flagsOffset;
                    int flags = reader.ReadInt32();
                    stream.Position = flagsOffset;
                    new BinaryWriter(stream).Write(flags | Required32Bit);
                }

                Console.WriteLine("Converted " + file);
            }

            return 0;
        }

        public int FindAssemblies(string binDir)
        {
            return AnyCpuAssemblies(binDir.Trim('"')).Length;
        }

        private static string[] AnyCpuAssemblies(string binDir)
        {
            return Array.FindAll(Directory.GetFiles(binDir), file =>
            {
                long flagsOffset = CliFlagsOffset(file);
                if (flagsOffset < 0)
                {
                    return false;
                }

                using (BinaryReader reader = new BinaryReader(File.OpenRead(file)))
                {
                    reader.BaseStream.Position = flagsOffset;
                    int flags = reader.ReadInt32();
                    return (flags & IlOnly) != 0 && (flags & Required32Bit) == 0;
                }
            });
        }

        /// <summary>
        /// The file offset of the CLI header's Flags of a 32-bit PE file; -1 when it is none.
        /// </summary>
        private static long CliFlagsOffset(string file)
        {
            try
            {
                using (BinaryReader reader = new BinaryReader(File.OpenRead(file)))
                {
                    Stream stream = reader.BaseStream;
                    stream.Position = 0x3C;
                    int peHeader = reader.ReadInt32();
                    stream.Position = peHeader;
                    if (reader.ReadUInt32() != 0x00004550)
                    {
                        return -1;
                    }

                    stream.Position = peHeader + 6;
                    int sections = reader.ReadUInt16();
                    stream.Position = peHeader + 20;
                    int optionalHeaderSize = reader.ReadUInt16();
                    int optionalHeader = peHeader + 24;
                    stream.Position = optionalHeader;
                    if (reader.ReadUInt16() != 0x10B)
                    {
                        return -1;
                    }

                    stream.Position = optionalHeader + 96 + (14 * 8);
                    uint cliRva = reader.ReadUInt32();
                    if (cliRva == 0)
                    {
                        return -1;
                    }

                    for (int i = 0; i < sections; i++)
                    {
                        stream.Position = optionalHeader + optionalHeaderSize + (i * 40) + 8;
                        uint virtualSize = reader.ReadUInt32();
                        uint virtualAddress = reader.ReadUInt32();
                        reader.ReadUInt32();
                        uint rawData = reader.ReadUInt32();
                        if (cliRva >= virtualAddress && cliRva < virtualAddress + virtualSize)
                        {
                            return cliRva - virtualAddress + rawData + 16;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            return -1;
        }
    }
}
