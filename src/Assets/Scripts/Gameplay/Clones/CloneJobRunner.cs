using System;
using System.Collections.Generic;
using UnityEngine;
using FishNet;
using FishNet.Object;

/// <summary>
/// Managing the deputy body when the main account offline.
///
/// ĐI THẬT chứ không nhảy tới ngay: server kéo transform theo tốc độ mỗi khung hình.
///
/// TÌM VIỆC = DUYỆT LẠI SCENE, không đăng ký đối tượng.
/// </summary>
public class CloneJobRunner : MonoBehaviour
{
    [Header("Đi lại")]
    [Tooltip("Tốc độ đi tới chỗ làm, đơn vị thế giới mỗi giây.")]
    public float tocDoDi = 1.8f;
    /// <summary>
    /// Compared against a 2D distance, so a z difference between the clone and its goal never
    /// counts.
    /// </summary>
    [Tooltip("Tới gần hơn mức này thì coi như đã tới nơi.")]
    public float tamVoiTay = 0.45f;
    [Tooltip("Tầm tìm việc của các nghề ĐỨNG MỘT CHỖ (câu cá, đào mỏ, đào kho báu, săn rương).\n\nNhặt đồ rơi và Thu hoạch nông trại KHÔNG dùng số này — hai nghề đó quét cả map.")]
    public float tamTimKiem = 22f;
    /// <summary>
    /// Used only by jobs that return true from QuetCaMap. The stationary jobs always walk the whole
    /// way.
    /// </summary>
    [Tooltip("Mục tiêu xa hơn mức này thì phân thân DỊCH CHUYỂN tới mốc gần mục tiêu nhất rồi mới cuốc bộ nốt. Đặt càng nhiều CloneWorkSpot thì nó đi lại càng hợp lý.")]
    public float xaThiDichChuyen = 12f;

    [Header("Diễn cho ra dáng")]
    [Tooltip("Đứng im bao nhiêu giây thật khi đang câu cá.")]
    public float giayDungCau = 5f;
    [Tooltip("Đứng im bao nhiêu giây thật khi đang bổ cuốc / đào kho báu.")]
    public float giayDungDao = 3.5f;
    [Tooltip("Làm xong một việc thì nghỉ bấy nhiêu giây thật mới làm tiếp.")]
    public float giayNghiSauMoiViec = 1.5f;

    private string taiKhoan = "";
    private CloneJob nghe = CloneJob.Ranh;

    private float hanNghi;
    private Component mucTieu;          // cái định nhặt / gặt / mở
    private Vector3 diemDung;           // chỗ cuốc hoặc tung dây
    private bool coDiemDung;

    // Sau khi tới chỗ thì đứng im diễn một lúc rồi mới làm.
    private float hanDungDien;
    private bool dangDien;

    /// <summary>Vùng nước lấy từ GameObject theo thẻ WaterArea, chỉ tìm một lần</summary>
    private bool daTimNuoc;
    private readonly List<Transform> vungNuoc = new List<Transform>();

    // --- DẮT RÙA ---
    private ClonePuppet puppet;
    /// <summary>
    /// Cleared through DepRua on death, on a job change and on destroy, so a turtle is never left
    /// held by a clone that stopped working.
    /// </summary>
    private ArenaTurtle rua;           // rùa đang được dắt, null khi đang sang chỗ lấy
    private Vector3 dichGiaoRua;
    private bool daDangKy;             // đã xin ghi tên một kỳ (xem NhipDatRua)

    // Dưới tỉ lệ máu này thì phân thân ăn một món.
    private const float NGUONG_AN = 0.55f;

    // Máu khi vào trận dắt rùa.
    private const float MAU_DAU_TRUONG = 100f;

    /// <summary>Ghi lại tài khoản và nghề, rồi gọi đặt lại</summary>
    public void SrvBatDau(ClonePuppet pp, string tk, CloneJob job)
    {
        puppet = pp;
        taiKhoan = tk;
        nghe = job;
        DatLai();
    }

