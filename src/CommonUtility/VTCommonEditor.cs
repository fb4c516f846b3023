/*
 * Keeps the tool's process-wide settings in one shared instance and exposes them only through
 * static read-only properties. initialize fills the settings from a '&'-separated text file named
 * vtlog.bin, which is looked up relative to the current working directory. It must therefore run
 * before the properties are read; until then the flags are false and the strings are empty. The
 * same class also offers a small helper that cuts a lowercased piece of text out between two
 * markers.
 */
using System;
using System.IO;
using Jp.Co.Sony.VersionupTool.LogUtility;

namespace Jp.Co.Sony.VersionupTool.CommonUtility
{
    /// <summary>
    /// TOOLに必要な設定を保持　外部から編集不可
    /// </summary>
    class VTCommonEditor
    {
        private static IVTLogger log = VTLogManager.getLogger(typeof(VTCommonEditor));

        //シングルトンパターン
        private static VTCommonEditor _common = new VTCommonEditor();
        /// <summary>
        /// Returns the instance made by the static initializer; the null check only builds a new
        /// one if that field has been cleared.
        /// </summary>
        private static VTCommonEditor instance
        {
            get
            {
                if (_common == null)
                {
                    _common = new VTCommonEditor();
                }
                return _common;
            }
        }
        private VTCommonEditor()
        {

        }

        /// <summary>
        /// Filled only by a customdriver line in vtlog.bin; it stays empty otherwise.
        /// </summary>
        string _driverName = string.Empty;

        //ログの環境読み込みがあるかどうか　true=読み込みあり
        bool _isLogEnabled;

        public static bool isLogEnabled
        {
            get
            {
                return instance._isLogEnabled;
            }
        }

        /// <summary>
        /// Set true only when a customport line is read, and in the same step as _productId and
        /// _venderId.
        /// </summary>
        bool _isCustomPort;
        bool _isCustomDriver;
        string _productId = string.Empty;
        string _venderId = string.Empty;

        public static bool isCustomDriver
        {
            get
            {
                return instance._isCustomDriver;
            }
        }

        public static bool isCustomPort
        {
            get
            {
                return instance._isCustomPort;
            }
        }
        public static string productId
        {
            get
            {
                return instance._productId;
            }
        }
        public static string venderId
        {
            get
            {
                return instance._venderId;
            }
        }

        public static string driverName
        {
            get
            {
                return instance._driverName;
            }
        }

        /// <summary>
        /// 初期化
        /// </summary>
        public static void initialize()
        {
            //ログ読み込み
            if (File.Exists("vtlog.bin"))
            {
                // Each line is read as key&value[&value]. Keys other than logenable, customport
                // and customdriver are skipped, and a later line with the same key overwrites
                // earlier values. A keyed line with fewer fields than its branch reads throws
                // IndexOutOfRangeException. bool.Parse throws on anything but true or false in any
                // letter case. Neither exception is caught here.
                using (StreamReader sr = new StreamReader(new FileStream("vtlog.bin", FileMode.Open, FileAccess.Read)))
                {
                    while (!sr.EndOfStream)
                    {
                        string str = sr.ReadLine();
                        string[] ss = str.Split('&');
                        if (ss[0] == "logenable")
                        {
                            instance._isLogEnabled = bool.Parse(ss[1]);
                        }
                        else if (ss[0] == "customport")
                        {
                            // Field order is product then vendor, so "customport&1234&5678" gives
                            // productId "1234" and venderId "5678".
                            instance._isCustomPort = true;
                            instance._productId = ss[1];
                            instance._venderId = ss[2];
                        }
                        else if (ss[0] == "customdriver")
                        {
                            instance._isCustomDriver = true;
                            instance._driverName = ss[1];
                        }
                   }
                }
            }
        }

        /// <summary>
        /// 文字列を切り出して返す
        /// </summary>
        /// <param name="str">切り取る対象</param>
        /// <param name="start">切り出す開始位置</param>
        /// <param name="end">切り出す終了位置</param>
        /// <returns>要求文字列 "" は作成不能</returns>
        public static string subString(string str, string start, string end)
        {
            // Only str is lowercased, so start and end are matched as given and the result is
            // lowercased. The result keeps start and drops end: str "Ver[A1]x" with start "[" and
            // end "]" gives "[a1". "" comes back when start is missing or end is not found after
            // start's position.
            using (VTLogManager.getMethodLogger(log))
            {
                str = str.ToLower();
                int s = str.IndexOf(start);
                if (0 <= s)
                {
                    // The search for end begins at s, so an end marker that sits before start is
                    // ignored.
                    int e = str.IndexOf(end, s);
                    if (0 <= s && 0 < e && s < e)
                    {
                        return str.Substring(s, e - s);
                    }
                }
                return "";
            }
        }
    }
}
