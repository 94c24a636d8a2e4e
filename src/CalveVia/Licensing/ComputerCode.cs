/*
 * Derives and validates a computer code: the SHA-256 of a fixed prefix plus the machine GUID,
 * written as PC1- followed by eight dash-separated groups of eight uppercase hex digits. Normalize
 * trims and uppercases its input and accepts either that grouped form or PC1- followed by 64
 * ungrouped hex digits. It returns the grouped form and throws ArgumentException for anything
 * else.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Mail;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace CalveVia.Licensing
{
    public static class ComputerCode
    {
        public static string FromMachineGuid(string machineGuid)
        {
            // An empty GUID is rejected like an unparsable one. The "D" format rewrites the GUID
            // as lowercase hyphenated text, so input casing or braces do not change the hash.
            if (!Guid.TryParse(machineGuid, out var guid) || guid == Guid.Empty)
                throw new ArgumentException("Identificador do Windows indisponível.");
            var bytes = Encoding.UTF8.GetBytes("CALVEVIA/MACROPAD/PC1/" + guid.ToString("D"));
            // Thirty-two hash bytes become 64 uppercase hex characters, which is exactly the eight
            // 8-character slices that Format takes.
            var hash = Convert.ToHexString(SHA256.HashData(bytes));
            return Format(hash);
        }

        public static string Normalize(string code)
        {
            var normalized = (code ?? "").Trim().ToUpperInvariant();
            if (!normalized.StartsWith("PC1-", StringComparison.Ordinal))
                throw new ArgumentException("Copia o código PC1 completo apresentado pelo MACROPAD PRO.");

            var hex = normalized.Substring(4).Replace("-", "");
            if (hex.Length != 64 || hex.Any(c => !Uri.IsHexDigit(c)))
                throw new ArgumentException("Código do computador inválido. Copia o código PC1 completo.");

            var canonical = Format(hex);
            // Other dash placements are rejected; for example, groups of four leave valid hex
            // after dashes are removed but match neither accepted form.
            if (normalized != canonical && normalized != "PC1-" + hex)
                throw new ArgumentException("Formato do código do computador inválido.");
            return canonical;
        }

        private static string Format(string hex) =>
            "PC1-" + string.Join("-", Enumerable.Range(0, 8).Select(i => hex.Substring(i * 8, 8)));
    }
}
