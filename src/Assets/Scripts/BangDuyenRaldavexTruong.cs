using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;

/// <summary>
/// Bảng Duyên ở quảng trường Đất Kỷ Niệm: các cặp bên nhau lâu nhất.
/// Người chơi đứng gần thì xin bảng (CmdKdXinBangQT), máy chủ trả về qua TargetKdBangQT → NhanBang.
/// </summary>
public class BangDuyenRaldavexTruong : MonoBehaviour
{
    [Tooltip("Chữ trên bảng.")]
    public TextMeshPro chu;
    [Tooltip("Chỗ đứng xem bảng, tính từ tâm bảng.")]
    public Vector3 lechChoDung = new Vector3(0f, -1.6f, 0f);
    [Tooltip("Đứng trong tầm này thì bảng tự xin số liệu.")]
    public float tamXin = 8f;

    static readonly List<BangDuyenRaldavexTruong> tatCa = new List<BangDuyenRaldavexTruong>();
    static KdDongBang[] bang = new KdDongBang[0];
    float hanXin;

    /// <summary>Chỗ người chơi được đưa tới khi bấm "Đến quảng trường".</summary>
    public Vector3 ChoDungXem => transform.position + lechChoDung;

    void OnEnable() { if (!tatCa.Contains(this)) tatCa.Add(this); VeLai(); }
    void OnDisable() { tatCa.Remove(this); }

    void Update()
    {
        PlayerStats toi = PlayerStats.Instance;
        if (toi == null || Application.isBatchMode || Time.unscaledTime < hanXin) return;
        if (toi.gameObject.scene != gameObject.scene || Vector2.Distance(toi.transform.position, transform.position) > tamXin) return;
        hanXin = Time.unscaledTime + 30f;
        toi.CmdKdXinBangQT();
    }

    public static BangDuyenRaldavexTruong TimTheoTenScene(string ten)
    {
        foreach (var b in tatCa)
            if (b != null && b.gameObject.scene.name == ten) return b;
        return null;
    }

    public static void NhanBang(KdDongBang[] ds)
    {
        bang = ds ?? new KdDongBang[0];
        foreach (var b in tatCa) if (b != null) b.VeLai();
    }

    void VeLai()
    {
        if (chu == null) return;
        var sb = new StringBuilder(L.T("Bảng Duyên")).Append('\n');
        for (int i = 0; i < bang.Length; i++)
        {
            var d = bang[i];
            if (d == null) continue;
            sb.Append(i + 1).Append(". ").Append(d.tenA).Append(" ♥ ").Append(d.tenB)
              .Append(" · ").Append(L.F("{0} ngày", d.ngay)).Append('\n');
        }
        chu.text = sb.ToString();
    }
}
