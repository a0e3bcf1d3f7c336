// Stand-in for VBSecurity.VBEncryption, a COM class that is not available here.
// Written from its callers: Encrypt and Decryption take a text and a short key, by ref or by value,
// and give back text. A keyed, reversible encryption: what Encrypt gives, Decryption with the same
// key turns back into the original text. What the COM class itself encrypted does not decrypt here.
using System;
using System.Text;

namespace VBSecurity
{
    public class VBEncryption
    {
        public string Encrypt(ref string text, ref short key)
        {
            return Convert.ToBase64String(Apply(Encoding.UTF8.GetBytes(text ?? ""), key));
        }

        public string Decryption(ref string text, ref short key)
        {
            return Encoding.UTF8.GetString(Apply(Convert.FromBase64String(text ?? ""), key));
        }

        public string Decryption(string text, short key)
        {
            return Decryption(ref text, ref key);
        }

        // XORs the bytes with a stream drawn from the key; the same key undoes it.
        static byte[] Apply(byte[] data, short key)
        {
            uint state = (ushort)key;
            for (int i = 0; i < data.Length; i++)
            {
                state = state * 1103515245 + 12345;
                data[i] ^= (byte)(state >> 16);
            }
            return data;
        }
    }
}
