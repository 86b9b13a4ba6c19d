/*
 * Exercises the licence code: the Ed25519 signature check against published test vectors and
 * tampered copies, Licensing.Verify on malformed keys or keys whose signature doesn't match, the
 * Accepts rules for owner and machine-bound licences, the messages Explain gives, that a failed
 * Activate stores nothing in the registry and raises no Changed event, and how Revogacao.Revogada
 * reads a status reply.
 */
using System;
using System.Numerics;
using System.Text;
using Microsoft.Win32;
using PCLimpo.Core;
using Xunit;

namespace PCLimpo.Tests
{
    public class LicenseTests
    {
        // RFC 8032, section 7.1, tests 1 and 2.
        static readonly byte[] Key1 = Ed25519.FromHex("d75a980182b10ab7d54bfed3c964073a0ee172f3daa62325af021a68f707511a");
        static readonly byte[] Sig1 = Ed25519.FromHex("e5564300c360ac729086e2cc806e828a84877f1eb8e5d974d873e065224901555fb8821590a33bacc61e39701cf9b46bd25bf5f0595bbe24655141438e7a100b");
        static readonly byte[] Key2 = Ed25519.FromHex("3d4017c3e843895a92b70aa74d1b7ebc9c982ccf2ec4968cc0cd55f12af4660c");
        static readonly byte[] Sig2 = Ed25519.FromHex("92a009a9f0d4cab8720e820b5f642540a2b27b5416503f8fb3762223ebdb69da085ac1e43e15996e458f3613d0f11d8c387b2eaeb4302aeeb00d291612bb0c00");

