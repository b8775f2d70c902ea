using System;
using System.Collections.Generic;

/// <summary>
/// Một ô đồ trong kho của phân thân.
/// </summary>
[Serializable]
public class CloneSlot
{
    public string itemName = "";
    public int amount;
}

/// <summary>Snapshot the state of the phân thân while the main account offline</summary>
[Serializable]
public class CloneSaveData
{
    public bool coPhanThan;
    /// <summary>
    /// Holds the int form of CloneJob. Values from disk may match no job; check with
    /// CloneJobInfo.ConDung before trusting them.
    /// </summary>
    public int nghe; // CloneJob

    // --- trạng thái ---
    public long khoKimCuong;
    public int kimCuongMoiLanHoi;
    public int doBenMayDao;
    public int phutMoiHanhDong;
    public long mocHanhDongCuoi;

    public int soLanVaoRuaHomNay;
    /// <summary>
    /// The value is in ticks, and 0 means no cycle has been opened yet.
    /// </summary>
    public long hetChuKyMo;           // Ticks; 0 = chưa mở kỳ nào
    public int phutConLaiLuotDao;
    public long mocTinhCong;

    public float mau = 100;
    public float mauToiDa = 100;
    public System.Collections.Generic.List<CloneSlot> khoDo = new System.Collections.Generic.List<CloneSlot>();
    public string ttCanh = "", ttTrangPhuc = "", ttHaoRaldavex = ""; // preset id đã mặc
    public string tenChu = "";
    public bool theoChu = true;

    /// <summary>Số lần vào dắt rùa tối đa mỗi ngày game.</summary>
    public int gioiHanVaoRua = 2;
    /// <summary>
    /// -1 means no game day has been counted yet, so the first escort always starts a fresh day
    /// count.
    /// </summary>
    public long ngayGameDemRua = -1;  // -1 = chưa vào ngày nào
    public List<int> oMoDaDao = new List<int>();
    public long khoVang;              // vàng tích được khi chủ offline
    public long khoXp;                // kinh nghiệm tích được khi chủ offline
    public long tongGioDaLam;

    public CloneJob Nghe { get => (CloneJob)nghe; set => nghe = (int)value; }

    /// <summary>Nhịp thực tế đang dùng, tính bằng phút.
    ///
    /// Trả về 0 khi nghề không có nhịp. Nghề không cho tự chọn nhịp, hoặc
    /// chưa chọn, thì dùng số mặc định của nghề; còn lại dùng số người chơi
    /// chọn, kẹp trong khoảng 1–120 phút.</summary>
    public int NhipHienTai
    {
        get
        {
            int macDinh = CloneJobInfo.PhutMacDinh(Nghe);
            if (macDinh <= 0) return 0;
            if (!CloneJobInfo.ChoDatNhip(Nghe)) return macDinh;
            // A stored 0 or a negative value falls back to the job default. For NhatDoRoi that is
            // 1 minute.
            if (phutMoiHanhDong <= 0) return macDinh;
            // The player's value is clamped to 1 to 120 minutes, so 300 becomes 120.
            return UnityEngine.Mathf.Clamp(phutMoiHanhDong, 1, 120);
        }
    }
}
