/*
 * Defines the abstract base for package information objects that hold a package's raw bytes in
 * _data and its VTPackageType in _type. The base versions of data, productId, version and decrypto
 * throw NotSupportedException, while the size, index and binary lookups return 0 or null unless a
 * subclass overrides them. sumCheck compares an MD5 of everything but the last 16 bytes of _data
 * with those bytes, and bytesToInt reads 4-byte integers in a chosen byte order. The nested
 * DecryptoConverter turns DES-encrypted or gzip data into new byte arrays.
 */
using Jp.Co.Sony.VersionupTool.LogUtility;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Jp.Co.Sony.VersionupTool.PackageUtility
{
    /// <summary>パッケージ情報スーパークラス</summary>
    internal abstract class VTPackageInfo : IDisposable
    {
        /// <summary>
        /// Shared logger for the base-class members; each member body runs inside a method logger
        /// scope from VTLogManager.
        /// </summary>
        private static IVTLogger log = VTLogManager.getLogger(typeof(VTPackageInfo));

        /// <summary>パッケージ情報の総容量</summary>
        protected const int PACKAGE_INFO_LENGTH = 44;
        /// <summary>バイナリ情報の総容量</summary>
        protected const int BINARY_DATA_INFO_LENGTH = 16;
        /// <summary>int型のByteコレクションの情報量</summary>
        protected const int INT32_LENGTH = 4;

        /// <summary>パッケージ情報byte配列</summary>
        protected byte[] _data;
        /// <summary>パッケージ種類</summary>
        protected VTPackageType _type;

        /// <summary>バイナリ情報(データ元構造体と一対一対応)</summary>
        protected internal struct BinaryDataInfo
        {
            private int _optionId;
            private int _version;
            private int _length;
            /// <summary>Band＋波長(ASCII 9)</summary>
            private byte[] _bandp;
            /// <summary>
            /// Only the constructor sets _isInit, so a default BinaryDataInfo reports false and has
            /// a null _bandp.
            /// </summary>
            private bool _isInit;

            /// <summary>クラス更新データ</summary>
            public int optionId { get { return _optionId; } }
            /// <summary>DB更新データ・クラス更新データ</summary>
            public int version { get { return _version; } }
            /// <summary>バイナリデータ容量</summary>
            public int length { get { return _length; } }
            /// <summary>初期化チェック</summary>
            public bool isInit { get { return _isInit; } }

            /// <summary>Band＋波長</summary>
            public string bandp { get { return Encoding.ASCII.GetString(_bandp); } }
            /// <summary>bandp書式チェック</summary>
            public VTPackageErrorType bpVersionResult
            {
                get
                {
                    // An optionId of -1 skips the format check and always yields NoError.
                    if (_optionId != -1)
                    {
                        // The first four bytes must be ASCII digit, '.', digit, digit, as in
                        // "1.23"; a _bandp shorter than four bytes makes this indexing throw.
                        if (0x30 > _bandp[0] || _bandp[0] > 0x39 ||
                            _bandp[1] != 0x2E ||
                            0x30 > _bandp[2] || _bandp[2] > 0x39 ||
                            0x30 > _bandp[3] || _bandp[3] > 0x39)
                        {
                            return VTPackageErrorType.BAndPVersionFormatError;
                        }
                    }

                    return VTPackageErrorType.NoError;
                }
            }

            /// <summary>コンストラクタ</summary>
            /// <param name="op">クラス更新データ</param>
            /// <param name="ver">更新バージョン</param>
            /// <param name="len">バイナリ容量</param>
            /// <param name="bp">Band＋波長</param>
            public BinaryDataInfo(int op, int ver, int len, byte[] bp)
            {
                _optionId = op;
                _version = ver;
                _length = len;
                // The byte array is stored by reference, so later changes by the caller show
                // through bandp.
                _bandp = bp;
                _isInit = true;
            }
        }

        /// <summary>DES暗号解除クラス</summary>
        protected sealed class DecryptoConverter
        {
            private static IVTLogger log = VTLogManager.getLogger(typeof(VTPackageInfo.DecryptoConverter));

            // Decryption Methods
            /// <summary>byte配列のリサイズ</summary>
            private static byte[] ResizeBytesArray(byte[] bytes, int newSize)
            {
                using (VTLogManager.getMethodLogger(log))
                {
                    byte[] newBytes = new byte[newSize];
                    // A key no longer than newSize is copied and zero-padded; for example, a
                    // 5-byte key resized to 8 becomes those 5 bytes followed by three zeros.
                    if (bytes.Length <= newSize)
                    {
                        for (int i = 0; i < bytes.Length; i++)
                        {
                            newBytes[i] = bytes[i];
                        }
                    }
                    else
                    {
                        int j = 0;
                        // A longer key is folded by XOR-ing its bytes round-robin into the new
                        // array; for example, a 10-byte key resized to 8 XORs bytes 8 and 9 into
                        // positions 0 and 1.
                        for (int i = 0; i < bytes.Length; i++)
                        {
                            newBytes[j++] ^= bytes[i];
                            if (j >= newBytes.Length)
                            {
                                j = 0;
                            }
                        }
                    }

                    return newBytes;
                }
            }

            /// <summary>DES暗号解除</summary>
            /// <param name="data">暗号byte配列</param>
            /// <param name="key">DES暗号解除key</param>
            /// <returns>暗号解除に成功したら暗号解除済みの情報に変えて返す</returns>
            public static byte[] desDecrypto(byte[] data, byte[] key)
            {
                using (VTLogManager.getMethodLogger(log))
                {
                    // DES暗号解除処理
                    DESCryptoServiceProvider decryptor = new DESCryptoServiceProvider();
                    byte[] secretKey = key;

                    // Key and IV are both derived from the same key bytes, so at DES's 8-byte key
                    // and IV sizes they come out identical. The provider's default CBC mode and
                    // PKCS7 padding apply.
                    decryptor.Key = ResizeBytesArray(secretKey, decryptor.Key.Length);
                    decryptor.IV = ResizeBytesArray(secretKey, decryptor.IV.Length);

                    var srcMemoryStream = new System.IO.MemoryStream(data);

                    var desDecrypt = decryptor.CreateDecryptor();
                    var cs = new CryptoStream(srcMemoryStream, desDecrypt, CryptoStreamMode.Read);

                    var buffList = new List<byte>();

                    int rs = 0;
                    byte[] buff = new byte[256];
                    try
                    {
                        using (cs)
                        {
                            // Plaintext is gathered 256 bytes at a time until Read returns 0;
                            // errors such as bad padding at the last block are thrown from Read
                            // and handled below.
                            while ((rs = cs.Read(buff, 0, buff.Length)) > 0)
                            {
                                for (int i = 0; i < rs; i++)
                                {
                                    buffList.Add(buff[i]);
                                }
                            }
                        }// using
                    }
                    catch (Exception ex)
                    {
                        // The byte count decrypted before the failure and the original exception
                        // are logged, then replaced by a VTPackageInfoException with
                        // DecreptoError.
                        log.fatal(string.Format("desDecrypto error:[readsize:{0}]", buffList.Count), ex);
                        throw new VTPackageInfoException(VTPackageErrorType.DecreptoError, "desDecrypto error");
                    }

                    // The result is a new array sized to the plaintext, which can be shorter than
                    // the input because the padding is removed.
                    return buffList.ToArray();
                }
            }

            /// <summary>gzip圧縮解除</summary>
            /// <param name="data">ファイル情報を格納するbyte配列</param>
            /// <returns>圧縮解除済みの情報に変えて返す</returns>
            public static byte[] gzipDecompress(byte[] data)
            {
                using (VTLogManager.getMethodLogger(log))
                {
                    var srcMemoryStream = new System.IO.MemoryStream(data);

                    // Uses the same 256-byte read loop as desDecrypto; data that is not valid gzip
                    // throws from Read and is reported as DecompressError.
                    var gzipDecompress = new System.IO.Compression.GZipStream(srcMemoryStream, System.IO.Compression.CompressionMode.Decompress);

                    var buffList = new List<byte>();

                    int rs = 0;
                    byte[] buff = new byte[256];
                    try
                    {
                        using (gzipDecompress)
                        {
                            while ((rs = gzipDecompress.Read(buff, 0, buff.Length)) > 0)
                            {
                                for (int i = 0; i < rs; i++)
                                {
                                    buffList.Add(buff[i]);
                                }
                            }
                        }// using
                    }
                    catch (Exception ex)
                    {
                        // Logs the byte count produced before the failure, then converts the error
                        // into a VTPackageInfoException.
                        log.fatal(string.Format("gzipDecompress error:[readsize:{0}]", buffList.Count), ex);
                        throw new VTPackageInfoException(VTPackageErrorType.DecompressError, "gzipDecompress error");
                    }

                    return buffList.ToArray();
                }
            }

        }

        /// <summary>コンストラクタ（継承先）</summary>
        protected VTPackageInfo()
        {

        }

        /// <summary>初期化結果</summary>
        public abstract VTPackageErrorType initialize { get; }

        /// <summary>パッケージ内バイナリ件数</summary>
        public abstract int count { get; }

        /// <summary>パッケージ情報byte配列</summary>
        public virtual byte[] data
        {
            get
            {
                using (VTLogManager.getMethodLogger(log))
                {
                    // Calling data, productId, version or decrypto on a subclass that does not
                    // override them throws NotSupportedException.
                    throw new NotSupportedException();
                }
            }
        }

        /// <summary>プロダクトID</summary>
        public virtual string productId
        {
            get
            {
                using (VTLogManager.getMethodLogger(log))
                {
                    throw new NotSupportedException();
                }
            }
        }

        /// <summary>バイナリのバージョン</summary>
        public virtual int version
        {
            get
            {
                using (VTLogManager.getMethodLogger(log))
                {
                    throw new NotSupportedException();
                }
            }
        }

        /// <summary>バイナリのバージョン（書式変換させたstring）</summary>
        public virtual string versionString
        {
            get
            {
                using (VTLogManager.getMethodLogger(log))
                {
                    // Unlike the throwing getters, versionString falls back to an empty string.
                    return string.Empty;
                }
            }
        }

        /// <summary>バイナリサイズの取得</summary>
        /// <param name="version">検索バージョン</param>
        /// <returns>-1はバージョン見つかない</returns>
        public virtual int allBinarySize(string version)
        {
            // The size, index and binary lookups return 0 or null rather than throwing when not
            // overridden.
            using (VTLogManager.getMethodLogger(log))
            {
                return 0;
            }
        }

        /// <summary>バイナリサイズの取得</summary>
        /// <param name="index">検索位置</param>
        /// <returns>バイナリサイズ</returns>
        public virtual int allBinarySize(int index)
        {
            using (VTLogManager.getMethodLogger(log))
            {
                return 0;
            }
        }

        /// <summary>パッケージにある指定バージョンのBODYバイナリの位置取得</summary>
        /// <param name="version">対象バージョン</param>
        /// <returns>-1はバージョン見つかない</returns>
        public virtual int updateBinaryIndex(string version)
        {
            using (VTLogManager.getMethodLogger(log))
            {
                return 0;
            }
        }

        /// <summary>該当位置にあるバイナリの取得</summary>
        /// <param name="index">対象位置</param>
        /// <returns>バイナリ情報</returns>
        public virtual VTPackageInfo getBinary(int index)
        {
            using (VTLogManager.getMethodLogger(log))
            {
                return null;
            }
        }

        /// <summary>チェックサム整合性チェック（添付のチェックサムと作成したチェックサムが一致するかどうか）</summary>
        public virtual VTPackageErrorType sumCheck
        {
            get
            {
                using (VTLogManager.getMethodLogger(log))
                {
                    // 制御情報容量分バッファを準備
                    var md5Bytes = new byte[BINARY_DATA_INFO_LENGTH];

                    // ファイル情報から制御情報に該当するbyte配列をコピー
                    System.Array.Copy(_data, _data.Length - BINARY_DATA_INFO_LENGTH, md5Bytes, 0, BINARY_DATA_INFO_LENGTH);

                    // ファイル情報の128bit加工
                    MD5 md5 = MD5.Create();
                    // The last 16 bytes hold the stored MD5, and the hash covers everything before
                    // them; for example, for 1000 bytes, bytes 0 to 983 are hashed and compared
                    // with bytes 984 to 999. A _data shorter than 16 bytes makes the copy above
                    // throw.
                    var md5CaluctionValue = md5.ComputeHash(_data, 0, _data.Length - BINARY_DATA_INFO_LENGTH);

                    // Both hashes are written to the debug log as hyphen-separated hex.
                    log.debug(string.Format("FileFeild:{0}", BitConverter.ToString(md5Bytes)));
                    log.debug(string.Format("CalcFeild:{0}", BitConverter.ToString(md5CaluctionValue)));

                    // 比較
                    {
                        if (md5Bytes.Length != md5CaluctionValue.Length)
                        {
                            return VTPackageErrorType.SumCheckNoMatch;
                        }

                        // i is declared outside the loop so it can be checked afterwards: it
                        // reaches 16 only when no byte differed.
                        int i = 0;
                        for (i = 0; i < md5CaluctionValue.Length; i++)
                        {
                            if (md5Bytes[i] != md5CaluctionValue[i])
                            {
                                break;
                            }
                        }

                        if (i == md5CaluctionValue.Length)
                        {
                            return VTPackageErrorType.NoError;
                        }
                    }

                    // Reached only when a byte mismatched.
                    return VTPackageErrorType.SumCheckNoMatch;
                }// using log
            }
        }

        /// <summary>Band＋波長整合性チェック</summary>
        public virtual VTPackageErrorType checkBAndPVersion
        {
            get
            {
                using (VTLogManager.getMethodLogger(log))
                {
                    // The base check always passes; subclasses that need a Band+wavelength check
                    // override it.
                    return VTPackageErrorType.NoError;
                }
            }
        }

        /// <summary>パッケージ暗号解除</summary>
        public virtual VTPackageInfo[] decrypto
        {
            get
            {
                using (VTLogManager.getMethodLogger(log))
                {
                    throw new NotSupportedException();
                }
            }
        }

        /// <summary>byte配列を4byteずつint型に変換</summary>
        /// <param name="data">入力bytes</param>
        /// <param name="index">変換開始位置</param>
        /// <param name="isLittleEndian">エンディアン書式</param>
        /// <returns>4byteごとの数値</returns>
        protected int bytesToInt(byte[] data, int index, bool isLittleEndian)
        {
            using (VTLogManager.getMethodLogger(log))
            {
                var buff = new byte[INT32_LENGTH];
                // Copies exactly 4 bytes from index, so index + 4 must not exceed data.Length or
                // Array.Copy throws.
                Array.Copy(data, index, buff, 0, buff.Length);

                // Reverses only when the host byte order differs from the requested one; for
                // example, bytes 00 00 01 02 read as big-endian on a little-endian host become 02
                // 01 00 00 and give 258.
                if (BitConverter.IsLittleEndian != isLittleEndian)
                {
                    buff = buff.Reverse().ToArray();
                }

                return BitConverter.ToInt32(buff, 0);
            }
        }
        #region IDisposable メンバ

        public virtual void Dispose()
        {
            // Dispose only drops the reference to _data; afterwards sumCheck would throw on the
            // null array.
            if (_data != null)
            {
                _data = null;
            }
        }

        #endregion
    }

}