    /// <summary>Quên mục tiêu đang theo và mọi cờ đang đứng chờ</summary>
    private void DatLai()
    {
        mucTieu = null;
        coDiemDung = false;
        dangDien = false;
        hanNghi = 0f;
        hanDungDien = 0f;
        daDangKy = false;
        DepRua();
        // Takes the clone out of any arena fight, so a new job never starts with fight state left
        // over from escorting turtles.
        if (puppet != null && puppet.IsServerInitialized) puppet.SrvRoiDau();
    }

    /// <summary>Rùa là đối tượng trên lưới — bị hủy thì thả rùa đang dắt</summary>
    private void OnDestroy()
    {
        DepRua();
    }

    /// <summary>Vòng lặp server mỗi khung — xem luồng nghề trong file</summary>
    private void Update()
    {
        if (puppet == null || !puppet.IsServerInitialized) return;
        if (CloneManager.Instance == null) return;

        CloneSaveData d = CloneManager.Instance.LayHoSo(taiKhoan);
        // This runs every frame while the clone is dead or removed, so a held turtle is released
        // as soon as that happens.
        if (d == null || !d.coPhanThan || d.mau <= 0)
        {
            DepRua();            // chết thì đừng giữ thêm đồ người khác
            return;
        }

        // Chủ bấm nghề khác — bỏ công việc đang dở chứ không làm cả hai.
        if (d.Nghe != nghe)
        {
            // This has to come before the CanVatThe check. Otherwise a clone switched to an idle
            // job would keep its old target and flags.
            nghe = d.Nghe;
            DatLai();
        }
        if (!CloneJobInfo.CanVatThe(nghe)) return;  // không nghề — đứng yên tại home

        // Đang đứng câu / cuốc thì không đi đâu nữa, không tìm mục tiêu mới.
        if (dangDien)
        {
            if (Time.time < hanDungDien) return;
            dangDien = false;
            LamTaiCho();
            hanNghi = Time.time + giayNghiSauMoiViec;
            return;
        }

        // This check comes before the DatRua branch, so the rest set after a turtle delivery also
        // pauses the escort loop.
        if (Time.time < hanNghi) return;

        // Dắt rùa có luồng riêng.
        if (nghe == CloneJob.DatRua) { NhipDatRua(); return; }

        // Đang có mục tiêu thì chỉ việc đi.
        if (mucTieu != null)
        {
            // A target lost to someone else is dropped without a rest. A new one is looked for
            // once the pace allows.
            if (!MucTieuConDung()) { mucTieu = null; return; }
            if (!DiToi(mucTieu.transform.position)) return;
            LamVaoMucTieu();
            mucTieu = null;
            // Max keeps a longer rest set during the action. MoMotRuong with openTime 4 sets 7 s,
            // and this must not cut it to 1.5 s.
            hanNghi = Mathf.Max(hanNghi, Time.time + giayNghiSauMoiViec);
            return;
        }
        if (coDiemDung)
        {
            if (!DiToi(diemDung)) return;
            coDiemDung = false;
            dangDien = true;
            hanDungDien = Time.time + GiayDienCuaNghe();
            return;
        }

        // Chưa tới nhịp thì chưa tìm việc mới.
        if (!CloneManager.Instance.ServerToiNhip(taiKhoan)) return;

        NhanViecMoi(d);

        // Only targets are checked here. Work spots from CauCa, DaoMo and DaoKhoBau are always
        // walked to.
        if (mucTieu != null) DichChuyenNeuXa(mucTieu.transform.position);
    }

    // --- đi tới đích ---

    /// <summary>Đi một bước về phía đích; trả true khi đã tới nơi.</summary>
    private bool DiToi(Vector3 dich)
    {
        // Arrival is measured in x and y only. MoveTowards still moves z, at 1.8 units/s, about
        // 0.03 units per frame at 60 fps.
        if (Vector2.Distance(transform.position, dich) <= tamVoiTay) return true;
        transform.position = Vector3.MoveTowards(transform.position, dich, tocDoDi * Time.deltaTime);
        return false;
    }

