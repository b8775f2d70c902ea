using System;
using System.Collections.Generic;
using FishNet.Object;
using UnityEngine;

/// <summary>
/// Kỹ năng RPG của người chơi (nằm trên prefab người chơi, cạnh PlayerStats).
///
/// Danh sách kỹ năng (tên mã, tên hiện, mô tả, cấp tối đa, hiệu ứng mỗi cấp) đặt trong Inspector;
/// cấp hiện tại nạp từ JSON kỹ năng (<see cref="GameSave.SkillSaveData"/>) mà server đọc từ CSDL rồi gửi xuống client.
/// Hiệu ứng tổng = cấp × hiệu ứng mỗi cấp (tỉ lệ: 0.05 = 5%).
/// Nâng cấp: client gọi <see cref="UpgradeSkill"/> → PlayerStats.CmdNangKyNang trên server → server gửi lại JSON.
/// </summary>
public class SkillManager : NetworkBehaviour
{
    /// <summary>SkillManager của người chơi đang điều khiển trên máy này.</summary>
    public static SkillManager Instance { get; private set; }

    [Serializable]
    public class Skill
    {
        [Tooltip("Tên mã, vd. LuckyHarvest, Bargaining, Swiftness.")]
        public string skillName;
        public string displayName;
        [TextArea] public string description;
        public int currentLevel;
        public int maxLevel;
        [Tooltip("Hiệu ứng cộng thêm mỗi cấp (0.05 = 5%).")]
        public float effectPerLevel;

        /// <summary>Tổng hiệu ứng ở cấp hiện tại.</summary>
        public float GetTotalEffect()
        {
            return Mathf.Max(0, currentLevel) * effectPerLevel;
        }
    }

    [Header("Danh sách kỹ năng")]
    public List<Skill> skills = new List<Skill>();

    /// <summary>(tên mã, cấp mới) mỗi khi cấp một kỹ năng đổi.</summary>
    public event Action<string, int> OnSkillUpgraded;

    public override void OnStartClient()
    {
        base.OnStartClient();
        if (IsOwner) Instance = this;
    }

    public override void OnStopClient()
    {
        base.OnStopClient();
        if (Instance == this) Instance = null;
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    public Skill GetSkill(string skillName)
    {
        if (string.IsNullOrEmpty(skillName)) return null;
        return skills.Find(s => s != null && s.skillName == skillName);
    }

    /// <summary>Nạp cấp kỹ năng (và điểm kỹ năng còn lại) từ JSON; kỹ năng không có trong JSON về cấp 0.</summary>
    public void LoadSkillData(string json)
    {
        GameSave.SkillSaveData data = string.IsNullOrEmpty(json) ? null : JsonUtility.FromJson<GameSave.SkillSaveData>(json);
        foreach (Skill s in skills)
        {
            if (s == null) continue;
            int cap = 0;
            if (data != null && data.skills != null)
            {
                GameSave.SkillLevelSaveData luu = data.skills.Find(x => x != null && x.skillName == s.skillName);
                if (luu != null) cap = Mathf.Max(0, luu.level);
            }
            s.currentLevel = cap;   // máy chủ kiêm client (host) đã tự nâng cấp rồi: vẫn báo để bảng kỹ năng vẽ lại
            OnSkillUpgraded?.Invoke(s.skillName, cap);
        }

        PlayerStats stats = GetComponent<PlayerStats>();
        if (data != null && stats != null) stats.SkillPoints = data.skillPoints;
    }

    /// <summary>Client xin nâng một kỹ năng (server trừ điểm và gửi lại bảng kỹ năng).</summary>
    public void UpgradeSkill(string skillName)
    {
        if (GetSkill(skillName) == null) return;
        PlayerStats stats = GetComponent<PlayerStats>();
        if (stats != null) stats.CmdNangKyNang(skillName);
    }
}
