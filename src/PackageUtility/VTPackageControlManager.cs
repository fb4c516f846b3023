/*
 * Locates the tool's single encrypted package. Only the top level of the application's startup
 * folder is searched for *.pkg files, exactly one must be found, and its path becomes a
 * VTEncryptoPackageInfo. Finding no match and finding several each throw VTPackageInfoException
 * with its own error type, so callers can tell the two cases apart.
 */
using System.IO;
using System.Windows.Forms;
using Jp.Co.Sony.VersionupTool.LogUtility;

namespace Jp.Co.Sony.VersionupTool.PackageUtility
{
    /// <summary>
    /// パッケージ情報クラスファクトリークラス
    /// </summary>
    class VTPackageControlManager
    {
        private static IVTLogger _log = VTLogManager.getLogger(typeof(VTPackageControlManager));

        /// <summary>
        /// 起動フォルダの暗号化パッケージ(*.pkg 1件)の情報を生成する
        /// </summary>
        /// <returns>VTEncryptoPackageInfo インスタンス</returns>
        /// <exception cref="VTPackageInfoException">パッケージが無い、または2件以上ある</exception>
        public static VTPackageInfo createPackageInfo()
        {
            using (VTLogManager.getMethodLogger(_log))
            {
                string[] files = Directory.GetFiles(Application.StartupPath, "*.pkg", SearchOption.TopDirectoryOnly);
                if (files.Length == 0)
                {
                    throw new VTPackageInfoException(VTPackageErrorType.EncryptoPackageNotFound, "Encrypto package not found.");
                }
                if (files.Length > 1)
                {
                    throw new VTPackageInfoException(VTPackageErrorType.EncryptopackageCountOver, "Encrypto package count over.");
                }
                _log.debug("package:" + files[0]);
                return new VTEncryptoPackageInfo(files[0]);
            }
        }
    }
}
