using System.Collections;
using FishNet;
using FishNet.Object;
using UnityEngine;

/// <summary>
/// Boss Mùa Đông.
///
/// Boss bay lượn trong vùng xuất hiện, cứ qua một giờ trong game thì biến hình
/// và ra đòn, xong đòn lại bay tiếp.
///
/// HAI KIỂU xen kẽ nhau, lần lượt:
///   - Quả cầu: bắn nhiều quả cầu rơi quanh boss.
///   - Hộp quà: ném hộp quà ra sau lưng; người chơi quanh boss bị choáng
///     trong lúc hộp quà bay, hộp chạm đất thì thành quà nhặt được.
///
/// LƯU Ý VỀ PHẦN BIẾN HÌNH
///   Clip biến hình phải đủ dài để 18 khung hiện hết rồi mới ra đòn.
/// </summary>
public class WinterBossAI : NetworkBehaviour
{
    private const string STATE_IDLE = "Idle";
    private const string STATE_FLY = "Fly";
    private const string STATE_BIENHINH = "BienHinh";
    private const string STATE_NGUOC = "BienHinhNguoc";
    private const string STATE_GONG = "Gong";

    [Header("Bay lượn")]
    [Min(0.1f)] public float tocDoBay = 2f;
    [Tooltip("Tới nơi rồi thì đứng nghỉ trong khoảng này (giây) mới bay tiếp.")]
    public Vector2 khoangNghi = new Vector2(1.5f, 3.5f);

    [Tooltip("WinterBossManager tự gán lúc gọi boss ra. Để trống trong prefab là đúng.")]
    public WinterBossSpawnArea spawnArea;

    [Header("Nhịp ra đòn")]
    [Tooltip("Cứ qua một GIỜ trong game là ra đòn một lần.")]
    public bool raDonMoiGio = true;
    [Tooltip("Hai đòn phải cách nhau ít nhất bấy nhiêu giây THẬT. "
        + "Chặn trường hợp admin nhảy giờ làm boss xả liên tục.")]
    [Min(1f)] public float giayToiThieuGiuaHaiDon = 20f;
    [Tooltip("Vừa hiện ra là ra đòn luôn cho người chơi thấy, khỏi phải chờ hết một giờ.")]
    public bool raDonNgayKhiHien = true;

    /// <summary>
    /// -999 lets the first real-time cooldown check pass at once.
    /// </summary>
    private float lanRaDonCuoi = -999f;
    /// <summary>
    /// -1 never shares a floor with an hour of 0 or more, so the first hour read counts as new if
    /// TimeManager was missing at start.
    /// </summary>
    private float gioRaDonCuoi = -1f;

    [Header("Biến hình")]
    [Tooltip("Clip biến hình dài bao lâu (giây). Phải ĐỦ DÀI cho 18 khung chạy hết, ngắn hơn là bị cắt giữa chừng.")]
    [Min(0.1f)] public float giayBienHinh = 1.5f;
    [Tooltip("Xong đòn thì chạy ngược clip biến hình để rồng rút về lại thành xương.\n\n"
        + "Tắt đi thì boss nhảy phắt từ dạng rồng về dạng xương — đúng như mạch bạn "
        + "mô tả, nhưng mắt sẽ thấy giật một nhịp vì hai dạng khác hẳn nhau.")]
    public bool hoanNguocKhiXong = true;

    [Min(1)] public int soQuaCauMin = 3;
    [Min(1)] public int soQuaCauMax = 6;
    [Tooltip("Giãn cách giữa hai quả cầu liên tiếp (giây).")]
    [Min(0f)] public float giayGiuaHaiQuaCau = 0.25f;
    [Tooltip("Quả cầu rơi trong vòng bán kính này quanh boss.")]
    [Min(1f)] public float banKinhRaiQuaCau = 6f;
    [Tooltip("Mỗi quả cầu bay bao lâu thì chạm đất.")]
    [Min(0.2f)] public float giayQuaCauBay = 1.2f;

