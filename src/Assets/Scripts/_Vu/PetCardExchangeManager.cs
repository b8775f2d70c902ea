using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Cửa hàng đổi thẻ và vật phẩm khác lấy vật phẩm khác.
/// Mỗi mục trong <b>congThuc</b> là một công thức: nhiều vật phẩm (mỗi loại một số lượng) đổi lấy một vật phẩm.
/// Danh sách gửi cho người chơi được lập bởi <see cref="GomDanhSach"/>, việc đổi do <see cref="ServerDoi"/> làm trên server.
/// </summary>
public class PetCardExchangeManager : MonoBehaviour
{
    public static PetCardExchangeManager Instance { get; private set; }

    [Header("Công thức đổi — kéo thả ở đây")]
    [Tooltip("Mỗi công thức: nhiều thẻ (mỗi thẻ một số lượng) đổi lấy một vật phẩm.")]
    public List<CongThuc> congThuc = new List<CongThuc>();

    private void Awake()
    {
        // A second instance destroys itself, so one manager survives across scene loads.
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;
        // DontDestroyOnLoad applies only to root objects, so the manager is detached from any
        // parent first.
        if (transform.parent != null)
            transform.SetParent(null);
        DontDestroyOnLoad(gameObject);
    }

    private void OnDestroy()
    {
        // Guarded so that a destroyed duplicate does not clear the live instance.
        if (Instance == this)
            Instance = null;
    }

    // ------------------------------------------------------------------
    // Lập danh sách
    // ------------------------------------------------------------------

    /// <summary>
    /// Gom công thức này thành gói để gửi cho người chơi. Đếm nguyên liệu ngay tại đây, trên server.
    /// </summary>
    public DoiDanhSachMsg GomDanhSach(PlayerStats stats)
    {
        var ds = new List<DoiCongThucMsg>();
        if (congThuc == null)
            return new DoiDanhSachMsg { congThuc = ds.ToArray() };

        for (int i = 0; i < congThuc.Count; i++)
        {
            CongThuc c = congThuc[i];
            if (c == null || !c.dangMo || c.vatPhamNhan == null) continue;
            if (c.soLuongNhan <= 0) continue;
            if (c.nguyenLieu == null || c.nguyenLieu.Count == 0) continue;

            var ml = new List<DoiNguyenLieuMsg>();
            bool du = true;
            foreach (NguyenLieu nl in c.nguyenLieu)
            {
                if (nl == null || nl.vatPham == null || nl.soLuong <= 0) continue;
                // Without stats every ingredient counts as zero, and the recipe is shown as not
                // affordable.
                int co = stats != null ? stats.ServerCountItem(nl.vatPham.itemName) : 0;
                if (co < nl.soLuong) du = false;
                ml.Add(new DoiNguyenLieuMsg
                {
                    maVatPham = nl.vatPham.name,
                    tenHienThi = nl.vatPham.itemName,
                    canCo = nl.soLuong,
                    dangCo = co
                });
            }
            // A recipe whose ingredient lines are all invalid is not sent.
            if (ml.Count == 0) continue;

            // chiSo is the index in the full congThuc list, not in ds. Skipped recipes make the
            // two differ, and ServerDoi expects this index.
            ds.Add(new DoiCongThucMsg
            {
                chiSo = i,
                ten = c.ten,
                nguyenLieu = ml.ToArray(),
                maNhan = c.vatPhamNhan.name,
                tenNhan = c.vatPhamNhan.itemName,
                soLuongNhan = c.soLuongNhan,
                duNguyenLieu = du
            });
        }

        return new DoiDanhSachMsg { congThuc = ds.ToArray() };
    }

    // ------------------------------------------------------------------
    // Đổi — luôn kiểm lại trên server, không tin con số trên màn
    // ------------------------------------------------------------------

