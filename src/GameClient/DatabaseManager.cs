using System;
using System.Data;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Collections.Concurrent;
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;
using MySql.Data.MySqlClient;
using FishNet.Object;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.CodeGenerating;
using FishNet.Object.Synchronizing;
using FishNet.Transporting;
using GameKit.Dependencies.Utilities;

public partial class DatabaseManager : MonoBehaviour
{
    public static DatabaseManager Instance;

    // ========== Ghi CSDL NỀN ==========
    // Lệnh GHI được ĐƯA VÀO HÀNG và ghi bằng 1 LUỒNG RIÊNG, luồng chính không phải
    // chờ MySQL. Khi tắt, OnApplicationQuit chờ tối đa 15s cho hàng cạn.
    // Nếu server bị kill cứng (mất điện), vài việc cuối trong hàng có thể mất.
    // Việc ĐỌC vẫn đồng bộ.
    private static Thread luongGhi;
    private static long soVeGhi;

    // ==================================================
    // FILE LỆNH XOÁ SẠCH DỮ LIỆU
    // ==================================================
    // Server xét file này khi khởi động: CÓ FILE thì xoá sạch các bảng trong
    // BANG_DU_LIEU_FAM, xong thì xoá file. Lỗi thì giữ file để lần sau thử lại.
    public const string FILE_LENH_XOA_FAM = "XoaDuLieuFam.lenh";

    // Bảo đảm chỉ XÉT file lệnh 1 LẦN khi tiến trình còn sống.
    private static bool daXetLenhXoa;

    // Đánh dấu bảng đã bảo đảm xong — không hỏi lại CSDL mỗi phiên.
    private static bool xong_EnsureHonorTables = false;
    private static bool xong_EnsureTrapTable = false;
    private static bool xong_EnsureMarketTables = false;
    private static bool xong_EnsureThuocTable = false;
    private static bool xong_EnsureNightHunterTable = false;
    private static bool xong_EnsureFamTables = false;
    private static bool xong_EnsureFootballTables = false;
    private static bool xong_EnsureBeggarTables = false;
    private static bool xong_EnsurePrisonTable = false;
    private static bool xong_EnsureLotteryTables = false;
    private static bool xong_EnsureLoginRewardTables = false;
    private static bool xong_EnsureCloneTables = false;
    private static bool xong_EnsureDigTables = false;
    private bool daTaoBangToAm = false;

    // Số việc ghi còn chờ trong hàng.
    public static int SoViecChoGhi
    {
        get { return hangGhi.Count; }
    }

    private static void BatDauLuongGhi()
    {
        if (dangChayLuongGhi) return;
        dangChayLuongGhi = true;
        luongGhi = new Thread(() =>
        {
            foreach (Action viec in hangGhi.GetConsumingEnumerable())
            {
                try
                {
                    viec();
                }
                catch (Exception e)
                {
                    Debug.LogError("[DB nền] Lệnh ghi lỗi: " + e.Message);
                }
            }
        });
        luongGhi.IsBackground = true;
        luongGhi.Name = "NongTrai-GhiCSDL";
        luongGhi.Start();
    }

    private void XepHangGhi(Action viec)
    {
        if (viec == null) return;
        if (daDongHang)
        {
            ChayThang(viec);
            return;
        }
        if (!dangChayLuongGhi) BatDauLuongGhi();
        try
        {
            hangGhi.Add(viec);
        }
        catch (InvalidOperationException)
        {
            ChayThang(viec);
        }
    }

    // Băm chuỗi FNV-1a 32 bit.
    private static int Bam(string s)
    {
        if (string.IsNullOrEmpty(s)) return 0;
        uint h = 2166136261u;
        for (int i = 0; i < s.Length; i++)
        {
            h ^= s[i];
            h *= 16777619u;
        }
        return (int)h;
    }

    public void QuenVanTay(string username)
    {
        if (string.IsNullOrEmpty(username)) return;
        XepHangGhi(() =>
        {
            vanTay.Remove(username);
        });
    }