    [Min(1)] public int soHopQuaMin = 4;
    [Min(1)] public int soHopQuaMax = 10;
    [Tooltip("Hộp quà văng ra từ sau lưng, lệch khỏi tâm boss bấy nhiêu ô.")]
    public Vector2 lechSauLung = new Vector2(0.6f, 0.1f);
    [Tooltip("Hộp quà rơi rải trong bán kính này, tính từ chỗ sau lưng boss.")]
    [Min(1f)] public float banKinhRaiHopQua = 5f;
    [Tooltip("Hộp quà bay bao lâu thì chạm đất. Cũng CHÍNH LÀ thời gian "
        + "người chơi bị choáng.")]
    [Min(0.2f)] public float giayHopQuaBay = 1.4f;
    [Tooltip("Vòng cung hộp quà vồng lên cao bao nhiêu ô.")]
    public float doCaoVongCungHopQua = 2.2f;
    [Tooltip("Người chơi trong bán kính này bị choáng khi boss ném hộp quà.")]
    [Min(0f)] public float banKinhChoang = 8f;
    [Tooltip("Cộng thêm bấy nhiêu giây choáng sau khi hộp quà đã chạm đất.")]
    [Min(0f)] public float choangThemSauKhiRoi = 0.2f;

    [Header("KIỂU 1 — Quả cầu")]
    public GameObject quaCauPrefab;
    [Header("KIỂU 2 — Hộp quà")]
    public GameObject dropItemPrefab;
    public ItemData giftBoxItemData;

    private Animator anim;
    private SpriteRenderer spriteRenderer;

    private string stateHienTai;
    private Vector2 diemDen;
    private bool dangBay;
    private bool dangRaDon;
    private float dongHoKet;

    // Xen kẽ: đòn này là cầu thì đòn sau là hộp, rồi lại cầu.
    private bool luotSau_QuaCau = true;

    private void Awake()
    {
        anim = GetComponent<Animator>();
        spriteRenderer = GetComponent<SpriteRenderer>();
    }

    public override void OnStartServer()
    {
        base.OnStartServer();
        ChonDiemDenMoi();

        if (global::TimeManager.Instance != null)
        {
            // Recording the current hour means the first hourly attack waits for the next hour
            // change. Immediate attacks are handled by raDonNgayKhiHien.
            gioRaDonCuoi = global::TimeManager.Instance.currentHour.Value;
        }

        if (raDonNgayKhiHien)
        {
            StartCoroutine(RaDonSauMotNhip());
        }
    }

    private IEnumerator RaDonSauMotNhip()
    {
        // Chờ một nhịp sau khi xuất hiện rồi mới ra đòn.
        yield return new WaitForSeconds(1.5f);
        // This skips the attack if an hourly attack already started during the 1.5 s wait.
        if (!dangRaDon) StartCoroutine(RaDon());
    }

    private void Update()
    {
        if (!IsServerInitialized) return;

        // Đang ra đòn thì không bay lượn và không đếm giờ ra đòn.
        if (dangRaDon) return;

        if (dangBay)
        {
            BayToiDiem();
        }
        else
        {
            dongHoKet -= Time.deltaTime;
            if (dongHoKet <= 0f) ChonDiemDenMoi();
        }

        if (raDonMoiGio) KiemGioRaDon();
    }

    private void BayToiDiem()
    {
        transform.position = Vector2.MoveTowards(
            transform.position, diemDen, tocDoBay * Time.deltaTime);

        // Quay mặt theo hướng đang bay.
        float dx = diemDen.x - transform.position.x;
        // The 0.05 margin stops the sprite flipping back and forth when movement is almost
        // vertical or nearly done.
        if (Mathf.Abs(dx) > 0.05f) DatFlip(dx > 0f);

        DatState(STATE_FLY);

        if (Vector2.Distance(transform.position, diemDen) < 0.1f)
        {
            dangBay = false;
            dongHoKet = Random.Range(khoangNghi.x, khoangNghi.y);
            DatState(STATE_IDLE);
        }
    }

