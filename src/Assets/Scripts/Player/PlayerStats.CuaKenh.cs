/*
 * Handles server-side requests for the Cua Kềnh event: a three-choice hand game against a crab,
 * catching small crabs, trading event points for items, and opening crab chests. Each ServerRpc
 * filters the request with spam throttles, readiness checks and config bounds, then charges event
 * stamina where needed. It then changes server state (health, points, daily counters, inventory)
 * and answers only the owning connection through TargetRpcs that pass the data to client-side
 * receivers. Per-player state comes from CkNguoi and is saved through CuaKenh helpers, and tuning
 * values are read from CuaKenhConfig.Lay() on every call.
 */
using FishNet.Object;
using FishNet.Connection;
using UnityEngine;
using UnityEngine.SceneManagement;
using System.Collections.Generic;

public partial class PlayerStats : NetworkBehaviour
{
    // ============ CỦA KỀNH: OẲN TÙ XÌ & CUA CON ============

    [ServerRpc(RequireOwnership = true)]
    public void CmdCkOanTuXi(int tay)
    {
        // Only hand values 0, 1 and 2 are accepted; anything else returns silently, with no
        // message and no cost.
        if (tay < 0 || tay > 2) return;
        if (!CkSanSang() || !CkGanCua()) return;
        CuaKenhConfig cfg = CuaKenhConfig.Lay();
        CuaKenh.Nguoi ng = CkNguoi();
        if (ng == null) return;
        // hanChoi is a per-player deadline in unscaled seconds, set further down to the current
        // time plus giayMoiVan.
        if (Time.unscaledTime < ng.hanChoi) return;
        CuaKenh.DemNgay dem = CuaKenh.Dem(ng);
        if (dem.choi >= cfg.choiToiDaNgay)
        { CkBao(L.S("Hôm nay bạn đã oẳn tù xì đủ {0} ván rồi.", cfg.choiToiDaNgay)); return; }
        if (CurrentHealth < cfg.mauToiThieuChoi)
        { CkBao(L.S("Máu dưới {0:0}, ăn kem hồi máu đã rồi hãy chơi tiếp!", cfg.mauToiThieuChoi)); return; }
        // Stamina is checked before it is deducted, so a player who is short returns here with the
        // cooldown and daily count untouched.
        if (!SkkDu(SucKhoeSuKienConfig.Lay().cuaOanTuXi, 1)) return;
        SkkTru(SucKhoeSuKienConfig.Lay().cuaOanTuXi, 1);
        // The cooldown and daily count are committed before the round is played, so draws and
        // losses count against choiToiDaNgay too.
        ng.hanChoi = Time.unscaledTime + cfg.giayMoiVan;
        dem.choi++;
        CuaKenh.GhiDem(ng, dem);
        // With probability tiLeTheoTat the crab plays CuaKenh.Tat, otherwise a uniform pick from 0
        // to 2; for example, with tiLeTheoTat 0.3 a roll of 0.25 yields Tat.
        int cua = Random.value < cfg.tiLeTheoTat ? CuaKenh.Tat : Random.Range(0, 3);
        // The sign of kq is what matters below: positive awards diemThang, negative costs health,
        // and zero changes neither.
        int kq = CuaKenhConfig.SoTay(tay, cua);
        int diem = 0;
        if (kq > 0)
        {
            diem = cfg.diemThang;
            CuaKenh.CongDiem(ng, diem);
        }
        else if (kq < 0)
        {
            // A loss never drops health below 1; for example, 30 health with matMauThua 50 leaves
            // 1, and the owner's health UI is pushed directly.
            CurrentHealth = Mathf.Max(1f, CurrentHealth - cfg.matMauThua);
            if (Owner != null && Owner.IsValid) TargetForceUpdateHealthUI(Owner, CurrentHealth, maxHealth);
        }
        // The result reaches the owner before TruGian runs on a win and before the info panel is
        // refreshed.
        TargetCkKetQua(Owner, tay, cua, kq, diem);
        if (kq > 0) CuaKenh.TruGian(this, cfg.giamGianThang, true);
        CkGuiThongTin(false);
    }

