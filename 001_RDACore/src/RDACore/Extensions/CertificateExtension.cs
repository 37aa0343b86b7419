/*
 * Reads certificates from two sources. The first is the .crt files under Certs beside the
 * application, returned with the given certificate's issuer moved to the front. The second is the
 * CA block inside OpenVPN configuration text, accepted only when every certificate in it parses
 * and is within its dates.
 */
using System.Security.Cryptography.X509Certificates;

namespace Siemens.Welrator.Hmi.RDA.RDACore
{
    internal static class CertificateExtension
    {
        /// <summary>
        /// The pinned platform certificates shipped beside the application: Certs/public or Certs/private
        /// </summary>
        public static X509Certificate2Collection GetLocalCertsSelective(this X509Certificate2 webCert, bool privateServer)
        {
            var folder = Path.Combine(AppContext.BaseDirectory, "Certs", privateServer ? "private" : "public");
            // Returns null, not an empty collection, when the folder is missing or holds no
            // certificates, so callers must check for null.
            if (!Directory.Exists(folder))
            {
                return null;
            }
            var certs = new X509Certificate2Collection();
            // Files are sorted by path because Directory.GetFiles has no guaranteed order. A file
            // may hold several PEM certificates, and all of them are imported.
            foreach (var file in Directory.GetFiles(folder, "*.crt").OrderBy(f => f))
            {
                certs.ImportFromPemFile(file);
            }
            if (certs.Count == 0)
            {
                return null;
            }
            // the issuer of the server certificate comes first
            var issuer = certs.FirstOrDefault(c => c.SubjectName.Name == webCert.IssuerName.Name);
            // The match compares distinguished-name strings exactly. With no match, the sorted
            // order is kept.
            if (issuer != null)
            {
                certs.Remove(issuer);
                certs.Insert(0, issuer);
            }
            return certs;
        }

        /// <summary>
        /// The CA certificates inside the OpenVPN configuration parse and are within their dates
        /// </summary>
        public static bool ValidateVPNCert(this string vpnConf)
        {
            try
            {
                // Only the first <ca> block is read, and start + 4 skips the tag. For example,
                // "<ca>X</ca>" gives start 0, end 5 and the substring "X".
                int start = vpnConf.IndexOf("<ca>", StringComparison.Ordinal);
                int end = vpnConf.IndexOf("</ca>", StringComparison.Ordinal);
                if (start < 0 || end < start)
                {
                    return false;
                }
                var certs = new X509Certificate2Collection();
                certs.ImportFromPem(vpnConf.Substring(start + 4, end - start - 4));
                // DateTime.Now and the certificate dates are both local time. A block with no
                // certificate in it gives a count of 0 and so returns false.
                return certs.Count > 0 && certs.All(c => c.NotBefore <= DateTime.Now && c.NotAfter >= DateTime.Now);
            }
            catch (Exception e)
            {
                // Null configuration text and malformed PEM both end up here: they are logged,
                // then false is returned.
                LogFileHelper.Instance.WriteRemoteUserLog(e, "Invalid OpenVPN CA certificate");
                return false;
            }
        }
    }
}
