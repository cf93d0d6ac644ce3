/*
 * Adds or updates one https binding on an IIS site so that it points at a certificate by
 * thumbprint, then saves the change through a single ServerManager. The thumbprint's hex text is
 * turned into the hash bytes that IIS stores. IsSet reads the restart and SNI flags from strings,
 * and a restart happens only after the change is committed. Both the success and the missing-site
 * outcome are logged.
 */
using Microsoft.Web.Administration;
using System;
using System.Linq;
using KMPUtility;

namespace KMPJobsLibrary
{
    public class IIS
    {
        //Sets the https binding of the site to the certificate in LocalMachine\My; 0 when done, 1 when the site is missing
        public int addorUpdateBinding(string username, string sitename, string bindId, string hostname, string thumbprint, string bindingInfo, string restartService, string sniValue)
        {
            using (ServerManager serverManager = new ServerManager())
            {
                Site site = serverManager.Sites[sitename];
                if (site == null)
                {
                    Log.InfoLogMessage("IIS site not found:" + sitename + " for bindId:" + bindId);
                    return 1;
                }

                // Two hex digits make one byte, so "00AA" gives {0x00, 0xAA}. An odd last digit is
                // dropped, and a pair that is not hex throws FormatException.
                byte[] certificateHash = Enumerable.Range(0, thumbprint.Length / 2).Select(i => Convert.ToByte(thumbprint.Substring(i * 2, 2), 16)).ToArray();
                // Only an exact protocol and bindingInformation match counts, so a second call for
                // the same "*:443:host" updates that binding instead of adding a duplicate.
                Binding binding = site.Bindings.FirstOrDefault(b => b.Protocol == "https" && b.BindingInformation == bindingInfo);
                if (binding == null)
                {
                    binding = site.Bindings.Add(bindingInfo, certificateHash, "My");
                }
                else
                {
                    binding.CertificateHash = certificateHash;
                    binding.CertificateStoreName = "My";
                }
                // This is set on every call, so an update with SNI off clears an earlier Sni flag.
                binding.SslFlags = IsSet(sniValue) ? SslFlags.Sni : SslFlags.None;
                serverManager.CommitChanges();

                if (IsSet(restartService))
                {
                    site.Stop();
                    site.Start();
                }
                Log.InfoLogMessage("IIS binding " + bindingInfo + " of site " + sitename + " set to " + thumbprint + " for host:" + hostname + " by user:" + username);
                return 0;
            }
        }

        private static bool IsSet(string flag)
        {
            // True only for "1" or any casing of "true". A null flag fails the == test and then
            // throws NullReferenceException on Equals.
            return flag == "1" || flag.Equals("true", StringComparison.OrdinalIgnoreCase);
        }
    }
}
