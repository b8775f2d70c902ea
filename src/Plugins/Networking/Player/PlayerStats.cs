/*
 * Handles server-side achievements, timed potion buffs and two seasonal events (Cua Kềnh and Giáng
 * Sinh) for one player. Achievement progress is raised toward absolute totals through
 * DatGiaTriThanhTuu: CapNhatGiaTriThanhTuu feeds it login days, level and recipe count, and
 * QuetNgoaiTrang feeds it cosmetics found in the inventory JSON. GuiThanhTuu packs per-entry
 * arrays and the recomputed score for the owner. Potions live in hanThuoc as type → UTC expiry
 * second, and every change follows the same order: prune expired entries, save the string form to
 * the database, then push that string to the owner. The event helpers check Owner validity before
 * each TargetRpc.
 */
using UnityEngine;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using FishNet.Connection;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;
using Unity.Collections; 

public partial class PlayerStats : NetworkBehaviour
{
    /// <summary>
    /// Treats giaTri as an absolute total and only adds the positive difference, so counters never
    /// go down here. With a stored count of 7, giaTri 10 adds 3, while giaTri 5 gives a difference
    /// of -2 and changes nothing.
    /// </summary>
    private void DatGiaTriThanhTuu(LoaiThanhTuu loai, long giaTri, bool baoTin)
    {
        if (!daNapThanhTuu || thanhTuu == null) return;
        long chenhLech = giaTri - LayMucThanhTuu(loai).dem;
        if (chenhLech > 0) CongThanhTuuNoiBo(loai, chenhLech, baoTin);
    }

    private void CapNhatGiaTriThanhTuu()
    {
        if (!daNapThanhTuu || thanhTuu == null) return;

        // Uses the server's local calendar date. The first update on a new day stores that date
        // and adds exactly one login day, so repeated calls on the same day add nothing.
        string homNay = DateTime.Now.ToString("yyyy-MM-dd");
        if (thanhTuu.ngayCuoi != homNay)
        {
            thanhTuu.ngayCuoi = homNay;
            CongThanhTuuNoiBo(LoaiThanhTuu.NgayDangNhap, 1, true);
        }

        // Level and the number of unlocked recipes are absolute values, so they go through
        // DatGiaTriThanhTuu rather than being added directly.
        DatGiaTriThanhTuu(LoaiThanhTuu.CapDo, currentLevel.Value, true);

        PlayerCookingManager pcm = GetComponent<PlayerCookingManager>();
        if (pcm != null) DatGiaTriThanhTuu(LoaiThanhTuu.MonKhacNhau, pcm.unlockedRecipes.Count, true);

        QuetNgoaiTrang();
    }

    private void QuetNgoaiTrang()
    {
        // This is a reference check, not a content check. The same string instance as the last
        // scan is skipped, while an equal but new string is scanned again. The cache is set before
        // the empty check, so null or empty input is remembered too.
        if (object.ReferenceEquals(khoDaQuetNgoaiTrang, serverInventoryJson)) return;
        khoDaQuetNgoaiTrang = serverInventoryJson;

        if (string.IsNullOrEmpty(serverInventoryJson)) return;

        InventorySaveData data = null;
        // Parse errors are swallowed. Because the cache was already updated, the same bad string
        // is not parsed again.
        try { data = JsonUtility.FromJson<InventorySaveData>(serverInventoryJson); }
        catch { }
        if (data == null) return;

        // The set removes duplicates across backpack items and equipped slot names.
        HashSet<string> co = new HashSet<string>();
        if (data.items != null)
            foreach (var it in data.items)
                if (it != null && !string.IsNullOrEmpty(it.itemName)) co.Add(it.itemName);
        if (data.equippedItems != null)
            foreach (var s in data.equippedItems)
                if (!string.IsNullOrEmpty(s)) co.Add(s);

        // The same set is handed to the PlayerChest component, when one exists, before the
        // cosmetic filter runs over it.
        GetComponent<PlayerChest>()?.ServerGomTenMon(co);

        bool coMoi = false;
        // Only Equipment items whose equipType is Outfit, Wing or Aura count. HashSet.Add returns
        // false for a name already in tapNgoaiTrang, so only new names are appended to
        // thanhTuu.ngoaiTrang and set thanhTuuBan.
        foreach (var ten in co)
        {
            ItemData item = ItemData.FindItem(ten);
            if (item == null) continue;
            if (item.type != ItemData.ItemType.Equipment) continue;
            if (item.equipType != ItemData.EquipType.Outfit &&
                item.equipType != ItemData.EquipType.Wing &&
                item.equipType != ItemData.EquipType.Aura) continue;
            if (tapNgoaiTrang.Add(item.name)) { thanhTuu.ngoaiTrang.Add(item.name); coMoi = true; }
        }
        if (coMoi) thanhTuuBan = true;

        // The total is the size of tapNgoaiTrang, which this method never shrinks. A cosmetic that
        // later leaves the inventory still counts.
        DatGiaTriThanhTuu(LoaiThanhTuu.NgoaiTrang, tapNgoaiTrang.Count, true);
    }

