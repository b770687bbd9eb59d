/*
 * Keeps process-wide license state and drives the license workflows: the launch check, online
 * activation, building the offline request, and importing an offline license. The verification
 * result and the device fingerprint are cached in static fields. LicenseUpdated clears only the
 * verification cache, so the next VerifyLicense rereads the file. Every path uses the static
 * settings at the bottom, which must be assigned before any call.
 */
using misatro.TelteVan;
using MisaTro.Util;

namespace MisaTro.License
{
    /// ライセンス操作を扱う static クラス
    public static class LicenseManager
    {
        /// 認証済みライセンスの情報
        private static LicenseInfo? _licenseInfo = null;

        /// 現機器のフィンガープリント
        private static string? _fingerprint = null;

        // フィンガープリント取得
        private static string? GenerateFingerPrint()
        {
            if (_fingerprint is null)
            {
                try
                {
                    _fingerprint = DeviceFingerprint.Generate();
                }
                catch (Exception e)
                {
                    // The exception is logged and reported as null, so callers map it to their own
                    // "could not get fingerprint" result.
                    Log.Error("Could not get Fingerprint! " + e.Message);
                    return null;
                }
            }
            return _fingerprint;
        }

        /// ライセンス確認結果を破棄
        public static void LicenseUpdated()
        {
            // The fingerprint cache is deliberately left untouched, because only the license file
            // has changed.
            _licenseInfo = null;
        }

        public static LicenseInfo VerifyLicense()
        {
            if (_licenseInfo == null)
            {
                // Checking the file first avoids computing a fingerprint when there is no license.
                // If LicenseFilePath is still empty, File.Exists returns false and the result is
                // NotFound.
                if (!File.Exists(LicenseFilePath))
                {
                    _licenseInfo = new LicenseInfo(LicenseCheck.NotFound);
                }
                else
                {
                    var fingerprint = GenerateFingerPrint();
                    if (fingerprint is null)
                    {
                        _licenseInfo = new LicenseInfo(LicenseCheck.CouldNotGetFingerprint);
                    }
                    else
                    {
                        // BoxId serves as the device ID compared against the payload's
                        // "device_id".
                        _licenseInfo = LicenseFileVerifier.VerifyFile(LicenseFilePath, BoxId, LicensePublicKeyBase64, fingerprint);
                    }
                }
            }
            return _licenseInfo;
        }

        /// <summary>
        /// プログラムのライセンスチェック
        /// </summary>
        /// <returns>起動判定(true は起動を許可)と確認結果</returns>
        public static (bool, LicenseInfo) CheckLaunch(
        )
        {
            // フィンガープリント取得不良は起動を拒否しない
            var info = VerifyLicense();

            // Valid、NotFound(体験版)、フィンガープリント取得失敗 -> 起動
            var allowLaunch
                = info.Check is LicenseCheck.Valid or LicenseCheck.NotFound or LicenseCheck.CouldNotGetFingerprint;
            // BadSignature, Malformed, WrongDevice and WrongFingerprint refuse launch. The other
            // three results allow it.
            return (allowLaunch, info);
        }

        /// <summary>
        /// ライセンスをオンライン認証する
        /// </summary>
        /// <param name="licenseId">入力済みのライセンスID</param>
        /// <param name="name">デバイス登録に使う名前</param>
        /// <returns>認証結果</returns>
        public static async Task<ActivationResult> ActivateAsync(string licenseId, string name)
        {
            // ---- フィンガープリント取得&GarraRix確認 -----------------
            var fingerprint = GenerateFingerPrint();
            // The fingerprint is checked first, so neither the device key nor the network is
            // touched when it is unavailable.
            if (fingerprint is null)
                return new(
                        false,
                        ActivationError.CouldNotGetFingerprint,
                        "Cloud not get fingerprint!"
                );

            var checkStatus = Ellefen.Key.GarraRix.CheckStatus();
            if (checkStatus != Ellefen.Key.DeviceKeyStatus.Valid)
            {
                var str = "DeviceKey status is invalid! " + checkStatus;
                Log.Error(str);
                return new(
                        false,
                        ActivationError.DeviceKeyError,
                        str
                );
            }

            // ---- デバイス登録 ---------------------------------------
            try
            {
                // Device registration must succeed before activation is attempted. Only
                // DeviceRegisterException is turned into a result; other exceptions propagate.
                await DeviceRegister.Register(
                        BoxId,
                        Ellefen.Key.GarraRix.GetPublicKeyBase64(),
                        name
                );
            }
            catch (DeviceRegisterException ex)
            {
                Log.Error("[ActivateAsync] Fail to register device! " + ex.Message);
                return new(
                        false,
                        ActivationError.CouldNotRegisterDevice,
                        "Fail to register device! " + ex.Message
                );
            }

            // ---- ライセンス認証 -------------------------------------
            using var client = new LicenseActivationClient(
                ActivationEndpoint,
                BoxId,
                LicenseFilePath,
                LicensePublicKeyBase64,
                new GarraRixSigner()
            );
            // The client needs only the fingerprint; it normalizes and validates the entered ID
            // itself.
            var result = await client.ActivateAsync(licenseId, fingerprint);

            // Runs whether activation succeeded or failed, so the next VerifyLicense always
            // rereads the file.
            LicenseUpdated();

            return result;
        }

