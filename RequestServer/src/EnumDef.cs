/*
 * Defines the shared enumerations of the request server: request kinds, the cloud backend choice,
 * publish results, console control events and server progress. Gaps in the numbering are
 * deliberate, because the values are fixed codes rather than positions.
 */
using System;

namespace RequestServer
{
  /// <summary>
  /// リクエスト種別
  /// </summary>
  public enum TwcRequestType : Int32
  {
    /// <summary>
    /// 稼働確認
    /// </summary>
    CheckAlive = 0,
    /// <summary>
    /// 状態報告
    /// </summary>
    GetStatus = 1,

    //TwcRequestResult : get_log = 2, upload_log = 3に対応するリクエスト種別なし

    /// <summary>
    /// NVRAM情報報告
    /// </summary>
    GetNVRAM = 4,

    //TwcRequestResult : upload_nvram = 5, Backup_finished = 6に対応するリクエスト種別なし

    /// <summary>
    /// エラーログ取得
    /// </summary>
    GetAgentLog = 7,
    /// <summary>
    /// メディア情報設定
    /// </summary>
    SetMedia = 8,

    //TwcRequestResult : transfer_all_log = 9に対応するリクエスト種別なし

    /// <summary>
    /// ファイルのダウンロード（オンリストア）
    /// </summary>
    DownloadFiles = 10,
    /// <summary>
    /// ジョブ指示
    /// </summary>
    JobCommand = 11,

    //TwcRequestResult : big_data = 12に対応するリクエスト種別なし
    //TwcRequestResult : connection_check = 13に対応するリクエスト種別なし
    //TwcRequestResult : log_splitting = 14に対応するリクエスト種別なし
  }

  /// <summary>
  /// TwoWayCommHandler picks the AWS backend only for AWS and the Alibaba backend for any other
  /// value.
  /// </summary>
  public enum CloudType
  {
    AWS = 0, Ali = 1
  }

  public enum PublishStatus
  {
    SUCCESS = 0,
    ACCEPTED = 1,
    BUSY = 2,
    FAILURE = 3,
    UNSUPPORTED = 4,
  }

  /// <summary>
  /// Values 3 and 4 are skipped, so the members match the Windows console control event codes.
  /// </summary>
  public enum CtrlTypes
  {
    CtrlCEvent = 0,		// for ^C
    CtrlBreakEvent,		// for ^BREAK
    CtrlCloseEvent,		// for the user closing console window.
    CtrlLogoffEvent = 5,	// for logoff event 
    CtrlShutdownEvent,	// for shutdown event 
  }

  public enum ServerStatus
  {
    Init = 0,
    ProcessingNvram =1,
    Finished = 2,
  }
}
