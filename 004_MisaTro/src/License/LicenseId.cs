/*
 * Generates and validates license IDs of the form "LC4-XXXX-XXXX-XXXX-XXXX". There are 16 body
 * characters from a 32-symbol alphabet, and the last one is a weighted mod-32 check character.
 * Normalize turns user input into the bare 16-character body, IsWellFormed checks its length, its
 * alphabet and the check character, and Generate produces new IDs that pass that check.
 */
using System.Security.Cryptography;
using System.Text;

namespace MisaTro.License
{
    /// <summary>
    /// ライセンスID: "LC4-XXXX-XXXX-XXXX-XXXX"(15ランダム文字 + 重み付き mod-32 チェック文字)。
    ///
    /// アルファベットは Crockford の32文字("0123456789ABCDEFGHJKMNPQRSTVWXYZ"。I/L/O/U を含まない)で、
    /// 最後の1文字はチェック文字(残り15文字に対する重み付き mod 32)。入力ミスをサーバーに問い合わせずに検出する。
    /// Crockford の O→0・I/L→1 の自動修正に倣い、I/L/O は入力時に自動変換する(Normalize)。
    /// </summary>
    public static class LicenseId
    {
        /// <summary>
        /// The position of a character in this string is its numeric value, from 0 to 31.
        /// </summary>
        private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

        private const string Prefix = "LC4";

        /// <summary>
        /// 整形済みの新しいライセンスID("LC4-XXXX-XXXX-XXXX-XXXX")を暗号論的乱数で生成する。
        /// </summary>
        public static string Generate()
        {
            // Fifteen random symbols plus the check symbol at index 15.
            var body = new char[16];
            for (var i = 0; i < 15; i++)
                body[i] = Alphabet[RandomNumberGenerator.GetInt32(32)];
            body[15] = CheckChar(body.AsSpan(0, 15));
            var s = new string(body);
            return $"{Prefix}-{s.Substring(0, 4)}-{s.Substring(4, 4)}-{s.Substring(8, 4)}-{s.Substring(12, 4)}";
        }

        // 正規化: 大文字化、空白/ハイフン除去、I/L/O の自動修正(Crockford)
        public static string Normalize(string input)
        {
            var s = input.Trim().ToUpperInvariant();
            // The prefix is dropped only when followed by a hyphen. "LC4 0123…" keeps "LC4", L
            // becomes 1, and the longer result fails the length check.
            if (s.StartsWith("LC4-"))
                s = s.Substring(Prefix.Length + 1);
            var sb = new StringBuilder();
            foreach (var ch in s)
            {
                if (ch == '-' || char.IsWhiteSpace(ch))
                    continue;
                sb.Append(ch switch { 'I' or 'L' => '1', 'O' => '0', _ => ch });
            }
            return sb.ToString();
        }

        /// <summary>
        /// 利用者入力がライセンスIDとして正しい形式か検証する
        /// </summary>
        /// <param name="input">利用者がライセンス画面に入力したテキスト</param>
        /// <param name="normalized">正規化済みの文字列</param>
        /// <returns>ライセンスID妥当性</returns>
        public static bool IsWellFormed(string input, out string normalized)
        {
            // The out value is always set, even when the method then returns false.
            normalized = Normalize(input);
            // 文字数チェック
            if (normalized.Length != 16)
                return false;

            // 文字チェック
            foreach (var ch in normalized)
                if (Alphabet.IndexOf(ch) < 0)
                    return false;

            // For example, "1" followed by fourteen '0' symbols gives sum 1 × 1 = 1, so the 16th
            // character must be '1'.
            return CheckChar(normalized.AsSpan(0, 15)) == normalized[15];
        }

        // 重み付き mod 32: 各文字の値 d に 2*i+1 (i = 位置) を掛けて合計し、32で割った余りをアルファベットに引き当てる
        // 重みが奇数のため、1文字だけの誤りは必ず検出する
        private static char CheckChar(ReadOnlySpan<char> body)
        {
            // The largest possible sum is 31 × (1 + 3 + … + 29) = 31 × 225 = 6975, so int cannot
            // overflow.
            var sum = 0;
            for (var i = 0; i < body.Length; i++)
                sum += (2 * i + 1) * Alphabet.IndexOf(body[i]);
            return Alphabet[sum % 32];
        }
    }
}
