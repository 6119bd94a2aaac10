namespace EvmeRen.Models
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    /// <summary>
    /// アプリケーション独自の、端末へのアクセスに失敗した場合にスローされる。
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1032:ImplementStandardExceptionConstructors")]
    public class EvvoniaDeviceAccessException : Exception
    {
        /// <summary>
        /// 原因となったエラーの種類を取得、設定する。
        /// </summary>
        public DeviceAccessStatus Status { get; set; }

        /// <summary>
        /// 処理中に異常が発生した場合のHTTPステータスコードを取得、設定する。
        /// </summary>
        public int HttpCode { get; set; }

        /// <summary>
        /// 新しいインスタンスを既定値で初期化する。
        /// </summary>
        public EvvoniaDeviceAccessException() : base()
        {
        }

        /// <summary>
        /// <see cref="Exception.Message"/> に説明メッセージを設定して新しいインスタンスを初期化する。
        /// </summary>
        /// <param name="message">説明メッセージ</param>
        public EvvoniaDeviceAccessException(string message) : base(message)
        {
        }

        /// <summary>
        ///説明メッセージと <see cref="Exception.InnerException"/> にこのインスタンスと
        ///同じ原因の例外を設定して新しいインスタンスを初期化する。
        /// </summary>
        /// <param name="message">説明メッセージ</param>
        /// <param name="innerException">この例外の原因となる例外</param>
        public EvvoniaDeviceAccessException(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// Custom message for this exception,
        /// whitch contained inner status codes if exists.
        /// </summary>
        public override string Message
        {
            // Appends the status and HTTP code to the base message on a new line, for example
            // "Timeout[0]" when no HTTP code was set, so a shown message always carries both
            // codes.
            get
            {
                return base.Message + Environment.NewLine + $"{this.Status}[{this.HttpCode}]";
            }
        }
    }
}