    /// <summary>
    /// For each configured entry, BacDat turns the recorded count into a tier and DiemCongDon turns
    /// that tier into points. Null entries and entries with no recorded progress add nothing.
    /// </summary>
    private int TinhDiemThanhTuu()
    {
        ThanhTuuConfig cfg = ThanhTuuConfig.Lay();
        int sum = 0;
        foreach (var d in cfg.danhSach)
        {
            if (d == null) continue;
            if (!mucThanhTuu.TryGetValue(d.loai, out ThanhTuuMuc muc)) continue;
            sum += cfg.DiemCongDon(d.BacDat(muc.dem));
        }
        return sum;
    }

    /// <summary>
    /// Returns -1 before achievements are loaded, which keeps that case apart from a real score of
    /// 0. The value is the one stored by the last GuiThanhTuu.
    /// </summary>
    public int ServerDiemThanhTuu()
    {
        if (!daNapThanhTuu || thanhTuu == null) return -1;
        return thanhTuu.diem;
    }

    [Server]
    private void GuiThanhTuu()
    {
        if (Owner == null || !Owner.IsValid || thanhTuu == null) return;

        ThanhTuuConfig cfg = ThanhTuuConfig.Lay();
        // The arrays line up with the config order by index. A null entry sends an empty id, and
        // entries without progress keep the default 0 for both count and claimed value.
        int n = cfg.danhSach.Count;
        string[] ids = new string[n];
        long[] dem = new long[n];
        int[] daNhan = new int[n];
        for (int i = 0; i < n; i++)
        {
            ThanhTuuDinhNghia d = cfg.danhSach[i];
            if (d == null) { ids[i] = ""; continue; }
            ids[i] = d.loai.ToString();
            if (mucThanhTuu.TryGetValue(d.loai, out ThanhTuuMuc muc)) { dem[i] = muc.dem; daNhan[i] = muc.daNhan; }
        }
        // The score is recomputed and stored before sending, so the client and ServerDiemThanhTuu
        // agree.
        thanhTuu.diem = TinhDiemThanhTuu();
        TargetThanhTuu(Owner, ids, dem, daNhan, thanhTuu.diem);
    }

    public event Action OnThuocDoi;

    /// <summary>
    /// Returns whole UTC seconds. Every expiry in hanThuoc and hanThuocClient uses this unit.
    /// </summary>
    public static long GiayUnix()
    { return DateTimeOffset.UtcNow.ToUnixTimeSeconds(); }
 
    public bool CoThuoc(LoaiThuoc loai)
    {
        // A buff is active only while its expiry is strictly later than now: expiry 1000 is active
        // at 999 but not at 1000. On a map where DaKham.MapTatHieuUng returns true, this returns
        // false even though the entry stays stored.
        if (loai == LoaiThuoc.Khong || hanThuoc == null) return false;
        if (DaKham.MapTatHieuUng(this)) return false;
        return hanThuoc.TryGetValue(loai, out long han) && han > GiayUnix();
    }

