/*
 * Maps the status of a device access failure to a fixed message for the user. Only Disconnected
 * also depends on the access mode, and any unlisted status gets a generic message.
 */
using EvmeRen.Models;

namespace EvmeRen.Views.Common
{
    /// <summary>
    /// Turns a device access failure into the message shown to the user.
    /// </summary>
    static class AccessErrorManager
    {
        public static string GetMessage(EvvoniaDeviceAccessException e, DeviceAccessMode mode)
        {
            switch (e.Status)
            {
                case DeviceAccessStatus.Disconnected:
                    // USB mode points to the cable. Every other mode, including None and IpManual,
                    // gets the LAN and network message.
                    return mode == DeviceAccessMode.Usb
                        ? "デバイスに接続できません。USBケーブルが接続されているか確認してください。"
                        : "デバイスに接続できません。LANケーブルとネットワークの設定を確認してください。";
                case DeviceAccessStatus.Timeout:
                    return "デバイスからの応答がありません。しばらく待ってからもう一度やり直してください。";
                // This status comes from a 401 on the credential request to the account's API, so
                // the user is asked to log in again. A device's own 401 is returned as Login false
                // instead.
                case DeviceAccessStatus.Unauthorized:
                    return "ログインの有効期限が切れました。もう一度ログインしてください。";
                case DeviceAccessStatus.NoPermission:
                    return "このデバイスを操作する権限がありません。";
                case DeviceAccessStatus.LoginError:
                    return "デバイスの認証情報を取得できませんでした。";
                case DeviceAccessStatus.ServerError:
                    return "サーバーでエラーが発生しました。しばらく待ってからもう一度やり直してください。";
                case DeviceAccessStatus.DeviceError:
                    return "デバイスでエラーが発生しました。";
                case DeviceAccessStatus.DeviceMismatch:
                    return "選択したデバイスと異なるデバイスが応答しました。";
                case DeviceAccessStatus.UnexpectedFormat:
                    return "デバイスから想定外の応答がありました。";
                case DeviceAccessStatus.CannotTrack:
                    return "設定変更後のデバイスを見つけられませんでした。";
                // Reached only for a value outside the listed statuses, such as an integer cast to
                // the enum.
                default:
                    return "デバイスへのアクセスに失敗しました。";
            }
        }
    }
}
