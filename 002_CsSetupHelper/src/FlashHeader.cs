/*
 * Reads and writes a flash image header in two binary layouts. The fixed 284-byte layout gives
 * each of three strings an 84-byte NUL-padded slot; the shorter layout puts a 2-byte length before
 * each string. Load from a file reads only the fixed layout, Load from a byte array picks the
 * layout by array length, and GetBytes writes either layout from the current public fields.
 * Equality and hashing look at all eleven stored fields, and the Create wrappers return null
 * instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

namespace Talrelor.Deployment.SetupHelper
{
    public class FlashHeader
    {
        public uint IMGcheckField;
        public uint FILEcheckField;
        public string ProdName;
        public string Version;
        public string SerialNumber;
        public uint productID;
        public uint prodIDExt;
        public uint LoadAddress;
        public uint EndAddress;
        public uint EntryAddress;
        public bool ItisApplication;

        /// <summary>
        /// Fixed layout size: 4+4 check fields, 3×84 string slots, five 4-byte values and 4 bytes
        /// for the flag, 284 in all.
        /// </summary>
        public const int FLASHHEADER_MAX_SIZE = 284;
        /// <summary>
        /// Smallest length-prefixed layout: 4+4 check fields, three 2-byte string lengths, five
        /// 4-byte values and 4 flag bytes, 38 with every string empty.
        /// </summary>
        public const int FLASHHEADER_MIN_SIZE = 38;
        /// <summary>
        /// Width of each string slot in the fixed layout; also the pad target in GetBytes.
        /// </summary>
        public const int MAX_STRINGSIZE = 84;

        /// <summary>
        /// Any exception from opening or parsing the file is swallowed and null is returned, so
        /// callers must test for null.
        /// </summary>
        public static FlashHeader Create(string filepath)
        {
            try
            {
                return new FlashHeader(filepath);
            }
            catch { }
            return null;
        }

        public static FlashHeader Create()
        { 
            try
            {
                return new FlashHeader();
            }
            catch { }
            return null;
        }

        public FlashHeader()
        { 
        }

        public FlashHeader(string filepath)
        {
            Load(filepath);
        }

        public int PersonalityID
        {
            get
            {
                // Picks the second byte of productID in machine byte order; on a little-endian
                // host, productID 0x00001234 gives 0x12, and CPUID below gives 0x34.
                return BitConverter.GetBytes(productID)[1];
            }
        }

        public int CPUID 
        { 
            get 
            { 
                return BitConverter.GetBytes(productID)[0];
            }
        }

        public int ProductID 
        { 
            get 
            { 
                return BitConverter.GetBytes(prodIDExt)[0];
            }
        }

        public void Load(string filepath)
        {
            // The new array starts zeroed, so a file shorter than 284 bytes yields empty strings
            // and zero values for the bytes it lacks.
            byte[] buffer = new byte[FlashHeader.FLASHHEADER_MAX_SIZE];

            // read it 
            using (FileStream _fs = File.Open(filepath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                _fs.Read(buffer, 0, buffer.Length);
            }

            int index = 0;
            IMGcheckField = BitConverter.ToUInt32(buffer, index);
            index += 4;
            FILEcheckField = BitConverter.ToUInt32(buffer, index);
            index += 4;

            ProdName = "";
            int s1start = index;
            // index jumps over all three 84-byte slots here, so after these steps it is 260, where
            // productID begins.
            index += FlashHeader.MAX_STRINGSIZE;
            Version = "";
            int s2start = index;
            index += FlashHeader.MAX_STRINGSIZE;
            SerialNumber = "";
            int s3start = index;
            index += FlashHeader.MAX_STRINGSIZE;
            // One loop fills all three strings because the slots have equal width; Convert.ToChar
            // maps each byte to the character with the same code, 0 to 255.
            for (int i = 0; i < FlashHeader.MAX_STRINGSIZE; i++)
            {
                ProdName += Convert.ToChar(buffer[s1start + i]).ToString();
                Version += Convert.ToChar(buffer[s2start + i]).ToString();
                SerialNumber += Convert.ToChar(buffer[s3start + i]).ToString();
            }

            // Only trailing NULs are removed; a NUL inside the slot stays in the string.
            ProdName = ProdName.TrimEnd('\0');
            Version = Version.TrimEnd('\0');
            SerialNumber = SerialNumber.TrimEnd('\0');

            productID = BitConverter.ToUInt32(buffer, index);
            index += 4;
            prodIDExt = BitConverter.ToUInt32(buffer, index);
            index += 4;
            LoadAddress = BitConverter.ToUInt32(buffer, index);
            index += 4;
            EndAddress = BitConverter.ToUInt32(buffer, index);
            index += 4;
            EntryAddress = BitConverter.ToUInt32(buffer, index);
            index += 4;
            // ToBoolean reads one byte and gives true for any nonzero value; the other three of
            // the four flag bytes are skipped.
            ItisApplication = BitConverter.ToBoolean(buffer, index);
            index += 4;
        }

        public void Load(byte[] flashheaderbytes)
        {
            // The layout is chosen by length alone: exactly 284 bytes is read as fixed, 38 to 283
            // as length-prefixed, anything else throws.
            if (flashheaderbytes.Length == FlashHeader.FLASHHEADER_MAX_SIZE)
            { 
                IMGcheckField = BitConverter.ToUInt32(flashheaderbytes, 0);
                FILEcheckField = BitConverter.ToUInt32(flashheaderbytes, 4);
                ProdName = "";
                int s1start = 8;
                Version = "";
                int s2start = 8 + MAX_STRINGSIZE;
                SerialNumber = "";
                int s3start = s2start + MAX_STRINGSIZE;
                for (int i = 0; i < FlashHeader.MAX_STRINGSIZE; i++)
                {
                    ProdName += Convert.ToChar(flashheaderbytes[s1start + i]).ToString();
                    Version += Convert.ToChar(flashheaderbytes[s2start + i]).ToString();
                    SerialNumber += Convert.ToChar(flashheaderbytes[s3start + i]).ToString();
                }

                ProdName = ProdName.TrimEnd('\0');
                Version = Version.TrimEnd('\0');
                SerialNumber = SerialNumber.TrimEnd('\0');

                // 260 = 8 + 3×84, the first byte after the string slots; the remaining offsets
                // follow in steps of 4.
                productID = BitConverter.ToUInt32(flashheaderbytes, 260);
                prodIDExt = BitConverter.ToUInt32(flashheaderbytes, 264);
                LoadAddress = BitConverter.ToUInt32(flashheaderbytes, 268);
                EndAddress = BitConverter.ToUInt32(flashheaderbytes, 272);
                EntryAddress = BitConverter.ToUInt32(flashheaderbytes, 276);
                ItisApplication = BitConverter.ToBoolean(flashheaderbytes, 280);
            }
            else if (flashheaderbytes.Length < FlashHeader.FLASHHEADER_MAX_SIZE && flashheaderbytes.Length >= FlashHeader.FLASHHEADER_MIN_SIZE)
            {
                // Length-prefixed layout: each string is a UInt16 count followed by that many
                // bytes. A count larger than the bytes left makes the indexing or BitConverter
                // throw.
                int index = 0;
                UInt16 stringsize = 0;

                IMGcheckField = BitConverter.ToUInt32(flashheaderbytes, index);
                index += 4;
                FILEcheckField = BitConverter.ToUInt32(flashheaderbytes, index);
                index += 4;
                stringsize = BitConverter.ToUInt16(flashheaderbytes, index);
                index += 2;

                string tempstring = "";
                for (int i = 0; i < stringsize; i++)
                {
                    tempstring += Convert.ToChar(flashheaderbytes[index]).ToString();
                    index++;
                }
                // The count written by GetBytes includes a NUL terminator, which this trim removes
                // again.
                ProdName = tempstring.TrimEnd('\0');

                stringsize = BitConverter.ToUInt16(flashheaderbytes, index);
                index += 2;
                tempstring = "";
                for (int i = 0; i < stringsize; i++)
                {
                    tempstring += Convert.ToChar(flashheaderbytes[index]).ToString();
                    index++;
                }
                Version = tempstring.TrimEnd('\0');

                stringsize = BitConverter.ToUInt16(flashheaderbytes, index);
                index += 2;
                tempstring = "";
                for (int i = 0; i < stringsize; i++)
                {
                    tempstring += Convert.ToChar(flashheaderbytes[index]).ToString();
                    index++;
                }
                SerialNumber = tempstring.TrimEnd('\0');

                productID = BitConverter.ToUInt32(flashheaderbytes, index);
                index += 4;
                prodIDExt = BitConverter.ToUInt32(flashheaderbytes, index);
                index += 4;
                LoadAddress = BitConverter.ToUInt32(flashheaderbytes, index);
                index += 4;
                EndAddress = BitConverter.ToUInt32(flashheaderbytes, index);
                index += 4;
                EntryAddress = BitConverter.ToUInt32(flashheaderbytes, index);
                index += 4;
                // As in the fixed layout, only the first of the four flag bytes is read.
                ItisApplication = BitConverter.ToBoolean(flashheaderbytes, index);
                index += 4;
            }
            else
                throw new Exception("Invalid FlashHeader");
        }

        /// <summary>
        /// With padding the result is the fixed 284-byte layout; without it the result is the
        /// length-prefixed layout, sized to fit the strings. The three string fields must be
        /// non-null first, since PadRight and EndsWith are called on them.
        /// </summary>
        public byte[] GetBytes(bool padstringswithnulls)
        {
            string tempProdName = ProdName;
            string tempVersion = Version;
            string tempSerialNumber = SerialNumber;
            byte[] allbytes;

            if (padstringswithnulls)
            {
                tempProdName = tempProdName.PadRight(FlashHeader.MAX_STRINGSIZE, '\0');
                tempVersion = tempVersion.PadRight(FlashHeader.MAX_STRINGSIZE, '\0');
                tempSerialNumber = tempSerialNumber.PadRight(FlashHeader.MAX_STRINGSIZE, '\0');

                // Only 281 bytes are written in this branch (8 + 252 + 20 + 1), so the last three
                // bytes stay zero.
                allbytes = new byte[FlashHeader.FLASHHEADER_MAX_SIZE];
            }
            else
            {
                // A NUL is appended unless one is already last, and the length prefix written
                // later counts it.
                if (!tempProdName.EndsWith("\0"))
                    tempProdName += '\0';
                if (!tempVersion.EndsWith("\0"))
                    tempVersion += '\0';
                if (!tempSerialNumber.EndsWith("\0"))
                    tempSerialNumber += '\0';

                // Example: "AB", "1.0", "X9" become "AB\0", "1.0\0", "X9\0" (3+4+3), so the array
                // is 38+10 = 48 bytes, and Load(byte[]) reads 48 back through the length-prefixed
                // branch. A record whose total comes to exactly 284 would be read back through the
                // fixed branch.
                allbytes = new byte[FlashHeader.FLASHHEADER_MIN_SIZE + tempProdName.Length + tempVersion.Length + tempSerialNumber.Length];
            }

            int index = 0;
            byte[] temparray;

            temparray = BitConverter.GetBytes(IMGcheckField);
            temparray.CopyTo(allbytes, index);
            index += temparray.Length;

            temparray = BitConverter.GetBytes(FILEcheckField);
            temparray.CopyTo(allbytes, index);
            index += temparray.Length;

            // The length prefix goes in only for the unpadded layout; the fixed layout relies on
            // slot width instead.
            if (!padstringswithnulls)
            {
                temparray = BitConverter.GetBytes((UInt16)(tempProdName.Length));
                temparray.CopyTo(allbytes, index);
                index += temparray.Length;
            }

            for (int i = 0; i < tempProdName.Length; i++)
            {
                // Convert.ToByte throws OverflowException for a character above 255, so strings
                // must stay within single-byte codes.
                allbytes[index] = Convert.ToByte(tempProdName[i]);
                index++;
            }

            if (!padstringswithnulls)
            {
                temparray = BitConverter.GetBytes((UInt16)(tempVersion.Length));
                temparray.CopyTo(allbytes, index);
                index += temparray.Length;
            }

            for (int i = 0; i < tempVersion.Length; i++)
            {
                allbytes[index] = Convert.ToByte(tempVersion[i]);
                index++;
            }

            if (!padstringswithnulls)
            {
                temparray = BitConverter.GetBytes((UInt16)(tempSerialNumber.Length));
                temparray.CopyTo(allbytes, index);
                index += temparray.Length;
            }

            for (int i = 0; i < tempSerialNumber.Length; i++)
            {
                allbytes[index] = Convert.ToByte(tempSerialNumber[i]);
                index++;
            }

            temparray = BitConverter.GetBytes(productID);
            temparray.CopyTo(allbytes, index);
            index += temparray.Length;

            temparray = BitConverter.GetBytes(prodIDExt);
            temparray.CopyTo(allbytes, index);
            index += temparray.Length;

            temparray = BitConverter.GetBytes(LoadAddress);
            temparray.CopyTo(allbytes, index);
            index += temparray.Length;

            temparray = BitConverter.GetBytes(EndAddress);
            temparray.CopyTo(allbytes, index);
            index += temparray.Length;

            temparray = BitConverter.GetBytes(EntryAddress);
            temparray.CopyTo(allbytes, index);
            index += temparray.Length;

            // GetBytes(bool) yields one byte; the space reserved for the rest of the flag was
            // already counted in the array size.
            temparray = BitConverter.GetBytes(ItisApplication);
            temparray.CopyTo(allbytes, index);
            index += temparray.Length;

            return allbytes;
        }


        public static bool operator ==(FlashHeader lhs, FlashHeader rhs)
        {
            // Covers the same instance and both operands being null.
            if (Object.ReferenceEquals(lhs, rhs))
                return true;

            // Object.Equals is used instead of == so the test does not call this operator again
            // and recurse.
            if (Object.Equals(lhs, null) || Object.Equals(rhs, null))
                return false;

            // Strings compare by ordinal content; every stored field must match, and the derived
            // ID properties add nothing further.
            if (lhs.IMGcheckField == rhs.IMGcheckField &&
                lhs.FILEcheckField == rhs.FILEcheckField &&
                lhs.ProdName == rhs.ProdName &&
                lhs.Version == rhs.Version &&
                lhs.SerialNumber == rhs.SerialNumber &&
                lhs.productID == rhs.productID &&
                lhs.prodIDExt == rhs.prodIDExt &&
                lhs.LoadAddress == rhs.LoadAddress &&
                lhs.EndAddress == rhs.EndAddress &&
                lhs.EntryAddress == rhs.EntryAddress &&
                lhs.ItisApplication == rhs.ItisApplication)
                return true;
            
            return false;
        }

        public static bool operator !=(FlashHeader lhs, FlashHeader rhs)
        {
            return !(lhs == rhs);                
        }

        public override bool Equals(object obj)
        {
            try
            {
                // A non-FlashHeader argument makes the cast throw, which is caught and turned into
                // false; a null argument casts to null and fails the null test in ==.
                return (this == (FlashHeader)obj);
            }
            catch { }
            return false;
        }

        public override int GetHashCode()
        {
            // ToString puts every compared field on its own line, so headers that are equal under
            // == produce the same text and therefore the same hash.
            return this.ToString().GetHashCode();
        }

        public override string ToString()
        {
            StringBuilder output = new StringBuilder(400);

            output.AppendLine(IMGcheckField.ToString());
            output.AppendLine(FILEcheckField.ToString());
            output.AppendLine(ProdName);
            output.AppendLine(Version);
            output.AppendLine(SerialNumber);
            output.AppendLine(productID.ToString());
            output.AppendLine(prodIDExt.ToString());
            output.AppendLine(LoadAddress.ToString());
            output.AppendLine(EndAddress.ToString());
            output.AppendLine(EntryAddress.ToString());
            output.AppendLine(ItisApplication.ToString());

            return output.ToString();
        }
    }
}
