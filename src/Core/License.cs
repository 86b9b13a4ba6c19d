/*
 * Checks, stores and removes a signed license key. A key is the prefix, then a base64url payload,
 * a dot and a base64url Ed25519 signature. Verify checks the signature against two embedded public
 * keys, reads the payload as JSON into License, and applies Accepts. Activate stores the
 * whitespace-stripped key in HKCU under RegPath and raises Changed. Current re-reads and
 * re-verifies that value on every access, so State follows Activate and Deactivate without any
 * cache. Explain builds the message shown when a key is refused.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using Microsoft.Win32;

namespace PCLimpo.Core
{
    /// <summary>Carga útil da licença, assinada; o app verifica com a chave pública (validação
    /// OFFLINE — funciona sem internet, depois de ativar).</summary>
    [DataContract]
    public class License
    {
        /// <summary>
        /// The JSON names in the signed payload are the single letters in DataMember, so changing a
        /// Name stops existing keys from reading that field.
        /// </summary>
        [DataMember(Name = "n")] public string Name { get; set; }
        [DataMember(Name = "e")] public string Email { get; set; }
        [DataMember(Name = "t")] public string Type { get; set; }
        [DataMember(Name = "d")] public string Date { get; set; }
        [DataMember(Name = "id")] public string Id { get; set; }
        /// <summary>Vazio nas licenças novas, válidas em todos os computadores.
        /// Licenças antigas carregam aqui o código da máquina em que foram feitas.</summary>
        [DataMember(Name = "m")] public string Machine { get; set; }
        /// <summary>
        /// Any Type other than "dono" gets the plain label.
        /// </summary>
        public string TypeLabel => Type == "dono" ? "Vitalícia (dono)" : "Vitalícia";
    }

    public static class Licensing
    {
        /// <summary>
        /// Used only by SignatureValid. Verify uses AuthorKey and StoreKey below, which hold the
        /// same two strings, so it can tell which of them signed.
        /// </summary>
        static readonly string[] PublicKeys =
        {
            "T72czMNtlfx2jmMevvWcIC0i3fZ18QAZqso6z0t/tb4=", // autor
            "eXbttbIlCqTZEuDFCG1tbagAHfPB3J+FQRe1Fqyq/8g=", // loja
        };
        const string AuthorKey = "T72czMNtlfx2jmMevvWcIC0i3fZ18QAZqso6z0t/tb4=";
        const string StoreKey = "eXbttbIlCqTZEuDFCG1tbagAHfPB3J+FQRe1Fqyq/8g=";
        /// <summary>
        /// Payload Ids listed here are refused by Verify; the list is empty, so no Id is refused.
        /// </summary>
        static readonly string[] Revoked = new string[] { };

        public const string Price = "R$ 59,90";
        public const string Prefix = "PCLIMPO-";
        public const string BuyUrl = "https://pay.cakto.com.br/CHECKOUT_ID?utm_source=app";
        public const string SiteUrl = "https://vendor.example/maclimpo/?os=win";
        public const string WhatsAppUrl = "https://wa.me/5500900000000?text=Ol%C3%A1!%20Preciso%20de%20ajuda%20com%20a%20licen%C3%A7a%20do%20PCLimpo.";
        /// <summary>
        /// HKCU subkey whose "License" string value holds the normalized key.
        /// </summary>
        const string RegPath = @"Software\PCLimpo";
        public static LicenseState State => Current != null ? LicenseState.Licensed : LicenseState.Free;

        public static License Current
        {
            get
            {
                // Setting this environment variable to exactly "1" makes the app act unlicensed
                // without touching the stored key.
                if (Environment.GetEnvironmentVariable("PCLIMPO_FORCE_FREE") == "1") return null;
                using (var k = Registry.CurrentUser.OpenSubKey(RegPath))
                {
                    var raw = k?.GetValue("License") as string;
                    // Each read opens the registry and checks the signature again, so a stored key
                    // that no longer verifies reads as unlicensed.
                    return raw == null ? null : Verify(raw);
                }
            }
        }

        public static event Action Changed;

        /// <summary>
        /// Verifies before writing, so a refused key leaves any stored license untouched, returns
        /// null and does not raise Changed.
        /// </summary>
        public static License Activate(string raw)
        {
            var clean = Normalize(raw);
            var lic = Verify(clean);
            if (lic == null) return null;
            using (var k = Registry.CurrentUser.CreateSubKey(RegPath)) k.SetValue("License", clean);
            Changed?.Invoke();
            return lic;
        }

        public static void Deactivate()
        {
            // DeleteValue with false does not throw when no value is stored; Changed fires in
            // either case.
            using (var k = Registry.CurrentUser.CreateSubKey(RegPath)) k.DeleteValue("License", false);
            Changed?.Invoke();
        }

        /// <summary>
        /// Removes every whitespace character, including line breaks inside a key pasted across
        /// lines.
        /// </summary>
        public static string Normalize(string raw) => new string((raw ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray());

        /// <summary>Confere o prefixo, a assinatura (autor ou loja) e se a licença vale neste computador;
        /// devolve null quando não vale.</summary>
        public static License Verify(string raw)
        {
            // Example: "PCLIMPO-abc.def" gives payload text "abc" and signature text "def"; a key
            // with no dot, or with more than one, is refused. The author key is tried first and
            // its result kept, because Accepts needs to know who signed.
            var key = Normalize(raw);
            if (!key.StartsWith(Prefix, StringComparison.Ordinal)) return null;
            var parts = key.Substring(Prefix.Length).Split('.');
            if (parts.Length != 2) return null;
            var payload = Base64UrlDecode(parts[0]);
            var sig = Base64UrlDecode(parts[1]);
            if (payload == null || sig == null) return null;
            bool byAuthor = Ed25519.Verify(Convert.FromBase64String(AuthorKey), payload, sig);
            if (!byAuthor && !Ed25519.Verify(Convert.FromBase64String(StoreKey), payload, sig)) return null;
            // A JSON error is caught and reported as null, the same as a bad signature.
            try
            {
                var ser = new DataContractJsonSerializer(typeof(License));
                using (var ms = new MemoryStream(payload))
                {
                    var lic = (License)ser.ReadObject(ms);
                    // A payload with no name or with a revoked Id is refused even when the
                    // signature is good.
                    if (lic == null || string.IsNullOrEmpty(lic.Name) || Revoked.Contains(lic.Id)) return null;
                    return Accepts(lic, byAuthor, MachineId.Code) ? lic : null;
                }
            }
            catch { return null; }
        }

        /// <summary>Licença "dono" só vale assinada pelo autor. As demais: <c>Machine</c> vazio = licença
        /// nova, vale em qualquer computador; preenchido = antiga, chumbada a um computador, que continua
        /// válida quando o código bate.</summary>
        public static bool Accepts(License lic, bool byAuthor, string machineCode)
        {
            if (lic == null) return false;
            // The type check comes first, so a "dono" license is decided by its signer alone and
            // its Machine field is never read.
            if (lic.Type == "dono") return byAuthor;
            return string.IsNullOrEmpty(lic.Machine) || MachineId.Same(lic.Machine, machineCode);
        }

        /// <summary>Assinatura válida e bem formada, mesmo que a licença seja de outra máquina (ainda é uma
        /// licença de verdade — o problema é o host, não a assinatura).</summary>
        public static bool SignatureValid(string raw)
        {
            // Same parsing as Verify, but accepts either embedded key and skips the JSON,
            // revocation and machine checks.
            var key = Normalize(raw);
            if (!key.StartsWith(Prefix, StringComparison.Ordinal)) return false;
            var parts = key.Substring(Prefix.Length).Split('.');
            if (parts.Length != 2) return false;
            var payload = Base64UrlDecode(parts[0]);
            var sig = Base64UrlDecode(parts[1]);
            return payload != null && sig != null && PublicKeys.Any(k => Ed25519.Verify(Convert.FromBase64String(k), payload, sig));
        }

        public static byte[] Base64UrlDecode(string s)
        {
            try
            {
                // Converts the URL-safe alphabet back to standard base64 and pads to a multiple of
                // four, so a 6-character part gets "==". Malformed text, including a null string,
                // returns null instead of throwing.
                var b64 = s.Replace('-', '+').Replace('_', '/');
                while (b64.Length % 4 != 0) b64 += "=";
                return Convert.FromBase64String(b64);
            }
            catch { return null; }
        }

        public static string Utf8(byte[] b) => System.Text.Encoding.UTF8.GetString(b);

        /// <summary>Mensagem amigável para ativação que falhou: aponta o problema real quando dá para
        /// descobrir.</summary>
        public static string Explain(string raw)
        {
            // Checks in order: a wrong prefix, then a payload bound to a different machine. A key
            // with another product's prefix gets its own message. Only the payload is read here;
            // the signature is not checked.
            var key = Normalize(raw);
            if (!key.StartsWith(Prefix, StringComparison.Ordinal))
                return key.StartsWith("MACLIMPO-") ? "Esta é uma licença do MacLimpo. O PCLimpo precisa de uma licença própria." : "Licença inválida. Confira se copiou inteira.";
            try
            {
                var parts = key.Substring(Prefix.Length).Split('.');
                var ser = new DataContractJsonSerializer(typeof(License));
                using (var ms = new MemoryStream(Base64UrlDecode(parts[0])))
                {
                    var lic = (License)ser.ReadObject(ms);
                    // Mirrors Accepts: only a non-"dono" payload bound to a machine that
                    // MachineId.Matches rejects gets this message, with the stored code inserted
                    // into the localized text.
                    if (lic != null && lic.Type != "dono" && !string.IsNullOrEmpty(lic.Machine) && !MachineId.Matches(lic.Machine))
                        return Localization.T("Esta licença antiga é de outro computador ({0}). Fale com a gente pelo WhatsApp que trocamos por uma licença nova, que vale em todos os seus computadores.", lic.Machine);
                }
            }
            catch { }
            // Decoding or JSON errors, and every case not caught above, end here with the generic
            // message.
            return "Licença inválida. Confira se copiou inteira.";
        }
    }
}