    [TargetRpc]
    private void TargetCkKetQua(NetworkConnection conn, int tay, int cua, int kq, int diem)
    {
        CuaKenhClient.NhanKetQua(tay, cua, kq, diem);
    }

    [ServerRpc(RequireOwnership = true)]
    public void CmdCkXinCua()
    {
        // A half-second throttle; the current crab and the small-crab list are both sent on each
        // accepted request.
        if (CkChanSpam(0.5f)) return;
        CuaKenh.DamBao();
        CkGuiCua();
        CkGuiCuaCon();
    }

    [TargetRpc]
    private void TargetCkCua(NetworkConnection conn, string map, bool song, int luot, int mau, int mauMax, int tat, float x, float y)
    {
        // Position travels as two floats and is rebuilt into a Vector2 on the receiving side.
        CuaKenhVe.NhanCua(map, song, luot, mau, mauMax, tat, new Vector2(x, y));
    }

    [TargetRpc]
    private void TargetCkCuaCon(NetworkConnection conn, string map, int[] id, int[] hat, float[] x, float[] y, float[] daChay)
    {
        CuaKenhVe.NhanCuaCon(map, id, hat, x, y, daChay);
    }

    [TargetRpc]
    private void TargetCkCuaConDi(NetworkConnection conn, int id, string tenNguoi)
    {
        CuaKenhVe.NhanCuaConDi(id, tenNguoi);
    }

    [TargetRpc]
    private void TargetCkKep(NetworkConnection conn, string[] bi)
    {
        CuaKenhVe.NhanKep(bi);
    }

    [ServerRpc(RequireOwnership = true)]
    public void CmdCkBatCuaCon(int id)
    {
        if (CkChanSpam(0.3f)) return;
        if (!CkSanSang()) return;
        CuaKenhConfig cfg = CuaKenhConfig.Lay();
        var cc = CuaKenh.TimCuaCon(id);
        if (cc == null) { CkBao(L.S("Cua Con chạy mất rồi!")); return; }
        Scene sc = gameObject.scene;
        if (sc.name != cfg.sceneCua) return;
        // Kiểm tra cự ly ở phía server bằng đồng hồ server, chống cheat
        Vector2 viTri = CuaKenh.ViTriCuaCon(cc.goc, cc.hat, Time.unscaledTime - cc.sinh, cfg.banKinhCuaCon);
        // The allowed reach is banKinhBatCuaCon plus a fixed 1.2-unit margin, measured against the
        // position recomputed from the server's elapsed time.
        if (Vector2.Distance(transform.position, viTri) > cfg.banKinhBatCuaCon + 1.2f)
        { CkBao(L.S("Hụt rồi! Lại gần Cua Con hơn nhé.")); return; }
        if (CkNguoi() == null) return;
        if (!SkkDu(SucKhoeSuKienConfig.Lay().cuaBatCuaCon, 1)) return;
        // The small crab is removed before stamina is deducted and before any prize is chosen.
        CuaKenh.BoCuaCon(cc, this);
        SkkTru(SucKhoeSuKienConfig.Lay().cuaBatCuaCon, 1);
        // Chọn quà theo trọng số
        float tong = 0f;
        // Weighted pick: negative weights count as zero. With weights 5, 3 and 2 the total is 10,
        // so a draw of 6.5 leaves 1.5 after the first entry and -1.5 after the second, selecting
        // the second.
        foreach (var m in cfg.quaCuaCon) tong += Mathf.Max(0, m.tiLe);
        float rut = Random.value * tong;
        // Defaulting to the last entry covers a draw that never brings rut to zero or below.
        CuaKenhConfig.QuaCuaCon trung = cfg.quaCuaCon[cfg.quaCuaCon.Count - 1];
        foreach (var m in cfg.quaCuaCon)
        {
            rut -= Mathf.Max(0f, m.tiLe);
            if (rut <= 0f) { trung = m; break; }
        }
        List<string> nh = new List<string>();
        // One prize can combine ice cream, coins and an item; each part is granted only when
        // present and, for items, only when the item exists, and nh collects the labels for the
        // message.
        if (trung.kem > 0)
        {
            ItemData itemKem = ItemData.FindItem("HE_kem_que");
            if (itemKem != null) { SkThemDo(itemKem, trung.kem, itemKem.itemName, L.S("Quà Cua Con (ba lô đầy)")); nh.Add($"{trung.kem} Kem Que"); }
        }
        if (trung.xu > 0) { AddCoins(trung.xu); nh.Add($"{trung.xu:N0} xu"); }
        if (!string.IsNullOrEmpty(trung.mon))
        {
            ItemData itemMon = ItemData.FindItem(trung.mon);
            if (itemMon != null) { SkThemDo(itemMon, 1, itemMon.itemName, L.S("Quà Cua Con (ba lô đầy)")); nh.Add(itemMon.itemName); }
        }
        CkBao(L.S("Bắt được Cua Con! Nhận {0}.", string.Join(", ", nh)));
        GameAudioManager.PlayAt("coin", transform.position, gameObject, 14f);
    }

