using System;

namespace Jp.Co.Sony.VersionupTool.PackageUtility
{
  /// <summary>
  /// パッケージからのディスクリプタ取得時の例外を扱います
  /// </summary>
  class VTPackageInfoException : System.Exception
  {
    /// <summary>
    /// エラーの種類
    /// </summary>
    private VTPackageErrorType _type;
    /// <summary>
    /// コンストラクタ
    /// </summary>
    /// <param name="type">エラーの種類</param>
    /// <param name="message">エラー時のメッセージ</param>
    public VTPackageInfoException(VTPackageErrorType type, string message)
      : base(message)
    {
      _type = type;
    }
    /// <summary>
    /// エラーのタイプを返す
    /// </summary>
    public VTPackageErrorType type
    {
      get
      {
        return _type;
      }
    }

  }
}
