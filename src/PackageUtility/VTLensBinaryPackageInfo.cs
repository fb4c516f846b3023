/*
 * Reads the lens firmware version out of a lens binary, on top of the copy and control record kept
 * by VTBinaryPackageInfo. The constructor reads a block count at offset 36 and walks the 16-byte
 * block table from offset 40 to find the Imepro block. It then walks that block's module entries
 * to the lens firmware module and parses its four ASCII digits into _lensVersion, which version
 * and versionString report. A missing Imepro block or lens module throws VTPackageInfoException.
 */
using Jp.Co.Sony.VersionupTool.LogUtility;
using System;
using System.Reflection;

namespace Jp.Co.Sony.VersionupTool.PackageUtility
{
    /// <summary>レンズバイナリパッケージ情報クラス</summary>
    internal class VTLensBinaryPackageInfo : VTBinaryPackageInfo
    {
        /// <summary>スーパークラスのImeproブロック情報格納部</summary>
        /// <remarks>サイズ</remarks>
        private const int BINARY_PACKAGE_INFO_SIZE = 36;
        /// <summary>ブロック情報インデックス(byte配列上の位置)</summary>
        private const int BLOCK_INFO_INDEX = 40;
        /// <summary>ブロック情報1件あたりの情報量</summary>
        private const int INFO_SIZE = 16;
        /// <summary>ブロックタイトル格納部のインデックス</summary>
        private const int ID_INDEX = 0;
        /// <summary>ブロック容量格納部のインデックス</summary>
        private const int PACKAGE_SIZE_INDEX = 8;
        /// <summary>オプションブロック内のデータ格納部のインデックス</summary>
        private const int OPTION_DATA_AREA_INDEX = 12;
        /// <summary>オプション格納部のインデックス</summary>
        private const int MODULE_DATA_COUNT_INDEX = 4;
        /// <summary>オプションブロック内にあるインデックスの格納部位置</summary>
        /// <remarks>+N倍でブロック間空き容量も飛ばして参照する</remarks>
        private const int MODULE_INFO_INDEX = 8;

        /// <summary>データ4byteごとのエンディアン書式</summary>
        private bool _isLittleEndian;
        /// <summary>レンズバージョン</summary>
        private int _lensVersion = -1;

        /// <summary>コンストラクタ</summary>
        /// <param name="d">レンズバイナリ情報</param>
        /// <param name="info">バイナリ制御情報</param>
        protected internal VTLensBinaryPackageInfo(byte[] d, VTPackageInfo.BinaryDataInfo info)
            : base(d, info)
        {
            // ブロック情報格納の開始位置をスーパークラス格納部より後ろに指定
            int next = BINARY_PACKAGE_INFO_SIZE;

            // ブロック数を4バイト単位で格納している箇所を把握
            int block_count = bytesToInt(this._data, next, this._isLittleEndian);

            // 先頭の位置 + 4 バイト*2( 16byte ) で該当ブロックの開始
            next = BLOCK_INFO_INDEX;
            // Block data starts right after the table, and each block before Imepro adds its size;
            // for example, with 2 blocks where the first is 100 bytes, imeproIndex = 40 + 16*2 +
            // 100 = 172.
            int imeproIndex = BLOCK_INFO_INDEX + INFO_SIZE * block_count;

            // 1ブロック:16バイト分のブロック格納部の条件分岐探索処理
            bool isFindImepro = false;
            // _isLittleEndian is never assigned, so it stays false and every 4-byte value is read
            // big-endian. A block count of zero or less skips the loop and ends in the not-found
            // exception.
            for (int index = 0; index < block_count; index++)
            {
                int blockId = bytesToInt(this.data, next, this._isLittleEndian);
                // The ID is the first 4 bytes of each 16-byte entry, and the block size sits at +8
                // in the same entry.
                if (blockId == (int)VTLensBlockIdType.Imepro)
                {
                    isFindImepro = true;
                    // Breaking here leaves imeproIndex at the Imepro block's own data, since only
                    // earlier blocks were added.
                    break;
                }

                // ブロック容量の数値取得
                int blockSize = bytesToInt(this.data, next + PACKAGE_SIZE_INDEX, this._isLittleEndian);
                imeproIndex = imeproIndex + blockSize;

                // 次のブロック情報格納部の指定
                next += INFO_SIZE;
            }

            if (!isFindImepro)
            {
                throw new VTPackageInfoException(VTPackageErrorType.BAndPVersionFormatError, "Imepro Block Not Found.");
            }

            // ブロック情報格納部の指定
            next = imeproIndex + 4;

            // imeproバージョンを4バイト単位で格納している箇所を把握
            int moduleCount = bytesToInt(this.data, next, this._isLittleEndian);

            // imepro内オプション格納部にアクセスするためのインデックス調整
            next = imeproIndex + 8;
            // The module count sits at +4 inside the Imepro block, and 16-byte module entries
            // start at +8. A count of zero or less leaves _lensVersion at -1.
            for (int imeIndex = 0; imeIndex < moduleCount; imeIndex++)
            {
                // ブロックが 1( imepro ) にあたる部分で処理分けしていく
                int imeproId = bytesToInt(this.data, next, this._isLittleEndian);
                if (imeproId == (int)VTLensModuleIdType.LensFirm)
                {
                    // +4 バイト分移動してオプション格納部の開始位置を指定
                    int opTionNext = next + OPTION_DATA_AREA_INDEX;

                    // レンズfirmware version format
                    //　　Firmware version format：VVVV
                    //　　VVVV:4桁の数値:0000
                    if (Char.IsDigit((char)this.data[opTionNext]) &&
                        Char.IsDigit((char)this.data[opTionNext + 1]) &&
                        Char.IsDigit((char)this.data[opTionNext + 2]) &&
                        Char.IsDigit((char)this.data[opTionNext + 3]))
                    {
                        string lensfirm = string.Format("{0}{1}{2}{3}", (char)this.data[opTionNext], (char)this.data[opTionNext + 1], (char)this.data[opTionNext + 2], (char)this.data[opTionNext + 3]);
                        // The version is the four bytes at +12 of the module entry; for example,
                        // "0123" gives 123, and versionString pads it back to "0123".
                        this._lensVersion = Convert.ToInt32(lensfirm);
                    }
                    else
                    {
                        // レンズだけど、バージョンがおかしかったらバイナリ構成違反としてエラー扱いにする
                        this._lensVersion = 0;
                    }

                    break;
                }

                // 次のモジュール情報格納部の指定
                next += INFO_SIZE;
            }

            // -1 survives only when no lens firmware module was found, because a found module
            // always sets 0 or more.
            if (this._lensVersion == -1)
            {
                throw new VTPackageInfoException(VTPackageErrorType.BAndPVersionFormatError, "Lens Module Not Found.");
            }
        }

        /// <summary>バイナリのバージョン</summary>
        public override int version { get { return this._lensVersion; } }

        /// <summary>バイナリのバージョン（書式変換）</summary>
        public override string versionString { get { return string.Format("{0:0000}", this._lensVersion); } }
    }

}