    // Đổi điểm Cua Kềnh lấy 1 món quà
    [ServerRpc(RequireOwnership = true)]
    public void CmdCkDoi(int chiSo, int so)
    {
        if (CkChanSpam(0.3f)) return;
        if (!CkSanSang()) return;
        CuaKenhConfig cfg = CuaKenhConfig.Lay();
        if (chiSo < 0 || chiSo >= cfg.quay.Count) return;
        var mon = cfg.quay[chiSo];
        ItemData item = ItemData.FindItem(mon.ten);
        if (item == null) { CkBao("Món này chưa có trên máy chủ."); return; }
        var ng = CkNguoi(); if (ng == null) return;
        // kieu 2 allows up to 300 per trade and other kinds allow 5. Affordability then caps it,
        // for example 120 points at price 50 allow at most 2.
        so = Mathf.Clamp(so, 1, mon.kieu == 2 ? 300 : 5);
        int giaDiem = Mathf.Max(1, mon.diem);
        so = Mathf.Min(so, ng.d.diem / giaDiem);
        if (so <= 0) { CkBao(L.S("Chưa đủ điểm: cần {0}, đang có {1}.", giaDiem, ng.d.diem)); return; }
        int nhan = ServerAddItem(item, so); if (nhan <= 0) { CkBao(L.S("Ba lô đầy, dọn bớt rồi đổi lại.")); return; }
        TargetAddItemToBackpack(Owner, item, nhan);
        // Points are charged only for nhan, the count actually added, which can be less than so
        // when the backpack fills.
        int diemTru = giaDiem * nhan;
        ng.d.diem -= diemTru;
        CuaKenh.LuuDiem(ng);
        CkBao(L.S("Đã đổi {0} {1} (-{2} điểm, còn {3}).", nhan, item.itemName, diemTru, ng.d.diem));
        CkGuiThongTin(false);
    }