    /// <summary>
    /// Nghề quét cả scene thay vì trong tầm <see cref="tamTimKiem"/>.
    /// </summary>
    private bool QuetCaMap()
    {
        return nghe == CloneJob.NhatDoRoi || nghe == CloneJob.SanBossMuaDong || nghe == CloneJob.ThuHoachNongTrai;
    }

    /// <summary>
    /// Quá <see cref="xaThiDichChuyen"/> thì chuyển thẳng tới điểm mốc gần mục
    /// tiêu nhất, rồi mới đi bộ nốt. Chỉ dùng cho nghề quét cả map.
    /// </summary>
    private void DichChuyenNeuXa(Vector3 dich)
    {
        if (!QuetCaMap()) return;
        float xa = Vector2.Distance(transform.position, dich);
        if (xa <= xaThiDichChuyen) return;

        // Chọn mốc ở scene của chính phân thân.
        CloneWorkSpot moc = CloneWorkSpot.MocGanNhatToi(nghe, gameObject.scene, dich);
        if (moc == null) return;

        // Mốc không gần đích hơn thì dịch chuyển cũng vô ích.
        if (Vector2.Distance(moc.transform.position, dich) >= xa) return;

        transform.position = moc.transform.position;
        // A short pause after teleporting before the clone starts walking.
        hanNghi = Time.time + 0.6f;
    }

    /// <summary>Số giây đứng diễn tại chỗ theo nghề.</summary>
    private float GiayDienCuaNghe()
    {
        switch (nghe)
        {
            case CloneJob.CauCa:          return giayDungCau;
            case CloneJob.DaoKhoBau: case CloneJob.DaoMo: return giayDungDao;
            default:                      return 0.5f;
        }
    }

    // --- phân thân tìm gì để làm ---

    /// <summary>Tìm việc gần nhất trong scene</summary>
    private void NhanViecMoi(CloneSaveData d)
    {
        switch (nghe)
        {
            case CloneJob.NhatDoRoi:
            case CloneJob.SanBossMuaDong:
                // For these two jobs the health is charged when the search runs, before it is
                // known whether an item exists.
                if (!CloneManager.Instance.ServerTruMauHanhDong(taiKhoan, 1)) return; // hết máu thì dừng
                mucTieu = TimDoRoi();
                break;
            case CloneJob.ThuHoachNongTrai:
                mucTieu = TimViecNongTrai();
                break;
            case CloneJob.SanRuong:
                mucTieu = TimRuong();
                break;
            case CloneJob.CauCa:
                diemDung = TimBoNuoc();
                // Always set, even with no water found. TimBoNuoc then returns the current
                // position, so the clone acts where it stands.
                coDiemDung = true;
                break;
            case CloneJob.DaoMo:
                // No mining cells left means no work this tick, and nothing is charged.
                if (!CloneManager.Instance.ServerConOMo(taiKhoan)) return;
                diemDung = TimMoGan();
                coDiemDung = true;
                break;
            case CloneJob.DaoKhoBau:
                diemDung = DiemLangThang();
                coDiemDung = true;
                break;
            default:
                break;
        }
    }

    /// <summary>Việc đang giữ còn đúng hay chưa — nhận rồi bị người thật lấy mất</summary>
    private bool MucTieuConDung()
    {
        if (mucTieu == null) return false;
        switch (nghe)
        {
            case CloneJob.ThuHoachNongTrai:
                FarmPlot p = mucTieu as FarmPlot;
                if (p != null) return ChinRoi(p);
                AnimalAI con = mucTieu as AnimalAI;
                return con != null && con.PhanThanDuocThu(taiKhoan);
            case CloneJob.NhatDoRoi:
            case CloneJob.SanBossMuaDong:
                DroppedItem r = mucTieu as DroppedItem;
                return r != null && r.itemData.Value != null;
            case CloneJob.SanRuong:
                TreasureChest tr = mucTieu as TreasureChest;
                return tr != null && !tr.DangBanRon;
            default:
                // Jobs that use a work spot never hold a target, so false here only clears a stray
                // one.
                return false;
        }
    }

