/// <summary>
/// Bảng thông tin các nghề của phân thân: tên, scene, mô tả,
/// mức tiêu hao máu và nhịp mặc định của từng nghề.
/// </summary>
public static class CloneJobInfo
{
    /// <summary>Bảng nghề. Hỏi thẳng từ đây, không copy ra chỗ khác.</summary>
    public struct Info
    {
        public string ten;
        public string tenScene;
        public string moTa;
    }

    /// <summary>
    /// Any value not listed here, including Ranh and ints from a save that match no job, gets the
    /// idle entry with an empty scene name.
    /// </summary>
    public static Info Lay(CloneJob job)
    {
        switch (job)
        {
            case CloneJob.NhatDoRoi:
                return new Info { ten = "Nhặt đồ rơi", tenScene = "KhuVucRung", moTa = "Đi lượm những thứ người khác đánh rơi trong rừng." };
            case CloneJob.ThuHoachNongTrai:
                return new Info { ten = "Thu hoạch nông trại", tenScene = "nơi có ruộng", moTa = "Chạy tới từng luống chín và từng con vật có sản phẩm." };
            case CloneJob.CauCa:
                return new Info { ten = "Câu cá", tenScene = "nơi có vùng nước", moTa = "Ra bờ nước, đứng im thả bẫy. Ăn bẫy trong kho." };
            case CloneJob.DaoKhoBau:
                return new Info { ten = "Đào kho báu", tenScene = "City", moTa = "Đi lòng vòng, dừng lại đào. Ăn độ bền máy đào." };
            case CloneJob.SanRuong:
                return new Info { ten = "Săn rương", tenScene = "KhuVucRung", moTa = "Tự tìm rương rồi chạy tới mở." };
            case CloneJob.DaoMo:
                return new Info { ten = "Đào mỏ", tenScene = "nơi có mỏ", moTa = "30 ô mỏ riêng, hết thì chờ 2 ngày game. Việc nặng." };
            case CloneJob.DatRua:
                return new Info { ten = "Dắt rùa", tenScene = "Arena", moTa = "Hộ tống rùa, trả thẳng bằng vàng." };
            case CloneJob.ThuLinhHon:
                return new Info { ten = "Thu linh hồn", tenScene = "SanBanDem", moTa = "Vào vùng tối gom hồn. Rất hao sức." };
            case CloneJob.SanBossMuaDong:
                return new Info { ten = "Săn boss mùa đông", tenScene = "City", moTa = "Chỉ làm được trong mùa đông." };
            default:
                return new Info { ten = "Đang rảnh", tenScene = "", moTa = "Chưa được giao việc gì." };
        }
    }

    /// <summary>Chỉ riêng Thu linh hồn mới theo đồng hồ. Số 0 nghĩa là không bị tính.</summary>
    public static float MauMoiGio(CloneJob job)
    {
        // ThuLinhHon is the only job charged by the hour. It is also left out of CanVatThe, so the
        // runner returns early for it and never deducts per action.
        switch (job)
        {
            case CloneJob.ThuLinhHon: return 5;
            default:       return 0;
        }
    }

    /// <summary>Máu mất sau mỗi lần làm xong một việc, theo nghề.</summary>
    public static float MauMoiHanhDong(CloneJob job)
    {
        // ThuLinhHon and Ranh get 0 here. ThuLinhHon is charged through MauMoiGio instead.
        switch (job)
        {
            case CloneJob.CauCa:        return 3;
            case CloneJob.DaoKhoBau:    return 6;
            case CloneJob.DaoMo:        return 6;
            case CloneJob.NhatDoRoi:
            case CloneJob.ThuHoachNongTrai:
            case CloneJob.SanRuong:
            case CloneJob.DatRua:
            case CloneJob.SanBossMuaDong:
                                        return 1;
            default:                    return 0;
        }
    }

    /// <summary>
    /// Số phút mặc định giữa hai lần làm việc của mỗi nghề.
    /// Số 0 nghĩa là nghề không có nhịp.
    /// </summary>
    public static int PhutMacDinh(CloneJob job)
    {
        // ThuLinhHon and Ranh get 0, so NhipHienTai reports 0 for them. NhatDoRoi is the only job
        // whose value here the player can override.
        switch (job)
        {
            case CloneJob.NhatDoRoi:
            case CloneJob.SanBossMuaDong:   return 1;
            case CloneJob.ThuHoachNongTrai: return 1;
            case CloneJob.SanRuong:         return 1;
            case CloneJob.CauCa:            return 10;
            case CloneJob.DaoKhoBau:        return 10;
            case CloneJob.DaoMo:            return 10;
            case CloneJob.DatRua:           return 5;
            default:                        return 0;
        }
    }

    /// <summary>Nghề cho người chơi tự chọn nhịp. Chỉ riêng Nhặt đồ rơi.</summary>
    public static bool ChoDatNhip(CloneJob job)
    {
        // NhipHienTai reads this, so returning true for another job lets that job's pace be
        // player-set within 1 to 120 minutes.
        return job == CloneJob.NhatDoRoi;
    }

    /// <summary>Nghề có đứng diễn động tác cho ra dáng người chơi thật.</summary>
    public static bool LamThat(CloneJob job)
    {
        switch (job)
        {
            case CloneJob.NhatDoRoi:
            case CloneJob.ThuHoachNongTrai:
            case CloneJob.CauCa:
            case CloneJob.DaoKhoBau:
            case CloneJob.SanRuong:
            case CloneJob.DaoMo:
            case CloneJob.DatRua:
            case CloneJob.ThuLinhHon:
            case CloneJob.SanBossMuaDong:
                return true;
            default:
                return false;
        }
    }

    /// <summary>Nghề cần phân thân đi tới vật thể trong scene để làm.</summary>
    public static bool CanVatThe(CloneJob job)
    {
        // Unlike LamThat, ThuLinhHon is absent here. The runner's Update stops before any walking
        // or target search for it.
        switch (job)
        {
            case CloneJob.NhatDoRoi:
            case CloneJob.ThuHoachNongTrai:
            case CloneJob.CauCa:
            case CloneJob.DaoKhoBau:
            case CloneJob.SanRuong:
            case CloneJob.DaoMo:
            case CloneJob.DatRua:
            case CloneJob.SanBossMuaDong:
                return true;
            default:
                return false;
        }
    }

    /// <summary>Mọi nghề THẬT (bỏ Rảnh). Dùng để kiểm tra dữ liệu nhận về.</summary>
    public static CloneJob[] TatCaNghe()
	        {
	            // Builds a new array on every call, so a caller may change it without affecting
	            // others. Ranh is not in it; ConDung accepts Ranh separately.
	            return new[] { CloneJob.NhatDoRoi, CloneJob.ThuHoachNongTrai, CloneJob.CauCa,
	                           CloneJob.DaoKhoBau, CloneJob.SanRuong, CloneJob.DaoMo, CloneJob.DatRua,
	                           CloneJob.ThuLinhHon, CloneJob.SanBossMuaDong };
	        }

    /// <summary>Nghề có nằm trong bảng quy định không. Dữ liệu lưu trên đĩa
    /// của client sửa được, nên phải hỏi lại ở server trước khi tin.</summary>
    public static bool ConDung(CloneJob job)
    {
        // The job arrives as an int cast from saved data, so any value can appear. Only Ranh and
        // the jobs in TatCaNghe pass.
        if (job == CloneJob.Ranh) return true;
        foreach (CloneJob nghe in TatCaNghe()) if (nghe == job) return true;
        return false;
    }
}