    private void ChonDiemDenMoi()
    {
        if (spawnArea == null)
        {
            // Thả lẻ trong scene, không ai gán area: cứ đứng tại chỗ.
            dangBay = false;
            // Without an area, dongHoKet stays ≤ 0, so this runs every frame. The same-state check
            // in DatState keeps that to one RPC.
            DatState(STATE_IDLE);
            return;
        }

        Vector2 tam = spawnArea.transform.position;
        // This picks a random point inside the area's radius around its centre.
        Vector2 lech = Random.insideUnitCircle * spawnArea.radius;
        diemDen = tam + lech;
        dangBay = true;
    }

    // ==== RA ĐÒN THEO GIỜ ====

    private void KiemGioRaDon()
    {
        if (global::TimeManager.Instance == null) return;

        float gioBay = global::TimeManager.Instance.currentHour.Value;

        // Sang một giờ mới là mới cho ra đòn; không được từ 9:40 quay lại 9:05
        // rồi lại ra đòn ngay lần nữa.
        if (Mathf.Floor(gioBay) == Mathf.Floor(gioRaDonCuoi)) return;
        // The hour is recorded before the real-time check below, so an hour change blocked by the
        // cooldown is used up and the boss waits for the next one. For example, an attack at 9:10
        // followed by hour 10 only 15 real seconds later gives no attack until hour 11.
        gioRaDonCuoi = gioBay;

        // Chặn thêm về giây thật, phòng admin tua liên tục.
        if (Time.time - lanRaDonCuoi < giayToiThieuGiuaHaiDon) return;

        StartCoroutine(RaDon());
    }

    /// <summary>
    /// Ra một đòn:
    /// 1. biến hình;
    /// 2. ra quả cầu hoặc hộp quà, xen kẽ nhau;
    /// 3. chạy ngược clip biến hình nếu bật;
    /// 4. chọn điểm bay tiếp.
    /// </summary>
    private IEnumerator RaDon()
    {
        // Setting this before the first yield stops Update from flying or checking hours on this
        // frame.
        dangRaDon = true;
        dangBay = false;
        // The cooldown is measured from the start of an attack, not its end.
        lanRaDonCuoi = Time.time;

        DatState(STATE_BIENHINH);
        // If giayBienHinh is shorter than the clip, the clip is cut before the attack.
        yield return new WaitForSeconds(giayBienHinh);

        DatState(STATE_GONG);

        if (luotSau_QuaCau)
        {
            yield return StartCoroutine(KieuQuaCau());
        }
        else
        {
            yield return StartCoroutine(KieuHopQua());
        }

        // This flips even when the kind above was skipped for a missing prefab, so the alternation
        // still moves on.
        luotSau_QuaCau = !luotSau_QuaCau;

        if (hoanNguocKhiXong)
        {
            DatState(STATE_NGUOC);
            // Chờ clip ngược chạy hết rồi mới bay tiếp.
            yield return new WaitForSeconds(giayBienHinh);
        }

        // This must be cleared before ChonDiemDenMoi, or Update would keep ignoring the new
        // destination.
        dangRaDon = false;

        // Xong đòn rồi mới quyết bay tiếp, không thì vừa ra đòn vừa lượn.
        ChonDiemDenMoi();
    }

    // ==== QUẢ CẦU ====

