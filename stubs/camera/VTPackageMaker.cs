// Stand-in for the maker's package tool: writes an update package (*.pkg) holding one encrypted
// lens binary, in the format VTEncryptoPackageInfo reads (ints big-endian):
//   package: int version, 32-byte product name, 4 zero bytes, int entry count, 16-byte entries
//            {int type (-1 = key), int binary version, int data length, 4 ASCII B&P "D.DD"},
//            the data blocks, MD5 of all before.
//   binary : DES-CBC (key = IV = GetValue(key block, "%04d" of the package version), PKCS7) of
//            the gzip of a lens binary.
//   lens binary: 36 header bytes, int block count at 36, block table at 40 (16 bytes a block:
//            int id at +0, int size at +8), blocks; the Imepro block (id 1) holds the module count
//            at +4 and modules from +8 (LensFirm, id 1: four ASCII digits at +12); MD5 of all before.
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace VTCameraStub
{
    public static class VTPackageMaker
    {
        private const int PACKAGE_VERSION = 1;

        public static byte[] bigEndian(int value)
        {
            byte[] b = BitConverter.GetBytes(value);
            Array.Reverse(b);
            return b;
        }

        private static int readInt(byte[] data, int index)
        {
            return (data[index] << 24) | (data[index + 1] << 16) | (data[index + 2] << 8) | data[index + 3];
        }

        public static byte[] withMd5(MemoryStream s)
        {
            byte[] sum = MD5.Create().ComputeHash(s.ToArray());
            s.Write(sum, 0, sum.Length);
            return s.ToArray();
        }

        /// <summary>A lens binary with one Imepro block holding the LensFirm module of the given version.</summary>
        public static byte[] makeLensBinary(string lens)
        {
            MemoryStream s = new MemoryStream();
            byte[] header = new byte[36];
            Encoding.ASCII.GetBytes("PMW-EX1 LENS").CopyTo(header, 0);
            s.Write(header, 0, header.Length);
            s.Write(bigEndian(1), 0, 4);                     // block count
            s.Write(bigEndian(1), 0, 4);                     // block 0: id Imepro
            s.Write(new byte[4], 0, 4);
            s.Write(bigEndian(24), 0, 4);                    // size
            s.Write(new byte[4], 0, 4);
            s.Write(new byte[4], 0, 4);                      // Imepro block
            s.Write(bigEndian(1), 0, 4);                     // module count
            s.Write(bigEndian(1), 0, 4);                     // module 0: id LensFirm
            s.Write(new byte[8], 0, 8);
            s.Write(Encoding.ASCII.GetBytes(lens), 0, 4);    // lens version
            return withMd5(s);
        }

        /// <summary>Size of a lens binary read from its header, or -1 while too little is known.</summary>
        public static int lensBinarySize(byte[] data)
        {
            if (data.Length < 40)
            {
                return -1;
            }
            int count = readInt(data, 36);
            if (count < 0 || count > 1000)
            {
                return 40;      // no block table: answered NG
            }
            int table = 40 + 16 * count;
            if (data.Length < table)
            {
                return -1;
            }
            int size = table + 16;
            for (int i = 0; i < count; i++)
            {
                size += readInt(data, 40 + 16 * i + 8);
            }
            return size;
        }

        /// <summary>The LensFirm version in the Imepro block, or null.</summary>
        public static string lensVersionOf(byte[] data)
        {
            try
            {
                int imepro = 40 + 16 * readInt(data, 36);
                if (readInt(data, 40) != 1 || readInt(data, imepro + 8) != 1)
                {
                    return null;
                }
                string lens = Encoding.ASCII.GetString(data, imepro + 8 + 12, 4);
                return lens.All(char.IsDigit) ? lens : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>An update package holding the given lens binary.</summary>
        public static byte[] makePackage(string product, byte[] lensBinary, int binaryVersion, string bandp = "1.10")
        {
            byte[] keyBlock = new byte[8];
            new Random().NextBytes(keyBlock);
            string version = PACKAGE_VERSION.ToString("0000");
            byte[] key = new byte[8];
            for (int i = 0; i < 8; i++)
            {
                key[i] = (byte)(keyBlock[i] ^ version[i % version.Length]);   // extract.dll's GetValue
            }

            MemoryStream zipped = new MemoryStream();
            using (GZipStream gzip = new GZipStream(zipped, CompressionMode.Compress))
            {
                gzip.Write(lensBinary, 0, lensBinary.Length);
            }
            byte[] encrypted;
            using (DESCryptoServiceProvider des = new DESCryptoServiceProvider { Key = key, IV = key })
            {
                byte[] plain = zipped.ToArray();
                encrypted = des.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length);
            }

            MemoryStream s = new MemoryStream();
            s.Write(bigEndian(PACKAGE_VERSION), 0, 4);
            byte[] name = new byte[32];
            Encoding.ASCII.GetBytes(product).CopyTo(name, 0);
            s.Write(name, 0, name.Length);
            s.Write(new byte[4], 0, 4);
            s.Write(bigEndian(2), 0, 4);                                      // entry count
            foreach (var entry in new[] { Tuple.Create(-1, 0, keyBlock.Length, "0.00"),
                                          Tuple.Create(1, binaryVersion, encrypted.Length, bandp) })
            {
                s.Write(bigEndian(entry.Item1), 0, 4);
                s.Write(bigEndian(entry.Item2), 0, 4);
                s.Write(bigEndian(entry.Item3), 0, 4);
                s.Write(Encoding.ASCII.GetBytes(entry.Item4), 0, 4);
            }
            s.Write(keyBlock, 0, keyBlock.Length);
            s.Write(encrypted, 0, encrypted.Length);
            return withMd5(s);
        }
    }
}
