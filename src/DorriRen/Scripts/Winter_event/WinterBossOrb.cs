using System.Collections;
using System.Collections.Generic;
using FishNet.Object;
using UnityEngine;

/// <summary>
/// Projectile that flies an arc, glows, then burns an area. Each machine runs its own flight and
/// animation clock, while damage and despawn happen only on the server.
/// </summary>
[RequireComponent(typeof(Animator))]
public class WinterBossOrb : NetworkBehaviour
{
    private const string STATE_BAY = "Bay";
    private const string STATE_SANG = "Sang";
    private const string STATE_CHAY = "Chay";

    [Header("Đường bay")]
    [Tooltip("Vòng cung vồng lên cao bao nhiêu ô lưới so với đường thẳng nối hai đầu.")]
    public float doCaoVongCung = 2.5f;

    [Tooltip("Bay được bao nhiêu phần đường thì đổi sang hoạt ảnh sáng vùng (0.8 = 80%).")]
    [Range(0.3f, 1f)]
    public float mocDoiSangVung = 0.8f;

    [Header("Vùng cháy")]
    [Tooltip("Bán kính vùng cháy, tính bằng ô lưới.")]
    [Min(0.1f)]
    public float banKinhVung = 1.6f;

    [Tooltip("Trừ bao nhiêu máu cho MỖI GIÂY người chơi đứng trong vùng.")]
    [Min(0f)]
    public float satThuongMoiGiay = 5f;

    [Tooltip("Hoạt ảnh sáng vùng chạy bao lâu trước khi chuyển sang cháy.")]
    [Min(0.05f)]
    public float giaySangVung = 0.6f;

    [Tooltip("Vùng cháy tồn tại bao lâu rồi tắt.")]
    [Min(0.5f)]
    public float giayVungChay = 6f;

    // Hai đầu đường bay — server quyết rồi mới bảo mọi người.
    private Vector3 diemDau;
    private Vector3 diemCuoi;
    private bool daNhanThamSo;

    // Mỗi máy tự chạy đồng hồ riêng của nó: thời gian bay chỉ là hiệu ứng,
    // sát thương chỉ tính trên server.
    private float giayBay = 1.2f;
    private float troi;

    // ---- Máy trạng thái của Animator ----

    private enum Chang { Bay, Sang, Chay, Tan }

    private Animator anim;
    private string stateHienTai;
    private Chang chang = Chang.Bay;
    private float donGiay;

    public override void Awake()
    {
        base.Awake();
        anim = GetComponent<Animator>();
    }

    // ========== MỞ MÀN (server) ==========

    /// <summary>
    /// Bắn orb. Gọi đúng một lần ngay sau khi Spawn.
    /// </summary>
    [Server]
    public void ServerBanDi(Vector3 tu, Vector3 den, float giay)
    {
        ApDungThamSo(tu, den, giay);
        RpcThamSo(tu, den, giay);
    }

    /// <summary>
    /// BufferLast replays the parameters to observers that join later. The server returns early
    /// because ServerBanDi already applied them there.
    /// </summary>
    [ObserversRpc(BufferLast = true)]
    private void RpcThamSo(Vector3 tu, Vector3 den, float giay)
    {
        if (IsServerInitialized) return;
        ApDungThamSo(tu, den, giay);
    }

    private void ApDungThamSo(Vector3 tu, Vector3 den, float giay)
    {
        diemDau = tu;
        diemCuoi = den;
        // At least 0.05 seconds, so troi / giayBay in ChangBay never divides by zero.
        giayBay = Mathf.Max(0.05f, giay);
        troi = 0f;
        chang = Chang.Bay;
        daNhanThamSo = true;

        transform.position = tu;
        DatState(STATE_BAY);

        // Screen shake is skipped in batch mode, where there is no display.
        if (!Application.isBatchMode)
        {
            StartCoroutine(RungKhiCham(den, giayBay));
        }

        // Orb 0.25 đơn vị mà bay 11 ô — nhìn không ra cái gì đang đi.
        VetBay.Gan(gameObject, new Color(0.7f, 0.85f, 1f), 0.25f, 0.25f, 59);
    }

