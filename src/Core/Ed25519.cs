/*
 * Checks Ed25519 signatures with BigInteger arithmetic modulo 2^255−19, holding curve points in
 * extended twisted Edwards coordinates. Verify decodes the 32-byte public key A and the first half
 * of the signature R through Decompress and RecoverX, then reads the scalar S. It hashes R, A and
 * the message with SHA-512, reduces that mod L, and compares S·G with R + h·A using Mul, Add and
 * Equal. Any decoding failure or exception yields false.
 */
using System;
using System.Numerics;
using System.Security.Cryptography;

namespace PCLimpo.Core
{
    /// <summary>
    /// Verificação de assinatura Ed25519 em C# puro (RFC 8032) — usa BigInteger porque .NET Framework 4.8 não tem
    /// Ed25519 embutido. Só verificação, sem assinar.
    /// </summary>
    public static class Ed25519
    {
        private static readonly BigInteger P = (BigInteger.Pow(2, 255) - 19);
        private static readonly BigInteger L = (BigInteger.Pow(2, 252) + BigInteger.Parse("27742317777372353535851937790883648493"));
        /// <summary>
        /// Static field initializers run in textual order, so P must stay above D and SqrtM1, which
        /// call Mod and Inv on it.
        /// </summary>
        private static readonly BigInteger D = Mod((BigInteger)(-121665) * Inv(121666));
        private static readonly BigInteger SqrtM1 = BigInteger.ModPow(2, (P - 1) / 4, P);

        // ponto base
        private static readonly Point G;
        static Ed25519()
        {
            BigInteger y = Mod((BigInteger)4 * Inv(5));
            BigInteger? x = RecoverX(y, 0);
            BigInteger gx = x.HasValue ? x.Value : 0;
            G = new Point(gx, y, 1, Mod((BigInteger)gx * y));
        }

        private struct Point
        {
            public BigInteger X, Y, Z, T;
            public Point(BigInteger x, BigInteger y, BigInteger z, BigInteger t)
            { X = x; Y = y; Z = z; T = t; }
        }

        private static BigInteger Mod(BigInteger a) { return ((a % P) + P) % P; }

        private static BigInteger Inv(BigInteger x) { return BigInteger.ModPow(Mod(x), P - 2, P); }

        private static BigInteger? RecoverX(BigInteger y, int sign)
        {
            if (y >= P) return null;
            BigInteger x2 = Mod((y * y - 1) * Inv(D * y * y + 1));
            if (x2.IsZero)
            {
                return sign == 0 ? BigInteger.Zero : (BigInteger?)null;
            }
            // Square-root candidate x2^((P+3)/8). If its square is −x2 instead, multiplying by
            // SqrtM1 corrects it. If neither matches, y has no point on the curve.
            BigInteger x = BigInteger.ModPow(x2, (P + 3) / 8, P);
            if (!Mod(x * x - x2).IsZero) x = Mod(x * SqrtM1);
            if (!Mod(x * x - x2).IsZero) return null;
            // sign is the wanted low bit of x. For example, x = 6 with sign 1 becomes P − 6, which
            // is odd because P is odd.
            if ((int)(x & 1) != sign) x = P - x;
            return x;
        }

        /// <summary>
        /// Adds points in extended coordinates (X/Z, Y/Z, T = XY/Z). The same formula also doubles
        /// when p and q are equal, which Mul relies on.
        /// </summary>
        private static Point Add(Point p, Point q)
        {
            BigInteger A = Mod((p.Y - p.X) * (q.Y - q.X));
            BigInteger B = Mod((p.Y + p.X) * (q.Y + q.X));
            BigInteger C = Mod(2 * p.T * q.T * D);
            BigInteger Dd = Mod(2 * p.Z * q.Z);
            BigInteger E = B - A;
            BigInteger F = Dd - C;
            BigInteger Gg = Dd + C;
            BigInteger H = B + A;
            return new Point(Mod(E * F), Mod(Gg * H), Mod(F * Gg), Mod(E * H));
        }

        /// <summary>
        /// Double-and-add from the low bit, starting at the identity (0,1,1,0). For s = 5 (binary
        /// 101), q picks up p and then 4p, giving 5p. s = 0 returns the identity.
        /// </summary>
        private static Point Mul(BigInteger s, Point p)
        {
            Point q = new Point(0, 1, 1, 0);
            while (s > 0)
            {
                if (!((s & 1).IsZero)) q = Add(q, p);
                p = Add(p, p);
                s >>= 1;
            }
            return q;
        }

        /// <summary>
        /// Compares affine x and y by cross-multiplying with Z, so the same point with different Z
        /// values still matches; T is ignored.
        /// </summary>
        private static bool Equal(Point p, Point q)
        {
            return Mod(p.X * q.Z - q.X * p.Z).IsZero && Mod(p.Y * q.Z - q.Y * p.Z).IsZero;
        }

        private static BigInteger FromLE(byte[] bytes, int offset, int count)
        {
            // The extra trailing zero byte stops BigInteger from reading a high bit as a sign:
            // {0xFF} alone is −1, but with the pad it is 255.
            byte[] buf = new byte[count + 1];
            Array.Copy(bytes, offset, buf, 0, count);
            return new BigInteger(buf);  // little-endian, sem sinal (o último byte zerado garante isso)
        }

        private static Point? Decompress(byte[] bytes, int offset)
        {
            BigInteger y = FromLE(bytes, offset, 32);
            // Bit 255, the top bit of byte 31, carries the low bit of x; the remaining bits are y.
            int sign = (int)(y >> 255);
            y &= (BigInteger.One << 255) - 1;
            BigInteger? x = RecoverX(y, sign);
            if (!x.HasValue) return null;
            return new Point(x.Value, y, 1, Mod(x.Value * y));
        }

        /// <summary>Verifica uma assinatura Ed25519 (64 bytes) de uma mensagem com uma chave pública (32 bytes).</summary>
        public static bool Verify(byte[] publicKey, byte[] message, byte[] signature)
        {
            try
            {
                if (publicKey == null || signature == null || publicKey.Length != 32 || signature.Length != 64) return false;

                Point? A = Decompress(publicKey, 0);
                if (A == null) return false;
                Point? R = Decompress(signature, 0);
                if (R == null) return false;
                BigInteger S = FromLE(signature, 32, 32);
                // Scalars at or above the group order L are rejected.
                if (S >= L) return false;

                // h = SHA512(R || A || M) mod L
                byte[] buf = new byte[64 + message.Length];
                Array.Copy(signature, 0, buf, 0, 32);
                Array.Copy(publicKey, 0, buf, 32, 32);
                // A null message throws at message.Length and ends in the catch as false.
                Array.Copy(message, 0, buf, 64, message.Length);
                byte[] hash;
                using (SHA512 sha = SHA512.Create()) hash = sha.ComputeHash(buf);
                BigInteger h = BigInteger.Remainder(FromLE(hash, 0, 64), L);

                // verifica S*G == R + h*A
                Point sg = Mul(S, G);
                Point right = Add(R.Value, Mul(h, A.Value));
                return Equal(sg, right);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>Converte uma string hex para bytes.</summary>
        public static byte[] FromHex(string hex)
        {
            byte[] b = new byte[hex.Length / 2];
            // Two hex digits per byte, e.g. "0aff" gives {0x0A, 0xFF}. An odd trailing digit is
            // dropped, and a non-hex pair throws.
            for (int i = 0; i < b.Length; i++) b[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            return b;
        }
    }
}