    // Mở hộp Cua Kềnh — ruột rút giải ở SERVER rồi kèm kết quả đã định sẵn xuống máy
    [ServerRpc(RequireOwnership = true)]
    public void CmdCkMo(int viTri, string tenMon, int so)
    {
        if (CkChanSpam(0.6f)) return;
        CuaKenhConfig cfg = CuaKenhConfig.Lay();
        InventorySaveData inv = ParseServerInventory();
        // The slot index must still hold the named item on the server's inventory, so stale client
        // data is rejected.
        if (!KhopMonTaiO(inv, viTri, tenMon)) return;
        ItemData item = ItemData.FindItem(inv.items[viTri].itemName);
        if (!CuaKenhConfig.LaRuong(item)) return;
        bool hopVang = item.name == "HE_ruong_cua_vang";
        int coSan = ServerCountItem(item.itemName);
        if (coSan <= 0) return;
        // The count stays between 1 and the smaller of the chests owned and toiDaMotLan, with
        // toiDaMotLan treated as at least 1.
        so = Mathf.Clamp(so, 1, Mathf.Min(coSan, Mathf.Max(1, cfg.toiDaMotLan)));
        Dictionary<string, int> gom = new Dictionary<string, int>();
        Dictionary<string, int> bac = new Dictionary<string, int>();
        List<SuKienTetConfig.NhomRuot> nhomRuot = hopVang ? cfg.ruotCuaVang : cfg.ruotCua;
        string monHiem = "";
        long tongXu = 0L;
        int tongKc = 0;
        string baoChat = "";
        for (int i = 0; i < so; i++)
        {
            SuKienTetConfig.NhomRuot nhom = SuKienTet.BocNhom(nhomRuot);
            string quaNay = SuKienTet.BocTrongSo(nhom.mon);
            if (!string.IsNullOrEmpty(quaNay))
            {
                // An item's tier is the higher of its group tier and its own configured tier.
                int bacQua = Mathf.Max(nhom.bac, cfg.BacCua(quaNay));
                Cong(gom, bac, quaNay, Mathf.Max(1, nhom.soLuong), bacQua);
                // Later qualifying rolls overwrite earlier ones, so at most one rare item is
                // announced per request.
                if (bacQua >= 4 && nhom.ma == "hop") monHiem = quaNay;
            }
            if (hopVang && cfg.thuongVang.Count > 0)
            {
                SuKienTetConfig.MocLiXi liXi = SuKienTet.BocLiXi(cfg.thuongVang);
                tongXu += liXi.xu;
                tongKc += liXi.kc;
                // As with monHiem, only the last flagged bonus is announced, shown as diamonds
                // when it has any and otherwise as coins.
                if (liXi.baoChat) baoChat = liXi.kc > 0 ? $"{liXi.kc} Kim Cương" : $"{liXi.xu:N0} xu";
            }
        }
        List<string> thuTu = new List<string>(gom.Keys);
        // Items are ordered by ascending tier, with larger counts first within a tier; for
        // example, tier 1 ×5, tier 1 ×2, tier 3 ×1.
        thuTu.Sort((x, y) => bac[x] == bac[y] ? gom[y].CompareTo(gom[x]) : bac[x].CompareTo(bac[y]));
        List<string> tenQua = new List<string>();
        List<int> soQua = new List<int>();
        List<int> bacQuaDs = new List<int>();
        foreach (string ten in thuTu)
        {
            tenQua.Add(ten);
            soQua.Add(gom[ten]);
            bacQuaDs.Add(bac[ten]);
        }
        // Coin and diamond totals ride along as the pseudo-names "#xu" and "#kc" with fixed tiers
        // 2 and 4, and coins are capped at int.MaxValue.
        if (tongXu > 0L) { tenQua.Add("#xu"); soQua.Add((int)Mathf.Min(tongXu, int.MaxValue)); bacQuaDs.Add(2); }
        if (tongKc > 0) { tenQua.Add("#kc"); soQua.Add(tongKc); bacQuaDs.Add(4); }
        // Type code 8 marks the gold chest and 7 the regular one. The outcome is sent before the
        // chests are consumed, and if consumption fails the method returns without granting
        // anything.
        TargetCkMo(Owner, hopVang ? 8 : 7, so, tenQua.ToArray(), soQua.ToArray(), bacQuaDs.ToArray());
        if (!ServerTryConsumeItem(item.itemName, so)) return;
        TargetRemoveItemFromBackpack(Owner, item.itemName, so);
        foreach (string ten in thuTu)
            SkThemDo(ItemData.FindItem(ten), gom[ten], L.S("quà mở {0}", item.itemName), L.S("Quà Cua Kềnh (ba lô đầy)"));
        if (tongXu > 0L) AddCoins((int)Mathf.Min(tongXu, int.MaxValue));
        if (tongKc > 0) AddDiamonds(tongKc);
        if (!string.IsNullOrEmpty(monHiem))
            CuaKenh.ChatTheGioi(playerName.Value + " mở " + item.itemName + " trúng " + (ItemData.FindItem(monHiem)?.itemName ?? monHiem) + "!");
        if (!string.IsNullOrEmpty(baoChat))
            CuaKenh.ChatTheGioi(playerName.Value + " mở " + item.itemName + " trúng " + baoChat + "!");
        ThanhTuu.Cong(this, LoaiThanhTuu.MoHopQua, so);
    }

    [TargetRpc]
    private void TargetCkMo(NetworkConnection conn, int loai, int soCai, string[] ten, int[] so, int[] bac)
    {
        // BatDauHoanKho runs only when Phat reports that it started the effect.
        if (MoBanhTetFx.Phat(loai, soCai, ten, so, bac, false)) BatDauHoanKho();
    }
}
