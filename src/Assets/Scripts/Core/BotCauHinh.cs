/*
 * Reads bot settings from the process command-line arguments once, in the static constructor,
 * leaving the defaults if the arguments cannot be read. Each recognized flag takes the next
 * argument as its value. When -bot is present, empty fields are then filled: a random account and
 * a character name built from the account.
 */
using System;
using System.Globalization;
using UnityEngine;

// Cấu hình bot đọc từ tham số dòng lệnh
public static class BotCauHinh {
    public static readonly bool Bat;
    public static readonly string TaiKhoan = "";
    public static readonly string MatKhau = "";
    public static readonly string TenNhanVat = "";
    public static readonly string MayChu = "";
    public static readonly float Nhip = 1f;
    public static readonly string MaQua = "test";

    static BotCauHinh() {
        string[] args;
        try { args = Environment.GetCommandLineArgs(); }
        catch { return; }

        for (int i = 0; i < args.Length; i++) {
            // Flags are matched case-insensitively; the values keep their original case.
            string a = args[i].ToLowerInvariant();
            // The last argument gets an empty value, because there is nothing after it.
            string v = i + 1 < args.Length ? args[i + 1] : "";
            switch (a) {
                case "-bot":         Bat = true; break;
                case "-bottk":       TaiKhoan = v; break;
                case "-botmk":       MatKhau = v; break;
                case "-botten":      TenNhanVat = v; break;
                case "-botmaychu":   MayChu = v; break;
                case "-botcode":     MaQua = v; break;
                case "-botnhip":
                    float n;
                    // Nhip accepts only a positive invariant-culture number and clamps it to
                    // 0.1–10. For example, 20 becomes 10, while 0 or text keeps the default of 1.
                    if (float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out n) && n > 0f)
                        Nhip = Mathf.Clamp(n, 0.1f, 10f);
                    break;
            }
        }
        if (!Bat) return;

        // Gives a random account from bot100 to bot998.
        if (string.IsNullOrEmpty(TaiKhoan)) TaiKhoan = "bot" + UnityEngine.Random.Range(100, 999);
        if (string.IsNullOrEmpty(MatKhau)) MatKhau = "BOT_PASSWORD_PLACEHOLDER";
        if (string.IsNullOrEmpty(TenNhanVat)) {
            string s = "";
            foreach (char c in TaiKhoan) {
                // Keeps only ASCII letters and digits. For example, bot_42 becomes bot42, and then
                // Bot42 after capitalising the first character.
                if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9')) s += c;
            }
            // Short results are padded with a Bot prefix, so s is never empty when s[0] is read
            // below.
            if (s.Length < 3) s = "Bot" + s;
            if (s.Length > 15) s = s.Substring(0, 15);
            TenNhanVat = char.ToUpperInvariant(s[0]) + s.Substring(1);
        }
    }
}