    // Ghi theo khoá: việc có vé cũ hơn vé đã ghi cho cùng khoá sẽ bị bỏ qua.
    private void GhiCoThuTu(string khoa, Action viec, bool ngay)
    {
        if (viec == null) return;
        long ve = Interlocked.Increment(ref soVeGhi);
        SoGhi so;
        lock (soGhiTheoKhoa)
        {
            if (!soGhiTheoKhoa.TryGetValue(khoa, out so))
            {
                so = new SoGhi();
                soGhiTheoKhoa[khoa] = so;
            }
        }
        Action ghi = () =>
        {
            lock (so.khoa)
            {
                if (so.daGhi > ve) return;
                viec();
                so.daGhi = ve;
            }
        };
        if (ngay)
        {
            ChayThang(ghi);
            return;
        }
        XepHangGhi(ghi);
    }

    private static void ChayThang(Action viec)
    {
        try
        {
            viec();
        }
        catch (Exception e)
        {
            Debug.LogError("[DB nền] " + e.Message);
        }
    }

    public void ChoGhiXong(int giayToiDa = 15)
    {
        if (daDongHang || !dangChayLuongGhi) return;
        daDongHang = true;
        hangGhi.CompleteAdding();
        if (luongGhi != null && luongGhi.IsAlive)
        {
            Debug.Log(string.Format("[DB nền] Đang ghi nốt {0} việc trước khi tắt...", hangGhi.Count));
            luongGhi.Join(giayToiDa * 1000);
        }
        dangChayLuongGhi = false;
    }

    private void OnApplicationQuit()
    {
        ChoGhiXong(15);
    }

    private static bool IsServerProcess()
    {
        foreach (string arg in Environment.GetCommandLineArgs())
        {
            if (arg.ToLower() == "-server") return true;
        }
        return false;
    }

    private static string ThemCauHinhPool(string chuoi)
    {
        if (string.IsNullOrEmpty(chuoi)) return chuoi;
        if (chuoi.ToLower().Contains("pooling")) return chuoi;
        if (!chuoi.TrimEnd().EndsWith(";")) chuoi += ";";
        return chuoi + "Pooling=true;MinimumPoolSize=4;MaximumPoolSize=48;ConnectionLifeTime=300;";
    }

    private string ResolveConnectionString()
    {
        return ThemCauHinhPool(DocChuoiKetNoi());
    }

    // Chuỗi kết nối: ưu tiên tham số -dbconn, sau đó file dbconfig.txt cạnh file chạy.
    private string DocChuoiKetNoi()
    {
        string[] args = Environment.GetCommandLineArgs();
        for (int i = 0; i < args.Length - 1; i++)
        {
            if (args[i].ToLower() == "-dbconn" && !string.IsNullOrEmpty(args[i + 1]))
            {
                Debug.Log("[DatabaseManager] Đã nạp cấu hình CSDL từ tham số dòng lệnh -dbconn.");
                return args[i + 1];
            }
        }
        try
        {
            string path = Path.Combine(Directory.GetParent(Application.dataPath).FullName, "dbconfig.txt");
            if (File.Exists(path))
            {
                string noiDung = File.ReadAllText(path).Trim();
                if (!string.IsNullOrEmpty(noiDung))
                {
                    Debug.Log("[DatabaseManager] Đã nạp cấu hình CSDL từ file: " + path);
                    return noiDung;
                }
                Debug.LogError("[DatabaseManager] File " + path + " tồn tại nhưng RỖNG! Server sẽ không kết nối được CSDL.");
            }
        }
        catch (Exception e)
        {
            Debug.LogError("[DatabaseManager] Lỗi khi đọc dbconfig.txt: " + e.Message);
        }
        return "";
    }

    public static string DuongDanFileLenh(string ten)
    {
        return Path.Combine(Directory.GetParent(Application.dataPath).FullName, ten);
    }

