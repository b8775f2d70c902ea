using UnityEngine;

/// <summary>
/// Hoạt ảnh của một con quái.
///
/// ĐỌC TỪ ĐÂU. Các bộ hoạt ảnh nằm trong Resources/SurvivalQuaiAnim — Kho tự nạp
/// hết, KHÔNG phải kéo từng bộ gán vào.
///
/// CHỌN BỘ TỪ ĐÂU. Máy khách tự chọn theo số nhận dạng của thân: trước hết bộ
/// trùng tên quái trong ví thân, không có thì rút theo số — cùng một con thì tất
/// cả máy ra cùng một bộ. Muốn đích danh, gắn tay vào `boQuai`: lúc đó Kho bỏ qua.
///
/// HAI TRẠNG THÁI: đứng hoặc đi, mỗi trạng thái bốn hướng. Thiếu hàng nào thì
/// hoạt ảnh đó không chạy, con quái giữ nguyên hình cũ.
/// </summary>
public class SurvivalMonsterVisual : MonoBehaviour
{
    [Header("Hoạt ảnh")]
    [Tooltip("Animator trên chính object này. Để trống thì tự tìm.")]
    public Animator hoatAnh;
    [Tooltip("Các bộ hình quái. ĐỂ TRỐNG thì tự nạp hết từ Resources/SurvivalQuaiAnim —\nchạy tool 6 xong là có ngay, không phải kéo gán gì.")]
    public RuntimeAnimatorController[] boQuai;

    [Header("Khi chưa có đồ hoạ")]
    public SpriteRenderer anhThan;

    public const string THU_MUC_ANIM = "SurvivalQuaiAnim";
    private static RuntimeAnimatorController[] boChung;
    private static readonly string[] HUONG = { "DOWN", "UP", "LEFT", "RIGHT" };

    private bool daChon;
    private string dangDien = "";
    private bool daChetTruoc;
    private float henTatHinh = -1f;
    private bool daThaySong;
    private int HuongCu;

    private void Awake()
    {
        if (hoatAnh == null) hoatAnh = GetComponent<Animator>();
        if (anhThan == null) anhThan = GetComponent<SpriteRenderer>();
    }

    private static RuntimeAnimatorController[] Kho()
    {
        // A static cache, loaded once and shared by every monster.
        if (boChung != null) return boChung;
        // Sắp theo tên — mọi máy cùng một thứ tự, không trôi theo thứ tự nạp.
        boChung = Resources.LoadAll<RuntimeAnimatorController>(THU_MUC_ANIM);
        if (boChung == null) boChung = new RuntimeAnimatorController[0];
        // Null entries sort as an empty name, so the order still holds.
        System.Array.Sort(boChung, (a, b) => string.CompareOrdinal(
            a != null ? a.name : "", b != null ? b.name : ""));
        return boChung;
    }

    private void ChonBo(int hatGieo)
    {
        // The flag is set before picking, so selection runs once; a set that fails to load is not
        // retried later.
        if (daChon || hoatAnh == null) return;
        daChon = true;

        // Gán tay ưu tiên.
        if (boQuai != null && boQuai.Length > 0)
        {
            // Same seed gives the same set on every machine; for example, seed 7 with 3 sets picks
            // index 1.
            var tay = boQuai[Mathf.Abs(hatGieo) % boQuai.Length];
            if (tay != null) hoatAnh.runtimeAnimatorController = tay;
            return;
        }

        var kho = Kho();
        if (kho == null || kho.Length == 0) return;

        // Theo TÊN quái (từ ví thân) — thêm quái mới không trôi bộ hình của con cũ.
        SurvivalQuaiThan.Than than;
        if (SurvivalQuaiThan.Lay(hatGieo, out than))
        {
            foreach (var b in kho)
                if (b != null && b.name == than.ten) { hoatAnh.runtimeAnimatorController = b; return; }
        }
        // Không có bộ cùng tên thì rút theo số nhận dạng.
        var theo = kho[Mathf.Abs(hatGieo) % kho.Length];
        if (theo != null) hoatAnh.runtimeAnimatorController = theo;
    }