    /// <summary>Tới nơi thì làm đúng cái mục tiêu đang giữ</summary>
    private void LamVaoMucTieu()
    {
        switch (nghe)
        {
            case CloneJob.ThuHoachNongTrai:   ThuMotThu(); break;
            case CloneJob.NhatDoRoi:
            case CloneJob.SanBossMuaDong:     NhatMotMon(); break;
            case CloneJob.SanRuong:           MoMotRuong(); break;
            default: break;
        }
    }

    /// <summary>Đứng diễn xong thì làm việc của nghề đó tại chỗ</summary>
    private void LamTaiCho()
    {
        switch (nghe)
        {
            case CloneJob.CauCa:
                ThaMotMeBay();
                break;
            case CloneJob.DaoMo:
                BoMotNhatCuoc();
                break;
            case CloneJob.DaoKhoBau:
                DaoMotLuot();
                break;
            default:
                break;
        }
    }

    // ==================================================================
    // THU HOẠCH NÔNG TRẠI
    // Hai loại mục tiêu: ô ruộng đã chín và con vật có sản phẩm.
    // ==================================================================

    /// <summary>Phân thân có quyền gặt ô này không, đất thuê của người khác thì không.</summary>
    private bool DuocGat(FarmPlot p)
    {
        // Family plots are never harvested, whoever holds them.
        if (p == null || p.isFamPlot) return false;

        LandPlotGroup lo = p.GetComponentInParent<LandPlotGroup>();
        // Plots outside any LandPlotGroup count as shared village land, open to any clone.
        if (lo == null) return true;                  // đất chung của làng
        if (!lo.isRented.Value) return false;
        // A rented plot must belong to this clone's account. Names are compared ignoring case.
        return string.Equals(lo.tenantUsername.Value, taiKhoan, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Ô đã trồng và cây đã tới giai đoạn lớn cuối cùng.
    /// </summary>
    private static bool ChinRoi(FarmPlot p)
    {
        if (p == null) return false;
        if (p.currentState.Value != FarmPlot.PlotState.Planted) return false;
        ItemData hat = p.GetPlantedSeedData();
        if (hat == null || hat.growthStages == null || hat.growthStages.Length == 0) return false;
        // The last stage index is Length - 1, so a seed with 4 stages is ripe from stage 3 on.
        return p.currentStage.Value >= hat.growthStages.Length - 1;
    }

    /// <summary>
    /// Ô chín hoặc con vật gần nhất trong scene mà phân thân được thu.
    /// </summary>
    private Component TimViecNongTrai()
    {
        Component tot = null;
        float timThay = float.MaxValue;

        List<FarmPlot> dsp = FarmPlot.AllPlots;
        for (int i = 0; i < dsp.Count; i++)
        {
            FarmPlot p = dsp[i];
            if (p == null || p.gameObject.scene != gameObject.scene) continue;
            if (!DuocGat(p) || !ChinRoi(p)) continue;
            float xa = Vector2.Distance(transform.position, p.transform.position);
            // Plots and animals share one best distance. An animal replaces a plot only if it is
            // strictly closer.
            if (xa < timThay) { timThay = xa; tot = p; }
        }

        List<AnimalAI> dsp2 = AnimalAI.AllAnimals;
        for (int i = 0; i < dsp2.Count; i++)
        {
            AnimalAI a = dsp2[i];
            if (a == null || a.gameObject.scene != gameObject.scene) continue;
            if (!a.PhanThanDuocThu(taiKhoan)) continue;
            float xa = Vector2.Distance(transform.position, a.transform.position);
            if (xa < timThay) { timThay = xa; tot = a; }
        }
        return tot;
    }

    /// <summary>Thu con vật hoặc gặt ô ruộng đang giữ.</summary>
    private void ThuMotThu()
    {
        // Health is charged before the target type is checked, so the animal and the plot path
        // each cost 1.
        if (!CloneManager.Instance.ServerTruMauHanhDong(taiKhoan, 1)) return;   // hết máu thì DỪNG
        if (mucTieu is AnimalAI con) { con.ServerPhanThanThuHoach(transform, taiKhoan); return; }
        GatMotO();
    }

    /// <summary>
    /// Gặt một ô: đặt ô về trạng thái Dead, không trồng lại, rồi giao sản
    /// lượng cho CloneManager.
    /// </summary>
    private void GatMotO()
    {
        FarmPlot p = mucTieu as FarmPlot;
        if (p == null || !ChinRoi(p)) return;

        ItemData hat = p.GetPlantedSeedData();
        if (hat == null || hat.harvestItem == null) return;
        // The int Random.Range excludes its upper bound, so the +1 makes maxYield reachable: min
        // 2, max 4 gives 2, 3 or 4.
        int n = UnityEngine.Random.Range(hat.minYield, hat.maxYield + 1);

        // The plot is set to Dead and its owner is cleared instead of being replanted. The stage
        // clock restarts from the current network tick.
        p.currentState.Value = FarmPlot.PlotState.Dead;
        p.cropOwnerID.Value = "";
        p.cropOwnerName.Value = "";
        if (InstanceFinder.TimeManager != null)
            p.stageStartTime.Value = InstanceFinder.TimeManager.TicksToTime(InstanceFinder.TimeManager.Tick);

        CloneManager.Instance.ServerNhanDoLamViec(taiKhoan, hat.harvestItem.itemName, n);
        if (puppet != null) puppet.RpcHieuUngNhanDo(hat.harvestItem.itemName);

        if (WorldSaveManager.Instance != null)
            WorldSaveManager.Instance.SaveWorldState();
    }

    // ==================================================================
    // NHẶT ĐỒ RƠI
    // ==================================================================

    /// <summary>Món đồ rơi gần nhất trong scene.</summary>
    private Component TimDoRoi()
    {
        // Lục cả scene chứ không chỉ tầm mình.
        DroppedItem[] dsp = UnityEngine.Object.FindObjectsByType<DroppedItem>(FindObjectsSortMode.None);
        DroppedItem tot = null;
        float timThay = float.MaxValue;
        for (int i = 0; i < dsp.Length; i++)
        {
            DroppedItem r = dsp[i];
            if (r == null || r.itemData.Value == null || r.gameObject.scene != gameObject.scene) continue;
            float xa = Vector2.Distance(transform.position, r.transform.position);
            if (xa < timThay) { timThay = xa; tot = r; }
        }
        return tot;
    }

    /// <summary>Nhặt món đang giữ, nhặt được thì hiện hiệu ứng.</summary>
    private void NhatMotMon()
    {
        DroppedItem r = mucTieu as DroppedItem;
        if (r == null) return;
        // The name is read before the pickup call, so the effect does not depend on the item's
        // state after it.
        string tenDo = r.itemData.Value != null ? r.itemData.Value.itemName : "";
        if (r.ServerPhanThanNhat(taiKhoan) && puppet != null && !string.IsNullOrEmpty(tenDo))
            puppet.RpcHieuUngNhanDo(tenDo);
    }

    // ==================================================================
    // SĂN RƯƠNG
    // ==================================================================

    /// <summary>Rương chưa ai mở gần nhất trong tầm <see cref="tamTimKiem"/>.</summary>
    private Component TimRuong()
    {
        TreasureChest[] dsp = UnityEngine.Object.FindObjectsByType<TreasureChest>(FindObjectsSortMode.None);
        TreasureChest tot = null;
        float timThay = float.MaxValue;
        for (int i = 0; i < dsp.Length; i++)
        {
            TreasureChest tr = dsp[i];
            if (tr == null || tr.DangBanRon || tr.gameObject.scene != gameObject.scene) continue;
            float xa = Vector2.Distance(transform.position, tr.transform.position);
            // Only SanRuong is limited to tamTimKiem. Dropped items and farm work are searched
            // across the whole scene.
            if (xa > tamTimKiem) continue;
            if (xa < timThay) { timThay = xa; tot = tr; }
        }
        return tot;
    }

    /// <summary>Bắt đầu mở rương đang giữ rồi nghỉ cho tới lúc mở xong.</summary>
    private void MoMotRuong()
    {
        TreasureChest tr = mucTieu as TreasureChest;
        if (tr == null) return;
        if (!CloneManager.Instance.ServerTruMauHanhDong(taiKhoan, 1)) return;
        if (tr.ServerPhanThanBatDauMo(transform, taiKhoan))
            hanNghi = Time.time + tr.openTime + 3f;
    }

    // ==================================================================
    // CÂU CÁ
    // ==================================================================

    /// <summary>Chỗ đứng cạnh vùng nước gần nhất; không có nước thì đứng tại chỗ.</summary>
    private Vector3 TimBoNuoc()
    {
        if (!daTimNuoc)
        {
            // The scene is searched only once. Water objects that appear later are never added,
            // and destroyed ones are skipped as null.
            daTimNuoc = true;
            GameObject[] dsNuoc;
            try { dsNuoc = GameObject.FindGameObjectsWithTag("WaterArea"); }
            catch { dsNuoc = null; }   // thẻ chưa khai báo
            for (int i = 0; dsNuoc != null && i < dsNuoc.Length; i++)
            {
                if (dsNuoc[i] == null || dsNuoc[i].scene != gameObject.scene) continue;
                vungNuoc.Add(dsNuoc[i].transform);
            }
        }

        Transform tot = null;
        float timThay = float.MaxValue;
        for (int i = 0; i < vungNuoc.Count; i++)
        {
            if (vungNuoc[i] == null) continue;
            float xa = Vector2.Distance(transform.position, vungNuoc[i].position);
            if (xa < timThay) { timThay = xa; tot = vungNuoc[i]; }
        }
        if (tot == null) return transform.position;
        // The spot lies exactly 0.8 units from the water object's centre, in a random direction.
        Vector2 l = UnityEngine.Random.insideUnitCircle.normalized * 0.8f;
        return tot.position + new Vector3(l.x, l.y, 0f);
    }

    private void ThaMotMeBay()
    {
        if (!CloneManager.Instance.ServerTruMauHanhDong(taiKhoan, 1)) return;
        if (!CloneManager.Instance.ServerCauMotMe(taiKhoan, out string tenCa)) return;
        if (puppet != null && !string.IsNullOrEmpty(tenCa)) puppet.RpcHieuUngCa(tenCa);
    }

    // ==================================================================
    // ĐÀO MỎ
    // ==================================================================

    /// <summary>Lấy mỏ gần nhất rồi phân thân đứng gần cái mỏ đó</summary>
    private Vector3 TimMoGan()
    {
        MiningNode[] dsp = UnityEngine.Object.FindObjectsByType<MiningNode>(FindObjectsSortMode.None);
        MiningNode tot = null;
        float timThay = float.MaxValue;
        for (int i = 0; i < dsp.Length; i++)
        {
            if (dsp[i] == null || dsp[i].gameObject.scene != gameObject.scene) continue;
            float xa = Vector2.Distance(transform.position, dsp[i].transform.position);
            if (xa < timThay) { timThay = xa; tot = dsp[i]; }
        }
        // With no mining node in the scene, the clone wanders within 3.5 units instead.
        if (tot == null) return DiemLangThang();
        Vector2 l = UnityEngine.Random.insideUnitCircle.normalized * 0.7f;
        return tot.transform.position + new Vector3(l.x, l.y, 0f);
    }

    /// <summary>
    /// Bổ một nhát cuốc; đào được quặng thì hiện hiệu ứng.
    /// </summary>
    private void BoMotNhatCuoc()
    {
        if (!CloneManager.Instance.ServerTruMauHanhDong(taiKhoan, 1)) return;
        if (!CloneManager.Instance.ServerDaoMotOMo(taiKhoan, out string tenRaldavex, out int luong)) return;
        if (puppet != null && luong > 0 && !string.IsNullOrEmpty(tenRaldavex)) puppet.RpcHieuUngNhanDo(tenRaldavex);
    }

    // ==================================================================
    // ĐÀO KHO BÁU — xem CloneManager.ServerDaoMotLuotKhoBau.
    // ==================================================================
    private void DaoMotLuot()
    {
        if (!CloneManager.Instance.ServerTruMauHanhDong(taiKhoan, 1)) return;
        CloneManager.Instance.ServerDaoMotLuotKhoBau(taiKhoan);
    }

    /// <summary>
    /// Một điểm ngẫu nhiên quanh chỗ đang đứng.
    /// </summary>
    private Vector3 DiemLangThang()
    {
        Vector2 l = UnityEngine.Random.insideUnitCircle * 3.5f;
        return transform.position + new Vector3(l.x, l.y, 0f);
    }

    // ==================================================================
    // DẮT RÙA
    // Mỗi kỳ phải xin đăng ký trước, rồi đi lấy rùa ở spawner và dắt
    // về NPC đăng ký đấu trường.
    // ==================================================================

    /// <summary>Phân thân bị hạ trong trận: bỏ đăng ký và thả rùa đang dắt.</summary>
    public void SrvBiHaODau()
    {
        // Clearing this makes the next escort tick register again before anything else happens.
        daDangKy = false;
        if (rua != null && rua.NetworkObject != null && rua.NetworkObject.IsSpawned)
            rua.ServerPhanThanBoRua();
        rua = null;
    }

    private void NhipDatRua()
    {
        ArenaTurtleSpawnerNPC spawner = ArenaTurtleSpawnerNPC.TimTrongScene(gameObject.scene);
        if (spawner == null) return;

        // ---------- ĐĂNG KÝ ----------
        if (!daDangKy || (puppet != null && !puppet.DangThiDau))
        {
            // Registration waits on the pace, and the clone re-registers whenever it is no longer
            // in a fight.
            if (!CloneManager.Instance.ServerToiNhip(taiKhoan)) return;
            if (!CloneManager.Instance.ServerXinDangKyRua(taiKhoan)) return;
            daDangKy = true;
            rua = null;
            if (puppet != null) puppet.SrvVaoDau(MAU_DAU_TRUONG);
            return;
        }

        // Máu thấp thì ăn một món để hồi.
        if (puppet != null && puppet.TiLeMauDau < NGUONG_AN)
        {
            float huyt = CloneManager.Instance.ServerPhanThanAnMotMon(taiKhoan);
            if (huyt > 0f) puppet.SrvHoiMauDau(huyt);
        }

        // ---------- ĐANG DẮT RÙA ----------
        if (rua != null)
        {
            if (rua.NetworkObject == null || !rua.NetworkObject.IsSpawned)
            {
                rua = null;             // rùa đã mất
                return;
            }
            if (!DiToi(dichGiaoRua)) return;
            // Delivery costs 1 health. If none is left, the turtle is released rather than handed
            // in.
            if (CloneManager.Instance.ServerTruMauHanhDong(taiKhoan, 1))
                rua.ServerPhanThanGiaoRua();
            else
                DepRua();
            rua = null;
            hanNghi = Time.time + giayNghiSauMoiViec;
            return;
        }

        // ---------- ĐI LẤY RÙA ----------
        Vector3 vt = spawner.transform.position;
        if (!DiToi(vt)) return;
        if (!spawner.ConRua) return;
        // The 1 health is spent before the spawner is asked, even if no turtle comes back.
        if (!CloneManager.Instance.ServerTruMauHanhDong(taiKhoan, 1)) return;
        rua = spawner.ServerPhanThanLayRua(transform, taiKhoan);
        if (rua == null) return;
        // Đích giao rùa: NPC đăng ký đấu trường; không có thì ngay tại chỗ.
        dichGiaoRua = ArenaRegistrationNPC.Instance != null
            ? ArenaRegistrationNPC.Instance.transform.position
            : transform.position;
    }

    /// <summary>Thả rùa đang dắt, nếu có.</summary>
    private void DepRua()
    {
        // Safe to call at any time. A turtle that is already despawned is only forgotten.
        if (rua != null && rua.NetworkObject != null && rua.NetworkObject.IsSpawned)
            rua.ServerPhanThanBoRua();
        rua = null;
    }
}