    private IEnumerator KieuQuaCau()
    {
        if (quaCauPrefab == null)
        {
            Debug.LogWarning("[BossMùaĐông] Chưa gán Qua Cau Prefab nên bỏ qua đòn quả cầu.");
            yield break;
        }

        // Chặn trường hợp kéo nhầm prefab boss vào ô quả cầu,
        // không thì mỗi quả cầu lại là một boss mới.
        if (quaCauPrefab.GetComponent<WinterBossAI>() != null)
        {
            Debug.LogError("[BossMùaĐông] Bạn kéo NHẦM prefab boss vào ô 'Qua Cau Prefab'. Đã chặn.");
            yield break;
        }

        // Int Random.Range excludes the max, hence +1. Min and Max also tolerate swapped settings.
        // For example, 3..6 becomes Range(3, 7), which gives 3 to 6.
        int soQua = Random.Range(
            Mathf.Min(soQuaCauMin, soQuaCauMax), Mathf.Max(soQuaCauMin, soQuaCauMax) + 1);

        for (int i = 0; i < soQua; i++)
        {
            Vector3 vitri = transform.position;
            Vector3 den = (Vector3)((Vector2)transform.position
                + Random.insideUnitCircle * banKinhRaiQuaCau);

            GameObject quaCau = Instantiate(
                quaCauPrefab, vitri, Quaternion.identity);

            DuaVaoDungScene(quaCau);

            WinterBossOrb orb = quaCau.GetComponent<WinterBossOrb>();
            if (orb == null)
            {
                // Quên gắn component là một lỗi thấy được liền, không nuốt trong im lặng.
                Debug.LogError("[BossMùaĐông] Prefab quả cầu thiếu component WinterBossOrb.");
                Destroy(quaCau);
                // Leaving the loop here also cancels the remaining orbs of this attack.
                yield break;
            }

            // Không có NetworkObject thì không spawn qua mạng được.
            if (quaCau.GetComponent<NetworkObject>() == null)
            {
                Debug.LogError("[BossMùaĐông] Prefab quả cầu thiếu NetworkObject nên không spawn được.");
                Destroy(quaCau);
                yield break;
            }
            InstanceFinder.ServerManager.Spawn(quaCau, null);
            orb.ServerBanDi(vitri, den, giayQuaCauBay);

            // With zero spacing, all orbs are spawned in the same frame.
            if (giayGiuaHaiQuaCau > 0f) yield return new WaitForSeconds(giayGiuaHaiQuaCau);
        }

        // Waiting one flight time after the last orb keeps the attack going until that orb lands.
        // For example, 6 orbs × 0.25 s + 1.2 s = 2.7 s.
        yield return new WaitForSeconds(giayQuaCauBay);
    }

    // ==== HỘP QUÀ: choáng nhẹ ====

    private IEnumerator KieuHopQua()
    {
        if (dropItemPrefab == null || giftBoxItemData == null)
        {
            Debug.LogWarning("[BossMùaĐông] Chưa gán Drop Item Prefab hoặc Gift Box Item Data nên bỏ qua đòn hộp quà.");
            yield break;
        }

        // Chặn trường hợp kéo nhầm prefab boss vào ô hộp quà.
        if (dropItemPrefab.GetComponent<WinterBossAI>() != null)
        {
            Debug.LogError("[BossMùaĐông] Bạn kéo NHẦM prefab boss vào ô 'Drop Item Prefab'. Đã chặn.");
            yield break;
        }

        int soHop = Random.Range(Mathf.Min(soHopQuaMin, soHopQuaMax), Mathf.Max(soHopQuaMin, soHopQuaMax) + 1);
        // flipX của sprite chỉ lật ảnh, không quay transform, nên tự tính hướng.
        float huong = spriteRenderer != null && spriteRenderer.flipX ? -1f : 1f;

        Vector3 saoLung = transform.position
            + new Vector3(lechSauLung.x * huong, lechSauLung.y, 0f);

        // Chốt trước toàn bộ điểm đầu và điểm cuối để cảnh bay ở client
        // và hộp thật ở server rơi đúng cùng một chỗ.
        Vector3[] tu = new Vector3[soHop];
        Vector3[] den = new Vector3[soHop];

        for (int i = 0; i < soHop; i++)
        {
            tu[i] = saoLung;
            Vector2 re = Random.insideUnitCircle * banKinhRaiHopQua;
            // Chỉ áp hướng cho THÀNH PHẦN NGANG của độ rẽ.
            re.x = Mathf.Abs(re.x) * huong;
            den[i] = (Vector3)((Vector2)saoLung + re);
        }

        // The stun starts at the throw and lasts flight time plus the extra: 1.4 + 0.2 = 1.6 s by
        // default.
        ChoangQuanhDay(giayHopQuaBay + choangThemSauKhiRoi);

        // Gửi lệnh bay cho client trước, hộp thật chỉ spawn khi chạm đất:
        // client vẫn thấy hộp quà vồng lên mà không cần đồng bộ từng hộp lúc bay.
        RpcBayHopQua(tu, den, giayHopQuaBay, doCaoVongCungHopQua);

        // The real boxes appear after the same flight time the clients animate, at the same end
        // points.
        yield return new WaitForSeconds(giayHopQuaBay);

        for (int i = 0; i < soHop; i++)
        {
            DeHopQuaThat(den[i]);
        }
    }

