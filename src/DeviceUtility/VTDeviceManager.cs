/*
 * Detects a USB serial device and installs its driver. One instance, created by initialize and
 * released by disposeManager, registers a window for device-interface notifications and keeps the
 * unmanaged filter buffer. checkTergetDevice uses that instance to match WM_DEVICECHANGE messages
 * by class GUID. Separate static paths find matching devices, either through SetupAPI device paths
 * or through WMI queries, depending on VTCommonEditor.isCustomPort. Three DIFx wrappers run
 * against the single USBSER_*.inf in the startup folder and map the native return codes onto
 * InstallResult.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Management;
using System.Collections.Generic;
using System.Windows.Forms;
using Jp.Co.Sony.VersionupTool.CommonUtility;
using Jp.Co.Sony.VersionupTool.LogUtility;

namespace Jp.Co.Sony.VersionupTool.DeviceUtility
{
  /// <summary>
  /// 通信デバイスの管理クラス
  /// </summary>
  public class VTDeviceManager
  {
    #region 変数定義

    /// <summary>
    /// デバイスインタフェースのブロードキャスト通知設定用
    /// </summary>
    private const uint DBT_DEVTYP_DEVICEINTERFACE = 0x00000005;

    /// <summary>
    /// デバイス通知の設定用
    /// </summary>
    private const uint DEVICE_NOTIFY_WINDOW_HANDLE = 0x00000000;

    #region Driver Package API
    /// <summary>
    /// Bit flags passed to the DIFx DriverPackage functions and combined with bitwise OR. For
    /// example, FORCE | LEGACY_MODE gives 0x4 | 0x10 = 0x14, and SILENT | LEGACY_MODE gives 0x12.
    /// </summary>
    private const int DRIVER_PACKAGE_REPAIR = 0x00000001;
    private const int DRIVER_PACKAGE_SILENT = 0x00000002;
    private const int DRIVER_PACKAGE_FORCE = 0x00000004;
    private const int DRIVER_PACKAGE_ONLY_IF_DEVICE_PRESENT = 0x00000008;
    private const int DRIVER_PACKAGE_LEGACY_MODE = 0x00000010;
    private const int DRIVER_PACKAGE_DELETE_FILES = 0x00000020;
    #endregion

    #region Win32 Error Code
    /// <summary>
    /// Return codes that the DIFx wrappers switch on. Codes above int.MaxValue are stored as their
    /// two's-complement int, which is why some constants are negative. This lets them appear
    /// directly as case labels against the int that the native functions return.
    /// </summary>
    private const int     NO_ERROR                  = 0;
    private const int ERROR_CANNOT_MAKE = 0x52;
    private const int ERROR_FILE_NOT_FOUND = 0x2;
    private const int ERROR_INVALID_FUNCTION = 0x1;
    private const int ERROR_ALREADY_EXISTS = 0xB7;
    private const int TRUST_E_NOSIGNATURE = -2146762496;
    private const int ERROR_NO_MORE_ITEMS = 0x00000103;
    private const int ERROR_NO_SUCH_DEVINST = -536870389;// 0xe000020b 
    private const int ERROR_e000022f = -536870353;// 0xe000022f 
    private const int CERT_E_EXPIRED = 0x63;
    private const int ERROR_ACCESS_DENIED = 0x5;
    private const int NO_AUTHENTICODE_CATALOG = -536870337;
    #endregion

    /// <summary>
    /// 管理クラスのオブジェクト
    /// </summary>
    private static VTDeviceManager _manager;

    /// <summary>
    /// ログのインスタンス
    /// </summary>
    private static IVTLogger log = VTLogManager.getLogger(typeof(VTDeviceManager));

    /// <summary>
    /// ウィンドウのハンドル
    /// </summary>
    private IntPtr _windowHandle;

    /// <summary>
    /// デバイス通知用バッファ
    /// </summary>
    private IntPtr _deviceBroadcastBuffer;

    /// <summary>
    /// デバイス通知のハンドル
    /// </summary>
    private IntPtr _deviceNotificationHandle;

    /// <summary>
    /// 初期化状態格納用
    /// </summary>
    private bool _isInit;

    #endregion

    /// <summary>
    /// コンストラクタ
    /// </summary>
    /// <param name="wHndl">ウィンドウのハンドル</param>
    private VTDeviceManager(IntPtr wHndl)
    {
      // The logger object is disposed when this block ends, whether the constructor finishes
      // normally or takes the failure branch.
      using (VTLogManager.getMethodLogger(log))
      {
      int size;

      //ウィンドウハンドラを取得
      _windowHandle = wHndl;

      //デバイス通知に格納する構造体のサイズを取得
      size = Marshal.SizeOf(this._deviceInterface);

      //構造体のデバイスインタフェース格納
      this._deviceInterface.dbcc_size = (uint)size;
      //構造体にデバイスを通知する変数をセット
      this._deviceInterface.dbcc_devidetype = VTDeviceManager.DBT_DEVTYP_DEVICEINTERFACE;
      // The filter is built in managed memory first and then copied into an HGLOBAL buffer,
      // because RegisterDeviceNotification takes a raw pointer to the filter.
      this._deviceInterface.dbcc_reserved = 0;
      //構造体にデバイス情報を格納
      this._deviceInterface.dbcc_classguid = new Guid("{a5dcbf10-6530-11d2-901f-00c04fb951ed}");

      //構造体のサイズを確保
      this._deviceBroadcastBuffer = Marshal.AllocHGlobal(size);
      //確保したバッファに構造体をコピー
      Marshal.StructureToPtr(this._deviceInterface, this._deviceBroadcastBuffer, true);

      //デバイス通知を登録
      this._deviceNotificationHandle = RegisterDeviceNotification(
                                                 this._windowHandle,
                                                 this._deviceBroadcastBuffer,
                                                 VTDeviceManager.DEVICE_NOTIFY_WINDOW_HANDLE);
      // A zero handle means registration failed. _isInit then stays false, so checkTergetDevice
      // returns false for every message instead of comparing GUIDs. The buffer is still kept and
      // is freed later by dispose.
      if(this._deviceNotificationHandle == IntPtr.Zero)
      {
        this._isInit = false;
        //エラーコード取得
        int err = Marshal.GetLastWin32Error();
        // The Win32 error is written as hex with no "0x" prefix. For example, error 5 is logged as
        // "5".
        log.fatal("RegisterDeviceNotification error: " + String.Format("{0:X}", err));
      }
      else
        this._isInit = true;
      }
    }

    /// <summary>
    /// SetLastError=true is what makes Marshal.GetLastWin32Error in the constructor report this
    /// call's failure rather than some earlier one.
    /// </summary>
    [DllImport( "user32.dll", CharSet=CharSet.Auto, SetLastError=true )]
    static extern IntPtr RegisterDeviceNotification([Out] IntPtr hRecipient,
                                                    IntPtr NotificationFilter,
                                                    uint Flags);

    /// <summary>
    /// Releases the handle returned by RegisterDeviceNotification. The return value is ignored by
    /// dispose.
    /// </summary>
    [DllImport( "user32.dll" )]
    static extern bool UnregisterDeviceNotification( IntPtr Handle );

    /// <summary>
    /// デバイスインタフェースデータの構造体
    /// </summary>
    private struct DeviceInterfaceDataStruct
    {
      /// <summary>
      /// Managed mirror of SetupAPI's device interface data record, with fields in the native
      /// order. cbSize must hold Marshal.SizeOf of this struct before each enumeration call, or the
      /// API rejects it.
      /// </summary>
      public int cbSize;
      public Guid InterfaceClassGuid;
      public int Flags;
      public IntPtr Reserved;
    }

    /// <summary>
    /// Returns false once MemberIndex is past the last interface in the set. getDevicePathList uses
    /// that as its only loop exit.
    /// </summary>
    [DllImport( "setupapi.dll" )]
    private static extern bool SetupDiEnumDeviceInterfaces( IntPtr DeviceInfoSet,
                                                            IntPtr DeviceInfoData,
                                                            ref Guid InterfaceClassGuid,
                                                            int MemberIndex,
                                                            ref DeviceInterfaceDataStruct DeviceInterfaceData );
    /// <summary>
    /// CharSet.Unicode makes the marshaller bind the wide-character entry point. The returned path
    /// is therefore UTF-16, which matches how getDevicePath reads it.
    /// </summary>
    [DllImport( "setupapi.dll", CharSet=CharSet.Unicode )]
    private static extern bool SetupDiGetDeviceInterfaceDetail( IntPtr DeviceInfoSet,
                                                                ref DeviceInterfaceDataStruct DeviceInterfaceData,
                                                                IntPtr DeviceInterfaceDetailData,
                                                                int DeviceInterfaceBufferSize,
                                                                ref int RequiredSize,
                                                                IntPtr DeviceInfoData );
    /// <summary>
    /// Returns a device information set handle that must later be passed to
    /// SetupDiDestroyDeviceInfoList.
    /// </summary>
    [DllImport( "setupapi.dll" )]
    private static extern IntPtr SetupDiGetClassDevs(ref Guid ClassGuid, 
                                                     IntPtr Enumerator,
                                                     IntPtr hWndParent,
                                                     Digcf Flags );

    /// <summary>
    /// Frees the set obtained from SetupDiGetClassDevs. getDevicePathList calls it after
    /// enumeration ends.
    /// </summary>
    [DllImport( "setupapi.dll" )]
    private static extern bool SetupDiDestroyDeviceInfoList( IntPtr DeviceInfoSet );

    /// <summary>
    /// Flags for SetupDiGetClassDevs. setupDiGetClassDevs combines PRESENT and DEVICEINTERFACE, so
    /// the set holds only currently present devices that expose the given interface class.
    /// </summary>
    private enum Digcf
    {
      PRESENT = 0x00000002,
      ALLCLASSES = 0x00000004,
      PROFILE = 0x00000008,
      DEVICEINTERFACE = 0x00000010,
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    private struct INSTALLERINFO
    {
      [MarshalAs(UnmanagedType.LPTStr)]
      public string pApplicationId;
      [MarshalAs(UnmanagedType.LPTStr)]
      public string pDisplayName;
      [MarshalAs(UnmanagedType.LPTStr)]
      public string pProductName;
      [MarshalAs(UnmanagedType.LPTStr)]
      public string pMfgName;
    }

    // Win32 32-bit applications must use the 32-bit DLL.
    [DllImport( "x86\\DIFxAPI.dll", EntryPoint = "DriverPackagePreinstall", SetLastError=true, CharSet=CharSet.Auto)]
    static extern int DriverPackagePreinstall_32([MarshalAs(UnmanagedType.LPTStr)] string DriverPackageInfPath, int Flags);
    /// <summary>
    /// P/Invoke resolves the DLL at the first call, not at type load. A missing or
    /// wrong-architecture DIFxAPI.dll therefore shows up as an exception from the call, which the
    /// wrappers catch or let propagate.
    /// </summary>
    [DllImport( "x86\\DIFxAPI.dll", EntryPoint = "DriverPackageInstall", SetLastError = true, CharSet = CharSet.Auto)]
    static extern int DriverPackageInstall_32([MarshalAs(UnmanagedType.LPTStr)] string DriverPackageInfPath, int Flags, IntPtr pInstallerInfo, out bool pNeedReboot);

    // Win64 Itanimum applications must use the Itanimum DLL.
    [DllImport( "ia64\\DIFxAPI.dll", EntryPoint = "DriverPackagePreinstall", SetLastError = true, CharSet = CharSet.Auto)]
    static extern int DriverPackagePreinstall_64_ia([MarshalAs(UnmanagedType.LPTStr)] string DriverPackageInfPath, int Flags);
    /// <summary>
    /// The ia64 entry points are reached only as the fallback in the 64-bit branch, after the amd64
    /// call has thrown.
    /// </summary>
    [DllImport( "ia64\\DIFxAPI.dll", EntryPoint = "DriverPackageInstall", SetLastError = true, CharSet = CharSet.Auto)]
    static extern int DriverPackageInstall_64_ia([MarshalAs(UnmanagedType.LPTStr)] string DriverPackageInfPath, int Flags, IntPtr pInstallerInfo, out bool pNeedReboot);
    
    // Win64 x86-64 (EM64T) (aka AMD64) applications must use the AMD64 DLL.
    [DllImport( "amd64\\DIFxAPI.dll", EntryPoint = "DriverPackagePreinstall", SetLastError = true, CharSet = CharSet.Auto)]
    static extern int DriverPackagePreinstall_64([MarshalAs(UnmanagedType.LPTStr)] string DriverPackageInfPath, int Flags);
    /// <summary>
    /// Tried first whenever IntPtr.Size is 8. Only when this call throws does the wrapper fall back
    /// to the ia64 DLL.
    /// </summary>
    [DllImport( "amd64\\DIFxAPI.dll", EntryPoint = "DriverPackageInstall", SetLastError = true, CharSet = CharSet.Auto)]
    static extern int DriverPackageInstall_64([MarshalAs(UnmanagedType.LPTStr)] string DriverPackageInfPath, int Flags, IntPtr pInstallerInfo, out bool pNeedReboot);

    /// <summary>
    /// 起動ディレクトリに格納されているinfファイルを検索します
    /// </summary>
    /// <returns>1の場合、infが正常。</returns>
    private static int driverExistence(out string fileName)
    {
      // Counts matching INF files instead of only finding one, so that callers can tell "none" (0)
      // from "ambiguous" (more than 1).
      using (VTLogManager.getMethodLogger(log))
      {
      fileName = null;
      // The search covers only the top level of the startup folder. The pattern requires the
      // "USBSER_" prefix and the .inf extension.
      string[] dirs = Directory.GetFiles(Application.StartupPath,"USBSER_*.inf",SearchOption.TopDirectoryOnly);
      // fileName is set only when exactly one file matches. For 0 or 2+ matches it stays null, and
      // callers must not use it.
      if(dirs.Length == 1)
        fileName = dirs[0];
      return dirs.Length;
      }
    }

    #region プロパティ

    /// <summary>
    /// Layout follows the native device-interface broadcast header in field order. dbcc_name marks
    /// only the first character of the variable-length device name, so Marshal.SizeOf gives the
    /// fixed header size used for dbcc_size.
    /// </summary>
    protected internal struct DEV_BROADCAST_DEVICEINTERFACE 
    { 
      public uint dbcc_size; 
      public uint dbcc_devidetype; 
      public uint dbcc_reserved; 
      public Guid dbcc_classguid; 
      public short dbcc_name; 
    }

    /// <summary>
    /// デバイスインタフェースの構造体オブジェクト保管用
    /// </summary>
    DEV_BROADCAST_DEVICEINTERFACE _deviceInterface;

    #endregion

    #region メソッド

    /// <summary>
    /// 対象の通信デバイスか判断する
    /// </summary>
    /// <param name="lParam">WM_DEVICECHANGEにて取得したlParam</param>
    /// <returns>対象の場合、真。</returns>
    protected bool checkDevice(IntPtr lParam)
    {
      // Only the class GUID in the message is compared against the GUID registered in the
      // constructor. The device name and type fields are read but not checked.
      using (VTLogManager.getMethodLogger(log))
      {
      //構造体にキャストしなおす
      DEV_BROADCAST_DEVICEINTERFACE info;
      // lParam must point to a broadcast record at least as large as this struct, because
      // PtrToStructure copies the full struct size from that address.
      info = (DEV_BROADCAST_DEVICEINTERFACE)Marshal.PtrToStructure(lParam, typeof(DEV_BROADCAST_DEVICEINTERFACE));

      log.debug("connect device GUID:" + this._deviceInterface.dbcc_classguid.ToString());
      log.debug("check   device GUID:" + info.dbcc_classguid.ToString());

      // Returns true only when both GUIDs are equal. A message for any other interface class
      // returns false.
      return (this._deviceInterface.dbcc_classguid == info.dbcc_classguid  );
      }
    }

    /// <summary>
    /// マネージャの削除処理
    /// </summary>
    private void dispose()
    {
      // Unregisters first and frees the filter buffer afterwards, in that order, so the buffer is
      // not released while the registration that was built from it still exists.
      using (VTLogManager.getMethodLogger(log))
      {
      UnregisterDeviceNotification( _deviceNotificationHandle );
      Marshal.FreeHGlobal(this._deviceBroadcastBuffer);
      }
    }
    
    /// <summary>
    /// デバイス情報セットのハンドルを取得する
    /// </summary>
    /// <param name="guid">デバイスのクラスGUID</param>
    /// <returns>デバイス情報セットのハンドル</returns>
    private static IntPtr setupDiGetClassDevs(Guid guid)
    {
    // PRESENT | DEVICEINTERFACE = 0x2 | 0x10 = 0x12. With no enumerator and no parent window, this
    // selects all present devices that expose the interface class.
    Digcf USB_DEFAULT = Digcf.PRESENT | Digcf.DEVICEINTERFACE;

    return SetupDiGetClassDevs(ref guid, IntPtr.Zero, IntPtr.Zero, USB_DEFAULT);
    }

    /// <summary>
    /// デバイスのパスを取得する
    /// </summary>
    /// <param name="handle">デバイス情報セットのハンドル</param>
    /// <param name="deviceInterfaceData">デバイスインタフェースデータ格納オブジェクト</param>
    /// <returns>デバイスのパス</returns>
    private static string getDevicePath(IntPtr handle, ref DeviceInterfaceDataStruct deviceInterfaceData )
    {
      //デバイスのパスをクリア
      string devicePath = "";
      // -1 is a sentinel. If the sizing call does not write a required size, bufferSize stays at
      // or below zero and the method throws at the end instead of allocating.
      int bufferSize = -1;

      // 関数の呼出しはBufferSizeを取得するためだけ
      bool ok = SetupDiGetDeviceInterfaceDetail( handle, ref deviceInterfaceData, 
                                                 IntPtr.Zero,
                                                 0, ref bufferSize, IntPtr.Zero );

      // The first call is made with a null buffer purely to learn the required byte count. Its own
      // return value is not used to decide anything.
      if(bufferSize > 0)
      {
        // cbSize of the detail record must be the size of its fixed header, not of the whole
        // buffer.
        int structSize;
        IntPtr buffer;

        /* 構造体の先頭のみのサイズ */
        structSize = IntPtr.Size == 4 ? 4 + Marshal.SystemDefaultCharSize : 8;

        /* 構造体のサイズ分のバッファ確保 */
        buffer = Marshal.AllocHGlobal(bufferSize);
        /* 構造体のサイズの格納（先頭のみ有効w */
        Marshal.WriteInt32(buffer, structSize);

        /* 受領データサイズを一時格納先として使用 */
        int tmpSize = Marshal.ReadInt32(buffer, 0);

        /* バッファのサイズを保持 */
        int nBytes = bufferSize;

        // The second call fills the buffer. It passes nBytes, the size learned from the first
        // call, as the capacity.
        ok = SetupDiGetDeviceInterfaceDetail( handle, ref deviceInterfaceData,
                                              buffer,
                                              nBytes, ref bufferSize, IntPtr.Zero );
        // On failure, devicePath stays "" and that empty string is returned. The buffer is freed
        // either way.
        if (ok)
        {
          // デバイスパスへのポインタを取得.
          IntPtr pDevicePathName = new IntPtr(buffer.ToInt64() + 4);

          // デバイスパスを文字列へ変換.
          devicePath = Marshal.PtrToStringAuto(pDevicePathName);
        }
        /* バッファの解放 */
        Marshal.FreeHGlobal(buffer);
 
        // The buffer was freed just before this line, so only the managed copy of the path
        // survives the method.
        return devicePath;
      }

      // Reached only when the sizing call reported no positive size. The exception propagates
      // through getDevicePathList to its callers.
      throw new System.Exception();
    }

    /// <summary>
    /// デバイスパスリストの取得を行う
    /// </summary>
    /// <param name="guid">デバイスのクラスGUID</param>
    /// <returns>デバイスパスのリスト</returns>
    private static List<string> getDevicePathList(Guid guid)
    {
      // Enumerates interfaces by increasing index within one device information set. Each index
      // yields one device path, in the order SetupAPI reports them.
      using (VTLogManager.getMethodLogger(log))
      {
      //リストに格納するパス
      List<string> list = new List<string>();

      //デバイスのハンドルを取得
      IntPtr handle = setupDiGetClassDevs(guid);

      //リスト化をする
      for(int i = 0; ; i++ )
      {
        //デバイスインタフェースデータ
        DeviceInterfaceDataStruct deviceInterfaceData = new DeviceInterfaceDataStruct();

        //構造体のサイズを格納
        deviceInterfaceData.cbSize = Marshal.SizeOf(deviceInterfaceData);

        //リストが終わっていれば抜ける
        if(!SetupDiEnumDeviceInterfaces(handle, IntPtr.Zero, ref guid, i, ref deviceInterfaceData))
          break;

        //デバイスパスを取得
        string devicePath = getDevicePath( handle, ref deviceInterfaceData );

        //リストに追加
        log.debug("list add device name:" + devicePath);
        // Paths are added without checking for duplicates or empty strings. An interface whose
        // detail call failed contributes "".
        list.Add(devicePath);
      }
      //デバイスのハンドルを解放
      SetupDiDestroyDeviceInfoList(handle);
      // The set handle is destroyed only on the normal loop exit. An exception from getDevicePath
      // skips this call and propagates to the caller.
      log.debug("list count:" + list.Count.ToString());

      return list;
      }
    }

    /// <summary>
    /// 通信デバイスの情報を作成する
    /// </summary>
    /// <returns>作成した通信デバイスの情報</returns>
    private static VTDeviceInfo createCommDeviceInfo()
    {
      // Does not catch exceptions from enumeration, so a failure in getDevicePathList reaches the
      // caller of createDeviceInfo.
      using (VTLogManager.getMethodLogger(log))
      {
      //デバイスクラスGUID
      Guid guid = new Guid("{a5dcbf10-6530-11d2-901f-00c04fb951ed}");

      //デバイスネームの取得
      List<string> pathList = getDevicePathList(guid);
      // Returns on the first path whose IDs match, so with several matching devices only the
      // earliest enumerated one is described.
      foreach(string w in pathList)
      {
        log.debug("Get device path:" + w);

        string vid = VTCommonEditor.subString(w, "vid_", "&");
        string pid = VTCommonEditor.subString(w, "pid_", "#");

        // The extracted pieces are compared with lowercase strings that keep their "vid_"/"pid_"
        // prefixes. A path written in uppercase would not match.
        if ((pid == "pid_02e2") && (vid == "vid_054c"))
        {
          log.debug("create device name:" + w);

          // The info object carries the full device path, the two extracted IDs and the class
          // GUID. Null is returned below when nothing matches.
          return new VTDeviceInfo(w, pid, vid, guid);
        }
      }

      //対象のデバイスが見つからなかった
      return null;
      }
    }

    /// <summary>
    /// 通信デバイスの個数を取得する
    /// </summary>
    /// <returns>通信デバイスの個数</returns>
    private static int getCommDeviceCount()
    {
      // Applies the same vendor/product test as createCommDeviceInfo, but counts every match
      // instead of stopping at the first.
      using (VTLogManager.getMethodLogger(log))
      {
      //デバイスクラスGUID
      Guid guid = new Guid("{a5dcbf10-6530-11d2-901f-00c04fb951ed}");

      //一時的に個数を格納
      int num = 0;

      //try-catch処理
      try
      {        
        //デバイスネームの取得
        List<string> pathList = getDevicePathList(guid);
        // Every matching interface path adds one. Two matching devices give 2, and none gives 0.
        foreach(string w in pathList)
        {
          log.debug("Get device path:" + w);

          string vid = VTCommonEditor.subString(w, "vid_", "&");
          string pid = VTCommonEditor.subString(w, "pid_", "#");

          if ((pid == "pid_02e2") && (vid == "vid_054c"))
          {
            num++;
          }
        }
      }
      catch(System.Exception e)
      {
        log.fatal("Search device count Exception.", e);
        // -1 marks a failed search, which callers can tell apart from a valid count of 0 devices.
        num = -1;
      }

      //対象のデバイス個数を返して終了
      log.debug("return count:" + num.ToString());
      return num;
      }
    }

    /// <summary>
    /// ドライバーパッケージを事前インストールする
    /// </summary>
    /// <param name="DriverPackageInfPath">ドライバのINFパス</param>
    /// <param name="Flags">インストール参照オプション</param>
    /// <returns>関数の実行結果</returns>
    private static int DriverPackagePreinstall([MarshalAs(UnmanagedType.LPTStr)] string DriverPackageInfPath, int Flags)
    {
      using (VTLogManager.getMethodLogger(log))
      {
      // IntPtr.Size is 4 in a 32-bit process and 8 in a 64-bit process, and that size alone
      // selects which DIFxAPI.dll gets loaded.
      log.debug("Int Size:" + IntPtr.Size.ToString());

      // A 32-bit process always uses the x86 DLL, with no fallback if that call throws.
      if (IntPtr.Size == 4)
      {
        return DriverPackagePreinstall_32(DriverPackageInfPath, Flags);
      }
      else
      {
        // Any exception from the amd64 call is logged and swallowed, and the ia64 variant is tried
        // next. An exception from that second call propagates to the caller.
        try
        {
          return DriverPackagePreinstall_64(DriverPackageInfPath, Flags);
        }
        catch (System.Exception e)
        {
          log.fatal("amd64 DriverPackagePreinstall_64 execute exception.", e);
        }

        // Reached only after the amd64 attempt threw. Its result is returned unchanged.
        return DriverPackagePreinstall_64_ia(DriverPackageInfPath, Flags);
      }
      }
    }

    /// <summary>
    /// ドライバパッケージをインストールする
    /// </summary>
    /// <param name="DriverPackageInfPath">ドライバのINFパス</param>
    /// <param name="Flags">インストール参照オプション</param>
    /// <param name="pInstallerInfo">INFファイルのセクション文字列を保持する領域に割り当てられたメモリへのポインタを指定</param>
    /// <param name="pNeedReboot">再起動が必要であればTrue</param>
    /// <returns>関数の実行結果</returns>
    private static int DriverPackageInstall([MarshalAs(UnmanagedType.LPTStr)] string DriverPackageInfPath, int Flags, IntPtr pInstallerInfo, out bool pNeedReboot)
    {
      // Same architecture dispatch and amd64-then-ia64 fallback as DriverPackagePreinstall.
      // pNeedReboot comes from whichever native call finally returns.
      using (VTLogManager.getMethodLogger(log))
      {
      log.debug("Int Size:" + IntPtr.Size.ToString());

      // A 32-bit process goes straight to the x86 install entry point.
      if (IntPtr.Size == 4)
      {
        return DriverPackageInstall_32(DriverPackageInfPath, Flags, pInstallerInfo, out pNeedReboot);
      }
      else
      {
        // If the amd64 call throws, pNeedReboot is assigned again by the ia64 call below, so the
        // out parameter is always set when this method returns.
        try
        {
          return DriverPackageInstall_64(DriverPackageInfPath, Flags, pInstallerInfo, out pNeedReboot);
        }
        catch (System.Exception e)
        {
          log.fatal("amd64 DriverPackageInstall_64 execute exception.", e);
        }

        // An exception here is not caught locally. The public callers catch it and map it to an
        // error result.
        return DriverPackageInstall_64_ia(DriverPackageInfPath, Flags, pInstallerInfo, out pNeedReboot);
      }
      }
    }

    #endregion

    #region パブリック

    #region 職人

    #region 列挙

    /// <summary>
    /// ドライバの事前インストール結果を表す
    /// </summary>
    public enum InstallResult : int
    {
      /// <summary>
      /// 正常終了
      /// </summary>
      Success = 0,
      /// <summary>
      /// インストール成功
      /// </summary>
      InstallSuccess,
      /// <summary>
      /// インストール成功(該当デバイス無し)
      /// </summary>
      InstallSuccessOfNoMoreItem,
      /// <summary>
      /// ドライバがインストールされていない
      /// </summary>
      ConnectUSBDriverNotInstall,//not install
      /// <summary>
      /// ドライバが事前インストールされていない(故障)
      /// </summary>
      NextInstall,
      /// <summary>
      /// ドライバが存在しない(失敗)
      /// </summary>
      NextPreInstall,
      /// <summary>
      /// USBが未接続
      /// </summary>
      NonConnectionUSB,//only
      /// <summary>
      /// ドライバーファイルが未検出
      /// </summary>
      DriverNotFound,
      /// <summary>
      /// ドライバファイルが複合して存在している
      /// </summary>
      DriverMoreExistence,
      /// <summary>
      /// チェック時の確定していないエラー
      /// </summary>
      CheckOtherError,
      /// <summary>
      /// インストール時の確定していないエラー
      /// </summary>
      InstallOtherError,
      /// <summary>
      /// アクセスが拒否された
      /// </summary>
      AccessDenied,
      /// <summary>
      /// インストールを拒否された
      /// </summary>
      InstallationRefusal,
    };


    #endregion

    /// <summary>
    /// ドライバを事前インストールする
    /// </summary>
    /// <returns>ドライバの事前インストールの結果</returns>
    public static InstallResult preinstallDeviceDriver()
    {
      // Stages the driver package with FORCE | LEGACY_MODE (0x14). Most DIFx return codes are
      // treated as success.
      using (VTLogManager.getMethodLogger(log))
      {
      string fullpath;
      // ret is the INF count: 1 proceeds, 0 gives DriverNotFound, and 2 or more gives
      // DriverMoreExistence.
      int ret = driverExistence(out fullpath);
      if (ret == 1)
      {

        try
        {
          // The flags passed are 0x4 | 0x10 = 0x14.
          int done = DriverPackagePreinstall(fullpath, (DRIVER_PACKAGE_FORCE | DRIVER_PACKAGE_LEGACY_MODE));

          // Formatted as 8 hex digits, so negative codes appear in their unsigned form.
          log.debug(string.Format("DriverPackagePreinstall result:0x{0:x8}", done));

          // Only the signature, missing-file and access-denied codes produce failures. 0,
          // ERROR_ALREADY_EXISTS and every unlisted code return Success.
          switch (done)
          {
            case NO_AUTHENTICODE_CATALOG:
              return InstallResult.InstallationRefusal;
            case ERROR_FILE_NOT_FOUND:
              return InstallResult.DriverNotFound;
            case 0:
            case ERROR_ALREADY_EXISTS:
              return InstallResult.Success;
            case ERROR_ACCESS_DENIED:
              return InstallResult.AccessDenied;
            default:
              return InstallResult.Success;
          }
        }
        catch (System.Exception e)
        {
          log.fatal("preinstallDeviceDriver execute exception.", e);

          // Exceptions include the case where every DLL candidate for this architecture failed to
          // load or run.
          return InstallResult.CheckOtherError;
        }
      }
      return (ret == 0) ? InstallResult.DriverNotFound : InstallResult.DriverMoreExistence;
      }
    }

    /// <summary>
    /// ドライバのインストール検証を行う
    /// </summary>
    /// <returns>ドライバのインストール検証の結果</returns>
    public static InstallResult checkDeviceDriver()
    {
      // Runs a silent install, used as a probe whose return code tells the caller what to do next.
      using (VTLogManager.getMethodLogger(log))
      {
      string fullpath;
      bool pbNeedReboot;
      int ret = driverExistence(out fullpath);
      if (ret == 1)
      {

        try
        {
		  // SILENT | LEGACY_MODE = 0x02 | 0x10 = 0x12. No installer info is passed, and the reboot
		  // flag is received but not used.
		  int ret2 = DriverPackageInstall(fullpath, DRIVER_PACKAGE_SILENT|DRIVER_PACKAGE_LEGACY_MODE , IntPtr.Zero, out pbNeedReboot);
          log.debug(String.Format("DriverPackageInstall(Silent mode) result:0x{0:x8}", ret2));
             
          // Each known code maps to a distinct result. Unlisted codes are logged and reported as
          // CheckOtherError rather than success.
          switch (ret2)
          {
            case ERROR_NO_SUCH_DEVINST:
              return InstallResult.NonConnectionUSB;
            case NO_AUTHENTICODE_CATALOG:
              return InstallResult.NextPreInstall;
            case ERROR_e000022f:
              return InstallResult.NextInstall;
            case ERROR_ACCESS_DENIED:
              return InstallResult.AccessDenied;
            // NO_ERROR and ERROR_NO_MORE_ITEMS both count as an already-usable driver here.
            // installDeviceDriver, by contrast, distinguishes these two codes.
            case NO_ERROR:
            case ERROR_NO_MORE_ITEMS:
              return InstallResult.Success;
            default:
              log.debug("install check other return:" + ret2.ToString());

              return InstallResult.CheckOtherError;
          }
        }
        catch (System.Exception e)
        {
          log.fatal("checkDeviceDriver execute exception.", e);

          return InstallResult.CheckOtherError;
        }
      }
      return (ret == 0) ? InstallResult.DriverNotFound : InstallResult.DriverMoreExistence;
      }
    }

    /// <summary>
    /// ドライバをインストールする
    /// </summary>
    /// <returns>ドライバのインストール結果</returns>
    public static InstallResult installDeviceDriver()
    {
      // Performs the non-silent install with LEGACY_MODE (0x10) only, and maps the code to
      // install-specific results.
      using (VTLogManager.getMethodLogger(log))
      {
      string fullpath;
      bool pbNeedReboot;
      int ret = driverExistence(out fullpath);
      if (ret == 1)
      {

        try
        {
          // The reboot flag is received but not used in the result.
          int done = DriverPackageInstall(fullpath, DRIVER_PACKAGE_LEGACY_MODE, IntPtr.Zero, out pbNeedReboot);
          log.debug(String.Format("DriverPackageInstall result:0x{0:x8}", done));

          // Both ERROR_e000022f and NO_AUTHENTICODE_CATALOG map to InstallationRefusal.
          // checkDeviceDriver maps these same two codes to different results.
          switch (done)
          {
            case ERROR_NO_SUCH_DEVINST:
              return InstallResult.NonConnectionUSB;
            case ERROR_e000022f:
            case NO_AUTHENTICODE_CATALOG:
              return InstallResult.InstallationRefusal;
            case NO_ERROR:
              return InstallResult.InstallSuccess;
            case ERROR_ACCESS_DENIED:
              return InstallResult.AccessDenied;
            case ERROR_NO_MORE_ITEMS:
              return InstallResult.InstallSuccessOfNoMoreItem;
            default:
              log.debug("install other return:" + done.ToString());

              // Unlisted codes are written both to the log and to the console before
              // InstallOtherError is returned.
              System.Console.WriteLine("install other return:" + done.ToString());

              return InstallResult.InstallOtherError;
          }
        }
        catch (System.Exception e)
        {
          log.fatal("installDeviceDriver execute exception.", e);

          return InstallResult.InstallOtherError;
        }
      }
      // Reached only when the INF count is not exactly 1.
      return (ret == 0) ? InstallResult.DriverNotFound : InstallResult.DriverMoreExistence;
      }
    }

    #endregion

    #region 番頭（マネージャ）

    #region 大番頭

    /// <summary>
    /// マネージャの初期化を行う
    /// </summary>
    /// <param name="wHandle">ウィンドウのハンドル</param>
    public static void initialize(IntPtr wHandle)
    {
    // Creates the instance only on the first call. A later call, even with a different window
    // handle, keeps the existing registration.
    using (VTLogManager.getMethodLogger(log))
    {
      // Notifications go to the window whose handle is passed on this first call.
      if(VTDeviceManager._manager == null)
        VTDeviceManager._manager = new VTDeviceManager(wHandle);
    }
    }

    /// <summary>
    /// 対象の通信デバイスか判断する
    /// </summary>
    /// <param name="lParam">WM_DEVICECHANGEにて取得したlParam</param>
    /// <returns>対象の場合、真。</returns>
    public static bool checkTergetDevice(IntPtr lParam)
    {
    // Returns false both before initialize and when registration failed, so callers cannot tell a
    // non-matching device from an uninitialized manager.
    using (VTLogManager.getMethodLogger(log))
    {
      // The null and _isInit checks come before checkDevice, so an lParam is never read against a
      // filter that was not registered.
      if((VTDeviceManager._manager != null) && VTDeviceManager._manager._isInit)
        return VTDeviceManager._manager.checkDevice(lParam);
      
      return false;
    }
    }

    /// <summary>
    /// マネージャの削除処理
    /// </summary>
    public static void disposeManager()
    {
    // Safe to call before initialize, because a null manager makes this a no-op.
    using (VTLogManager.getMethodLogger(log))
    {
      if(VTDeviceManager._manager != null)
        VTDeviceManager._manager.dispose();
    }
    }

    /// <summary>
    /// 通信デバイスの情報を作成する
    /// </summary>
    /// <returns>作成した通信デバイスの情報</returns>
    public static VTDeviceInfo createDeviceInfo()
    {
    // In the default mode, SetupAPI paths are searched and null is returned when nothing matches.
    // In custom-port mode, WMI is queried and the resulting info holds only a COM port name.
    using (VTLogManager.getMethodLogger(log))
    {
      // When isCustomPort is false, the method returns before any WMI query runs.
      if (!VTCommonEditor.isCustomPort)
      {
        return createCommDeviceInfo();
      }

      //対象のデバイスのVIDとPID（連番）
      string venderId = "VID_054C";
      string productId = "PID_02E2";

      if (VTCommonEditor.isCustomPort)
      {
        venderId = VTCommonEditor.venderId;
        productId = VTCommonEditor.productId;
      }

      // Stays "" when no device matches, and that empty port name is still wrapped in a
      // VTDeviceInfo.
      string comPort = "";

      try
      {
        // VID, PID が一致する COM ポートを検索 
        using (ManagementObjectSearcher SPSearcher =
        new ManagementObjectSearcher(@"root\CIMV2", "SELECT * FROM Win32_PnPEntity WHERE NAME LIKE '%(COM%)%'"))
        {
          // Every matching entity overwrites comPort, so with several matches the last one
          // enumerated wins.
          foreach (ManagementObject mo in SPSearcher.Get())
          {
            // The vendor ID is cut up to "&" and the product ID up to "\\". These are the
            // separators that follow those fields in the DeviceID text.
            string id = mo["DeviceID"].ToString();
            id = id.Replace("\"", "");
            string id0 = id;
            id = VTCommonEditor.subString(id, "vid_", "&");
            id0 = VTCommonEditor.subString(id0, "pid_", "\\");
                      
            if (id == venderId.ToLower() && id0 == productId.ToLower())
            {
              // Name is expected to contain "(COMn)". For example, "USB Serial Port (COM3)" →
              // Split('(')[1] = "COM3)" → Split(')')[0] = "COM3".
              comPort = mo["Name"].ToString();
              comPort = comPort.Split('(')[1];
              comPort = comPort.Split(')')[0];
            }
          }
        }
      }
      catch (Exception e)
      {
        // The error is logged and rethrown, so callers must handle WMI or parsing failures
        // themselves.
        log.fatal("COMPort error.", e);

        throw e;
      }

      // Builds the info from the port name alone, unlike the SetupAPI path, which also passes the
      // device path, IDs and GUID.
      return new VTDeviceInfo(comPort);
    }
    }

    /// <summary>
    /// ウィンドウズに登録されたドライバかを検索する
    /// </summary>
    /// <returns>対象のドライバが登録されていれば、真。</returns>
    public static bool searchDeviceDriver()
    {
    // Scans every installed system driver through WMI and returns true at the first match. The
    // match test depends on isCustomDriver.
    using (VTLogManager.getMethodLogger(log))
    {
      try
      {
        using (ManagementObjectSearcher driverSearcher
            = new ManagementObjectSearcher(@"root\CIMV2", "SELECT * FROM Win32_SystemDriver"))
        {
          // isCustomDriver is re-read on each iteration, but it decides which property is
          // compared.
          foreach (ManagementObject mo in driverSearcher.Get())
          {
            if (VTCommonEditor.isCustomDriver)
            {
              log.debug("driver Name:" + mo["Name"].ToString());
              log.debug("driver Description:" + mo["Description"].ToString());

              // In custom-driver mode, the driver's Name must equal VTCommonEditor.driverName
              // exactly, including case.
              if (mo["Name"].ToString() == VTCommonEditor.driverName)
              {
                return true;
              }
            }
            else
            {
              // In default mode, Description must equal one of two fixed strings exactly.
              String description = mo["Description"].ToString();
              log.debug("get description:" + description);

              if (description == "PMW-EX1/USB Serial Port Driver" || description == "XDCAM_EX/USB Serial Port Driver")
              {
                return true;
              }
            }
          }
        }
      }
      catch (ManagementException e)
      {
        // Only these three exception types are caught and turn into false. Any other exception
        // propagates to the caller.
        VTDeviceManager.log.fatal("searchDevice error", e);
      }
      catch (ArgumentNullException e)
      {
        VTDeviceManager.log.fatal("searchDevice error", e);
      }
      catch (ArgumentException e)
      {
        VTDeviceManager.log.fatal("searchDevice error", e);
      }

      // false covers both "no matching driver" and "query failed".
      return false;
    }
    }

    /// <summary>
    /// 通信デバイスの個数を取得する
    /// </summary>
    /// <returns>通信デバイスの個数</returns>
    public static int searchTargetDevice()
    {
    // In the default mode, counting goes through SetupAPI paths. In custom-port mode, WMI entities
    // in one device class are counted, and -1 is returned on a caught query error.
    using (VTLogManager.getMethodLogger(log))
    {
      // When isCustomPort is false, the count comes from getCommDeviceCount, which also uses -1
      // for failure.
      if (!VTCommonEditor.isCustomPort)
      {
        return getCommDeviceCount();
      }

      //対象のデバイスのVIDとPID
      string venderId = "VID_054C";
      // As in createDeviceInfo, custom-port mode replaces these defaults with the IDs from
      // VTCommonEditor before matching.
      string productId = "PID_02E2";
      if(VTCommonEditor.isCustomPort)
      {
        venderId = VTCommonEditor.venderId;
        productId = VTCommonEditor.productId;
      }

      //一時的に個数を格納
      int num = 0;

      //try-catch処理
      try
      {
        // VID, PID が一致する COM ポートを検索
        string w = @"SELECT * FROM Win32_PnPEntity WHERE ClassGuid = '{4D36E978-E325-11CE-BFC1-08002BE10318}'";
        // The query filters on a single ClassGuid, unlike createDeviceInfo, which filters on names
        // containing "(COM".
        using (ManagementObjectSearcher SPSearcher = new ManagementObjectSearcher(@"root\CIMV2", w))
        {
          foreach (ManagementObject mo in SPSearcher.Get())
          {
            // Quotes are stripped first, then the vendor ID is taken up to "&" and the product ID
            // up to "\\", as in createDeviceInfo.
            String id = mo["DeviceID"].ToString();
            id = id.Replace("\"", "");
            String id0 = id;
            id = VTCommonEditor.subString(id, "vid_", "&");
            id0 = VTCommonEditor.subString(id0, "pid_", "\\");

            // Each entity whose IDs both match adds one, so two matching ports give 2.
            if (id == venderId.ToLower() && id0 == productId.ToLower())
            {
              num++;
            }
          }
        }
      }
      catch (System.Management.ManagementException e)
      {
        // -1 signals that the WMI query failed, which is distinct from finding no devices.
        VTDeviceManager.log.fatal("searchDevice error", e);

        num = -1;
      }
      catch (ArgumentNullException e)
      {
        VTDeviceManager.log.fatal("searchDevice error", e);

        num = -1;
      }
      catch (ArgumentException e)
      {
        VTDeviceManager.log.fatal("searchDevice error", e);

        num = -1;
      }

      //対象のデバイス個数を返して終了
      return num;
    }
    }
    #endregion

    #endregion

    #endregion
  }
}
