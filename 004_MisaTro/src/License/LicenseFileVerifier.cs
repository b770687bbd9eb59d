/*
 * Checks a license document, read from disk or passed as text, and reports a LicenseCheck together
 * with the license fields. The outer JSON holds a Base64 payload and a Base64 signature. The
 * signature is checked over the decoded payload bytes with an ECDSA SubjectPublicKeyInfo key, and
 * only then is the payload parsed. It must then match the version, the device ID and the
 * fingerprint. Structural and cryptographic failures are all folded into Malformed.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace MisaTro.License
{
    /// <summary>
    /// ライセンスファイル(生JSON)の検証。署名は ECDSA SHA-256 で、
    /// Base64 で格納されたペイロード JSON のバイト列に対して行われている。
    /// </summary>
    public static class LicenseFileVerifier
    {
        /// <summary>
        /// ライセンスファイルを検証する
        /// </summary>
        /// <param name="licenseFilePath">パス</param>
        /// <param name="deviceId">デバイスID</param>
        /// <param name="licensePublicKeyBase64">署名鍵Base64</param>
        /// <param name="fingerprint">フィンガープリント(PC情報からのハッシュ値)</param>
        /// <returns>検証結果</returns>
        public static LicenseInfo VerifyFile(
            string licenseFilePath,
            string deviceId,
            string licensePublicKeyBase64,
            string? fingerprint
        )
        {
            // NotFound is returned without reading the file. Read errors are not caught here.
            if (!File.Exists(licenseFilePath))
                return new LicenseInfo(LicenseCheck.NotFound);
            var jsonText = File.ReadAllText(licenseFilePath);
            return VerifyJson(jsonText, licensePublicKeyBase64, deviceId, fingerprint);
        }

        public static LicenseInfo VerifyJson(
            string json,
            string publicKeyBase64,
            string deviceId,
            string? fingerprint
        )
        {
            try
            {
                using var doc = JsonDocument.Parse(json);

                var payloadStr = doc.RootElement.GetProperty("payload").GetString()!;   // 署名対象のペイロード JSON(Base64)
                // The signature covers these exact decoded bytes, not a re-serialization, so
                // whitespace or key order inside the payload cannot affect verification.
                var payloadBytes = Convert.FromBase64String(payloadStr);
                var sig = Convert.FromBase64String(doc.RootElement.GetProperty("signature").GetString()!);

                using var ecdsa = ECDsa.Create();
                // A key that is not valid SubjectPublicKeyInfo DER throws CryptographicException,
                // which becomes Malformed, not BadSignature.
                ecdsa.ImportSubjectPublicKeyInfo(   // X.509 SubjectPublicKeyInfo の Base64 から公開鍵を Import
                    Convert.FromBase64String(publicKeyBase64),
                    out _
                );
                // The signature is expected as a DER (r, s) sequence, not the fixed-length IEEE
                // P1363 format, so a signature in the wrong encoding fails as BadSignature.
                if (!ecdsa.VerifyData(
                        payloadBytes,
                        sig,
                        HashAlgorithmName.SHA256,
                        DSASignatureFormat.Rfc3279DerSequence
                ))
                    return new LicenseInfo(LicenseCheck.BadSignature);

                // The payload is parsed only after the signature has passed, so unsigned content
                // is never read.
                using var payloadDoc = JsonDocument.Parse(payloadBytes); // 署名検証後にパースする
                var p = payloadDoc.RootElement;
                // Only version 1 is accepted. A missing "v" throws KeyNotFoundException and a
                // non-numeric one throws a format error, and both are reported as Malformed.
                if (p.GetProperty("v").GetInt32() != 1)
                    return new LicenseInfo(LicenseCheck.Malformed);
                var tier = p.GetProperty("tier").GetString();
                var licenseId = p.GetProperty("license_id").GetString();
                // An absent or empty "support_until" both become null.
                var supportUntil = p.TryGetProperty("support_until", out var su) ? su.GetString() : null;
                if (string.IsNullOrEmpty(supportUntil))
                    supportUntil = null; // 未設定は無期限
                // The device is checked before the fingerprint, using an ordinal comparison. Tier
                // and ID are still returned so callers can show which license was found.
                if (!string.Equals(p.GetProperty("device_id").GetString(), deviceId, StringComparison.Ordinal))
                    return new LicenseInfo(          // 他PC流用
                            LicenseCheck.WrongDevice,
                            Tier: tier,
                            LicenseId: licenseId,
                            SupportUntil: supportUntil
                    );

                var payloadFingerprint = p.GetProperty("fingerprint").GetString();
                // Compared ordinally against the caller's fingerprint, so any difference in case
                // or length yields WrongFingerprint.
                if (!string.Equals(payloadFingerprint, fingerprint, StringComparison.Ordinal))
                    return new LicenseInfo(
                            LicenseCheck.WrongFingerprint,
                            Tier: tier,
                            LicenseId: licenseId,
                            SupportUntil: supportUntil
                    );


                return new LicenseInfo(
                        LicenseCheck.Valid,
                        Tier: tier,
                        LicenseId: licenseId,
                        SupportUntil: supportUntil
                );
            }
            catch (Exception ex)
                when (ex is JsonException or FormatException or CryptographicException
                      or KeyNotFoundException or InvalidOperationException or ArgumentException)
            {
                return new LicenseInfo(LicenseCheck.Malformed);
            }
        }
    }

    /// <summary>
    /// CouldNotGetFingerprint is never returned by the verifier. LicenseManager uses it when the
    /// fingerprint cannot be computed.
    /// </summary>
    public enum LicenseCheck
    {
        Valid,
        NotFound,
        Malformed,
        BadSignature,
        WrongDevice,
        WrongFingerprint,
        CouldNotGetFingerprint,
    }

    /// <summary>
    /// ライセンスファイル検証結果
    /// </summary>
    /// <param name="Check">検証の処理結果</param>
    /// <param name="Tier">ライセンスのプラン</param>
    /// <param name="LicenseId">ライセンスID</param>
    /// <param name="SupportUntil">サポート期限</param>
    public sealed record LicenseInfo(
            LicenseCheck Check,
            string? Tier = null,
            string? LicenseId = null,
            string? SupportUntil = null
    );
}
