/*
 * Holds the serializable pin set read by the pinned certificate policy. It has lists of Base64
 * keys, hex keys and thumbprints, plus the AllowUntrusted flag.
 */
using System;
using System.Collections.Generic;

namespace LORVIBEX.Networking
{
    [Serializable]
    public class LorvibexSslPinning
    {
        public List<string> PublicKeysBase64 = new List<string>();

        public List<string> PublicKeysHex = new List<string>();

        /* certificate thumbprints */
        public List<string> Thumbprint = new List<string>();

        public bool UsePinning
        {
            get
            {
                // True as soon as any single list is non-null and has an entry. A null list counts
                // the same as an empty one.
                return (
                    (PublicKeysBase64 != null && PublicKeysBase64.Count > 0) ||
                    (PublicKeysHex != null && PublicKeysHex.Count > 0) ||
                    (Thumbprint != null && Thumbprint.Count > 0)
                );
            }
                
        }

        bool _allowUntrusted;
        public bool AllowUntrusted
        {
            get
            {
                return _allowUntrusted;
            }
            set
            {
                _allowUntrusted = value;
            }
        }
    }
}
