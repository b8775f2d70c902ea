/*
 * Server-side RPC handlers for the player object cover three areas: a Mid-Autumn event (delivering
 * a rabbit for rewards, status requests, admin commands), two backpack tickets, and Teencode
 * requests passed on to TeencodeServer. The client calls a ServerRpc, and the server checks it
 * against a spam throttle, its own parsed inventory and the player's state. The server then
 * changes the state and answers the owner through a TargetRpc. Ticket handlers run every refusal
 * check before using up the ticket, so a refused request keeps it.
 */
using FishNet.Connection;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

public partial class PlayerStats : NetworkBehaviour
{
    #region Sự kiện Trung Thu

    /// <summary>
    /// Runs only on the client that owns conn and calls ThoTranhUI.Huy with no arguments.
    /// </summary>
    [TargetRpc]
    void TargetTtTranhHuy(NetworkConnection conn)
    { ThoTranhUI.Huy(); }

    [ServerRpc]
    public void CmdTtNop(bool choAnNot)
    {
        if (TtChanSpam(0.8f)) return;
        if (!TtSanSang() || !TtGanChiHang()) return;
        var config = TrungThuConfig.Lay();
        TrungThu.ThoDat tho = TrungThu.ThoCua(this);
        if (tho == null) { TtBao(L.S("Bạn chưa dắt Thỏ Ngọc nào.")); return; }
        // A rabbit whose tranh field is set cannot be delivered, and the call returns silently.
        if (tho.tranh != null) return;

        TrungThu.Nguoi nguoi = TtNguoi();
        if (nguoi == null) return;

        // With choAnNot set, the rabbit is topped up from the player's cakes, up to the shortfall.
        // Example: tham 5, daAn 2 and 1 cake held gives conThieu = min(3, 1) = 1, so daAn becomes
        // 3, but only if TtTruBanh succeeds.
        if (choAnNot && tho.daAn < tho.tham)
        {
            int conThieu = Mathf.Min(tho.tham - tho.daAn, TtDemBanh());
            if (conThieu > 0 && TtTruBanh(conThieu)) tho.daAn += conThieu;
        }

        // The clamp gives at least one roll even when daAn is 0. Example: daAn 0 and tham 5 gives
        // soBanh 1, while daAn 7 and tham 5 gives 5.
        int soBanh = Mathf.Clamp(tho.daAn, 1, tho.tham);
        // The rabbit is released with BoDat before any reward is rolled or granted.
        TrungThu.BoDat(tho, null);
        var bac = config.BacCuaTho(soBanh);

        var gom = new Dictionary<string, int>();
        var giaTri = new Dictionary<string, int>();
        string checTrenTho = "";
        // There is one roll per cake. A roll with an empty name adds nothing, and any roll with
        // banTra of 4 or more sets checTrenTho, so the last such roll is the one announced.
        for (int i = 0; i < soBanh; i++)
        {
            int boc = BocBacCa(bac != null ? bac.tiLeCa : null);
            string ten = BocCa(config, boc, out int banTra);
            if (string.IsNullOrEmpty(ten)) continue;
            Cong(gom, giaTri, ten, 1, banTra);
            if (banTra >= 4) checTrenTho = ten;
        }
        // A bonus item is added only when the tier has coMonPhu and monPhu is not empty. Its count
        // is at least 1, and its tier is the higher of the group tier and the tier configured for
        // that item.
        if (bac != null && bac.coMonPhu && config.monPhu.Count > 0)
        {
            var nhom = SuKienTet.BocNhom(config.monPhu);
            string monPhu = nhom != null ? SuKienTet.BocTrongSo(nhom.mon) : null;
            if (!string.IsNullOrEmpty(monPhu))
                Cong(gom, giaTri, monPhu, Mathf.Max(1, nhom.soLuong), Mathf.Max(nhom.bac, config.BacCua(monPhu)));
        }

        // The multiplication is done in long so it cannot overflow int. Example: xuMoiBanh 50 and
        // 3 cakes gives 150.
        long xuQua = (long)config.xuMoiBanh * soBanh;

        var listMon = new List<string>(gom.Keys);
        // Items are sorted by ascending tier, and items with equal tier put the larger count
        // first. Example: A(tier 1, ×2), B(tier 3, ×1) and C(tier 1, ×5) become C, A, B.
        listMon.Sort((a, b) =>
        {
            if (giaTri[a] == giaTri[b]) return gom[b].CompareTo(gom[a]);
            return giaTri[a].CompareTo(giaTri[b]);
        });
        var listTen = new List<string>();
        var listSo = new List<int>();
        var listBac = new List<int>();
        foreach (var ten in listMon)
        {
            listTen.Add(ten);
            listSo.Add(gom[ten]);
            listBac.Add(giaTri[ten]);
        }
        // Coins go last under the marker "#xu", capped at int.MaxValue and shown with tier 2.
        if (xuQua > 0)
        {
            listTen.Add("#xu");
            listSo.Add((int)Mathf.Min(xuQua, int.MaxValue));
            listBac.Add(2);
        }

        // The client is sent the reward list before the items and coins are actually granted
        // below.
        TargetTtMo(Owner, 10, 1, listTen.ToArray(), listSo.ToArray(), listBac.ToArray());

        // Items are granted in the same sorted order as the list shown to the client.
        foreach (var ten in listMon)
            SkThemDo(ItemData.FindItem(ten), gom[ten],
                L.S("quà dắt Thỏ Ngọc"), L.S("Quà Thỏ Ngọc (ba lô đầy)"));
        if (xuQua > 0) AddCoins((int)Mathf.Min(xuQua, int.MaxValue));

        // The counter is saved immediately, and the total goes into the thank-you message.
        nguoi.d.loc++;
        TrungThu.Luu(nguoi);

        string tenBac = bac != null ? L.S(bac.ten) : ""; // config: key từ điển
        TtBao(L.S("Chị Hằng cảm ơn bạn! Thỏ bậc {0} (ăn {1}/{2} bánh) · +1 điểm thỏ (tổng {3}).",
            tenBac, soBanh, tho.tham, nguoi.d.loc));
        // A world announcement for a tier-4-or-higher item takes precedence; otherwise one is sent
        // only when the rabbit's tier is the last entry in config.bacTho.
        if (!string.IsNullOrEmpty(checTrenTho))
            TrungThu.ChatTheGioi(playerName.Value + " dắt Thỏ Ngọc về cung trăng, được Chị Hằng tặng " + (ItemData.FindItem(checTrenTho)?.itemName ?? checTrenTho) + "!");
        else if (bac != null && bac == config.bacTho[config.bacTho.Count - 1])
            TrungThu.ChatTheGioi($"{playerName.Value} vừa dắt một Thỏ Ngọc Trăng Rằm ({soBanh} bánh) về cho Chị Hằng!");

        GameAudioManager.PlayAt("coin", transform.position, gameObject);
        // Passes false, so this refresh leaves out the top list.
        TtGuiThongTin(false);
    }

