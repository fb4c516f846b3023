/*
 * Holds the identifying data of one device seen on a port: port name, product ID, vendor ID and
 * GUID, all fixed at construction and read-only afterwards. It also carries a camera flag that
 * callers may set at any time.
 */
using Jp.Co.Sony.VersionupTool.LogUtility;
using System;

namespace Jp.Co.Sony.VersionupTool.DeviceUtility
{
    /// <summary>
    /// デバイス情報
    /// </summary>
    public class VTDeviceInfo
    {
        private string _portName;
        private string _productId;
        private string _venderId;
        /// <summary>
        /// Guid is a value type, so a device built with the port-only constructor keeps Guid.Empty
        /// here.
        /// </summary>
        private Guid _guid;
        //カメラかどうかの判定フラグ
        private bool _isCamera = false;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="port">ポート名称</param>
        /// <param name="pid">プロダクトID</param>
        /// <param name="vid">ベンダーID</param>
        /// <param name="guid">デバイスのGUID</param>
        public VTDeviceInfo(string port, string pid, string vid, Guid guid)
        {
            _portName = port;
            _productId = pid;
            _venderId = vid;
            _guid = guid;
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="port"></param>
        public VTDeviceInfo(string port)
        {
            // Only the port name is set here, so productId and venderId return null and guid
            // returns Guid.Empty.
            _portName = port;
        }

        /// <summary>
        /// Camera判定値
        /// </summary>
        public bool isCamera
        {
            // isCamera is the only value that can change after construction, and it starts as
            // false.
            get { return _isCamera; }
            set { _isCamera = value; }
        }

        /// <summary>
        /// ポート名称
        /// </summary>
        public string portName
        {
            get
            {
                return _portName;
            }
        }

        /// <summary>
        /// プロダクトID
        /// </summary>
        public string productId
        {
            get
            {
                return _productId;
            }
        }

        /// <summary>
        /// ベンダーID
        /// </summary>
        public string venderId
        {
            get
            {
                return _venderId;
            }
        }

        /// <summary>
        /// デバイスのGUID
        /// </summary>
        public Guid guid
        {
            get
            {
                return _guid;
            }
        }
    }
}
