/*
 * The cryptography shared with the phone app. A login code of 20 characters (five groups of four,
 * the alphabet of the multi-PC invitations) is the only thing handed to a person. From it both
 * sides derive the login id, the secret for the first login and the data key. Packages and reports
 * are sealed with AES-256-GCM; the associated data binds each message to its login and its kind,
 * so a report cannot be replayed as another kind or for another login. User names leave the office
 * only as a hash.
 */
using System.Security.Cryptography;
using System.Text;

namespace PflegeApp.Dienste;

/// <summary>
/// Anmeldecode, Ableitung und Verschlüsselung zwischen Büro und Handy-App.
/// </summary>
public static class HandyKrypto
{
    private const int NonceLaenge = 12, TagLaenge = 16;

    /// <summary>Was aus dem Anmeldecode folgt: Kennung, Anmeldegeheimnis und Schlüssel.</summary>
    public sealed class Ableitung
    {
        /// <summary>32 Hex-Zeichen, unter denen der Server den Zugang führt.</summary>
        public string LoginId { get; init; } = "";
        /// <summary>64 Hex-Zeichen für die erste Anmeldung am Handy.</summary>
        public string LoginGeheimnis { get; init; } = "";
        /// <summary>32 Byte für AES-256-GCM.</summary>
        public byte[] Schluessel { get; init; } = [];
    }

    /// <summary>Neuer Anmeldecode: 20 Zeichen in fünf Gruppen, wie die Einladungen für weitere PCs.</summary>
    public static string NeuerCode() => Verbund.NeuerCode();

    /// <summary>
    /// Gültig sind genau 20 Zeichen aus dem Code-Alphabet; Groß-/Kleinschreibung, Bindestriche und
    /// Leerzeichen sind egal.
    /// </summary>
    public static bool IstGueltig(string? code)
    {
        // CodeNormal keeps 0, 1, I and O, so the alphabet check below rejects them.
        var normal = Verbund.CodeNormal(code);
        return normal.Length == 20 && normal.All(z => Verbund.CodeZeichen.Contains(z));
    }

    /// <summary>
    /// Leitet Kennung, Anmeldegeheimnis und Schlüssel aus dem Code ab (PBKDF2-SHA256,
    /// 210.000 Runden); dauert spürbar, darum ruft man es in Task.Run auf.
    /// </summary>
    public static Ableitung Ableiten(string code)
    {
        var bytes = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(Verbund.CodeNormal(code)),
            Encoding.UTF8.GetBytes("PflegeApp-Handy-v1"), 210_000, HashAlgorithmName.SHA256, 80);
        // 16 bytes login id, 32 bytes login secret, 32 bytes data key.
        return new Ableitung
        {
            LoginId = Convert.ToHexString(bytes, 0, 16).ToLowerInvariant(),
            LoginGeheimnis = Convert.ToHexString(bytes, 16, 32).ToLowerInvariant(),
            Schluessel = bytes[48..80],
        };
    }

    /// <summary>Der Benutzername, wie er verglichen wird: klein und ohne Leerzeichen.</summary>
    public static string BenutzerNormal(string? benutzer)
        => new string((benutzer ?? "").Where(z => !char.IsWhiteSpace(z)).ToArray()).ToLowerInvariant();

    /// <summary>Prüfsumme des Benutzernamens für den Server (64 Hex-Zeichen); der Name selbst bleibt im Büro.</summary>
    public static string BenutzerHash(string? benutzer)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("PflegeApp-Benutzer|" + BenutzerNormal(benutzer)))).ToLowerInvariant();

    /// <summary>
    /// AES-256-GCM mit zufälliger Nonce; Ergebnis: Base64 aus Nonce (12), Geheimtext und Tag (16).
    /// </summary>
    public static string Verschluesseln(byte[] schluessel, string loginId, string art, string klartext)
    {
        var nonce = RandomNumberGenerator.GetBytes(NonceLaenge);
        var klar = Encoding.UTF8.GetBytes(klartext ?? "");
        var ergebnis = new byte[NonceLaenge + klar.Length + TagLaenge];
        nonce.CopyTo(ergebnis, 0);
        using var aes = new AesGcm(schluessel, TagLaenge);
        aes.Encrypt(nonce, klar, ergebnis.AsSpan(NonceLaenge, klar.Length),
            ergebnis.AsSpan(NonceLaenge + klar.Length), Zusatz(loginId, art));
        return Convert.ToBase64String(ergebnis);
    }

    /// <summary>
    /// Gegenstück zu <see cref="Verschluesseln"/>; null, wenn die Nachricht nicht lesbar ist
    /// (kaputt, falscher Schlüssel, andere Kennung oder Art).
    /// </summary>
    public static string? Entschluesseln(byte[] schluessel, string loginId, string? art, string? base64)
    {
        try
        {
            var daten = Convert.FromBase64String(base64 ?? "");
            if (schluessel is not { Length: 32 } || daten.Length < NonceLaenge + TagLaenge)
                return null;
            var laenge = daten.Length - NonceLaenge - TagLaenge;
            var klar = new byte[laenge];
            using var aes = new AesGcm(schluessel, TagLaenge);
            aes.Decrypt(daten.AsSpan(0, NonceLaenge), daten.AsSpan(NonceLaenge, laenge),
                daten.AsSpan(NonceLaenge + laenge), klar, Zusatz(loginId, art));
            return Encoding.UTF8.GetString(klar);
        }
        catch (Exception e) when (e is FormatException or CryptographicException)
        {
            return null;
        }
    }

    // Associated data: protocol tag, login id and kind of message.
    private static byte[] Zusatz(string? loginId, string? art)
        => Encoding.UTF8.GetBytes("PA1|" + loginId + "|" + art);
}
