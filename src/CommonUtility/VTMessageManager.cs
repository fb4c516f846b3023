/*
 * Loads every language's message table from an XML string resource, selects one table by locale ID
 * and serves text for the three message-ID enums and plain int IDs. initialize must run before any
 * getMessage call, because it builds _allMessage and sets _messageMap through selectLanguage. All
 * of this state is static and shared across the application. A locale with no table of its own
 * falls back to the 1033 table, and an ID missing from the table yields an empty string rather
 * than an exception. License text is read from a separate resource for each locale instead of from
 * the XML.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Jp.Co.Sony.VersionupTool.LogUtility;
using System.Xml;
using Jp.Co.Sony.VersionupTool.Properties;


namespace Jp.Co.Sony.VersionupTool.CommonUtility
{
    public class VTMessageManager
    {
        #region プライベート定数変数

        private static IVTLogger _log = VTLogManager.getLogger(typeof(VTMessageManager));

        /// <summary>
        /// Maps each locale ID to its message table, for every language element read from the XML
        /// resource.
        /// </summary>
        private static IDictionary<int, IDictionary<int, string>> _allMessage;
        /// <summary>
        /// Table for the selected language; every lookup in getMessage(int) reads only this map.
        /// </summary>
        private static IDictionary<int, string> _messageMap;
        /// <summary>
        /// Holds the requested locale ID even when the table falls back, so licenseAgreement still
        /// looks for that locale's own resource.
        /// </summary>
        private static int _lcid = 0;
        
        #endregion

        #region プライベートメソッド

        /// <summary>
        /// 対応言語選択
        /// </summary>
        /// <param name="lcid">OS言語ID</param>
        private static void selectLanguage(int lcid)
        {
            using (VTLogManager.getMethodLogger(_log))
            {
                // Stored before the lookup, so it keeps the requested ID whether or not a table
                // exists for it.
                _lcid = lcid;

                try
                {
                    _messageMap = _allMessage[lcid];

                }
                catch (Exception e)
                {
                    _log.fatal("not support locale.", e);
                    // A locale with no loaded table, for example 2052 when only 1033 and one other
                    // are present, throws KeyNotFoundException and ends up here; if 1033 is also
                    // absent, this lookup throws out of initialize.
                    _messageMap = _allMessage[1033];	// アンエクセプション発生時に処理を継続させるため
                }
            }
        }

        #endregion

        #region パブリックメソッド

        /// <summary>
        /// 初期処理
        /// </summary>
        /// <param name="lcid">OS言語ID</param>
        public static void initialize(int lcid)
        {
            using (VTLogManager.getMethodLogger(_log))
            {
                // Rebuilt on every call, so calling initialize again discards the earlier tables.
                _allMessage = new Dictionary<int, IDictionary<int, string>>();

                string resourceString = Resources.message;
                XmlDocument document = new XmlDocument();
                // The resource must be well-formed XML; otherwise LoadXml throws and initialize
                // stops before any table is selected.
                document.LoadXml(resourceString);

                XmlElement root = document.DocumentElement;

                // 対応言語毎のメッセージ表を作成
                XmlNodeList languageList = root.SelectNodes("/messagelist/language");
                foreach (XmlNode language in languageList)
                {
                    // Each language element needs an integer value attribute, which becomes the
                    // table's locale ID.
                    int languageID = Convert.ToInt32(language.Attributes["value"].Value);

                    // メッセージ表を作成
                    XmlNodeList messages = language.ChildNodes;
                    IDictionary<int, string> messageMap = new Dictionary<int, string>();
                    foreach (XmlNode message in messages)
                    {
                        // Every child of a language element is read as a message and needs an
                        // integer key attribute; its inner text becomes the message.
                        int id = Convert.ToInt32(message.Attributes["key"].Value);
                        try
                        {
                            // When a key repeats, the first text is kept and later ones are
                            // skipped.
                            if (!messageMap.ContainsKey(id))
                            {
                                messageMap.Add(id, message.InnerText);
                            }
                        }
                        catch (ArgumentException e)
                        {
                            _log.info("Repetition message.", e);	// ログレベルは暫定
                        }
                    }

                    try
                    {
                        // A second language element with the same value throws ArgumentException
                        // here; it is logged and the first table is kept.
                        _allMessage.Add(languageID, messageMap);
                    }
                    catch (ArgumentException e)
                    {
                        _log.info("Repetition message table.", e);	// ログレベルは暫定
                    }
                }

                // Runs only after every table is built, because the fallback needs the 1033 table
                // to be present.
                selectLanguage(lcid);
            }
        }

        /// <summary>
        /// 画面文字列取得
        /// </summary>
        /// <param name="id">配置場所のIDを設定</param>
        /// <returns>メッセージ文字列</returns>
        public static string getMessage(VTGUIMessage id)
        {
            using (VTLogManager.getMethodLogger(_log))
            {
                return getMessage((int)id);
            }
        }

        /// <summary>
        /// メイン工程メッセージ取得
        /// </summary>
        /// <param name="id">メッセージ種類ID</param>
        /// <returns>メッセージ文字列</returns>
        public static string getMessage(VTMainScenarioMessage id)
        {
            using (VTLogManager.getMethodLogger(_log))
            {
                return getMessage((int)id);
            }
        }

        /// <summary>
        /// 準備シナリオメッセージ取得
        /// </summary>
        /// <param name="id">メッセージ種類ID</param>
        /// <returns>メッセージ文字列</returns>
        public static string getMessage(VTPreparationScenarioMessage id)
        {
            using (VTLogManager.getMethodLogger(_log))
            {
                // License text is not in the XML table; it comes from the per-locale resource
                // through licenseAgreement.
                if (id == VTPreparationScenarioMessage.LicenseAgreementText)
                {
                    return licenseAgreement;

                }
                else
                {
                    return getMessage((int)id);
                }
            }
        }

        /// <summary>
        /// メッセージ取得
        /// </summary>
        /// <param name="id">メッセージID</param>
        /// <returns>メッセージ文字列</returns>
        public static string getMessage(int id)
        {
            using (VTLogManager.getMethodLogger(_log))
            {
                try
                {
                    _log.debug("Get message id:" + id.ToString());
                    // Before initialize has run the map is still null, and the general catch below
                    // turns that failure into an empty string.
                    return _messageMap[id];
                }
                catch (ArgumentNullException e)
                {
                    _log.fatal("Argument null.", e);
                }
                catch (KeyNotFoundException e)
                {
                    _log.fatal("Key Not Found.", e);
                }
                catch (Exception e)
                {
                    _log.fatal("Other Exception.", e);
                }

                // Callers get an empty string for any failed lookup, such as an ID absent from the
                // XML, and must cope with blank text.
                return "";
            }
        }

        /// <summary>
        /// 使用許諾書取得プロパティ
        /// </summary>
        public static string licenseAgreement
        {
            get
            {
                using (VTLogManager.getMethodLogger(_log))
                {
                    try
                    {
                        // Resource names follow the pattern LCID_ plus the locale ID, so an _lcid
                        // of 1041 looks up "LCID_1041".
                        string fildName = string.Format("LCID_{0}", _lcid);
                        string licenseAgreementValue =
                          Resources.ResourceManager.GetString(fildName, Resources.Culture);

                        // A missing resource (null) or an empty one falls through to the 1033 text
                        // below.
                        if ((licenseAgreementValue != null) && (licenseAgreementValue != ""))
                        {
                            return licenseAgreementValue;
                        }
                    }
                    catch (Exception e)
                    {
                        _log.fatal("locale ID error.", e);
                    }

                    // Reached for any missing, empty or failed per-locale lookup; 1033 is the
                    // English (United States) locale ID.
                    return Resources.LCID_1033;
                }
            }
        }
        #endregion
    }
}