    public float ThuocManh(LoaiThuoc loai)
    {
        if (!CoThuoc(loai)) return 0f;
        return ThuocBuff.DoManh(loai);
    }

    public int ThuocConLai(LoaiThuoc loai)
    {
        // The server reads the authoritative dictionary and a client reads the copy it was sent.
        // Expired or missing entries give 0.
        Dictionary<LoaiThuoc, long> d = IsServerInitialized ? hanThuoc : hanThuocClient;
        if (d == null || !d.TryGetValue(loai, out long han)) return 0;
        return Mathf.Max(0, (int)(han - GiayUnix()));
    }

    public void ServerUongThuoc(ItemData mon)
    {
        if (!IsServerInitialized || mon == null) return;
        LoaiThuoc loai = ThuocBuff.LoaiCua(mon);
        if (loai == LoaiThuoc.Khong) return;

        if (hanThuoc == null) hanThuoc = new Dictionary<LoaiThuoc, long>();
        // Drinking again overwrites the expiry rather than extending it, so the timer restarts at
        // now plus duration. The duration is rounded with a 1-second minimum: 0.3 rounds to 0 and
        // becomes 1.
        hanThuoc[loai] = GiayUnix() + Mathf.Max(1, Mathf.RoundToInt(mon.buffDuration));
        // A MauToiDa buff changes max health, so equipment stats are recalculated right away.
        if (loai == LoaiThuoc.MauToiDa) RecalculateEquipmentStats(serverInventoryJson);

        // The order is prune, persist, push to the owner, then call RpcBuff with the type cast to
        // a byte. The persisted and pushed strings both come from the already pruned dictionary.
        DonThuocHetHan();
        LuuThuocXuongCsdl();
        DayThuocXuongClient();
        RpcBuff((byte)loai);
        if (DaKham.MapTatHieuUng(this))
            TargetNotifyClient(Owner, $"Đã uống {mon.itemName}, nhưng map này tắt mọi hiệu lực — ra ngoài mới có tác dụng.");
        else
            TargetNotifyClient(Owner, $"{mon.itemName}: {ThuocBuff.MoTa(loai)} trong {Mathf.RoundToInt(mon.buffDuration) / 3600f:0.#} giờ.");
    }

    public void KiemThuocHetHan()
    {
        // Scans first and returns early when nothing has expired, which avoids a database write on
        // most calls.
        if (!IsServerInitialized || hanThuoc == null || hanThuoc.Count == 0) return;
        long bayGio = GiayUnix();
        bool coHetHan = false, doiHeSoMau = false;
        foreach (var cap in hanThuoc)
            if (cap.Value <= bayGio) { coHetHan = true; if (cap.Key == LoaiThuoc.MauToiDa) doiHeSoMau = true; }
        if (!coHetHan) return;
        DonThuocHetHan();
        if (doiHeSoMau) RecalculateEquipmentStats(serverInventoryJson);
        LuuThuocXuongCsdl();
        DayThuocXuongClient();
    }

    public void DonThuocHetHan()
    {
        if (hanThuoc == null || hanThuoc.Count == 0) return;
        long bayGio = GiayUnix();
        List<LoaiThuoc> het = null;
        foreach (var cap in hanThuoc)
            if (cap.Value <= bayGio) (het ??= new List<LoaiThuoc>()).Add(cap.Key);
        if (het == null) return;
        foreach (var loai in het) hanThuoc.Remove(loai);
    }

    public void DayThuocXuongClient()
    {
        if (!IsServerInitialized || Owner == null || !Owner.IsValid) return;
        TargetDoiThuoc(Owner, ChuoiThuoc());
    }

