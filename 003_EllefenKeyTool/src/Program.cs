/*
 * Parses one command word plus an optional argument, sends it to the matching static GarraRix call
 * and prints the result to stdout. Commands that write first call RequireAdmin, whose exception is
 * caught by Main's single handler. Usage errors print the usage text and return 2. Any exception
 * from a command prints its type name and message to stderr and returns 1.
 */
using System.Security.Principal;
using System.Text;
using System.Text.Json;

using Ellefen.Key;

// EllefenKeyTool — マシンキー管理CLI
//
// PC単位のデバイスキー (device_key) を管理する。書き込み系コマンドはすべて管理者権限必須
// （呼び出し元 = インストーラのカスタムアクションは elevated 済みで動かす）。
//
// 終了コード: 0=成功 / 1=失敗（stderr に詳細）/ 2=使い方の誤り。

namespace EllefenKeyTool;

internal static class Program
{
    // このファイル1ファイルの CLI なので使い方文字列もここに置く（別クラスに切り出す規模ではない）。
    private const string Usage =
        "EllefenKeyTool - SmartNVR デバイスキー管理 (PC単位 / ECDSA P-256 / マシンキー)\r\n" +
        "\r\n" +
        "  init        鍵がなければ作成し、全ユーザーが使えるようにDACLを設定 (要管理者。冪等)\r\n" +
        "  info        存在確認と公開鍵・key_id をJSONで出力 (標準ユーザー可)\r\n" +
        "  selftest    署名して検証する (標準ユーザーで実行して、権限を確認する用)\r\n" +
        "  sign <文字列>  UTF-8の文字列に署名してbase64で出力 (Lambdaの手動テスト用。署名対象は \"{nonce}.{device_id}\")\r\n" +
        "  fix-acl     鍵のDACLを再設定 (要管理者)\r\n" +
        "  repair      init と fix-acl を続けて実行 (要管理者。冪等。インストーラ/アプリの「修復」用)\r\n" +
        "  delete     鍵を削除 (要管理者。device_idが変わる)\r\n" +
        "\r\n" +
        "終了コード: 0=成功 / 1=失敗 / 2=使い方の誤り";

    private static int Main(string[] args)
    {
        // Allows one or two arguments, and only "sign" reads the second. Any other command
        // silently ignores an extra argument, so "init foo" still runs init.
        if (args.Length < 1 || args.Length > 2)
        {
            Console.Error.WriteLine(Usage);
            return 2;
        }

        try
        {
            // Lowercasing makes command names case-insensitive, so "INIT" and "Fix-Acl" are both
            // accepted.
            switch (args[0].ToLowerInvariant())
            {
                case "init":
                    RequireAdmin();
                    Console.WriteLine(GarraRix.EnsureCreated() ? "created" : "already exists (unchanged)");
                    return 0;
                case "info":
                    return Info();
                case "selftest":
                    return SelfTest();
                case "sign":
                    if (args.Length != 2)
                    {
                        Console.Error.WriteLine(Usage);
                        return 2;
                    }
                    Console.WriteLine(GarraRix.SignBase64(args[1]));
                    return 0;
                case "fix-acl":
                    RequireAdmin();
                    GarraRix.FixAcl();
                    Console.WriteLine("acl updated");
                    return 0;
                case "repair":
                    RequireAdmin();
                    // FixAcl runs whatever EnsureCreated returns; the bool only chooses which
                    // message is printed.
                    bool createdRepair = GarraRix.EnsureCreated();
                    GarraRix.FixAcl();
                    Console.WriteLine(createdRepair ? "created, acl updated" : "already exists (unchanged), acl updated");
                    return 0;
                case "delete":
                    RequireAdmin();
                    Console.WriteLine(GarraRix.Delete() ? "deleted" : "not found");
                    return 0;
                default:
                    Console.Error.WriteLine(Usage);
                    return 2;
            }
        }
        catch (Exception e)
        {
            // Only the exception type name and message are printed, not the stack trace. An
            // UnauthorizedAccessException from RequireAdmin therefore shows as "ERROR
            // UnauthorizedAccessException: …".
            Console.Error.WriteLine("ERROR " + e.GetType().Name + ": " + e.Message);
            return 1;
        }
    }

    /// <summary>公開鍵・key_id を機械向けJSONで出力する。鍵が無ければ exists=false で終了コード1。</summary>
    private static int Info()
    {
        string userName = CurrentUserName();
        // A missing key gives compact one-line JSON and exit 1, while the found case is indented,
        // so callers should test the exit code or the exists field.
        if (!GarraRix.Exists())
        {
            Console.WriteLine(JsonSerializer.Serialize(new { exists = false, user = userName }));
            return 1;
        }
        Console.WriteLine(JsonSerializer.Serialize(new
        {
            exists = true,
            user = userName,
            key_id = GarraRix.GetKeyId(),
            public_key = GarraRix.GetPublicKeyBase64()
        }, new JsonSerializerOptions { WriteIndented = true }));
        return 0;
    }

    /// <summary>署名と検証を一往復して、このプロセスが鍵を扱える権限があるかを verify する。</summary>
    private static int SelfTest()
    {
        // The "N" format gives 32 hex digits with no hyphens, so each run signs a fresh message.
        byte[] message = Encoding.UTF8.GetBytes("selftest." + Guid.NewGuid().ToString("N"));
        byte[] signature = GarraRix.Sign(message);
        // The length test short-circuits, so Verify is skipped unless the signature is 64 bytes,
        // the size of two 32-byte P-256 values.
        bool ok = signature.Length == 64 && GarraRix.Verify(message, signature);
        Console.WriteLine($"user={CurrentUserName()} sign+verify={(ok ? "OK" : "NG")} (sig {signature.Length} bytes)");
        return ok ? 0 : 1;
    }

    /// <summary>表示用のユーザー名（Windows はドメイン付き）。</summary>
    private static string CurrentUserName()
    {
        return OperatingSystem.IsWindows()
            ? WindowsIdentity.GetCurrent().Name
            : Environment.UserName;
    }

    /// <summary>書き込み要求の事前検査。権限不足なら分かりやすい例外（終了コード1）にする。</summary>
    private static void RequireAdmin()
    {
        // A non-elevated process throws here, before any key call runs, and Main maps the
        // exception to exit code 1.
        if (!Environment.IsPrivilegedProcess)
        {
            throw new UnauthorizedAccessException("管理者権限で実行してください。");
        }
    }
}
