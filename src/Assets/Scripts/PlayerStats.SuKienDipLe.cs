/*
 * Server-side handlers for several seasonal events, written as part of the networked PlayerStats
 * component: SuKienTet, SuKienHoa (flower gifting), TraoCo and TrungThu. Most sections follow the
 * same pattern. They call the event's DamBao before reading DangChay, fetch the per-player record
 * with LayNguoi, and push state to the owning client through Target RPCs, returning early when
 * Owner is null or invalid. The login hooks sync flags and, for SuKienHoa, delete leftover
 * bouquets. Each section has its own throttle that compares a timestamp field with
 * Time.unscaledTime. A flower gift checks bag space on both sides before it consumes anything.
 */
using FishNet.Connection;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;
using System.Collections;
using UnityEngine.SceneManagement;
using System.Collections.Generic;
using System;
using TMPro;

public partial class PlayerStats : NetworkBehaviour
{
    // ─────────────────────────────────────────────────────────────────────────
    //  SỰ KIỆN TẾT                                                         @Server
    // ─────────────────────────────────────────────────────────────────────────

    private void SkGuiThongTin(bool kemTop)
    {
        // With no valid owner connection or no running event, nothing is sent at all.
        if (Owner == null || !Owner.IsValid || !SuKienTet.DangChay) return;
        SuKienTetConfig cfg = SuKienTetConfig.Lay();
        DatabaseManager.SuKienNguoiDb nguoi = SuKienTet.LayNguoi(this);
        if (nguoi == null) return;
        // The current day comes from Unix time shifted by cfg.gioLechNgay, and the client gets a
        // flag for whether nguoi.ngayHai equals that day.
        int homNay = SuKienTetConfig.NgayVN(SuKienTetConfig.BayGioUnix(), cfg.gioLechNgay);
        List<DatabaseManager.SuKienDongTop> top = SuKienTet.Top100();
        int hang = 0;
        // Rank is the 1-based position in Top100, matched on username without regard to case. For
        // example, a match at index 2 gives hang 3, and the rank stays 0 when the player is
        // absent.
        for (int i = 0; i < top.Count; i++)
        {
            if (string.Equals(top[i].user, accountUsername, StringComparison.OrdinalIgnoreCase))
            {
                hang = i + 1;
                break;
            }
        }
        string[] topTen = Array.Empty<string>();
        int[] topLoc = Array.Empty<int>();
        // Only when kemTop is set are up to 20 names and loc values copied; otherwise empty arrays
        // go to the client.
        if (kemTop)
        {
            int n = Mathf.Min(20, top.Count);
            topTen = new string[n];
            topLoc = new int[n];
            for (int i = 0; i < n; i++)
            {
                topTen[i] = top[i].ten;
                topLoc[i] = top[i].loc;
            }
        }
        TargetSkThongTin(Owner, nguoi.diem, nguoi.loc, nguoi.ngayHai == homNay, hang, SuKienTet.TongLoc, kemTop, topTen, topLoc);
    }

    /// <summary>
    /// Adds so to gom[t] and keeps the larger of the stored value and b in bac[t], with missing
    /// keys starting at 0. For example, gom {a:2} with so 3 becomes 5, and bac {a:4} with b 1 stays
    /// 4.
    /// </summary>
    private static void Cong(Dictionary<string, int> gom, Dictionary<string, int> bac, string t, int so, int b)
    {
        gom[t] = (gom.TryGetValue(t, out int co) ? co : 0) + so;
        bac[t] = Mathf.Max(bac.TryGetValue(t, out int bacCu) ? bacCu : 0, b);
    }

    // ─────────────────────────────────────────────────────────────────────────
    //  SỰ KIỆN HOA                                                         @Server
    // ─────────────────────────────────────────────────────────────────────────

