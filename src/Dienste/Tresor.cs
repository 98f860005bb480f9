/*
 * Encrypts records with a random data key. Each user gets that key wrapped by a key derived from
 * their password, so opening a user's hull with the right password returns the data key, which
 * then decrypts the records. Wrong secrets and damaged packets both surface as a null from Oeffnen
 * or an exception from Entschluesseln. Emergency codes are random text in an easy-to-read
 * alphabet, and CodeNormalisieren brings typed input back to that form.
 */
using System.Security.Cryptography;
using System.Text;
using PflegeApp.Modelle;

namespace PflegeApp.Dienste;

/// <summary>
/// Die Verschlüsselung der sensiblen Daten.
/// </summary>
/// <remarks>
/// Der <b>Datenschlüssel</b> verpackt die Daten; je Benutzer liegt er mit dessen Passwort
/// verpackt vor. Ein Passwortwechsel verpackt nur den Schlüssel neu.
///
/// AES-256-GCM mit 12-Byte-Nonce und 16-Byte-Tag. Das Geheimnis wird mit
/// PBKDF2-SHA256 und 16-Byte-Salz (210.000 Iterationen) auf 32 Byte gestreckt.
/// </remarks>
public static class Tresor
{
    /// <summary>
    /// Iterations, salt and key length together decide the derived key, so changing any of them
    /// stops existing hulls from opening.
    /// </summary>
    private const int Iterationen = 210_000;       // PBKDF2 – genug, dass Raten teuer wird
    private const int SchluesselLaenge = 32;       // AES-256
    private const int NonceLaenge = 12;            // GCM
    private const int TagLaenge = 16;              // GCM

    // Ohne I/O/0/1: bei einem Notfallschlüssel zählt jede Verwechslung
    private const string CodeZeichen = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    // -------------------------------------------------------------------
    //  Zufall und Ableitung
    // -------------------------------------------------------------------

    public static byte[] Zufall(int laenge) => RandomNumberGenerator.GetBytes(laenge);

    public static byte[] NeuerSchluessel() => Zufall(SchluesselLaenge);

    /// <summary>
    /// A null secret is derived as the empty string.
    /// </summary>
    public static byte[] Ableiten(string geheimnis, byte[] salz)
        => Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(geheimnis ?? ""), salz,
                                     Iterationen, HashAlgorithmName.SHA256, SchluesselLaenge);

    // -------------------------------------------------------------------
    //  Verpacken / Öffnen
    // -------------------------------------------------------------------

    /// <summary>Verpackt Klartext mit AES-GCM. Wer den Schlüssel hat, bekommt ihn wieder.</summary>
    public static Verpackt Verschluesseln(byte[] schluessel, byte[] klartext)
    {
        // The ciphertext has the same length as the plaintext. Each call draws a fresh nonce, so
        // one key can encrypt many packets.
        var paket = new Verpackt { Nonce = Zufall(NonceLaenge), Tag = new byte[TagLaenge], Daten = new byte[klartext.Length] };
        using var gcm = new AesGcm(schluessel, TagLaenge);
        gcm.Encrypt(paket.Nonce, klartext, paket.Daten, paket.Tag);
        return paket;
    }

    /// <summary>
    /// Öffnet ein Paket. Bei einem falschen Schlüssel oder verändertem Paket kommt
    /// <see cref="CryptographicException"/> – AES-GCM prüft die Echtheit mit.
    /// </summary>
    public static byte[] Entschluesseln(byte[] schluessel, Verpackt paket)
    {
        // Missing parts raise the same exception type as a wrong key, so the catch in Oeffnen
        // handles both cases.
        if (paket?.Nonce == null || paket.Tag == null || paket.Daten == null)
            throw new CryptographicException("Die verschlüsselten Daten sind unvollständig.");
        var klartext = new byte[paket.Daten.Length];
        using var gcm = new AesGcm(schluessel, TagLaenge);
        gcm.Decrypt(paket.Nonce, paket.Daten, paket.Tag, klartext);
        return klartext;
    }

    // -------------------------------------------------------------------
    //  Eigentümer: Geheimnis <-> Daten-Schlüssel
    // -------------------------------------------------------------------

    /// <summary>
    /// Verpackt den Daten-Schlüssel mit dem Passwort des Benutzers unter neuem Salz.
    /// </summary>
    public static void FuerBenutzerEinpacken(Benutzer benutzer, string passwort, byte[] datenSchluessel)
    {
        // Both the salt and the hull are replaced, while the data key stays the same, so the
        // records need no re-encryption.
        benutzer.Salz = Zufall(TagLaenge);
        benutzer.Huelle = Verschluesseln(Ableiten(passwort, benutzer.Salz), datenSchluessel);
    }

    /// <summary>Öffnet eine Hülle mit Salz und Geheimnis.</summary>
    /// <returns>der Daten-Schlüssel oder <c>null</c>, wenn das Geheimnis nicht passt</returns>
    public static byte[]? Oeffnen(byte[] salz, Verpackt huelle, string geheimnis)
    {
        // Missing salt or hull gives the same null as a wrong secret.
        if (salz == null || huelle == null) return null;
        try { return Entschluesseln(Ableiten(geheimnis, salz), huelle); }
        catch (CryptographicException) { return null; }
    }

    // -------------------------------------------------------------------
    //  Notfallschlüssel (Sicherheitsnummer)
    // -------------------------------------------------------------------

    /// <summary>Neue Sicherheitsnummer, leicht ablesbar: vierundzwanzig Zeichen in Vierergruppen.</summary>
    public static string NeuerNotfallCode()
    {
        // Each of the 24 random bytes becomes one character. A dash goes before positions 4, 8,
        // 12, 16 and 20, which makes six groups and 29 characters.
        var rand = Zufall(24);
        var sb = new StringBuilder();
        for (var i = 0; i < rand.Length; i++)
        {
            if (i > 0 && i % 4 == 0) sb.Append('-');
            sb.Append(CodeZeichen[rand[i] % CodeZeichen.Length]);
        }
        return sb.ToString();
    }

    /// <summary>Großbuchstaben, ohne Leerzeichen oder Trennstriche.</summary>
    public static string CodeNormalisieren(string code)
        => new string((code ?? "").ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());
}