    private IEnumerator RungKhiCham(Vector3 den, float giay)
    {
        yield return new WaitForSeconds(giay);
        RungManHinh.RungNeuGan(den, banKinhVung + 4f, 0.28f);
    }

    // ========== BAY ==========

    private void Update()
    {
        if (!daNhanThamSo) return;

        troi += Time.deltaTime;

        switch (chang)
        {
            case Chang.Bay: ChangBay(); break;
            case Chang.Sang: ChangSang(); break;
            case Chang.Chay: ChangChay(); break;
        }
    }

    // Bay trên toạ độ THẾ GIỚI thuần, không gắn làm con của boss.
    private void ChangBay()
    {
        float t = Mathf.Clamp01(troi / giayBay);

        // Nội suy đều hai đầu + một cái vồng sin.
        Vector3 p = Vector3.Lerp(diemDau, diemCuoi, t);
        // The sine arc is 0 at both ends and peaks at t=0.5. With 2.5, the midpoint sits 2.5 units
        // above the straight line.
        p.y += Mathf.Sin(t * Mathf.PI) * doCaoVongCung;

        transform.position = p;

        // The glow animation starts before landing. DatState ignores repeats, so calling it every
        // frame does not restart it.
        if (t >= mocDoiSangVung) DatState(STATE_SANG);

        if (t >= 1f)
        {
            transform.position = diemCuoi;
            chang = Chang.Sang;
            troi = 0f;
            DatState(STATE_SANG);
        }
    }

    // ========== MÀN SÁNG VÙNG ==========

    private void ChangSang()
    {
        // Glow time already shown during flight is subtracted. For example, 1.2 s of flight × (1 -
        // 0.8) = 0.24 s, so a 0.6 s glow waits another 0.36 s.
        float daDat = giayBay * (1f - mocDoiSangVung);
        float soGiayNoi = Mathf.Max(0f, giaySangVung - daDat);

        if (troi < soGiayNoi) return;

        chang = Chang.Chay;
        troi = 0f;
        donGiay = 0f;
        DatState(STATE_CHAY);
    }

    // ========== MÀN CHÁY ==========

    private void ChangChay()
    {
        if (IsServerInitialized)
        {
            donGiay += Time.deltaTime;
            // One damage tick per full second, with the remainder kept. A 6-second burn gives
            // about 6 ticks.
            if (donGiay >= 1f)
            {
                donGiay -= 1f;
                DotNguoiDungTrong();
            }
        }

        if (troi >= giayVungChay)
        {
            // Tan has no case in Update, so the orb stays idle until it is despawned.
            chang = Chang.Tan;
            if (IsServerInitialized) TuTan();
            // Client tự biến mất khi server báo Despawn.
        }
    }

    [Server]
    private void DotNguoiDungTrong()
    {
        if (satThuongMoiGiay <= 0f) return;

        Collider2D[] raw = Physics2D.OverlapCircleAll(transform.position, banKinhVung);
        // Stops a player with several colliders from taking damage more than once per tick.
        HashSet<PlayerStats> daDot = new HashSet<PlayerStats>();

        for (int i = 0; i < raw.Length; i++)
        {
            if (raw[i] == null) continue;

            // Chỉ tính người chơi cùng scene với orb.
            if (raw[i].gameObject.scene != gameObject.scene) continue;

            PlayerStats pStats = raw[i].GetComponent<PlayerStats>();
            if (pStats != null && daDot.Add(pStats))
            {
                pStats.ServerNhanDon(satThuongMoiGiay);
            }
        }
    }

    // ========== DỌN ==========

    [Server]
    private void TuTan()
    {
        if (IsSpawned) Despawn();
        else Destroy(gameObject);
    }

    // ========== ANIMATOR ==========

    private void DatState(string ten)
    {
        // Without this check, Play would restart the state from frame 0 on every call.
        if (stateHienTai == ten) return;
        stateHienTai = ten;

        if (anim == null) anim = GetComponent<Animator>();

        if (anim != null && anim.runtimeAnimatorController != null)
        {
            anim.Play(ten, -1, 0f);
        }
    }

    // ========== EDITOR ==========

    void OnDrawGizmosSelected()
    {
        Gizmos.color = new Color(1f, 0.4f, 0f, 0.35f);
        Gizmos.DrawWireSphere(transform.position, banKinhVung);
    }
}