    private void HoaDongBo(InventorySaveData inv)
    {
        if (inv == null) return;
        // The owning instance caches the raw values before the server check, so a client-only
        // instance still gets them.
        if (base.IsOwner)
        {
            moTalnetixVienClient = inv.moTalnetixVien ?? "";
            vaoMapBatClient = inv.vaoMapBat;
        }
        if (!base.IsServerInitialized) return;
        // The synced id is published only when vaoMapBat is positive and DaMo confirms it is
        // unlocked in moTalnetixVien; otherwise it is 0. The comparison on the next line skips the
        // assignment when the value is unchanged.
        int mo = (inv.vaoMapBat > 0 && SuKienHoaConfig.DaMo(inv.moTalnetixVien, SuKienHoaConfig.MaVaoMap(inv.vaoMapBat)))
            ? inv.vaoMapBat : 0;
        if (vaoMapId.Value != mo) vaoMapId.Value = mo;
    }

    private void HoaBao(string cau)
    {
        if (Owner != null && Owner.IsValid) TargetNotifyClient(Owner, cau);
    }

    public static bool LaNhanVatNu(PlayerStats p)
    {
        if (p == null) return false;
        OutfitVisualController outfit = p.GetComponent<OutfitVisualController>();
        ThanhTuuConfig cfg = ThanhTuuConfig.Lay();
        // A player counts as female only when the OutfitVisualController's baseAnimator is the
        // same reference as cfg.hinhNu; a missing component or config yields false.
        return outfit != null && cfg != null && cfg.hinhNu != null && outfit.baseAnimator == cfg.hinhNu;
    }

    /// <summary>@Server. Số món <paramref name="mon"/> (tối đa <paramref name="so"/>) ba lô còn chứa được.</summary>
    public int HoaConCho(ItemData mon, int so)
    {
        if (mon == null || so <= 0) return 0;
        InventorySaveData inv = ParseServerInventory();
        if (inv == null || inv.items == null) return 0;
        // Stack size falls back to 99 and slot count to 30 when the stored values are not
        // positive.
        int chong = mon.maxStack > 0 ? mon.maxStack : 99;
        int soO = inv.unlockedSlots > 0 ? inv.unlockedSlots : 30;
        int oTrong = Mathf.Max(0, soO - inv.items.Count);
        // Non-stackable items and pets take one empty slot each, so capacity is the smaller of so
        // and the free slots.
        if (!mon.isStackable || mon.type == ItemData.ItemType.Pet) return Mathf.Min(so, oTrong);
        // Capacity is free slots times stack size, plus the room left in partly filled regular
        // slots of the same item, summed as a long. For example, 2 free slots at stack 99 plus one
        // slot holding 90 gives 198 + 9 = 207, so a request for 300 returns 207.
        long cho = (long)oTrong * chong;
        foreach (InventoryItemData slot in inv.items)
        {
            if (slot != null && ItemNameMatches(slot.itemName, mon.itemName) && slot.amount < chong && slot.LaMonThuong)
                cho += chong - slot.amount;
        }
        return (int)Math.Min((long)so, cho);
    }

    /// <summary>Hoa đã tàn: xoá mọi bó hoa còn sót trong ba lô và rương.</summary>
    /// <param name="bao">true ⇒ báo người chơi (chỉ khi vừa tàn, không báo mỗi lần đăng nhập —
    /// rác tháng trước thì báo làm gì).</param>
    public void HoaDonBoHoa(bool bao)
    {
        InventorySaveData inv = ParseServerInventory();
        int xoa = 0;
        if (inv != null && inv.items != null)
        {
            // Walking backwards keeps RemoveAt from shifting entries that have not been visited
            // yet.
            for (int i = inv.items.Count - 1; i >= 0; i--)
            {
                InventoryItemData slot = inv.items[i];
                if (slot == null || string.IsNullOrEmpty(slot.itemName)) continue;
                if (!SuKienHoaConfig.LaBoHoa(ItemData.FindItem(slot.itemName))) continue;
                xoa += slot.amount;
                inv.items.RemoveAt(i);
            }
            // The inventory is saved and pushed only when something was actually removed.
            if (xoa > 0) SaveAndPushInventory(inv);
        }
        PlayerChest tui = GetComponent<PlayerChest>();
        if (tui != null)
            xoa += tui.ServerBoMonTheo(t => SuKienHoaConfig.LaBoHoa(ItemData.FindItem(t)));
        if (xoa > 0 && bao)
            HoaBao(L.S("Sự kiện Hoa đã kết thúc: bó hoa chưa tặng đã héo mất.", Array.Empty<object>()));
    }