    public void ServerDoi(PlayerDigging nguoi, int chiSo)
    {
        if (nguoi == null || nguoi.Stats == null) return;
        // The index comes from the client, so it is range-checked against the current list.
        if (congThuc == null || chiSo < 0 || chiSo >= congThuc.Count)
        {
            nguoi.Bao("Công thức không tồn tại.");
            return;
        }

        CongThuc c = congThuc[chiSo];
        if (c == null || !c.dangMo) { nguoi.Bao("Công thức này đang đóng."); return; }
        if (c.vatPhamNhan == null) { nguoi.Bao("Công thức chưa đặt vật phẩm nhận."); return; }
        if (c.nguyenLieu == null || c.nguyenLieu.Count == 0) { nguoi.Bao("Công thức chưa có nguyên liệu."); return; }

        PlayerStats st = nguoi.Stats;

        // 1) kiểm trước, chưa lấy gì hết — đủ từng món thì mới đi tiếp
        foreach (NguyenLieu nl in c.nguyenLieu)
        {
            // Invalid lines are skipped the same way here, in the consume loop below and in
            // GomDanhSach, so every pass agrees on which lines count.
            if (nl == null || nl.vatPham == null || nl.soLuong <= 0) continue;
            int co = st.ServerCountItem(nl.vatPham.itemName);
            if (co < nl.soLuong)
            {
                nguoi.Bao($"Thiếu {nl.vatPham.itemName}: cần {nl.soLuong}, bạn có {co}.");
                return;
            }
        }

        // Cards go through the quota ledger, which may give fewer than asked. Other items are
        // limited only by backpack space.
        bool laThe = c.vatPhamNhan.LaThePet();

        // 2) nhả vật phẩm ra trước, chưa thu gì hết.
        //    Nhả xong thấy thiếu mới hoàn.
        int da = laThe
            ? PetCardMarket.TraoTheCoHanNgach(st, c.vatPhamNhan, c.soLuongNhan)
            : st.ServerAddItem(c.vatPhamNhan, c.soLuongNhan);

        // Giving before taking means a full backpack or used-up quota leaves the player's
        // ingredients untouched.
        if (da < c.soLuongNhan)
        {
            // trả lại phần đã nhả, rồi từ chối — người chơi không mất gì
            if (da > 0)
            {
                // This removes the partial reward from the server inventory. The client has not
                // yet been told about a non-card reward.
                st.ServerTryConsumeItem(c.vatPhamNhan.itemName, da);

                // Thẻ thì TraoTheCoHanNgach đã gửi máy khách và tăng sổ khi nhả — trả thì phải hoàn tương ứng.
                if (laThe)
                {
                    // Cards were already sent to the client and counted in held and issued, so all
                    // three are rolled back here.
                    st.TargetRemoveItemFromBackpack(st.Owner, c.vatPhamNhan.itemName, da);
                    for (int i = 0; i < da; i++)
                        PetCardMarket.HoanLaiMotBan(c.vatPhamNhan);
                }
            }
            nguoi.Bao(laThe ? "Không đổi được: hết hạn ngạch thẻ hoặc ba lô đầy." : "Ba lô không đủ chỗ. Dọn bớt rồi đổi lại.");
            return;
        }

        // Nhánh thẻ: TraoTheCoHanNgach tự gửi máy khách rồi.
        if (!laThe)
            st.TargetAddItemToBackpack(st.Owner, c.vatPhamNhan, da);

        // 3) đủ rồi mới thu nguyên liệu
        foreach (NguyenLieu nl in c.nguyenLieu)
        {
            if (nl == null || nl.vatPham == null || nl.soLuong <= 0) continue;
            // A deduction that fails after the check is only logged, and the reward already given
            // is kept.
            if (st.ServerTryConsumeItem(nl.vatPham.itemName, nl.soLuong))
            {
                st.TargetRemoveItemFromBackpack(st.Owner, nl.vatPham.itemName, nl.soLuong);

                // Nguyên liệu là thẻ thì báo PetCardMarket, không thì sổ đếm sai với thực tế.
                if (nl.vatPham.LaThePet())
                {
                    // Lowers held so the quota reopens; issued is unchanged.
                    PetCardMarket.GhiNhanBanLai(nl.vatPham, nl.soLuong);
                    DigLeaderboardManager.Instance?.TheRoiTay(st.accountUsername, nl.vatPham.name, nl.soLuong);
                }
            }
            else
            {
                Debug.LogError($"[PetCardExchange] Tru '{nl.vatPham.itemName}' that bai sau khi da kiem du. Nguoi choi: {st.accountUsername}");
            }
        }

        // Saved once after both giving and taking, so the stored inventory reflects the whole
        // exchange.
        st.SaveToDatabase();
        nguoi.Bao($"Đổi thành công! Nhận {c.soLuongNhan} × {c.vatPhamNhan.itemName}.");
    }

    // ------------------------------------------------------------------

    /// <summary>
    /// Một dòng nguyên liệu trong một công thức.
    /// </summary>
    [Serializable]
    public class NguyenLieu
    {
        [Tooltip("Kéo thẻ (hoặc vật phẩm bất kỳ) vào đây.")]
        public ItemData vatPham;
        [Tooltip("Cần bao nhiêu cái.")]
        public int soLuong = 1;
    }

    /// <summary>
    /// Một công thức đổi.
    /// </summary>
    [Serializable]
    public class CongThuc
    {
        [Tooltip("Tên hiển thị cho người chơi. Ví dụ: 'Đổi lấy Cánh Rồng'.")]
        public string ten = "Công thức mới";

        [Tooltip("Cần những gì. Bấm + để thêm dòng, kéo thẻ vào và nhập số lượng.")]
        public List<NguyenLieu> nguyenLieu = new List<NguyenLieu>();

        [Tooltip("Đổi được cái gì.")]
        public ItemData vatPhamNhan;

        [Tooltip("Nhận mấy cái.")]
        public int soLuongNhan = 1;

        [Tooltip("Tắt ô này để tạm ẩn công thức mà không phải xoá.")]
        public bool dangMo = true;
    }
}
