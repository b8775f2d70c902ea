using System;
using FishNet.Object;
using UnityEngine;

// Lõi PlayerStats: tiền tệ, máu, cấp, kinh nghiệm, điểm kỹ năng và các sự kiện HUD.
public partial class PlayerStats : NetworkBehaviour
{
    // ── SỰ KIỆN HUD (client) ────────────────────────────────────────────────
    public event Action<float, float> OnHealthChanged;   // (máu hiện tại, máu tối đa)
    public event Action<float, float> OnXPChanged;       // (XP hiện tại, XP cần lên cấp)
    public event Action<int> OnLevelUp;
    public event Action<int> OnSkillPointsChanged;

    public float CurrentHealth { get => currentHealth.Value; set => currentHealth.Value = value; }
    public float maxHealth { get => syncMaxHealth.Value; set => syncMaxHealth.Value = value; }
    public int CurrentLevel { get => currentLevel.Value; set => currentLevel.Value = value; }
    public float CurrentXP { get => currentXP.Value; set => currentXP.Value = value; }

    public int SkillPoints
    {
        get => skillPoints;
        set { skillPoints = value; OnSkillPointsChanged?.Invoke(value); }
    }

    // ── TIỀN TỆ (server) — người gọi tự kiểm đủ tiền trước khi trừ ─────────
    public void AddCoins(int amount) { if (amount > 0) coins.Value += amount; }
    public void SpendCoins(int amount) { if (amount > 0) coins.Value = Mathf.Max(0, coins.Value - amount); }
    public void AddDiamonds(int amount) { if (amount > 0) diamonds.Value += amount; }
    public void SpendDiamonds(int amount) { if (amount > 0) diamonds.Value = Mathf.Max(0, diamonds.Value - amount); }

    // ── MÁU / SỨC KHOẺ (server) ─────────────────────────────────────────────
    public void TakeDamage(float amount) { if (amount > 0f) CurrentHealth = Mathf.Max(0f, CurrentHealth - amount); }
    public void Heal(float amount) { if (amount > 0f) CurrentHealth = Mathf.Min(maxHealth, CurrentHealth + amount); }

    /// <summary>Tên vật phẩm / nhân vật trùng nhau: bỏ khoảng trắng hai đầu, không phân biệt hoa thường.</summary>
    public static bool ItemNameMatches(string a, string b)
    {
        if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
        return string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Chụp bảng kỹ năng + điểm kỹ năng hiện có trên server thành JSON để lưu CSDL / gửi client.</summary>
    private string ChupBangKyNangServer()
    {
        SkillManager sm = GetComponent<SkillManager>();
        if (sm == null) return "";
        var bang = new GameSave.SkillSaveData { skillPoints = SkillPoints };
        foreach (SkillManager.Skill kn in sm.skills)
            if (kn != null) bang.skills.Add(new GameSave.SkillLevelSaveData { skillName = kn.skillName, level = kn.currentLevel });
        return JsonUtility.ToJson(bang);
    }

    // ── VÒNG ĐỜI MẠNG ───────────────────────────────────────────────────────
    public override void OnStartNetwork()
    {
        base.OnStartNetwork();
        DangKyOnChange();
    }

    public override void OnStartClient()
    {
        base.OnStartClient();
        if (!IsOwner) return;
        Instance = this;
        CmdRequestInitialData();
    }

    public override void OnStopClient()
    {
        base.OnStopClient();
        if (Instance == this) Instance = null;
    }

    // ── XỬ LÝ ĐỔI SYNCVAR (đăng ký trong DangKyOnChange) ───────────────────
    // Server: mọi chỉ số lưu CSDL đổi thì hẹn ghi (gom 2.5s). Client: cập nhật HUD / ngoại hình.
    private void OnDiamondsChanged(int prev, int next, bool asServer) { if (asServer) SaveToDatabase(); }
    private void OnCoinsChanged(int prev, int next, bool asServer) { if (asServer) SaveToDatabase(); }
    private void OnCrimePointsChanged(int prev, int next, bool asServer) { if (asServer) SaveToDatabase(); }
    private void OnMinigameDataChanged(string prev, string next, bool asServer) { if (asServer) SaveToDatabase(); }
    private void OnTitleIdChanged(string prev, string next, bool asServer) { if (asServer) SaveToDatabase(); }

    private void OnHealthChangedCallback(float prev, float next, bool asServer)
    {
        if (asServer) SaveToDatabase();
        else OnHealthChanged?.Invoke(next, maxHealth);
    }

    private void OnMaxHealthChangedCallback(float prev, float next, bool asServer)
    {
        if (!asServer) OnHealthChanged?.Invoke(CurrentHealth, next);
    }

    private void OnXPChangedCallback(float prev, float next, bool asServer)
    {
        if (asServer) SaveToDatabase();
        else OnXPChanged?.Invoke(next, XpLenCap(CurrentLevel));
    }

    private void OnLevelChangedCallback(int prev, int next, bool asServer)
    {
        if (asServer) { SaveToDatabase(); return; }
        OnLevelUp?.Invoke(next);
        OnXPChanged?.Invoke(CurrentXP, XpLenCap(next));
    }

    private void OnWingIdChanged(string prev, string next, bool asServer)
    {
        WingVisualController canh = asServer ? null : GetComponent<WingVisualController>();
        if (canh != null) canh.RefreshWingSprite(next);
    }

    private void OnAuraIdChanged(string prev, string next, bool asServer)
    {
        AuraVisualController haoQuang = asServer ? null : GetComponent<AuraVisualController>();
        if (haoQuang != null) haoQuang.RefreshAura(next);
    }

    private void OnOutfitIdChanged(string prev, string next, bool asServer)
    {
        OutfitVisualController aoQuan = asServer ? null : GetComponent<OutfitVisualController>();
        if (aoQuan != null) aoQuan.RefreshOutfit(next);
    }

    private void OnSpecialIdChanged(string prev, string next, bool asServer)
    {
        SpecialOrbitController dacBiet = asServer ? null : GetComponent<SpecialOrbitController>();
        if (dacBiet != null) dacBiet.RefreshSpecial(next);
    }

    private void OnSetTierChanged(int prev, int next, bool asServer)
    {
        EquipSetAuraController boDo = asServer ? null : GetComponent<EquipSetAuraController>();
        if (boDo != null) boDo.RefreshSetAura(next);
    }
}