        /// <summary>
        /// Base64url without padding: '+' becomes '-', '/' becomes '_', and trailing '=' signs are
        /// trimmed.
        /// </summary>
        static string B64Url(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        /// <summary>
        /// A key is the prefix, the base64url of the JSON payload, a dot and the base64url of the
        /// signature; Sig1 signs the empty message, so it never matches a payload here.
        /// </summary>
        static string Key(string json, byte[] sig) => Licensing.Prefix + B64Url(Encoding.UTF8.GetBytes(json)) + "." + B64Url(sig);

        [Fact]
        public void Ed25519_verifies_the_rfc_vectors_and_rejects_changes()
        {
            // Key1 with Sig1 over an empty message, and Key2 with Sig2 over the single byte 0x72,
            // must both verify.
            Assert.True(Ed25519.Verify(Key1, new byte[0], Sig1));
            Assert.True(Ed25519.Verify(Key2, new byte[] { 0x72 }, Sig2));

            // A different message byte, or one flipped bit in the signature, must fail.
            Assert.False(Ed25519.Verify(Key2, new byte[] { 0x73 }, Sig2));
            var changed = (byte[])Sig2.Clone();
            changed[10] ^= 1;
            Assert.False(Ed25519.Verify(Key2, new byte[] { 0x72 }, changed));

            // S + L is the same scalar modulo L: only the check that S is below L refuses it.
            var l = BigInteger.Pow(2, 252) + BigInteger.Parse("27742317777372353535851937790883648493");
            // Copies the signature's second half, S, into 33 bytes whose last one stays zero, so
            // BigInteger reads it little-endian as a positive number.
            var low = new byte[33];
            Array.Copy(Sig1, 32, low, 0, 32);
            var s = new BigInteger(low) + l;
            var malleable = (byte[])Sig1.Clone();
            // S is below L, so S + L is below 2^253 and fits in exactly 32 bytes; writing them
            // back gives a signature that differs only in S.
            Array.Copy(s.ToByteArray(), 0, malleable, 32, 32);
            Assert.False(Ed25519.Verify(Key1, new byte[0], malleable));
        }

        [Fact]
        public void Verify_refuses_malformed_or_unsigned_keys()
        {
            var json = "{\"n\":\"Ana\",\"e\":\"ana@example.com\",\"t\":\"vitalicia\"}";
            // Missing the prefix, carrying a third dot-separated part, or holding characters
            // outside base64url each yields null; the last key is well formed but its signature
            // doesn't cover the payload.
            Assert.Null(Licensing.Verify(Key(json, Sig1).Substring(Licensing.Prefix.Length)));
            Assert.Null(Licensing.Verify(Key(json, Sig1) + ".AAAA"));
            Assert.Null(Licensing.Verify(Licensing.Prefix + "@@@@.####"));
            Assert.Null(Licensing.Verify(Key(json, Sig1)));
        }

        [Fact]
        public void Accepts_owner_licences_by_the_author_only_and_bound_ones_on_their_computer()
        {
            // An owner licence, Type dono, passes only when the second argument is true, whatever
            // the third.
            var owner = new License { Name = "Ana", Type = "dono" };
            Assert.True(Licensing.Accepts(owner, true, "x"));
            Assert.False(Licensing.Accepts(owner, false, "x"));

            // An empty Machine accepts any code.
            Assert.True(Licensing.Accepts(new License { Name = "Ana", Machine = "" }, false, "ANY-CODE"));

            var bound = new License { Name = "Ana", Machine = "ab12-cd34" };
            // The match ignores case and the difference between hyphen and space, so ab12-cd34
            // matches AB12 CD34, while one changed character fails.
            Assert.True(Licensing.Accepts(bound, false, "AB12 CD34"));
            Assert.False(Licensing.Accepts(bound, false, "AB12-CD35"));
        }

        [Fact]
        public void Explain_names_the_real_problem()
        {
            // A key with another product's prefix gets a message that is itself a key of
            // Strings.Table and names that product.
            var mac = Licensing.Explain("MACLIMPO-abc.def");
            Assert.Contains(mac, Strings.Table.Keys);
            Assert.Contains("MacLimpo", mac);

            // A well-formed key with an m field gets the localized other-computer message with
            // that machine code filled in, even though its signature doesn't verify.
            var other = Licensing.Explain(Key("{\"n\":\"Ana\",\"m\":\"OTHER-9999\"}", Sig1));
            Assert.Equal(Localization.T("Esta licença antiga é de outro computador ({0}). Fale com a gente pelo WhatsApp que trocamos por uma licença nova, que vale em todos os seus computadores.", "OTHER-9999"), other);

            // Anything else, with or without the prefix, gets the generic invalid-licence text.
            Assert.Equal("Licença inválida. Confira se copiou inteira.", Licensing.Explain("PCLIMPO-rubbish"));
            Assert.Equal("Licença inválida. Confira se copiou inteira.", Licensing.Explain("hello"));
        }

        [Fact]
        public void Activate_of_a_bad_key_stores_nothing()
        {
            // Reads the stored License value under HKCU\Software\PCLimpo, or null when the key or
            // value is absent.
            string Stored()
            {
                using (var k = Registry.CurrentUser.OpenSubKey(@"Software\PCLimpo"))
                    return k?.GetValue("License") as string;
            }
            var before = Stored();
            int changed = 0;
            Action count = () => changed++;
            Licensing.Changed += count;
            try
            {
                // The payload has no valid signature, so Activate returns null, the stored value
                // stays as it was and Changed is never raised.
                Assert.Null(Licensing.Activate(Key("{\"n\":\"Ana\"}", Sig1)));
                Assert.Equal(before, Stored());
                Assert.Equal(0, changed);
            }
            finally { Licensing.Changed -= count; }
        }

        [Fact]
        public void Revogada_reads_the_revoked_state_only()
        {
            // Only situacao equal to revogada gives true, with spaces around the colon allowed;
            // another state, an empty string or null gives false.
            Assert.True(Revogacao.Revogada("{\"id\":\"x\",\"situacao\":\"revogada\"}"));
            Assert.True(Revogacao.Revogada("{ \"situacao\" : \"revogada\" }"));
            Assert.False(Revogacao.Revogada("{\"situacao\":\"ativa\"}"));
            Assert.False(Revogacao.Revogada(""));
            Assert.False(Revogacao.Revogada(null));
        }
    }
}