    /// <summary>Choáng những ai đứng trong bán kính lúc ném hộp quà.</summary>
    [Server]
    private void ChoangQuanhDay(float giay)
    {
        // A zero radius or duration means no stun at all.
        if (banKinhChoang <= 0f || giay <= 0f) return;

        Collider2D[] vung = Physics2D.OverlapCircleAll(transform.position, banKinhChoang);

        // HashSet để người có nhiều collider không bị choáng hai lần.
        var daChoang = new System.Collections.Generic.HashSet<PlayerWinterEvent>();

        for (int i = 0; i < vung.Length; i++)
        {
            if (vung[i] == null) continue;
            if (vung[i].gameObject.scene != gameObject.scene) continue;

            PlayerWinterEvent pe = vung[i].GetComponent<PlayerWinterEvent>();
            PlayerStats ps = vung[i].GetComponent<PlayerStats>();
            // The player component, the stats component and an owner must all sit on the hit
            // collider's object. Otherwise that collider is ignored.
            if (pe == null || ps == null || ps.Owner == null) continue;

            // Add returns false for a player already stunned by another of their colliders.
            if (daChoang.Add(pe)) pe.ServerChoang(giay);
        }
    }

    /// <summary>
    /// Đẻ đúng MỘT hộp quà tại chỗ. Không lặp ở đây — lặp trong
    /// {KieuHopQua} mới khớp {soHopQuaMin/Max}.
    /// Chạy server-only, tại lúc hộp chạm đất; lúc đó mọi client đã thấy
    /// hộp quà vồng lên nhờ lệnh bay.
    /// </summary>
    [Server]
    private void DeHopQuaThat(Vector3 viTri)
    {
        GameObject go = Instantiate(dropItemPrefab, viTri, Quaternion.identity);
        DuaVaoDungScene(go);

        DroppedItem dr = go.GetComponent<DroppedItem>();
        if (dr != null)
        {
            // These values are set before the Spawn call below.
            dr.itemData.Value = giftBoxItemData;
            // Luôn một hộp.
            dr.amount.Value = 1;
            // Hộp quà hết hạn 6 giờ sau giờ boss xuất hiện trong ngày.
            if (WinterBossManager.Instance != null) {
                // For example, spawn hour 18 gives expiration hour 24.
                dr.expirationHour = WinterBossManager.Instance.GetCurrentDaySpawnHour() + 6f;
            }
        }

        InstanceFinder.ServerManager.Spawn(go);
    }

    /// <summary>
    /// Đưa object vừa tạo vào đúng scene của boss trước khi spawn.
    /// </summary>
    private void DuaVaoDungScene(GameObject go)
    {
        // The move must happen before Spawn, which is why both callers call this first.
        if (go.scene != gameObject.scene)
        {
            UnityEngine.SceneManagement.SceneManager.MoveGameObjectToScene(go, gameObject.scene);
        }
    }

    // ==== RPC ====

    [ObserversRpc]
    private void RpcBayHopQua(Vector3[] dau, Vector3[] cuoi, float giay, float doCao)
    {
        // The sound plays even when the flight visuals are skipped below.
        GameAudioManager.PlayAt("sparkle", transform.position, gameObject, 25f);

        if (dau == null || cuoi == null) return;

        // Hộp quà bay ở client chỉ là GameObject thường để nhìn, không thuộc mạng.
        if (giftBoxItemData == null || giftBoxItemData.icon == null) return;

        // If the arrays differ in length, the shorter one decides the count.
        int n = Mathf.Min(dau.Length, cuoi.Length);
        for (int i = 0; i < n; i++)
        {
            StartCoroutine(MotHopQuaBay(dau[i], cuoi[i], giay, doCao));
        }
    }

