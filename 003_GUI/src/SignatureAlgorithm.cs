using System;

namespace GUI
{
    /// <summary>
    /// Pairs the private key type that the user names with the signature algorithm identifier
    /// written to the request; the public key algorithm is the key type's own name.
    /// </summary>
    public class SignatureAlgorithm
    {
        public String PrivateKeyType;
        public String Identifier;
        public String PublicKeyAlgorithm;

        /// <summary>
        /// Matches by exact string equality on PrivateKeyType; returns null when no entry matches,
        /// so callers must check.
        /// </summary>
        public static SignatureAlgorithm GetAlgorithm(SignatureAlgorithm[] algorithms, String privateKeyType)
        {
            foreach (SignatureAlgorithm algorithm in algorithms) {
                if (algorithm.PrivateKeyType == privateKeyType)
                    return algorithm;
            }
            return null;
        }
        public SignatureAlgorithm(String privateKeyType,
                                  String identifier,
                                  String publicKeyAlgorithm)
        {
            PrivateKeyType = privateKeyType;
            Identifier = identifier;
            PublicKeyAlgorithm = publicKeyAlgorithm;
        }
    }
}
