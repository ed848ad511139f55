/*
 * Each instance adds its Validate to the process-wide ServicePointManager callback when
 * constructed, so HTTPS connections made through ServicePointManager consult it. When Serial is
 * empty, only certificates with no policy errors pass. Otherwise only the serial number decides,
 * whatever the chain errors.
 */
using System;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace Welbetor.LS.ICM.Util.Service
{
    /// <summary>
    /// Https の接続先の証明書を確認する。作成するとこのプロセスの Https 接続に使われ、
    /// シリアル番号が Serial と同じ証明書だけを受け入れる(Serial が空なら誤りのない証明書だけを受け入れる)。
    /// </summary>
    public class ConfirmCertificatePolicy
    {
        /// <summary>受け入れる証明書のシリアル番号(16 進、空白・コロン区切り可)</summary>
        public string Serial { get; set; }

        public ConfirmCertificatePolicy()
        {
            // The handler is never removed here. A second instance adds a second handler, and for
            // a multicast delegate the last handler's return value is the result.
            ServicePointManager.ServerCertificateValidationCallback += this.Validate;
        }

        /// <summary>
        /// 証明書を受け入れるかどうか
        /// </summary>
        public bool Validate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
        {
            if (string.IsNullOrWhiteSpace(this.Serial))
            {
                return errors == SslPolicyErrors.None;
            }
            // For example, "01 a2:3F" becomes "01a23F", and that matches "01A23F" from
            // GetSerialNumberString because the comparison ignores case.
            var serial = this.Serial.Replace(" ", string.Empty).Replace(":", string.Empty);
            return certificate != null && string.Equals(certificate.GetSerialNumberString(), serial, StringComparison.OrdinalIgnoreCase);
        }
    }
}