    private IEnumerator MotHopQuaBay(Vector3 tu, Vector3 den, float giay, float doCao)
    {
        var go = new GameObject("HopQuaBay");
        go.transform.position = tu;

        var sr = go.AddComponent<SpriteRenderer>();
        sr.sprite = giftBoxItemData.icon;

        // This is a fallback destroy. If the coroutine stops early, for example because the boss
        // is destroyed, the visual box is still removed.
        Destroy(go, giay + 1f);
        // Vẽ thấp hơn boss một bậc để hộp quà không che mất boss
        // lúc bay ngang qua.
        SpriteRenderer thanBoss = spriteRenderer != null
            ? spriteRenderer : GetComponent<SpriteRenderer>();
        if (thanBoss != null)
        {
            sr.sortingLayerID = thanBoss.sortingLayerID;
            sr.sortingOrder = thanBoss.sortingOrder - 1;
        }

        float troi = 0f;
        while (troi < giay)
        {
            troi += Time.deltaTime;
            // Clamp01 keeps the last frame at t = 1 even when troi overshoots giay.
            float t = Mathf.Clamp01(troi / giay);

            Vector3 viTri = Vector3.Lerp(tu, den, t);
            // The sine is 0 at both ends, so the box leaves from tu and lands exactly on den. It
            // peaks doCao above the straight line at t = 0.5.
            viTri.y += Mathf.Sin(t * Mathf.PI) * doCao;
            go.transform.position = viTri;

            // Lộn vòng trong lúc bay: kiểu dáng gói quà, không phải viên đạn.
            go.transform.Rotate(0f, 0f, 360f * Time.deltaTime);

            yield return null;
        }

        Destroy(go);
    }

    // ==== TRẠNG THÁI & ẢNH ====

    [Server]
    private void DatState(string ten)
    {
        // BayToiDiem calls DatState(STATE_FLY) every frame. Without this check the clip would
        // restart from frame 0 and an RPC would go out every frame.
        if (stateHienTai == ten) return;
        stateHienTai = ten;

        ChayState(ten);
        RpcState(ten);
    }

    /// <summary>
    /// BufferLast replays the latest state to clients that join later. This is why the shake below
    /// checks time since level load.
    /// </summary>
    [ObserversRpc(BufferLast = true)]
    private void RpcState(string ten)
    {
        // Server đã tự chạy state trong DatState.
        if (IsServerInitialized) return;

        ChayState(ten);

        // Rung màn hình khi rồng biến hình, bỏ qua lúc vừa vào scene
        // nhận lại state đã buffer.
        if (ten == STATE_BIENHINH && Time.timeSinceLevelLoad > 3f) {
            RungManHinh.RungNeuGan(transform.position, 16f, 0.22f);
        }
    }

    private void ChayState(string ten)
    {
        if (anim == null) anim = GetComponent<Animator>();
        if (anim == null || anim.runtimeAnimatorController == null) return;

        // Layer -1 with time 0 restarts the named state from its first frame.
        anim.Play(ten, -1, 0f);
    }

    [Server]
    private void DatFlip(bool quayPhai)
    {
        if (spriteRenderer == null) spriteRenderer = GetComponent<SpriteRenderer>();
        // The RPC is sent only when the facing actually changes.
        if (spriteRenderer == null || spriteRenderer.flipX == quayPhai) return;

        spriteRenderer.flipX = quayPhai;
        RpcFlip(quayPhai);
    }

    [ObserversRpc(BufferLast = true)]
    private void RpcFlip(bool quayPhai)
    {
        if (spriteRenderer == null) spriteRenderer = GetComponent<SpriteRenderer>();
        if (spriteRenderer != null) spriteRenderer.flipX = quayPhai;
    }

    private void OnDrawGizmosSelected()
    {
        Gizmos.color = new Color(1f, 0.9f, 0.2f, 0.3f);
        Gizmos.DrawWireSphere(transform.position, banKinhRaiQuaCau);

        Gizmos.color = new Color(0.4f, 0.7f, 1f, 0.3f);
        Gizmos.DrawWireSphere(transform.position, banKinhChoang);
    }
}
