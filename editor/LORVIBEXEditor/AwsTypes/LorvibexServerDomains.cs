/*
 * Caches hosted zones and certificate summaries fetched through LorvibexServerStackOperations in
 * static lists, with flags that tell callers when each list holds a finished result. Loading
 * domains starts when the class is first touched. Certificate lookups run on demand, and only the
 * most recent request may publish its result.
 */
using System;
using System.Collections.Generic;

#nullable enable

namespace LORVIBEXEditor.AwsTypes
{
    public static class LorvibexServerDomains
    {
        private static bool _domainsReady = false;
        public static List<HostedZoneInfo> Domains = new();
        public static List<CertificateSummaryListInfo> Certs = new();
        public static bool DomainsReady
        {
            get { return _domainsReady; }
            private set { _domainsReady = value; }
        }

        private static string _lastCertDomainScan;
        public static string LastCertDomainScan
        {
            get { return _lastCertDomainScan; }
            private set { _lastCertDomainScan = value; }
        }

        private static string _lastCertRegionScan;
        public static string LastCertRegionScan
        {
            get { return _lastCertRegionScan; }
            private set { _lastCertRegionScan = value; }
        }

        private static bool _certsReady = false;
        public static bool CertsReady
        {
            get { return _certsReady; }
            private set { _certsReady = value; }
        }
        /// <summary>
        /// Each RefreshCert call increments this, and a finished lookup publishes only if no newer
        /// call has started since. Example: calls A then B set it to 1 then 2; if A finishes last,
        /// it sees 2 and discards its list.
        /// </summary>
        private static int _certRefreshToken = 0;

        // Statics init
        static LorvibexServerDomains()
        {
            RefreshDomains();
        }

        //	Async task refresh
        async public static void RefreshDomains()
        {
            DomainsReady = false;
            // The list is replaced only after the await completes, so it keeps its previous
            // contents while loading, and readers should go by DomainsReady.
            Domains = await LorvibexServerStackOperations.GetDomains();
            DomainsReady = true;
        }

        async public static void RefreshCert( string domain, string region )
        {
            int token = ++_certRefreshToken;
            CertsReady = false;

            LastCertRegionScan = region;
            LastCertDomainScan = domain;

            var result = await LorvibexServerStackOperations.GetCerts( domain, region );

            if( token == _certRefreshToken )
            {
                Certs = result;
                CertsReady = true;
            }
        }
    }
}
