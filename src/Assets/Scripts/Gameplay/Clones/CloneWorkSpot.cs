using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Mốc làm việc của phân thân, đặt sẵn trong scene: phân thân ra làm nghề nào thì
/// xuất hiện ở mốc của nghề đó, và đi xa quá thì dịch chuyển về mốc gần đích nhất.
/// </summary>
public class CloneWorkSpot : MonoBehaviour
{
    [Tooltip("Những nghề dùng mốc này. Để trống = mọi nghề.")]
    public CloneJob[] nghe = new CloneJob[0];

    private static readonly List<CloneWorkSpot> tatCa = new List<CloneWorkSpot>();

    private void OnEnable() { if (!tatCa.Contains(this)) tatCa.Add(this); }
    private void OnDisable() { tatCa.Remove(this); }

    public bool DungCho(CloneJob job)
    {
        if (nghe == null || nghe.Length == 0) return true;
        foreach (var n in nghe) if (n == job) return true;
        return false;
    }

    /// <summary>Mốc của nghề này trong scene cho trước, gần điểm đích nhất.</summary>
    public static CloneWorkSpot MocGanNhatToi(CloneJob job, Scene scene, Vector3 dich)
    {
        CloneWorkSpot tot = null;
        float gan = float.MaxValue;
        foreach (var m in tatCa)
        {
            if (m == null || m.gameObject.scene != scene || !m.DungCho(job)) continue;
            float d = Vector2.Distance(m.transform.position, dich);
            if (d < gan) { gan = d; tot = m; }
        }
        return tot;
    }

    /// <summary>Một mốc bất kỳ của nghề này, ở scene nào cũng được (chỗ phân thân xuất hiện khi đi làm).</summary>
    public static CloneWorkSpot MocCuaNghe(CloneJob job)
    {
        var ds = tatCa.FindAll(m => m != null && m.DungCho(job));
        return ds.Count > 0 ? ds[Random.Range(0, ds.Count)] : null;
    }
}