        /// <summary>
        /// オフライン認証リクエストのjson文字列を生成する
        /// </summary>
        /// <param name="licenseId">入力済みのライセンスID</param>
        /// <returns>リクエストjson文字列、生成に失敗すれば null</returns>
        public static string? ExportLicenseRequest(
                string licenseId
        )
        {
            try
            {
                var fingerprint = GenerateFingerPrint();
                if (fingerprint is null)
                {
                    Log.Error("Could not get Fingerprint!");
                    return null;
                }

                var checkStatus = Ellefen.Key.GarraRix.CheckStatus();
                if (checkStatus != Ellefen.Key.DeviceKeyStatus.Valid)
                {
                    Log.Error("DeviceKey status is invalid! " + checkStatus);
                    return null;
                }

                var publicKey = Ellefen.Key.GarraRix.GetPublicKeyBase64();
                // The same UTC timestamp string is used both in the signed message and in the
                // JSON, so the two match exactly.
                var createdAt = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture);

                // 署名メッセージはサーバー版オンラインとの再利用防止のために offline. で始める
                var message = $"offline.{BoxId}.{licenseId}.{fingerprint}.{publicKey}.{createdAt}";
                var signature = Ellefen.Key.GarraRix.SignBase64(message);

                var obj = new Dictionary<string, object?>
                {
                    ["v"] = 1,
                    ["type"] = "offline-activation-request",
                    ["device_id"] = BoxId,
                    ["public_key"] = publicKey,
                    ["fingerprint"] = fingerprint,
                    ["license_id"] = licenseId,
                    ["name"] = Environment.MachineName,
                    ["created_at"] = createdAt,
                    ["signature"] = signature,
                };

                // Any exception in this method, including one thrown by signing, is logged and
                // turned into a null return.
                return System.Text.Json.JsonSerializer.Serialize(
                    obj, new System.Text.Json.JsonSerializerOptions() { WriteIndented = true });
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                return null;
            }
        }

        // オフラインで取得した license.jsonをインポートして
        // デバイスにライセンスを適用する
        public static async Task<LicenseInfo> ImportLicenseAsync(string licenseJson)
        {
            var fingerprint = GenerateFingerPrint();
            if (fingerprint is null)
            {
                Log.Error(
                        "[ImportLicenseAsync] Could not get Fingerprint!"
                );
                return new(LicenseCheck.CouldNotGetFingerprint);
            }

            // The text is verified against this device's ID and fingerprint before anything is
            // written. It is then saved with the same temp-file-and-move step used in online
            // activation.
            var info = LicenseFileVerifier.VerifyJson(licenseJson, LicensePublicKeyBase64, BoxId, fingerprint);
            if (info.Check == LicenseCheck.Valid)
            {
                // ---- 検証済みのライセンスファイルを保存 ---------------
                Directory.CreateDirectory(Path.GetDirectoryName(LicenseFilePath)!);
                var tmp = LicenseFilePath + ".tmp";
                await File.WriteAllTextAsync(tmp, licenseJson, new System.Text.UTF8Encoding(false));
                File.Move(tmp, LicenseFilePath, overwrite: true);
                // The cache is cleared only after a successful save. Invalid input leaves both the
                // file and the cached result as they were.
                LicenseUpdated();
            }
            else
            {
                Log.Error("[ImportLicenseAsync] License file is not valid!");
            }

            return info;
        }

        /// <summary>
        /// All four settings start empty and are read on every call, so they must be assigned
        /// before any license operation.
        /// </summary>
        public static string BoxId { get; set; } = string.Empty;
        public static string ActivationEndpoint { get; set; } = string.Empty;
        public static string LicenseFilePath { get; set; } = string.Empty;
        public static string LicensePublicKeyBase64 { get; set; } = string.Empty;
    }
}
