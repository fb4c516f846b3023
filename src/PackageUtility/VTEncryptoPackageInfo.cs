/*
 * Reads a packed, encrypted package file and turns its data blocks into decrypted binary packages.
 * The file holds a 0x2C-byte header (version, 32-byte product name, 4 skipped bytes, entry count),
 * then a table of 16-byte entries, the data blocks in table order and 16 further bytes. initialize
 * opens the stream and reads the header, and checkBAndPVersion fills the entry table. The readers
 * (decrypto, getBinary and the size and index queries) then walk that table, adding up block
 * lengths to find each offset. A data block is DES-decrypted with a key derived by a native
 * routine from the block whose entry is marked KEY_TYPE, then GZip-decompressed and checked.
 */
using Jp.Co.Sony.VersionupTool.LogUtility;
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Jp.Co.Sony.VersionupTool.PackageUtility
{
    /// <summary>
    /// 暗号化済みバイナリー用パッケージ情報
    /// </summary>
    class VTEncryptoPackageInfo : VTPackageInfo
    {
        /// <summary>
        /// An entry whose optionId equals this value holds the key block rather than package data.
        /// Listings and key-free indexes skip it, and getKey reads it.
        /// </summary>
        private const int KEY_TYPE = -1;

        private static IVTLogger log = VTLogManager.getLogger(typeof(VTEncryptoPackageInfo));

        private int _version;
        private string _productId;
        private int _count;
        /// <summary>
        /// Entry table in file order, built by checkBAndPVersion. It is null until then, and the
        /// readers build it on demand while it is null.
        /// </summary>
        private IList<BinaryDataInfo> _infos;
        private string _filePath;
        /// <summary>
        /// Opened by initialize and kept open until Dispose. Every reader seeks and reads on this
        /// one stream, so reads must not run at the same time.
        /// </summary>
        private FileStream _fs;
        /// <summary>
        /// File offset of the first data block, just past the header and the entry table.
        /// </summary>
        private int _binaryDataIndex;


        /// <summary>
        /// Both imports bind the same native entry point from per-architecture folders; GetValue
        /// picks one at run time.
        /// </summary>
        [DllImport(@"x86\extract.dll", EntryPoint = "GetValue")]
        private static extern void GetValue32(byte[] basebinary, byte[] key, string version);

        [DllImport(@"amd64\extract.dll", EntryPoint = "GetValue")]
        private static extern void GetValue64(byte[] basebinary, byte[] key, string version);

        private void GetValue(byte[] basebinary, byte[] key, string version)
        {
            // IntPtr.Size is 4 in a 32-bit process and 8 in a 64-bit one, so the DLL that is
            // loaded matches the process bitness.
            if (IntPtr.Size == 4)
            {
                GetValue32(basebinary, key, version);
            }
            else
            {
                GetValue64(basebinary, key, version);
            }
        }

        /// <summary>
        /// インスタンスを生成
        /// </summary>
        /// <param name="resName">パス</param>
        public VTEncryptoPackageInfo(string resName)
        {
            using (VTLogManager.getMethodLogger(log))
            {
                // Only records the path; nothing is opened or read until initialize runs.
                _type = VTPackageType.encrypto;
                _filePath = resName;
            }
        }

        /// <summary>
        /// パッケージを初期化する 最初の一回のみ実行
        /// </summary>
        public override VTPackageErrorType initialize
        {
            get
            {
                using (VTLogManager.getMethodLogger(log))
                {
                    try
                    {
                        // FileShare.Read lets other readers open the file while this stream stays
                        // open for the object's life.
                        _fs = new FileStream(_filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                        _fs.Seek(0, SeekOrigin.Begin);
                        byte[] temp = new byte[4];
                        int size = _fs.Read(temp, 0, temp.Length);
                        if (size != temp.Length)
                        {
                            return VTPackageErrorType.EncryptoPackageNotRead;
                        }
                        // bytesToInt comes from the base class, and the same call form decodes
                        // every 4-byte integer in the header and the entry table.
                        _version = bytesToInt(temp, 0, false);

                        //製品名　32バイト
                        temp = new byte[32];
                        size = _fs.Read(temp, 0, temp.Length);
                        if (size != temp.Length)
                        {
                            return VTPackageErrorType.EncryptoPackageNotRead;
                        }
                        // The name field is NUL-padded, so the text stops at the first zero byte,
                        // or uses all 32 bytes when there is none. For example, "ABC" followed by
                        // 29 zeros gives "ABC".
                        int endIndex = Array.FindIndex(temp, delegate(byte b) { return b == 0x00; });
                        _productId = Encoding.ASCII.GetString(temp, 0, endIndex < 0 ? temp.Length : endIndex);

                        //固定部分 4バイト
                        _fs.Seek(4, SeekOrigin.Current);

                        // After 4 + 32 + 4 bytes this field starts at offset 40 and ends at 44
                        // (0x2C), where the entry table begins.
                        temp = new byte[4];
                        size = _fs.Read(temp, 0, temp.Length);
                        if (size != temp.Length)
                        {
                            return VTPackageErrorType.EncryptoPackageNotRead;
                        }
                        // The header count includes the key entry.
                        _count = bytesToInt(temp, 0, false);

                        // For example, with 3 entries the table spans 44 to 92, so the first data
                        // block begins at offset 92.
                        _binaryDataIndex = 0x2C + 16 * _count;
                    }
                    catch (FileNotFoundException e)
                    {
                        log.fatal("EncryptoBinary not found.", e);
                        // A missing file gets its own error code; any other failure while reading
                        // the header maps to EncryptoPackageNotRead.
                        return VTPackageErrorType.EncryptoPackageNotFound;
                    }
                    catch (Exception ex)
                    {
                        log.fatal("Reading error of EncryptoBinary.", ex);
                        return VTPackageErrorType.EncryptoPackageNotRead;
                    }
                    return VTPackageErrorType.NoError;
                }
            }
        }

        /// <summary>
        /// サムチェック実行
        /// </summary>
        public override VTPackageErrorType sumCheck
        {
            get
            {
                using (VTLogManager.getMethodLogger(log))
                {
                    try
                    {
                        // Needs the stream opened by initialize. Without it the
                        // NullReferenceException lands in the catch below and SumCheckNotRead is
                        // returned.
                        _fs.Seek(0, SeekOrigin.Begin);
                        // The whole file is loaded into the base class's _data buffer, which
                        // base.sumCheck then checks.
                        _data = new byte[_fs.Length];
                        int size = _fs.Read(_data, 0, _data.Length);
                        if (size != _data.Length)
                        {
                            log.fatal("EncryptoBinary read error.");
                            return VTPackageErrorType.SumCheckNotRead;
                        }

                        VTPackageErrorType ret = base.sumCheck;

                        // Released right after the check so the full copy of the file is not kept
                        // in memory.
                        _data = null;

                        return ret;
                    }
                    catch (Exception e)
                    {
                        log.fatal("Reading error of EncryptoBinary.", e);
                        return VTPackageErrorType.SumCheckNotRead;
                    }
                }
            }
        }

        //Version無しの場合でもBinaryDataのバージョン要素は取得するように
        /// <summary>
        /// バイナリ情報のフォーマットをチェックする
        /// </summary>
        public override VTPackageErrorType checkBAndPVersion
        {
            get
            {
                using (VTLogManager.getMethodLogger(log))
                {
                    // The table is rebuilt on every call. A format error clears it, leaving an
                    // empty but non-null list, so readers that rebuild only when _infos is null
                    // will not try again.
                    _infos = new List<BinaryDataInfo>();

                    try
                    {
                        int chekcSize = 0;
                        _fs.Seek(0x2C, SeekOrigin.Begin);
                        chekcSize += 0x2C;

                        for (int i = 0; i < _count; i++)
                        {
                            // Entry layout: type, optionId and length are 4-byte integers at
                            // offsets 0, 4 and 8, and the 4 raw bytes at offset 12 go to
                            // BinaryDataInfo, which exposes version and bpVersionResult.
                            byte[] b = new byte[16];
                            int size = _fs.Read(b, 0, b.Length);
                            if (size != b.Length)
                            {
                                log.fatal("Reading error of BinaryDataInfo in EncryptoBinary.");
                                return VTPackageErrorType.BAndPVersionNotRead;
                            }

                            int type = bytesToInt(b, 0, false);
                            int optionId = bytesToInt(b, 4, false);
                            int length = bytesToInt(b, 8, false);

                            byte[] temp = new byte[4];
                            Array.Copy(b, 12, temp, 0, temp.Length);

                            BinaryDataInfo info = new BinaryDataInfo(type, optionId, length, temp);
                            b.Initialize();

                                VTPackageErrorType result = info.bpVersionResult;
                                if (result != VTPackageErrorType.NoError)
                                {
                                    log.fatal("B&PVersion format is error.");
                                    _infos.Clear();
                                    return result;
                                }

                            // Each entry adds its own 16 table bytes plus its block length to the
                            // expected file size.
                            chekcSize += 16 + length;
                            _infos.Add(info);
                        }
                        // 16 more bytes after the last data block are part of the expected size.
                        // For example, 2 entries of lengths 100 and 200 need 44 + 116 + 216 + 16 =
                        // 392 bytes. Any other file length returns EncryptoPackageNotRead, with
                        // the table already filled.
                        chekcSize += 16;

                        if (chekcSize != _fs.Length)
                        {
                            log.warn("Check Size Error.");
                            return VTPackageErrorType.EncryptoPackageNotRead;
                        }
                    }
                    catch (Exception e)
                    {
                        log.fatal("Reading error of EncryptoBinary.", e);
                        return VTPackageErrorType.BAndPVersionNotRead;
                    }
                    return VTPackageErrorType.NoError;
                }
            }
        }

        /// <summary>
        /// バイナリ内の製品名を取得する
        /// </summary>
        /// <value>製品名</value>
        public override string productId
        {
            get
            {
                return _productId;
            }
        }

        /// <summary>
        /// バイナリ内の製品バージョンを取得する
        /// </summary>
        /// <value>バージョン</value>
        public override int version
        {
            get
            {
                return _version;
            }
        }

        /// <summary>
        /// バイナリ内の内容の個数を取得する
        /// </summary>
        public override int count
        {
            get
            {
                using (VTLogManager.getMethodLogger(log))
                {
                    // Header count minus one, so 5 entries report 4, which lines up with decrypto
                    // and getBinary leaving out the KEY_TYPE entry.
                    return _count - 1;
                }
            }
        }

        //暗号化フォルダオータっでのバージョンを表示してしまう問題対応
        public override string versionString
        {
            get
            {
                using (VTLogManager.getMethodLogger(log))
                {
                    // A default BinaryDataInfo has isInit false and means nothing has been picked
                    // yet. The loop keeps the non-key entry with the highest version, and _infos
                    // must already be filled.
                    BinaryDataInfo key = new BinaryDataInfo();
                    foreach (var info in _infos)
                    {
                        if (info.optionId == KEY_TYPE)
                        {
                            continue;
                        }
                        if (!key.isInit || key.version < info.version)
                        {
                            key = info;
                        }
                    }

                    // The base text comes back only when no non-key entry exists. Otherwise the
                    // result is the constant text of the format call, whichever entry was picked.
                    if (!key.isInit)
                    {
                        return base.versionString;
                    }

                    return string.Format("0.00 (0000) Lens:0000");
                }
            }
        }

        /// <summary>
        /// キーを取得する
        /// </summary>
        /// <returns>キー</returns>
        private byte[] getKey
        {
            get
            {
                using (VTLogManager.getMethodLogger(log))
                {
                    // The key's offset is _binaryDataIndex plus the lengths of all entries before
                    // the KEY_TYPE entry. For example, with data starting at 92 and one 100-byte
                    // entry ahead of the key, the key is read from 192.
                    BinaryDataInfo key = new BinaryDataInfo();
                    long seek = _binaryDataIndex;
                    foreach (BinaryDataInfo info in _infos)
                    {
                        //キーの情報を見つける
                        if (info.optionId == KEY_TYPE)
                        {
                            key = info;
                            break;
                        }
                        seek += info.length;
                    }

                    // With no KEY_TYPE entry in the table, decryption cannot get a key and the
                    // read ends with an exception.
                    if (!key.isInit)
                    {
                        throw new VTPackageInfoException(VTPackageErrorType.EncryptoPackageNotRead, "Reading error of keyinfo.");
                    }

                    //キー読みだし
                    _fs.Seek(seek, SeekOrigin.Begin);
                    // The seek above leaves the shared stream at the key block, and the whole
                    // block of key.length bytes is read.
                    byte[] b = new byte[key.length];
                    int size = _fs.Read(b, 0, b.Length);
                    if (size != b.Length)
                    {
                        throw new VTPackageInfoException(VTPackageErrorType.EncryptoPackageNotRead, "Reading error of key.");
                    }

                    //キー処理
                    byte[] k = new byte[8];
                    // The native call writes the derived key into the 8-byte buffer k, the size
                    // DES uses. The version is passed as at least four digits, so 12 becomes
                    // "0012".
                    GetValue(b, k, string.Format("{0:0000}", _version));

                    return k;
                }
            }
        }

        /// <summary>
        /// 暗号化解除を実行
        /// </summary>
        /// <returns>解除済みデータ VTPackageInfo[]</returns>
        public override VTPackageInfo[] decrypto
        {
            get
            {
                using (VTLogManager.getMethodLogger(log))
                {
                    List<VTPackageInfo> infos = new List<VTPackageInfo>();

                    try
                    {
                        // Builds the table here if no earlier call did, and turns a failed check
                        // into a VTPackageInfoException.
                        if (_infos == null)
                        {
                            VTPackageErrorType ret = checkBAndPVersion;
                            if (ret != VTPackageErrorType.NoError)
                            {
                                throw new VTPackageInfoException(ret, "Checking B&P error of BinaryData in EncryptoBinary.");
                            }
                        }

                        // Blocks are read back to back: readBinary returns the offset after each
                        // block, and key blocks are stepped over by their length without being
                        // read.
                        long position = _binaryDataIndex;
                        foreach (BinaryDataInfo info in _infos)
                        {
                            VTBinaryPackageInfo bpi = null;
                            position = readBinary(info, position, out bpi);
                            // Results keep table order without the key entry. A block that fails
                            // to read, decrypt or check aborts the whole call with an exception
                            // rather than returning a partial array.
                            if (info.optionId != KEY_TYPE)
                            {
                                if (bpi != null)
                                {
                                    infos.Add(bpi);
                                }
                            }
                        }

                    }
                    catch (VTPackageInfoException ex)
                    {
                        throw ex;
                    }
                    catch (Exception e)
                    {
                        log.fatal("Reading error ofBinaryPackage.", e);
                        throw new VTPackageInfoException(VTPackageErrorType.EncryptoPackageNotRead, "Reading error ofBinaryPackage.");
                    }

                    return infos.ToArray();
                }
            }
        }

        /// <summary>
        /// バージョンを解析する
        /// </summary>
        /// <param name="version">プログラムバージョン</param>
        /// <returns>バージョン</returns>
        private int parseVersion(string version)
        {
            using (VTLogManager.getMethodLogger(log))
            {
                // -1 means failure here, both for text that is not an int and for a failed table
                // check. A version text of "-1" therefore reads as a failure to callers.
                int v = -1;
                try
                {
                    v = int.Parse(version);

                    // Also makes sure _infos exists, because both callers walk it right after
                    // parsing.
                    if (_infos == null)
                    {
                        VTPackageErrorType ret = checkBAndPVersion;
                        if (ret != VTPackageErrorType.NoError)
                        {
                            return -1;
                        }
                    }

                }
                catch (ArgumentNullException e)
                {
                    log.fatal("version parse error. argment null.", e);
                    v = -1;
                }
                catch (FormatException e)
                {
                    log.fatal("version parse error. format error.", e);
                    v = -1;
                }
                catch (OverflowException e)
                {
                    log.fatal("version parse error. overflow.", e);
                    v = -1;
                }
                catch (Exception e)
                {
                    log.fatal("version parse error. other error.", e);
                    v = -1;
                }
                return v;
            }
        }

        /// <summary>
        /// 指定したバージョン以降のバイナリパッケージの個数 * 3の値を取得する
        /// </summary>
        /// <param name="version">単品のバージョン</param>
        /// <returns>個数</returns>
        public override int allBinarySize(string version)
        {
            using (VTLogManager.getMethodLogger(log))
            {
                int index = 0;
                int v = parseVersion(version);
                if (v == -1)
                {
                    return v;
                }
                // Adds block length times three, not a count, for every entry with a version above
                // v, including the key entry if its version qualifies. For example, versions 4, 6,
                // 7 with lengths 10, 20, 30 and v = 5 give (20 + 30) × 3 = 150.
                foreach (BinaryDataInfo info in _infos)
                {
                    if (info.version > v)
                    {
                        index += info.length * 3;
                    }
                }
                return index;
            }
        }

        /// <summary>
        /// 指定したインデックス以降のバイナリパッケージの個数 * 3の値を取得する
        /// </summary>
        /// <param name="index">インデックス</param>
        /// <returns>個数</returns>
        public override int allBinarySize(int index)
        {
            using (VTLogManager.getMethodLogger(log))
            {
                int size = 0;

                if (_infos == null)
                {
                    VTPackageErrorType ret = checkBAndPVersion;
                    if (ret != VTPackageErrorType.NoError)
                    {
                        return -1;
                    }
                }
                // Here index counts every table entry, the key entry included, unlike getBinary.
                // Lengths 10, 20, 30 with index 1 give 150, and an index at or past the end gives
                // 0.
                for (int i = index; i < _infos.Count; i++)
                {
                    size += _infos[i].length * 3;
                }

                return size;
            }
        }

        /// <summary>
        /// 指定したバージョン以降のバイナリパッケージのインデックスを取得する
        /// </summary>
        /// <param name="version">単品のバージョン</param>
        /// <returns>インデックス</returns>
        public override int updateBinaryIndex(string version)
        {
            using (VTLogManager.getMethodLogger(log))
            {
                int index = 0;
                int v = parseVersion(version);
                if (v == -1)
                {
                    return v;
                }
                // Returns the key-free position of the first entry newer than v, or the number of
                // non-key entries when none is newer. For example, non-key versions 3, 5, 7 give 2
                // for v = 5 and 3 for v = 9.
                foreach (BinaryDataInfo info in _infos)
                {
                    if (info.optionId != KEY_TYPE)
                    {
                        if (info.version > v)
                        {
                            return index;
                        }
                        index++;
                    }
                }
                return index;
            }
        }

        /// <summary>
        /// データを読み込みして暗号化を解除する
        /// </summary>
        /// <param name="info">データ情報</param>
        /// <param name="seek">シーク位置</param>
        /// <param name="bpi">バイナリパッケージ(out VTBinaryPackageInfo)</param>
        /// <returns>次のシーク位置</returns>
        private long readBinary(BinaryDataInfo info, long seek, out VTBinaryPackageInfo bpi)
        {
            using (VTLogManager.getMethodLogger(log))
            {
                try
                {
                    // Key blocks are not decrypted here; only the offset moves past them.
                    if (info.optionId == KEY_TYPE)
                    {
                        seek += info.length;
                        bpi = null;
                        return seek;
                    }

                    byte[] b = new byte[info.length];
                    seek = _fs.Seek(seek, SeekOrigin.Begin);

                    int size = _fs.Read(b, 0, b.Length);
                    if (size != b.Length)
                    {
                        throw new VTPackageInfoException(VTPackageErrorType.EncryptoPackageNotRead, "Reading error of BinaryData in EncryptoBinary.");
                    }
                    // The position after the block is saved before getKey runs, because getKey
                    // seeks the same stream to the key block. Reading the position later would
                    // return the end of the key block instead.
                    seek = _fs.Position;

                    //DES Decrypto
                    byte[] key = getKey;
                    // Blocks are stored compressed and then encrypted, so decryption has to come
                    // before decompression.
                    b = VTPackageInfo.DecryptoConverter.desDecrypto(b, key);

                    //GZip Decomp
                    b = VTPackageInfo.DecryptoConverter.gzipDecompress(b);

                    //Binary
                    bpi = new VTLensBinaryPackageInfo(b, info);
                    // The decompressed content is checked by the lens package's own sumCheck, and
                    // any result other than NoError fails the read.
                    VTPackageErrorType error = bpi.sumCheck;
                    if (error != VTPackageErrorType.NoError)
                    {
                        throw new VTPackageInfoException(error, "Reading error of BinaryPackage.");
                    }

                    return seek;
                }
                catch (VTPackageInfoException ex)
                {
                    // Package exceptions pass through; any other error is logged and reported as
                    // EncryptoPackageNotRead.
                    throw ex;
                }
                catch (Exception e)
                {
                    log.fatal("Reading error ofBinaryPackage.", e);
                    throw new VTPackageInfoException(VTPackageErrorType.EncryptoPackageNotRead, "Reading error ofBinaryPackage.");
                }
            }
        }

        /// <summary>
        /// 指定したインデックス(キー情報を除く)のバイナリを読みだす
        /// </summary>
        /// <param name="index">インデックス</param>
        /// <returns>VTBinaryPackageInfo</returns>
        public override VTPackageInfo getBinary(int index)
        {
            using (VTLogManager.getMethodLogger(log))
            {
                if (_infos == null)
                {
                    VTPackageErrorType ret = checkBAndPVersion;
                    if (ret != VTPackageErrorType.NoError)
                    {
                        throw new VTPackageInfoException(ret, "Reading error ofBinaryPackage.");
                    }
                }

                // index counts only non-key entries, while position still grows by every skipped
                // entry, key blocks included. For example, entries [data 100, key 8, data 200]
                // with data at 92 and index 1 read the second data block from 200.
                long position = _binaryDataIndex;
                int i = 0;
                foreach (BinaryDataInfo info in _infos)
                {
                    if (info.optionId == KEY_TYPE)
                    {
                        position += info.length;
                        continue;
                    }
                    else if (i == index)
                    {
                        VTBinaryPackageInfo bpi = null;
                        position = readBinary(info, position, out bpi);
                        return bpi;
                    }
                    else
                    {
                        position += info.length;
                        i++;
                    }
                }
                // An index past the last non-key entry returns null rather than throwing.
                return null;
            }
        }

        /// <summary>
        /// リソースを開放する
        /// </summary>
        public override void Dispose()
        {
            using (VTLogManager.getMethodLogger(log))
            {
                // Resets the header values and closes the shared stream before the base class
                // releases its own resources.
                if (_infos != null)
                {
                    _infos.Clear();
                }

                _productId = "";
                _binaryDataIndex = 0;
                _count = 0;
                _filePath = "";
                _version = 0;
                if (_fs != null)
                {
                    _fs.Close();
                }

                base.Dispose();
            }
        }
    }
}
