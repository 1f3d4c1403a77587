/*
 * Two static helpers live here. NetTrust sets the process-wide ServicePointManager protocols and a
 * certificate callback. That callback accepts a server certificate only if the platform found no
 * errors, or if the only errors are revocation lookups, or if a rebuild using the embedded
 * certificates ends at one of three pinned thumbprints with no time or integrity flags. Each
 * rejection records a reason key in FailureKey, and the decoded certificates are cached once in
 * bag under Gate. CartMath turns a dish, its picked options, add-ons, quantity or grams, tags and
 * remarks into a priced CartItem with a JSON spec and an identity key. Merge then folds plain
 * items that share that key into one cart line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json.Linq;

namespace DalriBex.Catering {

    // TLS trust for the license server. Older Windows root stores may not
    // reach the server's root, so the chain is rebuilt against embedded
    // certificates and accepted only when it ends at a pinned root.

    internal static class NetTrust {

        // SHA-1 thumbprints of the pinned root certificates.
        private const string IsrgRootX1 = "CABD2A79A1076A31F21D253635CB039D4329A5E8";
        /// <summary>
        /// Thumbprints are compared as uppercase hex with no spaces, since Pinned normalizes the
        /// input to that form before comparing.
        /// </summary>
        private const string RootYr = "C5F111DA84F7DEF8E6F3F99F8F5F36FF85BAB1B1";   // "Root YR"
        /// <summary>
        /// The cross-signed copy has its own thumbprint, so pinning it separately lets a chain that
        /// ends at this certificate pass as well.
        /// </summary>
        private const string RootYrByX1 = "AB9D0263244DD0326EB67015705A667E79CFE998";
        /// <summary>
        /// Base64 DER bytes, turned into an X509Certificate2 by Extra and offered to the rebuilt
        /// chain as an extra store entry.
        /// </summary>
        private const string IsrgRootX1B64 =
"MIIFazCCA1OgAwIBAgIRAIIQz7DSQONZRGPgu2OCiwAwDQYJKoZIhvcNAQELBQAwTzEL" +
"MAkGA1UEBhMCVVMxKTAnBgNVBAoTIEludGVybmV0IFNlY3VyaXR5IFJlc2VhcmNoIEdy" +
"b3VwMRUwEwYDVQQDEwxJU1JHIFJvb3QgWDEwHhcNMTUwNjA0MTEwNDM4WhcNMzUwNjA0" +
"MTEwNDM4WjBPMQswCQYDVQQGEwJVUzEpMCcGA1UEChMgSW50ZXJuZXQgU2VjdXJpdHkg" +
"UmVzZWFyY2ggR3JvdXAxFTATBgNVBAMTDElTUkcgUm9vdCBYMTCCAiIwDQYJKoZIhvcN" +
"AQEBBQADggIPADCCAgoCggIBAK3oJHP0FDfzm54rVygch77ct984kIxuPOZXoHj3dcKi" +
"/vVqbvYATyjb3miGbESTtrFj/RQSa78f0uoxmyF+0TM8ukj13Xnfs7j/EvEhmkvBioZx" +
"aUpmZmyPfjxwv60pIgbz5MDmgK7iS4+3mX6UA5/TR5d8mUgjU+g4rk8Kb4Mu0UlXjIB0" +
"ttov0DiNewNwIRt18jA8+o+u3dpjq+sWT8KOEUt+zwvo/7V3LvSye0rgTBIlDHCNAymg" +
"4VMk7BPZ7hm/ELNKjD+Jo2FR3qyHB5T0Y3HsLuJvW5iB4YlcNHlsdu87kGJ55tukmi8m" +
"xdAQ4Q7e2RCOFvu396j3x+UCB5iPNgiV5+I3lg02dZ77DnKxHZu8A/lJBdiB3QW0KtZB" +
"6awBdpUKD9jf1b0SHzUvKBds0pjBqAlkd25HN7rOrFleaJ1/ctaJxQZBKT5ZPt0m9STJ" +
"Eadao0xAH0ahmbWnOlFuhjuefXKnEgV4We0+UXgVCwOPjdAvBbI+e0ocS3MFEvzG6uBQ" +
"E3xDk3SzynTnjh8BCNAw1FtxNrQHusEwMFxIt4I7mKZ9YIqioymCzLq9gwQbooMDQaHW" +
"BfEbwrbwqHyGO0aoSCqI3Haadr8faqU9GY/rOPNk3sgrDQoo//fb4hVC1CLQJ13hef4Y" +
"53CIrU7m2Ys6xt0nUW7/vGT1M0NPAgMBAAGjQjBAMA4GA1UdDwEB/wQEAwIBBjAPBgNV" +
"HRMBAf8EBTADAQH/MB0GA1UdDgQWBBR5tFnme7bl5AFzgAiIyBpY9umbbjANBgkqhkiG" +
"9w0BAQsFAAOCAgEAVR9YqbyyqFDQDLHYGmkgJykIrGF1XIpu+ILlaS/V9lZLubhzEFnT" +
"IZd+50xx+7LSYK05qAvqFyFWhfFQDlnrzuBZ6brJFe+GnY+EgPbk6ZGQ3BebYhtF8GaV" +
"0nxvwuo77x/Py9auJ/GpsMiu/X1+mvoiBOv/2X/qkSsisRcOj/KKNFtY2PwByVS5uCbM" +
"iogziUwthDyC3+6WVwW6LLv3xLfHTjuCvjHIInNzktHCgKQ5ORAzI4JMPJ+GslWYHb4p" +
"howim57iaztXOoJwTdwJx4nLCgdNbOhdjsnvzqvHu7UrTkXWStAmzOVyyghqpZXjFaH3" +
"pO3JLF+l+/+sKAIuvtd7u+Nxe5AW0wdeRlN8NwdCjNPElpzVmbUq4JUagEiuTDkHzsxH" +
"pFKVK7q4+63SM1N95R1NbdWhscdCb+ZAJzVcoyi3B43njTOQ5yOf+1CceWxG1bQVs5Zu" +
"fpsMljq4Ui0/1lvh+wjChP4kqKOJ2qxq4RgqsahDYVvTH9w7jXbyLeiNdd8XM2w9U/t7" +
"y0Ff/9yi0GE44Za4rF2LN9d11TPAmRGunUHBcnWEvgJBQl9nJEiU0Zsnvgc/ubhPgXRR" +
"4Xq37Z0j4r7g1SgEEzwxA57demyPxgcYxn/eR44/KJ4EBs+lVDR3veyJm+kXQ99b21/+" +
"jh5Xos1AnX5iItreGCc=";
        /// <summary>
        /// Base64 DER bytes that Extra loads into the same bag as the other three embedded
        /// certificates.
        /// </summary>
        private const string RootYrB64 =
"MIIFKTCCAxGgAwIBAgIRAOxGNJNgz0sP+KmC2Tqpyj0wDQYJKoZIhvcNAQELBQAwLjEL" +
"MAkGA1UEBhMCVVMxDTALBgNVBAoTBElTUkcxEDAOBgNVBAMTB1Jvb3QgWVIwHhcNMjUw" +
"OTAzMDAwMDAwWhcNNDUwOTAyMjM1OTU5WjAuMQswCQYDVQQGEwJVUzENMAsGA1UEChME" +
"SVNSRzEQMA4GA1UEAxMHUm9vdCBZUjCCAiIwDQYJKoZIhvcNAQEBBQADggIPADCCAgoC" +
"ggIBANvGJnN78CTJdWL3+eGfsLN5TrNBJs+VH9hRXqRbwxu9sGNiB0BD1fcOxbSUQCJI" +
"M1xE13Db+5Cw1w0s0EBYsvuIP/6joF0w8cuImbgR1OGgYbSQ4OpzI+DG8SGuTlcE873O" +
"CS+kh3srlo6vl43M5OJg4Aeo1sfHp6kTJDoIiFBNJAY+OKfX/FUvYKuhjT+no49lmqmu" +
"pSBI5PkBQiqrEGtWU5uxU/cQWHGu8jSjFBznZqvbNPLMXMLFxCb3WTfrJBXXjqvWG+v4" +
"bjzxjjeAtOlU7qarRDvNOyAuQYLln904M+faKx8hnLCpJ15ZqaEgcNlY+9MMWcC5yvL2" +
"A2j3l9+2buggZX+dOE91zYmIdawTvSZuVvlbRrAlLxIB6pwMBjneXCjYQ8+3BCCjssbS" +
"NpZU3hTcBDdhfAlEDlYr6pEatnMdmDT5BqnKC92bd0EhM1fbLHioLccLCuievT8ZkPhZ" +
"rq7Mii7gNXAcUEAR8+lzYal+9zTg7C5DALyVOeG/CqfRAMn1KSHCR0NSA6P8tn/mGRln" +
"Cct5rtVCLnVySVpU6H1qGg3DgTOuskf8eahTMiYbI5ezPJmO5ertalskQ1utp74+eDy9" +
"2PI4ftHKTbq9IWhH4YZKh3WnJEIt+oQvlYZbY8tpEroKrFB6PFGzrJIDRyts4HqvuH52" +
"RFj2zv/BAgMBAAGjQjBAMA4GA1UdDwEB/wQEAwIBBjAPBgNVHRMBAf8EBTADAQH/MB0G" +
"A1UdDgQWBBTe51tg0CJtQCh9Pw0B/qS1UrRRlDANBgkqhkiG9w0BAQsFAAOCAgEAWHnf" +
"713Bdkq7t5yN2dNIgQakUb94X9WuyhMEHHkgx4oDpSUlnG0w4g94MoqaEUE31ZjRLU7L" +
"5LD1g9ujFHTQu8AD215AHMVQFbm6j8hQxdXHAzDajFNQnOlDJrLjzIx176oyAjvUtejZ" +
"x2NNmdb5fd0WGVGsCdoAJ3N8ozo7ajE8t6vfxStZb4BQ9WYJGHUDrv2Ni5tJF6CNiPnl" +
"zs3BUfECRbE4JSk+jvy8+VoGiFE8qsH/j78x2fjgQhAQFV7P7ZxydBTZ1wEkNpZNW2qn" +
"aK1SKBLa+xf6E06YRIq5uaI+HWH8SY1y5VbRgzq40EKg3yxP06fz+uYAUIFJoLNfhwRC" +
"c3Q6pQVuMX3yAjHAes4gk4moGcLQ5p7HAh39yeylZc1J41sx/jKwLIkPE6Rr1Nf4pxds" +
"xf9SA4yOEiAkDgq04DVxn8hgYFdUtBCuiuVC2heAEiqVEa+8QZjuw8Gj0EbHXcRd1nIn" +
"vGqRS1o9Is7YBdQN57X1AYveGBNNqjICSb7cawuw1EawTDrs13VUlJVEsbQ0/O/1aaV7" +
"3mCdOQ8azqL2KTv1Ewu1xbquE2S+kdQUTo9TUwat3wUA6cwXh1EfpS/3fJ0aGah5hdpR" +
"yoCLDlsSn8tkrjMfFFX0viC+GxHcsI1ANRYvqSFC2X1VRZfDg+wD6E21BccmifG4yWc=";
        // "Root YR" cross-signed by ISRG Root X1.
        private const string RootYrByX1B64 =
"MIIF9DCCA9ygAwIBAgIRAPJLbRf52a18scn+p4eCaZ8wDQYJKoZIhvcNAQELBQAwTzEL" +
"MAkGA1UEBhMCVVMxKTAnBgNVBAoTIEludGVybmV0IFNlY3VyaXR5IFJlc2VhcmNoIEdy" +
"b3VwMRUwEwYDVQQDEwxJU1JHIFJvb3QgWDEwHhcNMjYwNTEzMDAwMDAwWhcNMzIwOTAy" +
"MjM1OTU5WjAuMQswCQYDVQQGEwJVUzENMAsGA1UEChMESVNSRzEQMA4GA1UEAxMHUm9v" +
"dCBZUjCCAiIwDQYJKoZIhvcNAQEBBQADggIPADCCAgoCggIBANvGJnN78CTJdWL3+eGf" +
"sLN5TrNBJs+VH9hRXqRbwxu9sGNiB0BD1fcOxbSUQCJIM1xE13Db+5Cw1w0s0EBYsvuI" +
"P/6joF0w8cuImbgR1OGgYbSQ4OpzI+DG8SGuTlcE873OCS+kh3srlo6vl43M5OJg4Aeo" +
"1sfHp6kTJDoIiFBNJAY+OKfX/FUvYKuhjT+no49lmqmupSBI5PkBQiqrEGtWU5uxU/cQ" +
"WHGu8jSjFBznZqvbNPLMXMLFxCb3WTfrJBXXjqvWG+v4bjzxjjeAtOlU7qarRDvNOyAu" +
"QYLln904M+faKx8hnLCpJ15ZqaEgcNlY+9MMWcC5yvL2A2j3l9+2buggZX+dOE91zYmI" +
"dawTvSZuVvlbRrAlLxIB6pwMBjneXCjYQ8+3BCCjssbSNpZU3hTcBDdhfAlEDlYr6pEa" +
"tnMdmDT5BqnKC92bd0EhM1fbLHioLccLCuievT8ZkPhZrq7Mii7gNXAcUEAR8+lzYal+" +
"9zTg7C5DALyVOeG/CqfRAMn1KSHCR0NSA6P8tn/mGRlnCct5rtVCLnVySVpU6H1qGg3D" +
"gTOuskf8eahTMiYbI5ezPJmO5ertalskQ1utp74+eDy92PI4ftHKTbq9IWhH4YZKh3Wn" +
"JEIt+oQvlYZbY8tpEroKrFB6PFGzrJIDRyts4HqvuH52RFj2zv/BAgMBAAGjgeswgegw" +
"DgYDVR0PAQH/BAQDAgEGMBMGA1UdJQQMMAoGCCsGAQUFBwMBMA8GA1UdEwEB/wQFMAMB" +
"Af8wHQYDVR0OBBYEFN7nW2DQIm1AKH0/DQH+pLVStFGUMB8GA1UdIwQYMBaAFHm0WeZ7" +
"tuXkAXOACIjIGlj26ZtuMDIGCCsGAQUFBwEBBCYwJDAiBggrBgEFBQcwAoYWaHR0cDov" +
"L3gxLmkubGVuY3Iub3JnLzATBgNVHSAEDDAKMAgGBmeBDAECATAnBgNVHR8EIDAeMByg" +
"GqAYhhZodHRwOi8veDEuYy5sZW5jci5vcmcvMA0GCSqGSIb3DQEBCwUAA4ICAQA8spSI" +
"95KKfn2W6GMmDpHBJSPaLbsS3W93cijJCRCYAc1fsJgL1FIL7C0C9ecPOdcwB2fi0Dk2" +
"p94j9iTJCxmt5CFSKLRWwnXT2MMSXexVxqoVB79BdWPxVXETkVme/qYSAuKVHh5Ps+5B" +
"ixgmwS1JkjSAc+MfrUbNssVEEnH0aEiAh+rotXAVJSP/Ye7LJPEwD9DWG72vVWbhAcuO" +
"f5OLjz57Ctk7MgQHynZ7+PlHJtajroCaIbtCr6tcZZaAwUQm+jQyeWdV+2hv9deOYFmK" +
"eQyjjcSrN5Nadrw+L9DZJLbA1HqeNvLhBgqpP0fvJq2N6EtD574N6eMI7uMsJTnji2UD" +
"z9el5XLSv9fqJMuDQtYVb2oTNoKpoUqhxPVC0aq4eG5MESaIdn8b5ZGSSeAJLMHXljEd" +
"lNza+ncfkviXk1POLnnFdvx8/gk6M374WbLWFXw8N141B/Rl/tINGfl1TxOIiqtiMYkL" +
"02RSGb1kq34BL9NPP27zRGMuHGnzS3hFIrRTfKxrzUZ9RzQWzEG3K6fJ3r2nqSltkeyt" +
"is9DIBoFY9VmVyjLM71DMi+y1+TRSJVClEMwvA4yL++7q9XZx5r5wBRWB4kQTKH5qyoZ" +
"nDw7iiuh1lIDyDFx8r7i9vIJU5HS3moZLkYWAOilMaV9N56A9Bgb6dNcHkvg3NoaYA==";
        // Intermediate "YR1", signed by "Root YR".
        private const string Yr1B64 =
"MIIE2zCCAsOgAwIBAgIRAKICU/FfJpHAXcHOE7m8yk4wDQYJKoZIhvcNAQELBQAwLjEL" +
"MAkGA1UEBhMCVVMxDTALBgNVBAoTBElTUkcxEDAOBgNVBAMTB1Jvb3QgWVIwHhcNMjUw" +
"OTAzMDAwMDAwWhcNMjgwOTAyMjM1OTU5WjAzMQswCQYDVQQGEwJVUzEWMBQGA1UEChMN" +
"TGV0J3MgRW5jcnlwdDEMMAoGA1UEAxMDWVIxMIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8A" +
"MIIBCgKCAQEAoVi8X2xCYgMXvJxNPKp/oF13UMgmPABB07VCLNDtoXmt9luEZNJSBV10" +
"VyT1Pz6LD8Zq1d2gc43WNl1AdRrj4sEnazbOiz0nPpmGBp2hui49oZtDIY6wdKeZAi5B" +
"bNU20CH6RSBBMLSQ9cXrH8dxdv4PAJ45ssGML68USE3BsjC2a6cAN9L5CgXVIQi5tfNi" +
"TPoFZZ3S0OlXqLmmtdV95udWAb5b6e/F49DiCsH0Y00Ag72BVIb1hzynmKe+X0mERBTt" +
"sb3BwmpV9ipeBjMLoR/D9cHxHQCWoi5lTmXwY015J5rGelz1nZjJuxc2kioaX29XJBnh" +
"MkP531rSdG5uMwIDAQABo4HuMIHrMA4GA1UdDwEB/wQEAwIBhjATBgNVHSUEDDAKBggr" +
"BgEFBQcDATASBgNVHRMBAf8ECDAGAQH/AgEAMB0GA1UdDgQWBBQfLzW+RhSCzUCxrnks" +
"VXj699Ro+zAfBgNVHSMEGDAWgBTe51tg0CJtQCh9Pw0B/qS1UrRRlDAyBggrBgEFBQcB" +
"AQQmMCQwIgYIKwYBBQUHMAKGFmh0dHA6Ly95ci5pLmxlbmNyLm9yZy8wEwYDVR0gBAww" +
"CjAIBgZngQwBAgEwJwYDVR0fBCAwHjAcoBqgGIYWaHR0cDovL3lyLmMubGVuY3Iub3Jn" +
"LzANBgkqhkiG9w0BAQsFAAOCAgEA0+zvMq3kHig1ddTmmm+RibTr9/RpX7k4buanMMRq" +
"bV/yIvP82zAHN3mvaw+cASuVsdpd0ikjhr4hnhJQLQOzOp2ccKrsdGOAgo0vddeISFAq" +
"EWEV4lmUM3vFF796up+bSgmJ1u6RupDCMxDgF8M3eLvGuj6L0lu3zkQ0KuQLnKxLtB0o" +
"Qqn1Idg5CuuGpMvQzk29Pa3D/qHurc0EIM9SxukQuJqq63lxsYyRQFU8yMBOhq1w5Lbf" +
"aWNRrz1uklOfI/pYkAb2E2MTZrAMQkBIE2S8Jt1F8gRc96o/xOsrgvSka84AisX6xq1l" +
"z1Z7jGvrnXc4TMcjxZTjiTaihcYI1JIXZiLtEMSCa5l3cu8YWd6zdLRQlqRdclVjuQfN" +
"HawRJ6GWlkK0QJosivTKwdBw3KxEtzGo8yMHERbsy57gP1UXHOMcmZYQC0gtyR3Sxfen" +
"IM/MxC3Ia2Ypab/kQ/CTnlIn2KQ5JUC6NYrGCbhFN9bp5lKJStEwCUnLpntcrXk5XVDC" +
"Nv/5RyWpRThkGOV7GetKkQ0qAY8hCzWK6oqnAhDZcjlYVdWfqOw3DIOX6EDNBgAqHarR" +
"VxyF9QZdOaXSyPJ0ueD2BYJEBgaCGQ8rAaU/Qc123V5LTXDZW4CcsPBDyhy4v+c8hClA" +
"yw/IkJlfBqxB9D+/wvIMHgECZ4ptP6o=";

        /// <summary>
        /// Null until Extra first runs. After that it holds the four decoded certificates, shared
        /// by every validation call.
        /// </summary>
        private static X509Certificate2[] bag;

        /// <summary>
        /// Holds the reason key of the most recent rejection: "win_cert_name", "win_cert" or
        /// "win_clock". Accepting paths never assign it, so it keeps an earlier value; read it only
        /// after a request has failed.
        /// </summary>
        public static string FailureKey;

        // A wrong clock is reported as such rather than as a bad certificate.
        private const X509ChainStatusFlags TimeFlags =
            X509ChainStatusFlags.NotTimeValid
          | X509ChainStatusFlags.NotTimeNested
          | X509ChainStatusFlags.CtlNotTimeValid;

        // No network access to a CRL/OCSP endpoint is not an invalid server
        // certificate.
        private const X509ChainStatusFlags RevocationFlags =
            X509ChainStatusFlags.RevocationStatusUnknown
          | X509ChainStatusFlags.OfflineRevocation;

        /// <summary>
        /// Integrity faults that reject even a chain ending at a pinned root. They are checked only
        /// after TimeFlags, so a chain with both kinds of fault is reported as a clock problem.
        /// </summary>
        private const X509ChainStatusFlags BadFlags =
            X509ChainStatusFlags.Revoked
          | X509ChainStatusFlags.NotSignatureValid
          | X509ChainStatusFlags.NotValidForUsage
          | X509ChainStatusFlags.Cyclic
          | X509ChainStatusFlags.InvalidBasicConstraints
          | X509ChainStatusFlags.PartialChain
          | X509ChainStatusFlags.CtlNotSignatureValid
          | X509ChainStatusFlags.CtlNotValidForUsage;

        /// <summary>
        /// Enables TLS 1.0 to 1.2 and installs the certificate validation
        /// callback. Call once, before any HttpWebRequest is created.
        /// </summary>
        public static void Enable() {
            // Assigning a protocol value the runtime's enum does not support throws, which is why
            // this assignment is wrapped on its own.
            try {
                ServicePointManager.SecurityProtocol =
                    SecurityProtocolType.Tls |
                    SecurityProtocolType.Tls11 |
                    SecurityProtocolType.Tls12;
            } catch {
                // Runtime without Tls11/Tls12: keep the default protocols.
            }

            // With this off, a POST body is sent at once instead of waiting for a 100 Continue
            // reply from the server.
            ServicePointManager.Expect100Continue = false;

            // The callback is global, so it judges every HTTPS connection that goes through
            // ServicePointManager in the process, not only license requests.
            ServicePointManager.ServerCertificateValidationCallback =
                new RemoteCertificateValidationCallback(Validate);
        }

        /// <summary>
        /// Called by the platform during each TLS handshake, after it has built its own chain;
        /// returning false fails the request.
        /// </summary>
        private static bool Validate(
            object sender,
            X509Certificate certificate,
            X509Chain chain,
            SslPolicyErrors sslPolicyErrors) {

            // No SslPolicyErrors at all is the happy path.
            if (sslPolicyErrors == SslPolicyErrors.None) {
                return true;
            }

            // Name mismatch is a server or config fault, never a trust fault.
            if ((sslPolicyErrors & SslPolicyErrors.RemoteCertificateNameMismatch) != 0) {
                // Name mismatch is tested before chain errors, so a certificate with both faults
                // reports "win_cert_name" and is never rebuilt.
                FailureKey = "win_cert_name";
                return false;
            }

            // Without a presented certificate there is nothing to rebuild, so this rejects before
            // any chain work.
            if ((sslPolicyErrors & SslPolicyErrors.RemoteCertificateNotAvailable) != 0 ||
                certificate == null) {
                FailureKey = "win_cert";
                return false;
            }

            // A chain whose only faults are unreachable revocation servers
            // is accepted.
            if (OnlyRevocation(chain)) {
                // Uses the platform's chain: for example, statuses of RevocationStatusUnknown and
                // OfflineRevocation alone pass here, but any other flag falls through to the
                // rebuild.
                return true;
            }

            // Rebuild the chain without revocation checks and with the
            // embedded certificates at hand. AllowUnknownCertificateAuthority
            // is only safe because the root is pinned below.
            try {
                // A fresh chain is built so that the platform's policy and its missing roots do
                // not decide the result.
                X509Chain rebuilt = new X509Chain();
                // Revocation is not checked on the rebuild, so an unreachable CRL or OCSP endpoint
                // cannot fail it.
                rebuilt.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                rebuilt.ChainPolicy.VerificationFlags =
                    X509VerificationFlags.AllowUnknownCertificateAuthority;

                // The cached certificates let Build complete a path to a pinned root even when the
                // local root store lacks it.
                X509Certificate2[] extras = Extra();
                for (int i = 0; i < extras.Length; i++) {
                    rebuilt.ChainPolicy.ExtraStore.Add(extras[i]);
                }

                // Also offer the certificates of the chain the peer presented.
                if (chain != null) {
                    // Certificates the server sent, such as its intermediate, may only be
                    // available from the platform chain.
                    foreach (X509ChainElement element in chain.ChainElements) {
                        rebuilt.ChainPolicy.ExtraStore.Add(element.Certificate);
                    }
                }

                // Build takes an X509Certificate2, so the callback's X509Certificate is wrapped
                // first.
                X509Certificate2 leaf = new X509Certificate2(certificate);
                if (!rebuilt.Build(leaf)) {
                    // A failed build caused by validity dates gets the clock key, so the user is
                    // told to check the system time.
                    FailureKey = Has(rebuilt, TimeFlags) ? "win_clock" : "win_cert";
                    return false;
                }

                // The root must be one WE trust. Otherwise AllowUnknown would
                // turn this override into "any self-signed cert".
                if (rebuilt.ChainElements.Count == 0 ||
                    !Pinned(rebuilt.ChainElements
                        [rebuilt.ChainElements.Count - 1].Certificate.Thumbprint)) {
                    // The last chain element is the chain's end. If its thumbprint is not one of
                    // the three pinned ones, or the chain is empty, the certificate is rejected.
                    FailureKey = "win_cert";
                    return false;
                }

                // Even a pinned chain fails on time or integrity errors.
                if (Has(rebuilt, TimeFlags)) {
                    // Time faults are checked before BadFlags so that a wrong system clock is
                    // reported as "win_clock".
                    FailureKey = "win_clock";
                    return false;
                }

                if (Has(rebuilt, BadFlags)) {
                    FailureKey = "win_cert";
                    return false;
                }

                // Reached only when the path ends at a pinned root with no time or BadFlags
                // status.
                return true;
            } catch {
                // Any exception during the rebuild, including a failure to decode the embedded
                // certificates, is treated as a certificate failure.
                FailureKey = "win_cert";
                return false;
            }
        }

        /// <summary>
        /// Returns true only when at least one status entry is non-zero and every such entry lies
        /// entirely inside RevocationFlags. A null chain or an empty status list gives false.
        /// </summary>
        private static bool OnlyRevocation(X509Chain chain) {
            if (chain == null || chain.ChainStatus == null || chain.ChainStatus.Length == 0) {
                return false;
            }
            bool found = false;
            for (int i = 0; i < chain.ChainStatus.Length; i++) {
                X509ChainStatusFlags status = chain.ChainStatus[i].Status;
                if (status != X509ChainStatusFlags.NoError) {
                    // Masking out the revocation bits leaves any other fault. For example,
                    // RevocationStatusUnknown combined with UntrustedRoot leaves UntrustedRoot, so
                    // the result is false.
                    if ((status & ~RevocationFlags) != 0) {
                        return false;
                    }
                    found = true;
                }
            }
            // An array of NoError entries only leaves found false; that case is covered by the
            // earlier SslPolicyErrors.None check.
            return found;
        }

        /// <summary>
        /// True as soon as any status entry shares a bit with the given mask.
        /// </summary>
        private static bool Has(X509Chain chain, X509ChainStatusFlags flags) {
            if (chain.ChainStatus == null) {
                return false;
            }
            for (int i = 0; i < chain.ChainStatus.Length; i++) {
                if ((chain.ChainStatus[i].Status & flags) != 0) {
                    return true;
                }
            }
            return false;
        }

        private static bool Pinned(string thumb) {
            if (string.IsNullOrEmpty(thumb)) {
                return false;
            }
            // Removes spaces and uppercases the thumbprint, so "ca bd 2a…" and "CABD2A…" compare
            // equal.
            thumb = thumb.Replace(" ", "").ToUpperInvariant();
            return thumb == IsrgRootX1 || thumb == RootYr || thumb == RootYrByX1;
        }

        /// <summary>
        /// The embedded certificate bag: the three roots and the intermediate
        /// above, decoded once.
        /// </summary>
        private static X509Certificate2[] Extra() {
            // Fast path without the lock once the cache is filled; the field is read once into a
            // local.
            X509Certificate2[] got = bag;
            if (got != null) {
                return got;
            }

            lock (Gate) {
                // Checked again inside the lock because another thread may have filled the cache
                // while this one waited.
                if (bag != null) {
                    return bag;
                }

                // The array is built fully before it is assigned, so other threads never see a
                // partly filled bag. If decoding throws, bag stays null and the next call tries
                // again.
                bag = new X509Certificate2[] {
                    new X509Certificate2(Convert.FromBase64String(IsrgRootX1B64)),
                    new X509Certificate2(Convert.FromBase64String(RootYrB64)),
                    new X509Certificate2(Convert.FromBase64String(RootYrByX1B64)),
                    new X509Certificate2(Convert.FromBase64String(Yr1B64))
                };
                return bag;
            }
        }

        /// <summary>
        /// Static field initializers run before the class is first used, so Gate exists before any
        /// call to Extra.
        /// </summary>
        private static readonly object Gate = new object();
    }

    /// <summary>
    /// Pure cart pricing, with no UI dependency.
    ///
    /// For a weighted dish, a pick flagged WeighPrice replaces the base
    /// price that is charged per weight; all other picks and the add-ons
    /// are added to the line price as a surcharge.
    /// </summary>
    internal static class CartMath {

        /// <summary>
        /// Assumes d is not null. The pricing rule is that, for a weighted dish, a WeighPrice pick
        /// replaces the per-weight base price, with the last such pick winning. Every other pick
        /// and each add-on adds to the surcharge. Example: price 10, weighted, a WeighPrice pick at
        /// 12, another pick at 1 and an add-on at 2 give basePrice 12 and surcharge 3.
        /// </summary>
        public static CartItem Build(Dish d, List<PickedOption> picks,
            List<Addon> addons, int qty, int grams, string unit,
            List<string> tags, string remarks) {

            // Null lists become empty ones, so the loops and the copies below never see null.
            picks = picks ?? new List<PickedOption>();
            addons = addons ?? new List<Addon>();

            decimal surcharge = 0;
            decimal basePrice = d.Price;
            foreach (PickedOption o in picks) {
                // On a non-weighted dish even a WeighPrice pick goes into the surcharge.
                if (d.Weighted && o.WeighPrice) {
                    basePrice = o.Price;
                } else {
                    surcharge += o.Price;
                }
            }
            foreach (Addon a in addons) {
                surcharge += a.Price;
            }

            // CatalogPrice always records the dish's own price, even when a weighted pick replaced
            // the base. The lists are copied, so later changes to the caller's lists do not reach
            // the item.
            CartItem item = new CartItem() {
                Dish = d,
                ProductId = d.Key,
                Name = d.Name,
                Course = d.Course,
                CatalogPrice = d.Price,
                ExtraPrice = surcharge,
                Picked = new List<PickedOption>(picks),
                Addons = new List<Addon>(addons),
                Tags = tags == null
                    ? new List<string>()
                    : new List<string>(tags),
                Remarks = (remarks ?? "").Trim()
            };

            if (d.Weighted) {
                string canon = Weights.Normalize(unit);
                // A weighted line always has quantity 1; the amount lives in the weight fields
                // instead.
                item.Qty = 1;
                // Stores the raw gram count, for example 350 as "350", independent of the
                // machine's culture.
                item.GoodsWeight = grams.ToString(
                    CultureInfo.InvariantCulture);
                item.WeightUnit = canon;
                // Price from the raw grams, not from the rounded figure.
                item.WeightQty = Weights.FromGrams(grams, canon).ToString(
                    "0.###", CultureInfo.InvariantCulture);
                // The surcharge is added once per line, not scaled by weight.
                item.Price = Weights.Amount(basePrice, grams, canon)
                    + surcharge;
            } else {
                // A quantity of zero or below becomes 1.
                item.Qty = Math.Max(1, qty);
                // For non-weighted dishes basePrice always equals d.Price, so using the dish price
                // here gives the same amount.
                item.Price = d.Price + surcharge;
            }

            List<string> parts = new List<string>();
            List<string> names = new List<string>();
            JArray pickArr = new JArray();
            foreach (PickedOption o in picks) {
                // Signature parts keep the group name, while the summary uses the option name
                // only. Picks "Size:Large" and add-on "Egg" give the signature "Size:Large|+Egg"
                // and the summary "Large +Egg".
                parts.Add(o.Group + ":" + o.Name);
                names.Add(o.Name);
                // Prices go into the JSON as text through Money.Text, not as JSON numbers.
                pickArr.Add(new JObject {
                    ["group"] = o.Group,
                    ["name"] = o.Name,
                    ["price"] = Money.Text(o.Price),
                    ["exclusive"] = o.Exclusive,
                    ["weigh_price"] = o.WeighPrice
                });
            }
            JArray addonArr = new JArray();
            foreach (Addon a in addons) {
                parts.Add("+" + a.Name);
                names.Add("+" + a.Name);
                // Every add-on that reaches the cart is written as selected.
                addonArr.Add(new JObject {
                    ["name"] = a.Name,
                    ["price"] = Money.Text(a.Price),
                    ["selected"] = true
                });
            }
            // Order follows the input lists, so the same choices in a different order give a
            // different signature and therefore a different key.
            item.Signature = string.Join("|", parts.ToArray());
            item.SpecSummary = string.Join(" ", names.ToArray());
            // A plain dish without picks or add-ons gets no spec.
            if (pickArr.Count > 0 || addonArr.Count > 0) {
                // Spec stays unset when there are no picks and no add-ons.
                item.Spec = new JObject {
                    ["summary"] = item.SpecSummary,
                    ["extra_price"] = Money.Text(surcharge),
                    ["options"] = pickArr,
                    ["addons"] = addonArr
                };
            }

            // The line identity covers picks, add-ons, tags and remarks;
            // a weighted line is always unique.
            item.Key = item.ProductId + "#" + item.Signature + "#" +
                string.Join(",", item.Tags.ToArray()) + "#" + item.Remarks
                + (d.Weighted ? "#" + Guid.NewGuid().ToString("N") : "");
            return item;
        }

        /// <summary>
        /// Folds a plain item into an existing line with the same key by
        /// adding its quantity; weighted items always get their own line.
        /// </summary>
        public static CartItem Merge(List<CartItem> cart, CartItem item) {
            // Weighted items skip the search and are always appended.
            if (!item.Weighted) {
                foreach (CartItem line in cart) {
                    // Linear scan for the first line with an identical key. For example, two
                    // "p1#Size:Large|+Egg#hot#less oil" items with quantities 1 and 2 become one
                    // line with quantity 3.
                    if (line.Key == item.Key) {
                        line.Qty += item.Qty;
                        // Returns the existing line, not the passed item, so callers should use
                        // the returned object.
                        return line;
                    }
                }
            }
            // No line matched, or the item is weighted, so the item itself becomes a new cart
            // line.
            cart.Add(item);
            return item;
        }
    }
}