    [ServerRpc]
    public void CmdTtXin(bool kemTop)
    {
        if (TtChanSpam(0.5f)) return;
        // TrungThu.DamBao runs before status and info are sent; kemTop decides whether the top
        // list comes too.
        TrungThu.DamBao();
        TtGuiTrangThai();
        TtGuiThongTin(kemTop);
    }

    [TargetRpc]
    void TargetTtThongTin(NetworkConnection conn, int diem, int soTho, int hang, bool coTop, string[] ten, int[] so)
    { TrungThuClient.NhanThongTin(diem, soTho, hang, coTop, ten, so); }

    [ServerRpc]
    public void CmdTtAdmin(int lenh, int soNgay)
    {
        // The admin check comes before the throttle, so non-admin calls never use up the throttle.
        // Values 1–4 of lenh go to AdminBat, AdminGiaHan, AdminKetThuc and AdminThaNgay; any other
        // value only reads AdminTrangThai.
        if (IsAdmin <= 0) return;
        if (TtChanSpam(1f)) return;
        string chu;
        switch (lenh)
        {
            case 1: chu = TrungThu.AdminBat(soNgay); break;
            case 2: chu = TrungThu.AdminGiaHan(soNgay); break;
            case 3: chu = TrungThu.AdminKetThuc(); break;
            case 4: chu = TrungThu.AdminThaNgay(soNgay); break;
            default: chu = TrungThu.AdminTrangThai(); break;
        }
        Debug.Log($"[Admin] {accountUsername} · sự kiện Trung Thu lệnh {lenh}: {chu}");
        // The reply joins the command's result with a fresh status read, taken after the command
        // has run.
        TargetTtAdmin(Owner, chu + "\n" + TrungThu.AdminTrangThai());
    }

    [TargetRpc]
    void TargetTtAdmin(NetworkConnection conn, string cau)
    { TrungThuClient.NhanAdmin(cau); }

    #endregion
    #region Vé giảm tội ác

    /// <summary>
    /// Dùng VE_giam_toi_ac từ ba lô để bỏ 10 điểm tội ác. Server trừ vé TRƯỚC rồi mới cộng
    /// điểm; nếu trừ vé thất bại thì không cộng — tránh vé miễn phí.
    /// </summary>
    [ServerRpc]
    public void CmdVeGiamToiAc(int viTri, string tenMon)
    {
        if (VeChanSpam(0.6f)) return;

        var inv = ParseServerInventory();
        // The claimed slot must match the server's own parsed inventory, and the item is then
        // looked up by the server copy's name, not by tenMon.
        if (!KhopMonTaiO(inv, viTri, tenMon)) return;
        ItemData vat = ItemData.FindItem(inv.items[viTri].itemName);
        // This check uses the asset name vat.name, while the consume and remove calls below use
        // vat.itemName.
        if (vat == null || vat.name != "VE_giam_toi_ac") return;

        if (isImprisoned.Value)
        {
            TargetNotifyClient(Owner, L.S("Đang thụ án không dùng được vé — vé chỉ để giảm điểm tội ác khi còn ở ngoài."));
            return;
        }

        if (crimePoints.Value <= 0)
        {
            TargetNotifyClient(Owner, L.S("Bạn đang không có điểm tội ác nào."));
            return;
        }

        var crime = GetComponent<CrimeSystem>();
        if (crime == null) return;

        // Trừ vé trước, cộng điểm sau — tránh vé miễn phí.
        if (!ServerTryConsumeItem(vat.itemName, 1)) return;

        TargetRemoveItemFromBackpack(Owner, vat.itemName, 1);

        // The before value is read here and the after value once ServerAddCrime has run, so the
        // message shows whatever CrimeSystem left.
        int truoc = crimePoints.Value;
        crime.ServerAddCrime(-10, false);

        TargetNotifyClient(Owner, L.S("Đã giảm điểm tội ác: {0} → {1}.", truoc, crimePoints.Value));
        GameAudioManager.PlayAt("sparkle", transform.position, gameObject);
    }