    private bool HoaChanSpam(float giay = 0.3f)
    {
        // Blocked while inside the window; otherwise a new deadline is set. With giay 0.3, a call
        // at 10.0 passes, one at 10.2 is blocked and one at 10.31 passes.
        if (Time.unscaledTime < _hanHoa) return true;
        _hanHoa = Time.unscaledTime + giay;
        return false;
    }

    /// <summary>Gọi khi đăng nhập xong: đồng bộ cờ dịp lễ + dọn hoa tàn.</summary>
    public void HoaKhiDangNhap()
    {
        try
        {
            // Exceptions are caught and logged so a failure here does not escape into the caller's
            // login flow.
            SuKienHoa.DamBao();
            HoaGuiTrangThai();
            if (!SuKienHoa.DangChay) HoaDonBoHoa(false);   // không dịp ⇒ mọi bó còn sót phải héo
        }
        catch (Exception e) { Debug.LogError("[Sự Kiện Hoa] Đăng nhập: " + e); }
    }

    public void HoaGuiTrangThai()
    {
        if (Owner == null || !Owner.IsValid) return;
        TargetHoaTrangThai(Owner, SuKienHoa.DangChay, SuKienHoa.Dip, SuKienHoa.KetThuc, SuKienHoa.TongBo);
    }

    private IEnumerator HoaDapLai(byte iDap)
    {
        // The reply bubble appears 1.2 s later, its object is reactivated if hidden, and iDap is
        // clamped into the bounds of CAU_DAP.
        yield return new WaitForSeconds(1.2f);
        PlayerChatBubble bong = GetComponentInChildren<PlayerChatBubble>(true);
        if (bong == null) yield break;
        if (!bong.gameObject.activeSelf) bong.gameObject.SetActive(true);
        bong.ShowBubble(L.T(SuKienHoaConfig.CAU_DAP[Mathf.Clamp(iDap, 0, SuKienHoaConfig.CAU_DAP.Length - 1)]));
    }

    private static QuaHoa BocQuaHoa(List<SuKienHoaConfig.NhomQua> bang)
    {
        SuKienHoaConfig.NhomQua nhom = SuKienHoa.BocNhom(bang);
        ItemData mon = null;
        // For the "nong_san" group, up to 5 random seeds from HAT_THUONG are tried and the first
        // harvestItem found is taken. Any group that still has no item falls back to "DN_keo_gio",
        // and the quantity is at least 1.
        if (nhom.ma == "nong_san")
        {
            for (int t = 0; t < 5 && mon == null; t++)
            {
                ItemData hat = ItemData.FindItem(SuKienHoaConfig.HAT_THUONG[UnityEngine.Random.Range(0, SuKienHoaConfig.HAT_THUONG.Length)]);
                mon = hat != null ? hat.harvestItem : null;
            }
        }
        else mon = ItemData.FindItem(SuKienHoa.BocTrongSo(nhom.mon));
        if (mon == null) mon = ItemData.FindItem("DN_keo_gio");
        return new QuaHoa { mon = mon, so = Mathf.Max(1, nhom.soLuong), nhom = nhom.ma };
    }

