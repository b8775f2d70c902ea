using UnityEngine;

/// <summary>
/// Dữ liệu gốc của một loài (hình dạng) thú cưng. Đặt ở Resources/Pets/&lt;petId&gt; (tên file = petId).
/// Chỉ số ở cấp N = gốc + N × tăng mỗi cấp (PetConfig.TinhChiSo nhân thêm sao, bậc, thanh tẩy).
/// Các hình dạng cùng <see cref="hoPet"/> là một họ: tiến hoá / đổi hình bốc trong họ (PetRegistry).
/// </summary>
[CreateAssetMenu(fileName = "NewPet", menuName = "NongTrai/Thú cưng")]
public class PetBaseData : ScriptableObject
{
    [Header("Nhận diện")]
    public string petId;
    public string petName;
    [Tooltip("Mã họ: các hình dạng cùng họ đổi qua lại khi tiến hoá.")]
    public string hoPet;
    [Tooltip("Tên họ hiển thị.")]
    public string tenHo;
    public PetRarity rarity;
    public Sprite icon;
    public GameObject prefab;

    [Header("Chỉ số")]
    public int baseHp;
    public int baseAtk;
    public int baseDef;
    public int growthHp;
    public int growthAtk;
    public int growthDef;

    [Header("Đánh theo lượt (tổng các tỉ lệ ≤ 100)")]
    public int attackChance;
    public int defendChance;
    public int skillChance;
    public int healChance;
    [Tooltip("Số lượt sạc cần để tung chiêu.")]
    public int requiredSkillCharge;
    public float skillDamageMultiplier;

    [Header("Hiệu ứng riêng (trống = dùng hiệu ứng chung)")]
    public GameObject vfxTanCong;
    public GameObject vfxSkill;
    public GameObject vfxHoiMau;
    public GameObject vfxPhongThu;
}