    /// <summary>
    /// Chết: có hiệu ứng tan thì chờ tan xong rồi tắt hình; không thì làm mờ
    /// thân rồi tắt hình sau một lúc.
    /// </summary>
    private void KhiChet()
    {
        HieuUngNhanVat hieu = HieuUngNhanVat.Cua(gameObject, false);
        if (hieu != null && hieu.HoaTanRa())
        {
            henTatHinh = Time.time + 0.6f;  // Hoa tan xong thì xoá thân
            return;
        }
        // Không có hiệu ứng tan — làm mờ, 0,8 giây sau tắt hình.
        if (anhThan != null) anhThan.color = new Color(1, 1, 1, 0.35f);
        henTatHinh = Time.time + 0.8f;
    }

    /// <summary>
    /// Sống lại: hiện thân, trả màu gốc, bung hiệu ứng hiện ra.
    /// </summary>
    private void KhiSongLai()
    {
        // Cancel a pending hide so an old death timer can't hide the revived body.
        henTatHinh = -1f;
        if (anhThan != null) { anhThan.enabled = true; anhThan.color = Color.white; }
        HieuUngNhanVat hieu = HieuUngNhanVat.Cua(gameObject, false);
        if (hieu != null) hieu.HoaTanVao();   // bung khói chào hồi sinh
    }

    /// <summary>
    /// <paramref name="dich"/> là vị trí lệch khỏi lần trước — lệch đủ thì đang đi,
    /// không thì đứng.
    /// </summary>
    public void CapNhat(Vector3 dich, bool daChet)
    {
        // ObjectId is the same on every machine, so the pick matches everywhere; GetInstanceID is
        // local and only a fallback when there is no NetworkObject.
        if (!daChon)
        {
            var net = GetComponentInParent<FishNet.Object.NetworkObject>();
            ChonBo(net != null ? net.ObjectId : GetInstanceID());
        }

        // Death counts only after this monster has been seen alive once, so a monster first seen
        // already dead (mau starts at 0) never plays the death fade or gets hidden.
        if (!daChet) daThaySong = true;
        bool chet = daChet && daThaySong;

        if (chet != daChetTruoc)
        {
            daChetTruoc = chet;
            if (chet) KhiChet();
            else KhiSongLai();
        }

        if (chet)
        {
            if (henTatHinh > 0f && Time.time >= henTatHinh && anhThan != null)
            { anhThan.enabled = false; henTatHinh = -1f; }
            return;
        }

        // 0.000004 is 0.002 squared, so a per-frame shift under 0.002 units counts as standing.
        bool di = dich.sqrMagnitude > 0.000004f;   // lệch rất nhỏ vẫn tính là đang đi
        // Before any movement HuongCu is 0, so a standing monster faces DOWN.
        int huong = di ? HuongTu(dich) : HuongCu;   // đứng thì giữ hướng đang nhìn
        HuongCu = huong;
        // State names like di_LEFT or dung_DOWN must exist in the controller.
        Dien((di ? "di_" : "dung_") + HUONG[huong]);
    }

    /// <summary>
    /// Hướng theo trục lệch nhiều hơn: ngang thì trái/phải, dọc thì lên/xuống.
    /// </summary>
    private static int HuongTu(Vector3 d)
    {
        // Ties go to the vertical axis, so an exact diagonal faces up or down.
        if (Mathf.Abs(d.x) > Mathf.Abs(d.y)) return d.x > 0f ? 3 : 2;
        return d.y > 0f ? 1 : 0;
    }

    private void Dien(string ten)
    {
        // Play is called only when the state name changes, not every frame.
        if (ten == dangDien) return;
        dangDien = ten;
        if (hoatAnh == null || hoatAnh.runtimeAnimatorController == null) return;
        hoatAnh.Play(ten);
    }
}