    private bool HoaXuLyTangQua(int viTri, string tenDich, string tenMon)
    {
        SuKienHoa.DamBao();
        if (!SuKienHoa.DangChay) return false;
        InventorySaveData inv = ParseServerInventory();
        // Returns false only when the event is not running; a mismatched slot or a non-bouquet
        // item still returns true, with no gift made.
        if (inv == null || !KhopMonTaiO(inv, viTri, tenMon)) return true;
        ItemData bo = ItemData.FindItem(inv.items[viTri].itemName);
        if (!SuKienHoaConfig.LaBoHoa(bo))
        {
            HoaBao(L.S("Trong dịp {0} chỉ tặng được bó hoa — gói hoa ở Cô Bán Hoa nhé!", new object[] { SuKienHoaConfig.TenDip(SuKienHoa.Dip) }));
            return true;
        }
        TangHoa(bo, tenDich);
        return true;
    }

    private void TangHoa(ItemData bo, string tenDich)
    {
        SuKienHoaConfig c = SuKienHoaConfig.Lay();
        // Checks run in this order: cooldown, self-target, a female sender, target online and
        // spawned, target female, then same scene and within c.khoangCach. Each failure sends a
        // notice and stops.
        if (Time.unscaledTime < _hanTangHoa) { HoaBao(L.S("Chờ chút rồi tặng tiếp nhé.", Array.Empty<object>())); return; }
        if (string.IsNullOrEmpty(tenDich) || ItemNameMatches(tenDich, playerName.Value))
        { HoaBao(L.S("Không thể tự tặng hoa cho chính mình!", Array.Empty<object>())); return; }
        if (LaNhanVatNu(this)) { HoaBao(L.S("Dịp này các bạn nam tặng hoa cho bạn nữ — bạn cứ chờ nhận hoa nhé!", Array.Empty<object>())); return; }

        PlayerFriendManager mgr = PlayerFriendManager.FindOnlinePlayer(tenDich);
        PlayerStats dich = mgr != null ? mgr.GetComponent<PlayerStats>() : null;
        if (dich == null || !dich.IsSpawned) { HoaBao(L.S("{0} không còn online.", new object[] { tenDich })); return; }
        if (!LaNhanVatNu(dich)) { HoaBao(L.S("Bó hoa chỉ tặng được cho bạn nữ thôi!", Array.Empty<object>())); return; }
        if (dich.gameObject.scene != gameObject.scene ||
            Vector2.Distance(dich.transform.position, transform.position) > c.khoangCach)
        { HoaBao(L.S("Phải đứng cùng map và ở gần {0} mới tặng hoa được.", new object[] { tenDich })); return; }

        // The gold bouquet is recognised by the asset name "BOHOA_vang" and uses quaVang; any
        // other bouquet uses quaHong. Each side draws its own reward from the same table.
        bool vang = bo.name == "BOHOA_vang";
        List<SuKienHoaConfig.NhomQua> bang = vang ? c.quaVang : c.quaHong;
        QuaHoa anh = BocQuaHoa(bang);
        QuaHoa em = BocQuaHoa(bang);
        // Kiểm tra chỗ trong ba lô cả hai bên rồi mới động đến túi.
        if (HoaConCho(anh.mon, anh.so) < anh.so)
        {
            HoaBao(L.S("Ba lô của bạn đầy, dọn bớt rồi tặng hoa nhé (bó hoa vẫn còn).", Array.Empty<object>()));
            return;
        }
        // Both space checks come before any consumption, so a full bag on either side leaves the
        // bouquet and SkkTru untouched.
        if (dich.HoaConCho(em.mon, em.so) < em.so)
        {
            HoaBao(L.S("Ba lô của {0} đã đầy, chưa nhận hoa được.", new object[] { dich.playerName.Value }));
            dich.HoaBao(L.S("{0} muốn tặng bạn bó hoa nhưng ba lô bạn đầy — dọn bớt nhé!", new object[] { playerName.Value }));
            return;
        }
        // SkkDu is checked before the bouquet is consumed. If consuming the bouquet fails, SkkTru
        // and the cooldown are never reached.
        if (!SkkDu(SucKhoeSuKienConfig.Lay().hoaTang, 1)) return;

        if (!ServerTryConsumeItem(bo.itemName, 1)) { HoaBao(L.S("Bạn không còn {0}.", new object[] { bo.itemName })); return; }
        TargetRemoveItemFromBackpack(Owner, bo.itemName, 1);
        SkkTru(SucKhoeSuKienConfig.Lay().hoaTang, 1);
        // The cooldown lasts at least 0.5 s even when c.choTang is smaller.
        _hanTangHoa = Time.unscaledTime + Mathf.Max(0.5f, c.choTang);

        // ServerAddItem returns the amount actually added; the client is told only when it is
        // positive, and the notices report these amounts.
        int congAnh = ServerAddItem(anh.mon, anh.so);
        if (congAnh > 0) TargetAddItemToBackpack(Owner, anh.mon, congAnh);
        int congEm = dich.ServerAddItem(em.mon, em.so);
        if (congEm > 0) dich.TargetAddItemToBackpack(dich.Owner, em.mon, congEm);

        SuKienHoa.CongBo();

        HoaBao(L.S("Đã tặng {0} cho {1}! Bạn nhận được {2} ×{3}.", new object[] { bo.itemName, dich.playerName.Value, anh.mon.itemName, congAnh }));
        dich.HoaBao(L.S("{0} tặng bạn {1}! Bạn nhận được {2} ×{3}.", new object[] { playerName.Value, bo.itemName, em.mon.itemName, congEm }));

        // Each side whose reward group is bi_kip, ve_vao_map or xi_teen triggers its own
        // world-chat line, so one gift can produce zero, one or two announcements.
        foreach ((QuaHoa qua, string nguoi) in new[] { (anh, playerName.Value), (em, dich.playerName.Value) })
        {
            if (qua.nhom != "bi_kip" && qua.nhom != "ve_vao_map" && qua.nhom != "xi_teen") continue;
            SuKienHoa.ChatTheGioi(L.S("{0} tặng hoa cho {1} — {2} nhận được {3}!", new object[] { playerName.Value, dich.playerName.Value, nguoi, qua.mon.itemName }));
        }

        // Random line indices are sent as bytes; HoaDapLai clamps iDap on the receiving side.
        byte iTang = (byte)UnityEngine.Random.Range(0, SuKienHoaConfig.CAU_TANG.Length);
        byte iDap = (byte)UnityEngine.Random.Range(0, SuKienHoaConfig.CAU_DAP.Length);
        dich.RpcTangHoa(this, iTang, iDap, vang);
    }

