/*
 * Wraps one binary as a package. The constructor keeps its own copy of the bytes and the
 * BinaryDataInfo control record, and the version properties read that record. count always reports
 * 0 and initialize always reports NoError.
 */
using System;

namespace Jp.Co.Sony.VersionupTool.PackageUtility
{
    /// <summary>バイナリパッケージ情報クラス</summary>
    internal class VTBinaryPackageInfo : VTPackageInfo
    {
        private VTPackageInfo.BinaryDataInfo _info;

        /// <summary>コンストラクタ</summary>
        /// <param name="d">バイナリbyte配列</param>
        /// <param name="info">バイナリ制御情報</param>
        protected internal VTBinaryPackageInfo(byte[] d, VTPackageInfo.BinaryDataInfo info)
        {
            // Copying into a new array means later changes to the caller's array do not reach
            // _data; a null d throws here.
            _data = new byte[d.Length];
            _data.Initialize();
            Array.Copy(d, _data, d.Length);

            _type = VTPackageType.normal;

            // version and versionString read this record; for example, a bandp of "1.23" with
            // version 45 formats as "1.23 (0045)".
            _info = info;
        }

        /// <summary>初期化結果</summary>
        public override VTPackageErrorType initialize { get { return VTPackageErrorType.NoError; } }

        /// <summary>パッケージ情報byte配列</summary>
        public override byte[] data { get { return _data; } }

        /// <summary>パッケージ内バイナリ件数</summary>
        public override int count { get { return 0; } }

        /// <summary>バイナリのバージョン</summary>
        public override int version { get { return _info.version; } }

        /// <summary>バイナリのバージョン（書式変換）</summary>
        public override string versionString { get { return string.Format("{0} ({1:0000})", _info.bandp, _info.version); } }
    }
}