    public string ChuoiThuoc()
    {
        // Pruning here changes hanThuoc as a side effect, so the string never carries an expired
        // entry.
        DonThuocHetHan();
        if (hanThuoc == null || hanThuoc.Count == 0) return "";
        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        foreach (var cap in hanThuoc)
        {
            if (sb.Length > 0) sb.Append(';');
            // The format is the integer type, a pipe and the expiry, with entries joined by
            // semicolons. Types 3 and 7 give "3|5000;7|9000", and an empty dictionary gives "".
            sb.Append((int)cap.Key).Append('|').Append(cap.Value);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Reverses ChuoiThuoc. Segments that are malformed, already expired or carry an undefined enum
    /// value are skipped silently. A repeated type keeps the later value.
    /// </summary>
    private static Dictionary<LoaiThuoc, long> DocChuoiThuoc(string chuoi)
    {
        Dictionary<LoaiThuoc, long> kq = new Dictionary<LoaiThuoc, long>();
        if (string.IsNullOrEmpty(chuoi)) return kq;
        long bayGio = GiayUnix();
        foreach (string doan in chuoi.Split(';'))
        {
            if (string.IsNullOrEmpty(doan)) continue;
            string[] p = doan.Split('|');
            if (p.Length != 2) continue;
            if (!int.TryParse(p[0], out int khoa)) continue;     
            if (!long.TryParse(p[1], out long han)) continue;    
            if (han <= bayGio) continue;                         
            if (!Enum.IsDefined(typeof(LoaiThuoc), khoa)) continue;
            kq[(LoaiThuoc)khoa] = han;
        }
        return kq;
    }

    public void NapThuocTuCsdl(string chuoi)
    {
        // Replaces the whole dictionary rather than merging, then recalculates stats only if a
        // MauToiDa buff survived loading.
        hanThuoc = DocChuoiThuoc(chuoi);                          
        if (hanThuoc.ContainsKey(LoaiThuoc.MauToiDa)) RecalculateEquipmentStats(serverInventoryJson);
        DayThuocXuongClient();
    }

    private void LuuThuocXuongCsdl()
    {
        // Saving is skipped silently when there is no database manager or no account name yet.
        if (DatabaseManager.Instance == null || string.IsNullOrEmpty(accountUsername)) return;
        DatabaseManager.Instance.LuuThuoc(accountUsername, ChuoiThuoc());
    }

    private bool CkChanSpam(float giay = 0.3f)
    { if (Time.unscaledTime < _hanCk) return true; _hanCk = Time.unscaledTime + giay; return false; }
 
    private void CkBao(string cau)
    { if (Owner != null && Owner.IsValid) TargetNotifyClient(Owner, cau); }
 
    private bool CkSanSang()
    {
        // DamBao runs before DangChay is read, so the event state is prepared first.
        CuaKenh.DamBao();
        if (!CuaKenh.DangChay) { CkBao(L.S("Sự kiện Cua Kềnh chưa diễn ra hoặc đã kết thúc.")); return false; }
        return true;
    }
 
    private CuaKenh.Nguoi CkNguoi()
    {
        CuaKenh.Nguoi n = CuaKenh.LayNguoi(this);
        if (n == null) CkBao(L.S("Máy chủ chưa đọc xong dữ liệu sự kiện, thử lại sau vài giây."));
        return n;
    }
 
    private bool CkGanCua()
    {
        CuaKenhConfig cfg = CuaKenhConfig.Lay();
        if (!CuaKenh.CuaSong) { CkBao(L.S("Cua Kềnh không có ở đây — cua ra lúc {0}.", CuaKenh.ChuKhungGio())); return false; }
        // The player must be in the configured crab scene and within banKinhChoi of the crab,
        // measured in 2D with z ignored.
        if (gameObject.scene.name != cfg.sceneCua || Vector2.Distance(transform.position, CuaKenh.ViTri) > cfg.banKinhChoi)
        { CkBao(L.S("Lại gần Cua Kềnh hơn nhé!")); return false; }
        return true;
    }
 
    public void CkKhiDangNhap()
    {
        // Errors are logged and not rethrown, so login goes on. Outside the event, leftover Kem is
        // removed without a message; during it, LayNguoi is called only for its effect.
        try
        {
            CuaKenh.DamBao();
            CkGuiTrangThai();
            if (!CuaKenh.DangChay) CkDonKem(false); else CuaKenh.LayNguoi(this);
        }
        catch (Exception ex) { Debug.LogError("[Cua Kềnh] Đăng nhập: " + ex); }
    }
 
    public void CkGuiTrangThai()
    {
        if (Owner == null || !Owner.IsValid) return;
        TargetCkTrangThai(Owner, CuaKenh.DangChay, CuaKenh.KetThuc);
    }
 
    public void CkDonKem(bool bao)
    {
        InventorySaveData data = ParseServerInventory();
        int bo = 0;
        if (data != null && data.items != null)
        {
            // Walking backwards keeps RemoveAt from skipping the element after a removed one. The
            // inventory is saved only when something was removed, and the chest's removal count is
            // added to the total.
            for (int i = data.items.Count - 1; i >= 0; i--)
            {
                InventoryItemData it = data.items[i];
                if (it != null && CuaKenhConfig.LaKem(it.itemName)) { bo += it.amount; data.items.RemoveAt(i); }
            }
            if (bo > 0) SaveAndPushInventory(data);
        }
        PlayerChest chest = GetComponent<PlayerChest>();
        if (chest != null) bo += chest.ServerBoMonTheo(CuaKenhConfig.LaKem);
        if (bo > 0 && bao)
            CkBao(L.S("Mùa hè đã qua: Kem Que còn lại đã tan chảy. Rương Cua vẫn mở được nhé!"));
    }

    private bool CkThemKem(int so)
    {
        ItemData kem = ItemData.FindItem("HE_kem_que");
        // Fails on a missing item or a non-positive count. Only the amount ServerAddItem actually
        // added is sent to the client and counts as success.
        if (kem == null || so <= 0) return false;
        int them = ServerAddItem(kem, so);
        if (them > 0) TargetAddItemToBackpack(Owner, kem, them);
        return them > 0;
    }
 
    public void CkRoiKhiThuHoach()
    {
        if (!CuaKenh.DangChay) return;
        CuaKenhConfig cfg = CuaKenhConfig.Lay();
        // Random.value times 100 is compared with the percentage, so phanTramKemThuHoach 25 passes
        // about a quarter of harvests.
        if (UnityEngine.Random.value * 100f >= cfg.phanTramKemThuHoach) return;
        CuaKenh.Nguoi n = CuaKenh.LayNguoi(this);
        if (n == null) return;
        CuaKenh.DemNgay d = CuaKenh.Dem(n);
        // The daily counter goes up only after the item was really added, and the change is
        // written back through GhiDem.
        if (d.kemTH >= cfg.tranKemThuHoach) return;
        if (!CkThemKem(1)) return;
        d.kemTH++;
        CuaKenh.GhiDem(n, d);
    }

    /// <summary>
    /// Same flow as harvesting, but it uses the fishing chance, cap and counter.
    /// </summary>
    public void CkRoiKhiCauCa()
    {
        if (!CuaKenh.DangChay) return;
        CuaKenhConfig cfg = CuaKenhConfig.Lay();
        if (UnityEngine.Random.value * 100f >= cfg.phanTramKemCauCa) return;
        CuaKenh.Nguoi n = CuaKenh.LayNguoi(this);
        if (n == null) return;
        CuaKenh.DemNgay d = CuaKenh.Dem(n);
        if (d.kemCa >= cfg.tranKemCauCa) return;
        if (!CkThemKem(1)) return;
        d.kemCa++;
        CuaKenh.GhiDem(n, d);
    }

    public void CkBiKep(float so)
    {
        if (so <= 0f) return;
        CurrentHealth -= so;
        // Only the owner's health UI is pushed, with the new current and max health.
        if (Owner != null && Owner.IsValid) TargetForceUpdateHealthUI(Owner, CurrentHealth, maxHealth);
    }
 
    public void CkTraoRuong(ItemData mon)
    {
        if (mon == null) return;
        SkThemDo(mon, 1, mon.itemName, L.S("Quà Hạ Cua Kềnh (ba lô đầy)"));
        CkBao(L.S("Nhận 1 {0} vì góp sức hạ Cua Kềnh!", mon.itemName));
    }

    public void CkGuiCua()
    {
        if (Owner == null || !Owner.IsValid) return;
        CuaKenhConfig cfg = CuaKenhConfig.Lay();
        // The crab counts as alive for this client only if the event is running, the crab is alive
        // and this player is in the crab scene.
        bool song = CuaKenh.DangChay && CuaKenh.CuaSong && gameObject.scene.name == cfg.sceneCua;
        TargetCkCua(Owner, cfg.sceneCua, song, CuaKenh.LuotCua, CuaKenh.Mau, CuaKenh.MauMax, CuaKenh.Tat,
            CuaKenh.ViTri.x, CuaKenh.ViTri.y);
    }
 
    public void CkGuiCuaCon()
    {
        if (Owner == null || !Owner.IsValid) return;
        CuaKenhConfig cfg = CuaKenhConfig.Lay();
        List<int> id = new List<int>(), hat = new List<int>();
        List<float> x = new List<float>(), y = new List<float>(), cho = new List<float>();
        // The arrays are parallel by index. A player outside the crab scene gets empty arrays. cho
        // is the number of unscaled seconds since each small crab spawned.
        if (gameObject.scene.name == cfg.sceneCua)
        {
            foreach (CuaKenh.CuaCon c in CuaKenh.DanhSachCuaCon)
            {
                id.Add(c.id); hat.Add(c.hat); x.Add(c.goc.x); y.Add(c.goc.y); cho.Add(Time.unscaledTime - c.sinh);
            }
        }
        TargetCkCuaCon(Owner, cfg.sceneCua, id.ToArray(), hat.ToArray(), x.ToArray(), y.ToArray(), cho.ToArray());
    }

    public void CkGuiCuaConDi(int id, string tenNguoi)
    {
        if (Owner == null || !Owner.IsValid) return;
        // A null name is sent as an empty string.
        TargetCkCuaConDi(Owner, id, tenNguoi ?? "");
    }
 
    public void CkGuiKep(string[] bi)
    {
        if (Owner == null || !Owner.IsValid) return;
        TargetCkKep(Owner, bi);
    }
 
    [ServerRpc] public void CmdCkXin(bool kemTop) { RpcLogic___CmdCkXin___1140765316(kemTop); }
 
    private void CkGuiThongTin(bool kemTop)
    {
        if (Owner == null || !Owner.IsValid || !CuaKenh.DangChay) return;
        CuaKenh.Nguoi n = CuaKenh.LayNguoi(this);
        if (n == null) return;
        CuaKenh.DemNgay d = CuaKenh.Dem(n);
        List<DatabaseManager.SuKienDongTop> top = CuaKenh.Top100();
        // A rank of 0 means unranked. The search runs only when loc is above 0, matches usernames
        // case-insensitively and gives a 1-based position.
        int hang = 0;
        if (n.d.loc > 0)
            for (int i = 0; i < top.Count; i++)
                if (string.Equals(top[i].user, accountUsername, StringComparison.OrdinalIgnoreCase)) { hang = i + 1; break; }
        string[] ten = Array.Empty<string>();
        int[] so = Array.Empty<int>();
        if (kemTop)
        {
            // When kemTop is set, at most 20 top entries are sent; otherwise both arrays stay
            // empty.
            int m = Mathf.Min(20, top.Count);
            ten = new string[m]; so = new int[m];
            for (int i = 0; i < m; i++) { ten[i] = top[i].ten; so[i] = top[i].loc; }
        }
        // The client reads these by position: received flag as 1 or 0, harvest Kem, fishing Kem,
        // an, choi.
        int[] oc = new int[] { d.nhanKem ? 1 : 0, d.kemTH, d.kemCa, d.an, d.choi };
        TargetCkThongTin(Owner, n.d.diem, n.d.loc, hang, oc, kemTop, ten, so);
    }
 
    [TargetRpc]
    private void TargetCkThongTin(NetworkConnection conn, int diem, int tong, int hang, int[] dem, bool coTop, string[] ten, int[] so) { RpcLogic___TargetCkThongTin___1957058700(conn, diem, tong, hang, dem, coTop, ten, so); }
 
    [ServerRpc] public void CmdCkAdmin(int lenh, int soNgay) { RpcLogic___CmdCkAdmin___1692629761(lenh, soNgay); }
 
    [TargetRpc]
    private void TargetCkAdmin(NetworkConnection conn, string cau) { RpcLogic___TargetCkAdmin___2971853958(conn, cau); }

    /// <summary>
    /// Same throttle as CkChanSpam, but with its own timestamp so the two events never block each
    /// other.
    /// </summary>
    private bool GsChanSpam(float giay = 0.3f)
    { if (Time.unscaledTime < _hanGs) return true; _hanGs = Time.unscaledTime + giay; return false; }
 
    private void GsBao(string cau)
    { if (Owner != null && Owner.IsValid) TargetNotifyClient(Owner, cau); }
 
    private bool GsSanSang()
    {
        GiangSinh.DamBao();
        if (!GiangSinh.DangChay) { GsBao(L.S("Sự kiện Giáng Sinh chưa diễn ra hoặc đã kết thúc.")); return false; }
        return true;
    }
 
    private GiangSinh.Nguoi GsNguoi()
    {
        GiangSinh.Nguoi n = GiangSinh.LayNguoi(this);
        if (n == null) GsBao(L.S("Máy chủ chưa đọc xong dữ liệu sự kiện, thử lại sau vài giây."));
        return n;
    }
 
    public void GsKhiDangNhap()
    {
        try
        {
            GiangSinh.DamBao();
            GsGuiTrangThai();
            if (GiangSinh.DangChay)
            {
                GiangSinh.Nguoi n = GiangSinh.LayNguoi(this);
                // The synced flag follows the event state and is forced to false when the event is
                // not running.
                gsCamTuyet.Value = GiangSinh.CamTuyet(n);
            }
            else gsCamTuyet.Value = false;
        }
        catch (Exception ex) { Debug.LogError("[Giáng Sinh] Đăng nhập: " + ex); }
    }
 
    public void GsGuiTrangThai()
    {
        if (Owner == null || !Owner.IsValid) return;
        TargetGsTrangThai(Owner, GiangSinh.DangChay, GiangSinh.KetThuc);
    }
 
    [TargetRpc]
    private void TargetGsTrangThai(NetworkConnection conn, bool chay, long ketThuc) { RpcLogic___TargetGsTrangThai___535253015(conn, chay, ketThuc); }

    [ServerRpc] public void CmdGsLayTuyet() { RpcLogic___CmdGsLayTuyet___2166136261(); }

    [ServerRpc] public void CmdGsDap(int id) { RpcLogic___CmdGsDap___3316948804(id); }

    [ServerRpc] public void CmdGsXinDong() { RpcLogic___CmdGsXinDong___2166136261(); }

    private void GsGuiDongCuaMap()
    {
        if (Owner == null || !Owner.IsValid) return;
        string map = gameObject.scene.name;
        List<int> id = new List<int>(), dang = new List<int>();
        List<float> x = new List<float>(), y = new List<float>();
        // Only entries on the player's current scene are sent. Each state comes from
        // GiangSinhConfig.Dang applied to da and can, and an inactive event sends empty arrays.
        if (GiangSinh.DangChay)
        {
            foreach (GiangSinh.Dong d in GiangSinh.DanhSachDong)
            {
                if (d.map != map) continue;
                id.Add(d.id); dang.Add(GiangSinhConfig.Dang(d.da, d.can)); x.Add(d.p.x); y.Add(d.p.y);
            }
        }
        TargetGsDong(Owner, map, id.ToArray(), dang.ToArray(), x.ToArray(), y.ToArray());
    }

    public void GsGuiDong(GiangSinh.Dong d)
    {
        if (Owner == null || !Owner.IsValid || d == null) return;
        // Sends a single entry update, with the state worked out the same way as in the full list.
        TargetGsDongMoi(Owner, d.map, d.id, GiangSinhConfig.Dang(d.da, d.can), d.p.x, d.p.y);
    }
 
    public static event Action<NgoaiHinhDong[]> OnNgoaiHinh;
}