    public static bool MapKhongDienVaoMap(string scene)
    {
        // Scene names are compared with MAP_KHONG_DIEN without regard to case.
        foreach (string ten in MAP_KHONG_DIEN)
        {
            if (string.Equals(ten, scene, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    [Server]
    public void HoaVaoMap(string scene)
    {
        int kieu = vaoMapId.Value;
        // Does nothing when vaoMapId is 0 or the scene is excluded. The coroutine is started only
        // while the component is active and enabled, since Unity cannot run coroutines otherwise.
        if (kieu <= 0 || string.IsNullOrEmpty(scene)) return;
        if (MapKhongDienVaoMap(scene)) return;
        if (isActiveAndEnabled) StartCoroutine(HoaVaoMapTre((byte)kieu));
    }

    private IEnumerator HoaVaoMapTre(byte kieu)
    {
        // After the 0.6 s delay, IsSpawned is checked again because the object may have despawned
        // in the meantime.
        yield return new WaitForSeconds(0.6f);
        if (IsSpawned) RpcVaoMap(kieu);
    }

    // ─────────────────────────────────────────────────────────────────────────
    //  TRAO CỜ                                                             @Server
    // ─────────────────────────────────────────────────────────────────────────

    private bool TcChanSpam(float giay = 0.3f)
    {
        if (Time.unscaledTime < _hanTc) return true;
        _hanTc = Time.unscaledTime + giay;
        return false;
    }

    private void TcBao(string cau)
    {
        if (Owner != null && Owner.IsValid) TargetNotifyClient(Owner, cau);
    }

    private bool TcSanSang()
    {
        // Gates TraoCo actions and tells the player when the event is not running.
        TraoCo.DamBao();
        if (!TraoCo.DangChay)
        {
            TcBao(L.S("Ngày hội Trao Cờ chưa diễn ra hoặc đã kết thúc.", Array.Empty<object>()));
            return false;
        }
        return true;
    }

    public void TcKhiDangNhap()
    {
        try
        {
            TraoCo.DamBao();
            TcGuiTrangThai();
            // tcCamCo mirrors the stored record's camCo, and it is cleared when the event is off
            // or no record exists.
            if (TraoCo.DangChay)
            {
                TraoCo.Nguoi nguoi = TraoCo.LayNguoi(this);
                tcCamCo.Value = nguoi != null && nguoi.camCo;
            }
            else tcCamCo.Value = false;
        }
        catch (Exception e) { Debug.LogError("[Trao Cờ] Đăng nhập: " + e); }
    }

    public void TcGuiTrangThai()
    {
        if (Owner == null || !Owner.IsValid) return;
        TargetTcTrangThai(Owner, TraoCo.DangChay, TraoCo.KetThuc);
    }

    public void TcCatCo()
    {
        tcCamCo.Value = false;
    }

    private void TcGuiKhachCuaMap()
    {
        if (Owner == null || !Owner.IsValid) return;
        string map = gameObject.scene.name;
        // Parallel arrays hold one guest each: index i of ids, kieus, xs and ys describes the same
        // guest. Only guests whose map equals this scene's name are included, and empty arrays are
        // still sent when the event is off.
        List<int> ids = new List<int>();
        List<int> kieus = new List<int>();
        List<float> xs = new List<float>();
        List<float> ys = new List<float>();
        if (TraoCo.DangChay)
        {
            foreach (TraoCo.Khach k in TraoCo.DanhSachKhach)
            {
                if (k.map != map) continue;
                ids.Add(k.id);
                kieus.Add(k.kieu);
                xs.Add(k.p.x);
                ys.Add(k.p.y);
            }
        }
        TargetTcKhach(Owner, map, ids.ToArray(), kieus.ToArray(), xs.ToArray(), ys.ToArray());
    }

    public void TcGuiKhachMoi(TraoCo.Khach k)
    {
        if (Owner == null || !Owner.IsValid || k == null) return;
        TargetTcKhachMoi(Owner, k.map, k.id, k.kieu, k.p.x, k.p.y);
    }

    public void TcGuiKhachDi(int id, int cach, string tenNguoi, bool laMinh)
    {
        if (Owner == null || !Owner.IsValid) return;
        // A null name is sent as an empty string.
        TargetTcKhachDi(Owner, id, cach, tenNguoi ?? "", laMinh);
    }

    private void TcGuiThongTin(bool kemTop)
    {
        if (Owner == null || !Owner.IsValid || !TraoCo.DangChay) return;
        TraoCo.Nguoi nguoi = TraoCo.LayNguoi(this);
        if (nguoi == null) return;
        int hang = 0;
        List<DatabaseManager.SuKienDongTop> top = TraoCo.Top100();
        // The rank lookup runs only when nguoi.d.loc is positive; otherwise hang stays 0 even if
        // the player is listed.
        if (nguoi.d.loc > 0)
        {
            for (int i = 0; i < top.Count; i++)
            {
                if (string.Equals(top[i].user, accountUsername, StringComparison.OrdinalIgnoreCase))
                {
                    hang = i + 1;
                    break;
                }
            }
        }
        string[] ten = Array.Empty<string>();
        int[] so = Array.Empty<int>();
        if (kemTop)
        {
            int n = Mathf.Min(20, top.Count);
            ten = new string[n];
            so = new int[n];
            for (int i = 0; i < n; i++)
            {
                ten[i] = top[i].ten;
                so[i] = top[i].loc;
            }
        }
        TargetTcThongTin(Owner, nguoi.camCo, nguoi.d.loc, hang, kemTop, ten, so);
    }

    // ─────────────────────────────────────────────────────────────────────────
    //  TRUNG THU                                                           @Server
    // ─────────────────────────────────────────────────────────────────────────

    private bool TtChanSpam(float giay = 0.3f)
    {
        if (Time.unscaledTime < _hanTt) return true;
        _hanTt = Time.unscaledTime + giay;
        return false;
    }

    public void TtBao(string cau)
    {
        if (Owner != null && Owner.IsValid) TargetNotifyClient(Owner, cau);
    }

    private bool TtSanSang()
    {
        TrungThu.DamBao();
        if (!TrungThu.DangChay)
        {
            TtBao(L.S("Sự kiện Trung Thu chưa diễn ra hoặc đã kết thúc.", Array.Empty<object>()));
            return false;
        }
        return true;
    }

    private TrungThu.Nguoi TtNguoi()
    {
        TrungThu.Nguoi nguoi = TrungThu.LayNguoi(this);
        // A missing record produces a notice and returns null, which callers must check.
        if (nguoi == null)
            TtBao(L.S("Máy chủ chưa đọc xong dữ liệu sự kiện, thử lại sau vài giây.", Array.Empty<object>()));
        return nguoi;
    }

    private bool TtGanChiHang()
    {
        // Passes only within a distance of 3 of Chị Hằng, as judged by GanChiHang; otherwise the
        // player gets a notice.
        if (TrungThu.GanChiHang(this, 3f)) return true;
        TtBao(L.S("Hãy lại gần Chị Hằng hơn!", Array.Empty<object>()));
        return false;
    }

    private string TenBanh()
    {
        // The display name comes from the item asset "TT_banh_trung_thu". When it is missing, the
        // count is 0 and any deduction fails.
        return ItemData.FindItem("TT_banh_trung_thu")?.itemName;
    }

    private int TtDemBanh()
    {
        string ten = TenBanh();
        return string.IsNullOrEmpty(ten) ? 0 : ServerCountItem(ten);
    }

    private bool TtTruBanh(int so)
    {
        string ten = TenBanh();
        // The count is checked before consuming, and the client is told to remove the cakes only
        // after the server consume succeeds.
        if (string.IsNullOrEmpty(ten) || so <= 0 || ServerCountItem(ten) < so) return false;
        if (!ServerTryConsumeItem(ten, so)) return false;
        TargetRemoveItemFromBackpack(Owner, ten, so);
        return true;
    }

    public void TtKhiDangNhap()
    {
        try
        {
            TrungThu.DamBao();
            // ttTho and ttHet are reset to 0 on every login. The LayNguoi result on the line below
            // is discarded.
            ttTho.Value = 0;
            ttHet.Value = 0;
            TtGuiTrangThai();
            if (TrungThu.DangChay) TrungThu.LayNguoi(this);
        }
        catch (Exception e) { Debug.LogError("[Trung Thu] Đăng nhập: " + e); }
    }

    public void TtGuiTrangThai()
    {
        if (Owner == null || !Owner.IsValid) return;
        TargetTtTrangThai(Owner, TrungThu.DangChay, TrungThu.Dot, TrungThu.KetThuc);
    }

    private void TtGuiHoangCuaMap()
    {
        if (Owner == null || !Owner.IsValid) return;
        string map = gameObject.scene.name;
        // Uses the same parallel-array layout as TcGuiKhachCuaMap, carrying tham in place of kieu.
        List<int> ids = new List<int>();
        List<int> thams = new List<int>();
        List<float> xs = new List<float>();
        List<float> ys = new List<float>();
        if (TrungThu.DangChay)
        {
            foreach (TrungThu.ThoHoang h in TrungThu.DanhSachHoang)
            {
                if (h.map != map) continue;
                ids.Add(h.id);
                thams.Add(h.tham);
                xs.Add(h.p.x);
                ys.Add(h.p.y);
            }
        }
        TargetTtHoang(Owner, map, ids.ToArray(), thams.ToArray(), xs.ToArray(), ys.ToArray());
    }
}