    /// <summary>
    /// Dùng VE_dich_chuyen: bay tới gần tâm một map khác.
    /// </summary>
    [ServerRpc]
    public void CmdVeDichChuyen(int viTri, string tenMon, int chiSoMap)
    {
        if (VeChanSpam(2f)) return;
        // The map index is bounds-checked before VeSuKien.MAP is read, so an out-of-range value
        // returns early.
        if (chiSoMap < 0 || chiSoMap >= VeSuKien.MAP.Length) return;
        string mucTieu = VeSuKien.MAP[chiSoMap];

        var inv = ParseServerInventory();
        if (!KhopMonTaiO(inv, viTri, tenMon)) return;
        ItemData vat = ItemData.FindItem(inv.items[viTri].itemName);
        if (vat == null || vat.name != "VE_dich_chuyen") return;

        if (isImprisoned.Value) { TargetNotifyClient(Owner, L.S("Bạn đang thụ án, không ra khỏi nhà tù được!")); return; }
        if (DaKham.TatThuCuoi(this)) { TargetNotifyClient(Owner, L.S("Ở đây không dùng được Vé Dịch Chuyển.")); return; }
        if (TrungThu.ThoCua(this) != null) { TargetNotifyClient(Owner, L.S("Đang dắt Thỏ Ngọc thì phải tự đi bộ — không dùng Vé Dịch Chuyển được.")); return; }

        // A request for the map the player is already in is refused before the ticket is used.
        if (gameObject.scene.name == mucTieu)
        {
            TargetNotifyClient(Owner, L.S("Bạn đang ở {0} rồi.", L.S(VeSuKien.TenMap(mucTieu))));
            return;
        }

        var dich = GetComponent<PlayerTeleport>();
        if (dich == null) return;
        Scene sceneMucTieu = UnityEngine.SceneManagement.SceneManager.GetSceneByName(mucTieu);
        // The landing point must be found within 60 of the map centre; if the centre or a point
        // cannot be found, the request stops with the ticket still held.
        if (!TraoCoViTri.TamMap(sceneMucTieu, out Vector2 tam) ||
            !TraoCoViTri.ChonGanTam(sceneMucTieu, tam, out Vector2 diem, 60))
        {
            TargetNotifyClient(Owner, L.S("Không tìm được chỗ đáp ở map này, thử map khác nhé."));
            return;
        }

        // The ticket is used up only after every check has passed, immediately before the
        // teleport.
        if (!ServerTryConsumeItem(vat.itemName, 1)) return;
        TargetRemoveItemFromBackpack(Owner, vat.itemName, 1);

        try
        {
            dich.ServerTeleportTo(mucTieu, new Vector3(diem.x, diem.y, 0));
        }
        catch (Exception e)
        {
            // Teleport thất bại thì hoàn vé lại cho người chơi.
            Debug.LogError($"[Vé Dịch Chuyển] {e}");
            // The refund happens only if ServerTeleportTo throws, and both the server inventory
            // and the client backpack are given the ticket back.
            ServerAddItem(vat, 1);
            TargetAddItemToBackpack(Owner, vat, 1);
        }
    }

    #endregion
    #region Teencode

    [ServerRpc]
    public void CmdTcMo()
    {
        // Exceptions are logged and swallowed, so a Teencode failure does not spread out of the
        // RPC, and these handlers send no reply of their own.
        try { TeencodeServer.Mo(this); }
        catch (Exception e) { Debug.LogError($"[Teencode] Mo: {e}"); }
    }

    [ServerRpc]
    public void CmdTcBangTin(int loai, int trang, string ten)
    {
        try { TeencodeServer.BangTin(this, loai, trang, ten); }
        catch (Exception e) { Debug.LogError($"[Teencode] BangTin: {e}"); }
    }

    [ServerRpc]
    public void CmdTcDang(byte[] icon, byte loai, string dapAn, bool kemDat, long goc)
    {
        try { TeencodeServer.Dang(this, icon, loai, dapAn, kemDat, goc); }
        catch (Exception e) { Debug.LogError($"[Teencode] Dang: {e}"); }
    }

    #endregion
}
