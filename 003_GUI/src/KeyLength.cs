/*
 * Describes one selectable key size: a display label, the size string written to the input file,
 * and, for elliptic-curve sizes only, a curve name and a signature hash, both null otherwise.
 */
using System;

namespace GUI
{
    public class KeyLength
    {
        public String Label;
        public String Length;
        public String Curve;
        public String Hash;

        /// <summary>
        /// Linear search by exact size string; returns null when nothing matches.
        /// </summary>
        public static KeyLength GetKeyLength(KeyLength[] lengths, String lengthStr)
        {
            foreach (KeyLength len in lengths) {
                if (len.Length == lengthStr)
                    return len;
            }
            return null;
        }
        public KeyLength(String label,
                         String length)
        {
            Label = label;
            Length = length;
        }
        public KeyLength(String label,
                         String length,
                         String curve,
                         String hash)
        {
            Label = label;
            Length = length;
            Curve = curve;
            Hash = hash;
        }
        public override String ToString()
        {
            return Label;
        }
    }
}