    private void ThucHienLenhXoaNeuCo()
    {
        if (daXetLenhXoa) return;
        daXetLenhXoa = true;
        string duongDan = DuongDanFileLenh(FILE_LENH_XOA_FAM);
        if (!File.Exists(duongDan)) return;

        Debug.LogWarning("[DatabaseManager] ===== CÓ LỆNH RESET BANG — đang xoá sạch dữ liệu Bang + giải bóng đá =====");
        int soBang = 0;
        bool loi = false;
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                foreach (string bang in BANG_DU_LIEU_FAM)
                {
                    using (MySqlCommand ktCmd = new MySqlCommand("SHOW TABLES LIKE @b;", conn))
                    {
                        ktCmd.Parameters.AddWithValue("@b", bang);
                        if (ktCmd.ExecuteScalar() == null) continue;
                    }
                    using (MySqlCommand cmd = new MySqlCommand("TRUNCATE TABLE `" + bang + "`;", conn))
                    {
                        cmd.ExecuteNonQuery();
                    }
                    soBang++;
                    Debug.LogWarning("[DatabaseManager]   đã xoá sạch bảng " + bang);
                }
            }
            catch (Exception e)
            {
                loi = true;
                Debug.LogError("[DatabaseManager] Reset Bang LỖI: " + e.Message + " — giữ file lệnh, lần khởi động sau thử lại.");
            }
        }

        if (!loi)
        {
            try
            {
                File.Delete(duongDan);
            }
            catch (Exception e)
            {
                Debug.LogError("[DatabaseManager] Không xoá được file lệnh: " + e.Message);
            }
            Debug.LogWarning(string.Format("[DatabaseManager] ===== Reset Bang XONG: xoá sạch {0} bảng. =====", soBang));
        }
    }

    private void Awake()
    {
        // 1. Nếu đang trong giai đoạn tạo backup UI giả thì bỏ qua để tránh gọi đệ quy vô hạn
        if (isCreatingBackup) return;

        // 2. Tự động lấy chuỗi kết nối từ RUNTIME CONFIG
        connectionString = ResolveConnectionString();

        if (string.IsNullOrEmpty(connectionString) && IsServerProcess())
        {
            Debug.LogError("[DatabaseManager] ==================================================");
            Debug.LogError("[DatabaseManager] ĐANG CHẠY CHẾ ĐỘ SERVER NHƯNG KHÔNG TÌM THẤY CẤU HÌNH CSDL!");
            Debug.LogError("[DatabaseManager] Hãy tạo file 'dbconfig.txt' đặt CẠNH file .exe của server,");
            Debug.LogError("[DatabaseManager] nội dung là chuỗi kết nối MySQL trên đúng 1 dòng.");
            Debug.LogError("[DatabaseManager] Thiếu file này thì KHÔNG AI ĐĂNG NHẬP ĐƯỢC.");
            Debug.LogError("[DatabaseManager] ==================================================");
        }

        // Chống lỗi kết nối treo/lâu (Timeout) trên ngươì chơi nếu mạng/CSDL lag
        if (!string.IsNullOrEmpty(connectionString))
        {
            if (!connectionString.Contains("CharSet=") && !connectionString.Contains("charset="))
            {
                if (!connectionString.EndsWith(";")) connectionString += ";";
                connectionString += "CharSet=utf8mb4;";
            }
            if (!connectionString.ToLower().Contains("connection timeout") && !connectionString.ToLower().Contains("connect timeout"))
            {
                if (!connectionString.EndsWith(";")) connectionString += ";";
                connectionString += "Connection Timeout=5;";
            }
        }

        // Xét lệnh xoá sạch dữ liệu (nếu có file lệnh)
        if (!string.IsNullOrEmpty(connectionString))
        {
            if (XoaSachDuLieu.ThucHienNeuCo(connectionString))
            {
                try
                {
                    File.Delete(DuongDanFileLenh(FILE_LENH_XOA_FAM));
                }
                catch
                {
                }
            }
            ThucHienLenhXoaNeuCo();
        }

        // Chỉ server gọi EnsureColumnsExist để tạo cột DB (nặng, mất thời gian)
        if (!schemaEnsured && !string.IsNullOrEmpty(connectionString))
        {
            schemaEnsured = true;
            EnsureColumnsExist();
            CreateSummerEventTable();
            CreateAutumnEventTable();
            CreateLandRentalTable();
            CreateFarmWorkerTable();
            CreateBugReportTable();
            TaoBangThanhTuu();
            TaoCotHamNguc(); // hàm ngục: số lần đã xong trong ngày
            TaoBangDatKyNiem(); // kỷ niệm (Gác Cổng Hoa Hồng)
            TaoBangTeencode(); // teencode (Gác Cổng Hoa Hồng)
            TaoBangKetDuyen(); // kết duyên (trao nhau chỉ số)
            TaoBangSuKien(); // quản lý sự kiện (admin tạo/đổi)
            TaoCotHuongDan(); // hướng dẫn người mới (làm 1 lần)
            TaoCotNhiemVuChinh(); // nhiệm vụ chính (vẽ chữ bản đồ)
        }

        // 3. Thiết lập Singleton Global cứng cáp
        if (Instance == null)
        {
            Instance = this;

            // Kiểm tra xem Script này đang thực sự gắn trên một NetworkObject có sẵn có play mode hay không
            var comp = GetComponent<NetworkObject>();
            if (comp != null)
            {
                // Tạo GameObject backup riêng
                isCreatingBackup = true;
                GameObject g = new GameObject("[DatabaseManager]");
                DatabaseManager dbScript = g.AddComponent<DatabaseManager>();
                dbScript.connectionString = connectionString; // gán thẳng, không chạy lại logic nặng

                isCreatingBackup = false;
                Instance = dbScript;

                // Ngắt cha để chuyển thành RootObject chuẩn FishNet
                g.transform.SetParent(null);
                DontDestroyOnLoad(g);

                // Tự hủy component gốc
                Destroy(this);
                return;
            }

            // Nếu đang là GameObject Client/Backup, ngắt cha để thoát quản lý của FishNet
            transform.SetParent(null);
            DontDestroyOnLoad(gameObject);
            return;
        }

        // 4. Nếu Instance đã tồn tại do người chơi gõ mò scene (duplicate bản đồ chứa prefab này)
        if (GetComponent<NetworkObject>() != null)
        {
            Destroy(this);
        }
        else
        {
            Destroy(gameObject);
        }
    }

    // Băm SHA256 không muối: cách lưu cũ, chỉ còn để nhận ra mật khẩu của tài khoản tạo trước khi có muối (xem KhopMatKhau)
    public string HashPassword(string pass)
    {
        if (string.IsNullOrEmpty(pass)) return "";
        using (SHA256 sha256 = SHA256.Create())
        {
            byte[] bytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(pass));
            StringBuilder builder = new StringBuilder();
            for (int i = 0; i < bytes.Length; i++)
            {
                builder.Append(bytes[i].ToString("x2"));
            }
            return builder.ToString();
        }
    }

    // Băm mật khẩu để lưu: PBKDF2-SHA256 với muối ngẫu nhiên riêng, dạng "pbkdf2$muối$băm" (vừa cột password 64 ký tự)
    public string BamMatKhauCoMuoi(string pass, byte[] muoi = null)
    {
        if (muoi == null) { muoi = new byte[16]; using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(muoi); }
        using (Rfc2898DeriveBytes pbkdf2 = new Rfc2898DeriveBytes(pass, muoi, 100000, HashAlgorithmName.SHA256))
            return "pbkdf2$" + Convert.ToBase64String(muoi) + "$" + Convert.ToBase64String(pbkdf2.GetBytes(24));
    }

    // So mật khẩu gõ vào với chuỗi đã lưu; tài khoản cũ còn lưu SHA256 không muối thì so theo HashPassword
    public bool KhopMatKhau(string pass, string daLuu)
    {
        if (string.IsNullOrEmpty(pass) || string.IsNullOrEmpty(daLuu)) return false;
        string[] phan = daLuu.Split('$');
        if (phan.Length == 3 && phan[0] == "pbkdf2") return BamMatKhauCoMuoi(pass, Convert.FromBase64String(phan[1])) == daLuu;
        return HashPassword(pass) == daLuu;
    }

    // ==================================================
    // HÀM XÁC THỰC ĐĂNG NHẬP
    // ==================================================
    // So mật khẩu với tài khoản trong CSDL; tài khoản cũ (SHA256 không muối) được lưu lại có muối ngay khi đăng nhập đúng.
    public bool XacThucDangNhap(string user, string pass)
    {
        if (string.IsNullOrEmpty(user) || string.IsNullOrEmpty(pass)) return false;
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                string sql = "SELECT password FROM accounts WHERE username = @user LIMIT 1";
                string daLuu;
                using (MySqlCommand cmd = new MySqlCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@user", user);
                    daLuu = cmd.ExecuteScalar() as string;
                }
                if (!KhopMatKhau(pass, daLuu)) return false;
                if (!daLuu.StartsWith("pbkdf2$"))
                    using (MySqlCommand cmd = new MySqlCommand("UPDATE accounts SET password = @pass WHERE username = @user", conn))
                    {
                        cmd.Parameters.AddWithValue("@user", user);
                        cmd.Parameters.AddWithValue("@pass", BamMatKhauCoMuoi(pass));
                        cmd.ExecuteNonQuery();
                    }
                return true;
            }
            catch (Exception e)
            {
                Debug.LogError("[DB] Lỗi xác thực đăng nhập: " + e.Message);
                return false;
            }
        }
    }

    // Hàm kiểm tra tài khoản khi người dùng đăng nhập (Có kiểm tra cả mật khẩu Hash)
    public LoginResult CheckLogin(string user, string pass)
    {
        if (string.IsNullOrEmpty(pass))
            return DocTaiKhoan(null, null, true); // mật khẩu rỗng: luôn trả kết quả thất bại
        return DocTaiKhoan(user, pass, true);
    }

    // Đọc dữ liệu tài khoản SAU KHI đã biết chắc danh tính — không lọc theo mật khẩu.
    public LoginResult NapTaiKhoanDaXacThuc(string user)
    {
        return DocTaiKhoan(user, null, false);
    }

    // DÙNG CHUNG: đọc dữ liệu tài khoản, kèm thông báo nếu tài khoản đang bị khoá.
    private LoginResult DocTaiKhoan(string user, string pass, bool canMatKhau)
    {
        LoginResult res = new LoginResult { success = false, charName = "", gender = 0, level = 1, coins = 0, diamonds = 0, inventoryData = "", currentXP = 0f, currentHealth = 100f, deliveryData = "", mailData = "", cookingData = "", miningData = "", skillData = "", minigameData = "", crimePoints = 0, crimeNgay = -1, isBanned = false, banMessage = "" };
        if (string.IsNullOrEmpty(user) || (canMatKhau && string.IsNullOrEmpty(pass))) return res;

        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                string sql = "SELECT is_admin, char_name, gender, level, current_xp, current_health, coins, diamonds, inventory_data, delivery_data, mail_data, cooking_data, mining_data, skill_data, pets_data, minigame_data, IFNULL(crime_points, 0) AS crime_points, IFNULL(crime_ngay, -1) AS crime_ngay, banned_until, ban_reason, password FROM accounts WHERE username = @user";
                using (MySqlCommand cmd = new MySqlCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@user", user);

                    using (MySqlDataReader reader = cmd.ExecuteReader())
                    {
                        if (reader.Read() && (!canMatKhau || KhopMatKhau(pass, reader["password"] as string)))
                        {
                            res.success = true;
                            res.isAdmin = reader["is_admin"] != DBNull.Value ? Convert.ToInt32(reader["is_admin"]) : 0;
                            res.charName = reader["char_name"] != DBNull.Value ? reader["char_name"].ToString() : "";
                            res.gender = reader["gender"] != DBNull.Value ? Convert.ToInt32(reader["gender"]) : 0;
                            res.level = reader["level"] != DBNull.Value ? Convert.ToInt32(reader["level"]) : 1;
                            res.coins = reader["coins"] != DBNull.Value ? Convert.ToInt32(reader["coins"]) : 0;
                            res.diamonds = reader["diamonds"] != DBNull.Value ? Convert.ToInt32(reader["diamonds"]) : 0;
                            res.inventoryData = reader["inventory_data"] != DBNull.Value ? reader["inventory_data"].ToString() : "";
                            res.currentXP = reader["current_xp"] != DBNull.Value ? Convert.ToSingle(reader["current_xp"]) : 0f;
                            res.currentHealth = reader["current_health"] != DBNull.Value ? Convert.ToSingle(reader["current_health"]) : 100f;
                            res.deliveryData = reader["delivery_data"] != DBNull.Value ? reader["delivery_data"].ToString() : "";
                            res.mailData = reader["mail_data"] != DBNull.Value ? reader["mail_data"].ToString() : "";
                            res.cookingData = reader["cooking_data"] != DBNull.Value ? reader["cooking_data"].ToString() : "";
                            res.miningData = reader["mining_data"] != DBNull.Value ? reader["mining_data"].ToString() : "";
                            res.skillData = reader["skill_data"] != DBNull.Value ? reader["skill_data"].ToString() : "";
                            res.petsData = reader["pets_data"] != DBNull.Value ? reader["pets_data"].ToString() : "";
                            res.minigameData = reader["minigame_data"] != DBNull.Value ? reader["minigame_data"].ToString() : "";
                            res.crimePoints = reader["crime_points"] != DBNull.Value ? Convert.ToInt32(reader["crime_points"]) : 0;
                            res.crimeNgay = reader["crime_ngay"] != DBNull.Value ? Convert.ToInt32(reader["crime_ngay"]) : -1;

                            if (reader["banned_until"] != DBNull.Value)
                            {
                                DateTime til = Convert.ToDateTime(reader["banned_until"]);
                                if (til > DateTime.Now)
                                {
                                    string reason = reader["ban_reason"] != DBNull.Value ? reader["ban_reason"].ToString() : "";
                                    res.success = false;
                                    res.isBanned = true;
                                    TimeSpan con = til - DateTime.Now;
                                    string conLai = con.TotalDays >= 3650 ? "VĨNH VIỄN" : string.Format("còn {0} giờ (tới {1:HH:mm dd/MM/yyyy})", (int)con.TotalHours, til);
                                    res.banMessage = "Tài khoản của bạn đang bị khoá " + conLai + "." + (string.IsNullOrEmpty(reason) ? "" : "\nLý do: " + reason);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Debug.LogError("[DatabaseManager] Lỗi kiểm tra đăng nhập: " + e.Message);
            }
            finally
            {
                conn.Close();
            }
        }
        return res;
    }

    // khoá / mở tài khoản kèm lý do (Server gọi khi GM dùng lệnh /banacc hoặc /unbanacc)
    public bool SetAccountBan(string username, int hours, string reason)
    {
        if (string.IsNullOrEmpty(username)) return false;
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                string sql = hours <= 0
                    ? "UPDATE accounts SET banned_until = NULL, ban_reason = NULL WHERE username = @user"
                    : "UPDATE accounts SET banned_until = @until, ban_reason = @reason WHERE username = @user";
                using (MySqlCommand cmd = new MySqlCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@user", username);
                    if (hours > 0)
                    {
                        cmd.Parameters.AddWithValue("@until", DateTime.Now.AddHours(hours));
                        cmd.Parameters.AddWithValue("@reason", string.IsNullOrEmpty(reason) ? "" : reason);
                    }
                    int ok = cmd.ExecuteNonQuery();
                    Debug.Log(string.Format("[DatabaseManager] {0} tài khoản '{1}' ({2} dòng).",
                        hours <= 0 ? "Mở khoá" : ("Khoá " + hours + " giờ"), username, ok));
                    return ok > 0;
                }
            }
            catch (Exception e)
            {
                Debug.LogError("[DatabaseManager] Lỗi khoá tài khoản: " + e.Message);
                return false;
            }
            finally
            {
                conn.Close();
            }
        }
    }

    // Tìm username theo tên nhân vật (/banacc <tên_nhân_vật>)
    public string GetUsernameByCharName(string charName)
    {
        if (string.IsNullOrEmpty(charName)) return "";
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                string sql = "SELECT username FROM accounts WHERE char_name = @cn LIMIT 1";
                using (MySqlCommand cmd = new MySqlCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@cn", charName);
                    object o = cmd.ExecuteScalar();
                    return o != null ? o.ToString() : "";
                }
            }
            catch (Exception e)
            {
                Debug.LogError("[DatabaseManager] Lỗi tìm username: " + e.Message);
                return "";
            }
            finally { conn.Close(); }
        }
    }

    // NHẬT KÝ ĐĂNG NHẬP — mỗi lần vào game ghi lại IP + giờ (dùng cho /check <tên>).
    // Lỗi chỉ log, không ảnh hưởng đăng nhập.
    public void LogLoginIp(string username, string ipAddress)
    {
        if (string.IsNullOrEmpty(username)) return;
        if (string.IsNullOrEmpty(ipAddress)) ipAddress = "unknown";

        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                string sql = "INSERT INTO login_logs (username, ip_address) VALUES (@user, @ip)";
                using (MySqlCommand cmd = new MySqlCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@user", username);
                    cmd.Parameters.AddWithValue("@ip", ipAddress);
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("[DatabaseManager] Không ghi được nhật ký IP: " + e.Message);
            }
            finally { conn.Close(); }
        }
    }

    // Lịch sử IP của 1 tài khoản (mới nhất trước) — dùng cho /check <tên>.
    public List<string> GetLoginHistory(string username, int limit = 10)
    {
        List<string> list = new List<string>();
        if (string.IsNullOrEmpty(username)) return list;
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                string sql = "SELECT ip_address, login_time FROM login_logs WHERE username = @user ORDER BY login_time DESC LIMIT @lim";
                using (MySqlCommand cmd = new MySqlCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@user", username);
                    cmd.Parameters.AddWithValue("@lim", Mathf.Clamp(limit, 1, 50));
                    using (MySqlDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            string ip = reader["ip_address"].ToString();
                            list.Add(string.Format("{0} — {1:HH:mm dd/MM/yyyy}", ip, Convert.ToDateTime(reader["login_time"])));
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Debug.LogError("[DatabaseManager] Lỗi đọc nhật ký IP: " + e.Message);
            }
            finally { conn.Close(); }
        }
        return list;
    }

    // CHỐNG LIÊN MINH — tìm các tài khoản khác từng vào bằng CÙNG một IP với tài
    // khoản này. Nhiều nick cùng IP là dấu hiệu đáng rà soát — nhưng KHÔNG tự khoá
    // gì cả: quán net/mạng văn phòng cũng nhiều người 1 IP, GM xem rồi mới xử tay.
    // Trả về dòng dạng "Tên (username) — IP x.x.x.x — n lần" cho GM đọc.
    public List<string> GetAccountsSharingIp(string username, int limit = 20)
    {
        List<string> list = new List<string>();
        if (string.IsNullOrEmpty(username)) return list;
        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                string sql = @"
                    SELECT l2.username, a.char_name, l2.ip_address, COUNT(*) AS lan_vao
                    FROM login_logs l1
                    JOIN login_logs l2 ON l1.ip_address = l2.ip_address AND l2.username <> l1.username
                    LEFT JOIN accounts a ON a.username = l2.username
                    WHERE l1.username = @user
                    GROUP BY l2.username, a.char_name, l2.ip_address
                    ORDER BY lan_vao DESC
                    LIMIT @lim";
                using (MySqlCommand cmd = new MySqlCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@user", username);
                    cmd.Parameters.AddWithValue("@lim", Mathf.Clamp(limit, 1, 50));
                    using (MySqlDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            string other = reader["username"].ToString();
                            string chName = reader["char_name"] != DBNull.Value ? reader["char_name"].ToString() : "?";
                            string ip = reader["ip_address"].ToString();
                            int lan = Convert.ToInt32(reader["lan_vao"]);
                            list.Add(string.Format("{0} ({1}) — IP {2} — {3} lần", chName, other, ip, lan));
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Debug.LogError("[DatabaseManager] Lỗi tra IP chung: " + e.Message);
            }
            finally { conn.Close(); }
        }
        return list;
    }

    // Hàm đăng ký tài khoản mới
    public string RegisterUser(string user, string pass, string charName, int gender)
    {
        if (string.IsNullOrEmpty(user) || string.IsNullOrEmpty(pass)) return "Tên đăng nhập hoặc mật khẩu không hợp lệ!";
        if (user.Length < 3 || user.Length > 20) return "Tên đăng nhập phải chứa từ 3 đến 20 ký tự!";
        if (pass.Length < 6) return "Mật khẩu phải chứa ít nhất 6 ký tự!";

        if (string.IsNullOrEmpty(charName) || charName.Trim().Length < 2 || charName.Trim().Length > 20)
            return "Tên nhân vật phải chứa từ 2 đến 20 ký tự!";
        string cleanCharName = charName.Trim();

        string h = BamMatKhauCoMuoi(pass);

        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            try
            {
                conn.Open();
                string checkSql = "SELECT COUNT(*) FROM accounts WHERE username = @user";
                using (MySqlCommand checkCmd = new MySqlCommand(checkSql, conn))
                {
                    checkCmd.Parameters.AddWithValue("@user", user);
                    long count = Convert.ToInt64(checkCmd.ExecuteScalar());
                    if (count > 0) return "Tên đăng nhập đã tồn tại!";
                }

                string checkCharSql = "SELECT COUNT(*) FROM accounts WHERE char_name = @charName";
                using (MySqlCommand checkCmd = new MySqlCommand(checkCharSql, conn))
                {
                    checkCmd.Parameters.AddWithValue("@charName", cleanCharName);
                    long count = Convert.ToInt64(checkCmd.ExecuteScalar());
                    if (count > 0) return "Tên nhân vật đã tồn tại!";
                }

                string insertSql = "INSERT INTO accounts (username, password, char_name, gender) VALUES (@user, @pass, @charName, @gender)";
                using (MySqlCommand insertCmd = new MySqlCommand(insertSql, conn))
                {
                    insertCmd.Parameters.AddWithValue("@user", user);
                    insertCmd.Parameters.AddWithValue("@pass", h);
                    insertCmd.Parameters.AddWithValue("@charName", cleanCharName);
                    insertCmd.Parameters.AddWithValue("@gender", gender);
                    insertCmd.ExecuteNonQuery();
                }

                // Đánh dấu người chơi mới cho phần hướng dẫn ngay lúc đăng ký.
                HuongDanDanhDauMoi(conn, user);

                return "Thành công";
            }
            catch (Exception e)
            {
                Debug.LogError("[DatabaseManager] Lỗi đăng ký tài khoản: " + e.Message);
                return "Lỗi hệ thống database: " + e.Message;
            }
            finally
            {
                conn.Close();
            }
        }
    }
}
