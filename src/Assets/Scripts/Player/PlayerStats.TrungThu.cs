using System;
using System.Collections.Generic;
using UnityEngine;

public partial class PlayerStats
{
    // ─────────────────────────────────────────────────────────────────────────
    //  TRUNG THU · gửi xuống máy người chơi                                 @Server
    // ─────────────────────────────────────────────────────────────────────────

    private bool TtCoMay => Owner != null && Owner.IsValid;

    /// <summary>Điểm quầy, số thỏ đã dắt về, hạng (và top 20 nếu <paramref name="kemTop"/>).</summary>
    public void TtGuiThongTin(bool kemTop)
    {
        if (!TtCoMay || !TrungThu.DangChay) return;
        TrungThu.Nguoi nguoi = TrungThu.LayNguoi(this);
        if (nguoi == null) return;
        List<DatabaseManager.SuKienDongTop> top = TrungThu.Top100();
        int hang = 0;
        if (nguoi.d.loc > 0)
            for (int i = 0; i < top.Count; i++)
                if (string.Equals(top[i].user, accountUsername, StringComparison.OrdinalIgnoreCase)) { hang = i + 1; break; }
        string[] ten = Array.Empty<string>();
        int[] so = Array.Empty<int>();
        if (kemTop)
        {
            int n = Mathf.Min(20, top.Count);
            ten = new string[n];
            so = new int[n];
            for (int i = 0; i < n; i++) { ten[i] = top[i].ten; so[i] = top[i].loc; }
        }
        TargetTtThongTin(Owner, nguoi.d.diem, nguoi.d.loc, hang, kemTop, ten, so);
    }

    public void TtGuiHoangMoi(TrungThu.ThoHoang t)
    {
        if (TtCoMay && t != null) TargetTtHoangMoi(Owner, t.map, t.id, t.tham, t.p.x, t.p.y);
    }

    public void TtGuiHoangDi(int id)
    {
        if (TtCoMay) TargetTtHoangDi(Owner, id);
    }

    /// <summary>Thỏ đang dắt đòi ăn (còn <paramref name="giay"/> giây) hoặc hết đói.</summary>
    public void TtGuiDoi(bool doi, float giay)
    {
        if (TtCoMay) TargetTtDoi(Owner, doi, giay);
    }

    /// <summary>Mở bảng oẳn tù tì: <paramref name="laNguoiDat"/> = mình đang dắt thỏ bị giật.</summary>
    public void TtGuiTranh(TrungThu.Tranh tr, bool laNguoiDat)
    {
        if (!TtCoMay || tr == null) return;
        PlayerStats doi = laNguoiDat ? tr.b : tr.a;
        TargetTtTranh(Owner, doi != null ? doi.playerName.Value : "", laNguoiDat,
            Mathf.Max(0f, tr.han - Time.unscaledTime), tr.tho.tham, tr.tho.daAn);
    }

    /// <summary>Kết quả một ván (kq theo phía mình: 1 thắng, 0 hoà, −1 thua); chưa hết thì ván sau có giayChonTay giây.</summary>
    public void TtGuiVan(int tayToi, int tayDoi, int kq, bool het, int van)
    {
        if (TtCoMay) TargetTtVan(Owner, tayToi, tayDoi, kq, het, van, het ? 0f : TrungThuConfig.Lay().giayChonTay);
    }

    public void TtGuiTranhHuy()
    {
        if (TtCoMay) TargetTtTranhHuy(Owner);
    }

    // ─────────────────────────────────────────────────────────────────────────
    //  TRUNG THU · quà nộp thỏ: mỗi bánh thỏ đã ăn một lượt bốc cá            @Server
    // ─────────────────────────────────────────────────────────────────────────

    /// <summary>Bốc bậc cá (0 rẻ · 1 thường · 2 khá · 3 quý · 4 huyền thoại) theo % của bậc thỏ.</summary>
    private static int BocBacCa(float[] tiLe)
    {
        if (tiLe == null || tiLe.Length == 0) return 0;
        float tong = 0f;
        foreach (float t in tiLe) tong += Mathf.Max(0f, t);
        float r = UnityEngine.Random.value * tong;
        for (int i = 0; i < tiLe.Length; i++) { r -= Mathf.Max(0f, tiLe[i]); if (r <= 0f) return i; }
        return tiLe.Length - 1;
    }

    private static List<ItemData>[] caTheoBac;

    /// <summary>Bốc một con cá thuộc bậc <paramref name="bac"/>: cá sự kiện (eventKind AutumnFish) xếp theo giá bán
    /// rồi chia đều 5 bậc. <paramref name="bacThat"/> = bậc của con cá bốc được (bậc trống thì lùi xuống bậc dưới).</summary>
    private static string BocCa(TrungThuConfig cf, int bac, out int bacThat)
    {
        if (caTheoBac == null)
        {
            var ca = new List<ItemData>();
            foreach (string thuMuc in ItemData.THU_MUC_VAT_PHAM)
                foreach (ItemData it in Resources.LoadAll<ItemData>(thuMuc))
                    if (it != null && it.eventKind == ItemData.EventItemKind.AutumnFish && !ca.Contains(it)) ca.Add(it);
            ca.Sort((a, b) => a.sellPrice.CompareTo(b.sellPrice));
            caTheoBac = new List<ItemData>[5];
            for (int i = 0; i < 5; i++) caTheoBac[i] = new List<ItemData>();
            for (int i = 0; i < ca.Count; i++) caTheoBac[Mathf.Min(4, i * 5 / ca.Count)].Add(ca[i]);
        }
        for (bacThat = Mathf.Clamp(bac, 0, 4); bacThat >= 0; bacThat--)
            if (caTheoBac[bacThat].Count > 0)
                return caTheoBac[bacThat][UnityEngine.Random.Range(0, caTheoBac[bacThat].Count)].name;
        bacThat = 0;
        return null;
    }
}
