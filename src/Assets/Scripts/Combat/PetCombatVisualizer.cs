/*
 * Plays back a combat result that was already computed as an in-world animation between two
 * players' pets. PlayCombat finds each player's visual pet, sets its isFighting flag and starts
 * RoutinePlayCombat. That coroutine moves both pets to points beside their midpoint, builds health
 * bars, replays every logged turn through PlayAction, and then shows the outcome. PlayAction takes
 * each pet's own effect from PetBaseData and falls back to the shared prefabs; it animates the
 * attacker, spawns effects and floating text, and returns the pet to its place. The public
 * Play*Vfx methods, MauChieu and the cached LayPet lookup give other callers the same effect
 * choice through Instance.
 */
using System.Collections;
using UnityEngine;
using TMPro;

public class PetCombatVisualizer : MonoBehaviour
{
    /// <summary>
    /// Set by the first Awake that runs. Any later copy destroys itself, so static callers always
    /// reach the one surviving visualizer.
    /// </summary>
    public static PetCombatVisualizer Instance;

    [Header("In-World VFX Prefabs (Kéo thả Effect vào đây)")]
    public GameObject attackVfxPrefab; // VFX Đòn đánh thường
    public GameObject skillVfxPrefab;  // VFX Đòn đánh tuyệt chiêu
    public GameObject blockVfxPrefab;  // VFX Phòng thủ
    public GameObject healVfxPrefab;   // VFX Hồi máu
    
    [Header("VFX Offsets (Chỉnh tọa độ hiệu ứng đỡ bị lệch)")]
    public Vector3 attackVfxOffset = Vector3.zero;
    public Vector3 skillVfxOffset = Vector3.zero;
    public Vector3 blockVfxOffset = Vector3.zero;
    public Vector3 healVfxOffset = Vector3.zero;

    /// <summary>
    /// Read only by SpawnThuHoi when a pet's own effect is used. Shared block and heal prefabs
    /// always spawn at their prefab scale.
    /// </summary>
    [Tooltip("Phóng to hiệu ứng PHÒNG THỦ và HỒI MÁU RIÊNG của từng pet " +
             "(PetBaseData.vfxPhongThu / vfxHoiMau).\n\n" +
             "Hai bộ đó vẽ thành vòng bao quanh con pet và nằm PHÍA SAU nó; để x1 thì " +
             "con pet to như con cửu đầu lấp kín cả vòng. 1.3 là mức đã thử trên " +
             "tools/pk_web: con pet lộ trọn, vòng còn chừa mép mà chưa đụng thanh máu. " +
             "Bộ chung không bị ảnh hưởng.")]
    public float tiLeThuHoiRieng = 1.3f;

    public GameObject floatingTextPrefab;
    public GameObject petCombatUIPrefab;
    [Header("Settings")]
    public float delayBetweenTurns = 1f; // Thời gian chờ giữa 2 lượt
    public float attackDashDuration = 0.2f; // Thời gian lao ra và lùi về

    // Quãng đường pet lao tới khi đánh thường.
    public float dashDistance = 1.5f;

    /// <summary>
    /// PlayAction turns this into the whole attack length. Dash in takes attackDashDuration/2 = 0.1
    /// s, the hold takes 0.8 − 0.2 = 0.6 s and dash back takes 0.1 s, which adds up to 0.8 s.
    /// </summary>
    [Tooltip("Giữ hoạt ảnh đòn đánh bấy nhiêu giây trước khi pet lùi về chỗ cũ.\n\n" +
             "PHẢI LỚN HƠN HOẶC BẰNG độ dài clip attack dài nhất trong các pet. " +
             "Nhỏ hơn thì đòn bị cắt giữa chừng: clip 11 khung của Bạch Long dài 0.79 " +
             "giây, mà cú lao vào chỉ mất 0.2 giây, nên khung phun lửa ở giữa clip sẽ " +
             "KHÔNG BAO GIỜ hiện ra.")]
    public float giuDonDanh = 0.8f;

    // Tên state đi bộ trong Animator của pet (Unity phân biệt HOA-THƯỜNG).
    private const string STATE_DI = "Walk";

    // Tên state đòn đánh trong Animator của pet.
    private const string STATE_DANH = "attack";

    // Bộ nhớ đệm dữ liệu pet tra theo mã.
    private static readonly System.Collections.Generic.Dictionary<string, PetBaseData>
        petTheoMa = new System.Collections.Generic.Dictionary<string, PetBaseData>();

    /// <summary>
    /// DontDestroyOnLoad keeps the single instance alive across scene loads.
    /// </summary>
    void Awake()
    {
        if (Instance == null)
        {
            Instance = this;
            DontDestroyOnLoad(gameObject);
        }
        else
        {
            Destroy(gameObject);
        }
    }

    /// <summary>
    /// Returns quietly if either network object, its PlayerPetManager or its currentVisualPet is
    /// missing. In that case no pet is marked as fighting. Otherwise isFighting is set on both pets
    /// before the coroutine starts and is cleared at the end of RoutinePlayCombat.
    /// </summary>
    public void PlayCombat(PetCombatManager.CombatResult result, FishNet.Object.NetworkObject p1Obj, FishNet.Object.NetworkObject p2Obj, GameSave.PlayerPetData p1Data, PetBaseData p1Base, GameSave.PlayerPetData p2Data, PetBaseData p2Base)
    {
        if (p1Obj == null || p2Obj == null) return;

        PlayerPetManager p1Manager = p1Obj.GetComponent<PlayerPetManager>();
        PlayerPetManager p2Manager = p2Obj.GetComponent<PlayerPetManager>();

        if (p1Manager == null || p2Manager == null || p1Manager.currentVisualPet == null || p2Manager.currentVisualPet == null) return;

        PetFollower p1 = p1Manager.currentVisualPet.GetComponent<PetFollower>();
        PetFollower p2 = p2Manager.currentVisualPet.GetComponent<PetFollower>();

        if (p1 != null) p1.isFighting = true;
        if (p2 != null) p2.isFighting = true;

        StartCoroutine(RoutinePlayCombat(result, p1, p2, p1Data, p1Base, p2Data, p2Base));
    }

    /// <summary>
    /// Fight positions come from the pets' follow targets, not from where the pet sprites currently
    /// stand.
    /// </summary>
    private IEnumerator RoutinePlayCombat(PetCombatManager.CombatResult result, PetFollower p1, PetFollower p2, GameSave.PlayerPetData p1Data, PetBaseData p1Base, GameSave.PlayerPetData p2Data, PetBaseData p2Base)
    {
        Transform t1 = p1.target;
        Transform t2 = p2.target;

        // Tọa độ trung tâm đánh nhau
        Vector3 centerPos = (t1.position + t2.position) / 2f;
        
        // Example: targets at x = 0 and x = 4 give a centre at x = 2, so pet 1 goes to x = 1 and
        // pet 2 to x = 3.
        Vector3 p1CombatPos = centerPos + new Vector3(-1f, 0f, 0f);
        Vector3 p2CombatPos = centerPos + new Vector3(1f, 0f, 0f);

        // Chạy ra chỗ đánh (Không dùng SmoothFollow mà dùng coroutine MoveTo)
        yield return StartCoroutine(MoveToPos(p1.transform, p1CombatPos, 0.5f));
        // Pet 1's move is awaited first. Pet 2's move then starts without a wait, and the 0.5 s
        // pause below matches its duration, so the pets arrive one after the other.
        StartCoroutine(MoveToPos(p2.transform, p2CombatPos, 0.5f));

        yield return new WaitForSeconds(0.5f);

        // Hoạt ảnh đứng chờ giữa các lượt.
        DatState(p1, STATE_DI);
        DatState(p2, STATE_DI);
        // Quay mặt hai pet vào nhau.
        SpriteRenderer sr1 = p1.GetComponent<SpriteRenderer>();
        SpriteRenderer sr2 = p2.GetComponent<SpriteRenderer>();
        // Pet 1 stands on the left and gets flipX true, and pet 2 gets false. If the ±1 side
        // offsets above are swapped, these flags must be swapped too.
        if (sr1 != null) sr1.flipX = true;
        if (sr2 != null) sr2.flipX = false;

        // Khởi tạo UI Thanh Máu
        PetCombatUI p1UI = null, p2UI = null;
        if (petCombatUIPrefab != null)
        {
            // Bar maximum is base HP plus 10 per level plus 50 per star. Example: baseHp 100,
            // level 5 and star 2 give 100 + 50 + 100 = 250.
            int p1MaxHp = p1Base.baseHp + p1Data.currentLevel * 10 + p1Data.starLevel * 50;
            int p2MaxHp = p2Base.baseHp + p2Data.currentLevel * 10 + p2Data.starLevel * 50;

            // Each bar is parented to its pet 1.2 units above it, so it follows the pet through
            // dashes and hovers.
            GameObject ui1Obj = Instantiate(petCombatUIPrefab, p1.transform.position + new Vector3(0, 1.2f, 0), Quaternion.identity, p1.transform);
            p1UI = ui1Obj.GetComponent<PetCombatUI>();
            if(p1UI != null) p1UI.Initialize(p1MaxHp, p1Base.requiredSkillCharge);

            GameObject ui2Obj = Instantiate(petCombatUIPrefab, p2.transform.position + new Vector3(0, 1.2f, 0), Quaternion.identity, p2.transform);
            p2UI = ui2Obj.GetComponent<PetCombatUI>();
            if(p2UI != null) p2UI.Initialize(p2MaxHp, p2Base.requiredSkillCharge);
        }

        // Đếm lượt nghỉ liên tiếp để hiển thị thanh nạp chiêu.
        int nghi1 = 0;
        int nghi2 = 0;
        // nghi1 and nghi2 go up on Skip, reset on Skill, and stay the same on Attack, Defend and
        // Heal. Example: Skip, Skip, Attack, Skill shows charge 1, 2, 2, 0.
        foreach (var log in result.turns)
        {
            if (log.pet1Action == PetCombatManager.PetAction.Skip) nghi1++; else if (log.pet1Action == PetCombatManager.PetAction.Skill) nghi1 = 0;
            if (log.pet2Action == PetCombatManager.PetAction.Skip) nghi2++; else if (log.pet2Action == PetCombatManager.PetAction.Skill) nghi2 = 0;

            // Pet 1 tấn công Pet 2
            yield return StartCoroutine(PlayAction(1, log, p1.transform, p2.transform, p1CombatPos, p2CombatPos, p1Base, p2Base));
            // After pet 1 acts, only pet 2's HP bar changes from damage. Pet 1's own bar changes
            // here only when it healed, because pet 1 has not been hit yet in this turn.
            if(p2UI != null) p2UI.UpdateHP(log.pet2HpLeft);
            if(p1UI != null) p1UI.UpdateSkillCharge(nghi1);
            if(p1UI != null && log.pet1Action == PetCombatManager.PetAction.Heal) p1UI.UpdateHP(log.pet1HpLeft);
            
            yield return new WaitForSeconds(NhipNghi(log.pet1Action));

            // When pet 2 is already dead, its logged action for this turn is never played.
            if (log.pet2HpLeft <= 0) break; // Nếu Pet 2 chết thì dừng

            // Pet 2 phản đòn Pet 1
            yield return StartCoroutine(PlayAction(2, log, p1.transform, p2.transform, p1CombatPos, p2CombatPos, p1Base, p2Base));
            if(p1UI != null) p1UI.UpdateHP(log.pet1HpLeft);
            if(p2UI != null) p2UI.UpdateSkillCharge(nghi2);
            if(p2UI != null && log.pet2Action == PetCombatManager.PetAction.Heal) p2UI.UpdateHP(log.pet2HpLeft);

            yield return new WaitForSeconds(NhipNghi(log.pet2Action));

            if (log.pet1HpLeft <= 0) break; // Nếu Pet 1 chết thì dừng
        }

        // Bars stay up one more second after the last action, then they are destroyed.
        yield return new WaitForSeconds(1f);

        // Ẩn UI Thanh Máu
        if(p1UI != null) Destroy(p1UI.gameObject);
        if(p2UI != null) Destroy(p2UI.gameObject);

        // Chiến thắng Fanfare & Kết thúc
        GameAudioManager.Play("gong", 1f, 1f);
        // The winner is found by comparing ids. If neither id matches, DRAW is shown; if both pets
        // share the winning id, pet 1 is shown as the winner.
        if (result.winnerPetId == p1Data.id)
        {
            ShowFloatingText(p1.transform.position, "VICTORY", Color.yellow, 2.5f, 3f);
            ShowFloatingText(p2.transform.position, "DEFEAT", Color.gray, 1.5f, 3f);
        }
        else if (result.winnerPetId == p2Data.id)
        {
            ShowFloatingText(p2.transform.position, "VICTORY", Color.yellow, 2.5f, 3f);
            ShowFloatingText(p1.transform.position, "DEFEAT", Color.gray, 1.5f, 3f);
        }
        else
        {
            ShowFloatingText(p1.transform.position, "DRAW", Color.white, 2f, 3f);
            ShowFloatingText(p2.transform.position, "DRAW", Color.white, 2f, 3f);
        }

        // This wait matches the 3 s lifetime of the result text, so both pets are released only
        // after the text has gone.
        yield return new WaitForSeconds(3f); // Thời gian chờ trước khi kết thúc trận

        // Mở lại để di chuyển
        if (p1 != null) p1.isFighting = false;
        if (p2 != null) p2.isFighting = false;
    }

    // Pet xử lý hành động của mình. Đòn đánh đi ba chặng: LAO TỚI → VẼ VFX → LÙI VỀ.
    private IEnumerator PlayAction(int attackerId, PetCombatManager.CombatTurn log, Transform p1, Transform p2, Vector3 p1Start, Vector3 p2Start,
                                   PetBaseData p1Base = null, PetBaseData p2Base = null)
    {
        // The acting pet's data picks its own effects. The opponent's data only supplies the block
        // effect drawn on it when it defends against this hit.
        PetBaseData baseDanh = attackerId == 1 ? p1Base : p2Base;
        PetBaseData baseThuDoiThu = attackerId == 1 ? p2Base : p1Base;

        // Chọn hiệu ứng RIÊNG của từng con pet TRƯỚC, không có mới dùng bộ chung.
        GameObject fxDanh = Chon(baseDanh != null ? baseDanh.vfxTanCong : null, attackVfxPrefab);
        GameObject fxSkill = Chon(baseDanh != null ? baseDanh.vfxSkill : null, skillVfxPrefab);
        GameObject fxHoiMau = Chon(baseDanh != null ? baseDanh.vfxHoiMau : null, healVfxPrefab);
        GameObject fxPhongThu = Chon(baseDanh != null ? baseDanh.vfxPhongThu : null, blockVfxPrefab);
        GameObject fxThuDoiThu = Chon(baseThuDoiThu != null ? baseThuDoiThu.vfxPhongThu : null, blockVfxPrefab);
        // These flags are true only when a pet's own block effect is used. SpawnThuHoi then draws
        // it behind the pet and scales it up.
        bool phongThuRieng = baseDanh != null && baseDanh.vfxPhongThu != null;
        bool thuDoiThuRieng = baseThuDoiThu != null && baseThuDoiThu.vfxPhongThu != null;

        Transform attacker = attackerId == 1 ? p1 : p2;
        Transform target = attackerId == 1 ? p2 : p1;
        Vector3 attackerStartPos = attackerId == 1 ? p1Start : p2Start;
        // Pet 1 is on the left and dashes toward +x; pet 2 dashes toward −x. A negative direction
        // also flips the attack effect.
        float dashDir = attackerId == 1 ? 1f : -1f;
        PetCombatManager.PetAction hanhDong = attackerId == 1 ? log.pet1Action : log.pet2Action;
        int damageDone = attackerId == 1 ? log.pet1DamageDealt : log.pet2DamageDealt;
        int healAmount = attackerId == 1 ? log.pet1HealAmount : log.pet2HealAmount;
        // Blocking is read from the other pet's action in the same turn entry. So pet 1's hit on
        // pet 2 already shows BLOCK, even though pet 2's GUARD plays after it.
        bool targetBlocked = attackerId == 1
            ? log.pet2Action == PetCombatManager.PetAction.Defend
            : log.pet1Action == PetCombatManager.PetAction.Defend;

        // For Attack and Skill, the attack state restarts from time 0 even if it is already
        // playing. Other actions keep the current state.
        Animator attackerAnim = attacker.GetComponentInChildren<Animator>();
        if (attackerAnim != null)
        {
            if (hanhDong == PetCombatManager.PetAction.Attack || hanhDong == PetCombatManager.PetAction.Skill)
                attackerAnim.Play(STATE_DANH, -1, 0f);
        }

        // Thời gian giữ hoạt ảnh đòn sau cú lao tới.
        float choDanhXong = Mathf.Max(0f, giuDonDanh - attackDashDuration);

        // choDanhXong (0.6 s with the defaults) is held between the dash in and the dash back for
        // Attack and Skill. NhipNghi takes the same amount off the pause that follows.
        switch (hanhDong)
        {
            case PetCombatManager.PetAction.Attack:
            {
                // The attack state name is also used as the sound key.
                GameAudioManager.Play(STATE_DANH, 1f, 1f);
                // 1. LAO TỚI
                yield return StartCoroutine(MoveToPos(attacker, attackerStartPos + new Vector3(dashDistance * dashDir, 0f, 0f), attackDashDuration / 2f));

                // 2. XUẤT HIỆN VFX, lật theo hướng lao
                SpawnVfx(fxDanh, target.position + attackVfxOffset, null, lat: dashDir < 0f);

                // A blocked hit shows no damage number and no red flash. Instead the target's
                // block effect spawns on it, at the target's own draw order and scale when that
                // effect belongs to the pet.
                if (targetBlocked)
                {
                    ShowFloatingText(target.position, "BLOCK", Color.gray);
                    SpawnThuHoi(fxThuDoiThu, target, target.position + blockVfxOffset, thuDoiThuRieng);
                }
                else
                {
                    ShowFloatingText(target.position, "-" + damageDone, Color.red);
                    StartCoroutine(FlashRed(target));
                }

                // 3. Giữ hoạt ảnh đòn đánh
                if (choDanhXong > 0f)
                    yield return new WaitForSeconds(choDanhXong);

                // 4. LÙI VỀ vị trí ban đầu
                yield return StartCoroutine(MoveToPos(attacker, attackerStartPos, attackDashDuration / 2f));
                // The dash back is awaited, so the attacker is at its start point before the turn
                // pause begins.
                break;
            }
            // Defend draws its effect on the acting pet itself and always lasts 0.5 s, with no
            // movement.
            case PetCombatManager.PetAction.Defend:
            {
                GameAudioManager.Play("block", 1f, 1f);
                SpawnThuHoi(fxPhongThu, attacker, attacker.position + blockVfxOffset, phongThuRieng);
                ShowFloatingText(attacker.position, "GUARD", Color.blue);
                yield return new WaitForSeconds(0.5f);
                break;
            }
            // Skill lifts the attacker 1.5 units straight up in 0.1 s instead of dashing sideways,
            // so dashDir does not apply.
            case PetCombatManager.PetAction.Skill:
            {
                GameAudioManager.Play("skill", 1f, 1f);
                // Pet bay lên tụ sức tại chỗ
                yield return StartCoroutine(MoveToPos(attacker, attackerStartPos + new Vector3(0f, 1.5f, 0f), 0.1f));

                // Bộ chung vẽ ngay dưới pet bị đánh; bộ riêng giữ thứ tự vẽ của nó.
                bool skillKhongMau = baseDanh != null && baseDanh.vfxSkill != null;
                // Example: a target with sortingOrder 5 gets the shared skill effect at order 4.
                SpawnVfx(fxSkill, target.position + skillVfxOffset,
                         skillKhongMau ? (int?)null : ThuTuNgayDuoi(target));

                if (targetBlocked)
                {
                    ShowFloatingText(target.position, "BLOCK", Color.gray);
                    SpawnThuHoi(fxThuDoiThu, target, target.position + blockVfxOffset, thuDoiThuRieng);
                }
                else
                {
                    ShowFloatingText(target.position, "-" + damageDone + " CRIT", Color.magenta);
                    StartCoroutine(FlashRed(target));
                }

                if (choDanhXong > 0f)
                    yield return new WaitForSeconds(choDanhXong);

                // The attacker returns from its raised point in 0.1 s, which is faster than the
                // attack dash back.
                yield return StartCoroutine(MoveToPos(attacker, attackerStartPos, 0.1f));
                break;
            }
            // Skip plays no sound and no attack animation; the charge counter is updated by the
            // caller.
            case PetCombatManager.PetAction.Skip:
            {
                ShowFloatingText(attacker.position, "CHARGE", Color.yellow);
                yield return new WaitForSeconds(0.5f);
                break;
            }
            case PetCombatManager.PetAction.Heal:
            {
                GameAudioManager.Play("heal", 1f, 1f); // Thêm âm thanh hồi máu
                bool healKhongMau = baseDanh != null && baseDanh.vfxHoiMau != null;
                // A pet's own heal effect spawns exactly on the pet and ignores healVfxOffset.
                // Only the shared heal effect uses the offset.
                SpawnThuHoi(fxHoiMau, attacker, attacker.position + (healKhongMau ? Vector3.zero : healVfxOffset), healKhongMau);
                ShowFloatingText(attacker.position, "+" + healAmount, Color.green);
                yield return new WaitForSeconds(0.5f);
                break;
            }
        }

        // Every action ends by playing Walk, including actions that never left it.
        if (attackerAnim != null)
        {
            attackerAnim.Play(STATE_DI);
        }
    }

    // Khoảng nghỉ sau một hành động.
    private float NhipNghi(PetCombatManager.PetAction hanhDong)
    {
        // With the defaults, Defend, Skip and Heal pause 0.5 s. Attack and Skill give 0.5 − 0.6 =
        // −0.1, which is raised to the 0.1 s floor.
        float nghi = delayBetweenTurns / 2f;

        // Đòn đánh và chiêu đã tốn thời gian giữ hoạt ảnh, trừ phần đó khỏi nhịp nghỉ.
        if (hanhDong == PetCombatManager.PetAction.Attack ||
            hanhDong == PetCombatManager.PetAction.Skill)
        {
            nghi -= Mathf.Max(0f, giuDonDanh - attackDashDuration);
        }

        return Mathf.Max(0.1f, nghi);
    }

    // Đổi state của hình pet trực tiếp qua Animator.
    private static void DatState(PetFollower pet, string tenState)
    {
        // A pet with no Animator, or an Animator without a controller, is left alone.
        if (pet == null) return;
        Animator a = pet.GetComponentInChildren<Animator>();
        if (a != null && a.runtimeAnimatorController != null) a.Play(tenState);
    }

    // Dùng hiệu ứng riêng nếu có, không thì dùng bộ chung.
    private static GameObject Chon(GameObject rieng, GameObject chung)
    {
        // Unity's overloaded != treats a destroyed or unassigned prefab as missing, so the shared
        // one is used instead.
        return rieng != null ? rieng : chung;
    }

    /// <summary>
    /// A null prefab spawns nothing. Every spawned effect is destroyed after 1.5 s, whatever its
    /// own animation length.
    /// </summary>
    private void SpawnVfx(GameObject vfxPrefab, Vector3 position,
                          int? thuTuVe = null, bool lat = false, float tiLe = 1f)
    {
        if (vfxPrefab == null) return;

        GameObject go = Instantiate(vfxPrefab, position, Quaternion.identity);

        // Bộ phòng thủ/hồi máu riêng của một con pet được phóng to — xem tiLeThuHoiRieng.
        if (tiLe != 1f) go.transform.localScale *= tiLe;

        // The override applies to every child SpriteRenderer, including inactive ones. Flipping
        // toggles each renderer's own flipX, so a prefab that is already flipped ends up
        // unflipped.
        if (thuTuVe.HasValue || lat)
        {
            foreach (SpriteRenderer layer in go.GetComponentsInChildren<SpriteRenderer>(true))
            {
                if (thuTuVe.HasValue) layer.sortingOrder = thuTuVe.Value;
                // Đòn đang lao sang trái thì lật hiệu ứng theo.
                if (lat) layer.flipX = !layer.flipX;
            }
        }

        // Tự hủy các VFX không cần giữ sau hoạt ảnh cho nhẹ Scene.
        Destroy(go, 1.5f); 
    }

    // Hiệu ứng phòng thủ/hồi máu: bộ riêng vẽ sau pet và được phóng to.
    private void SpawnThuHoi(GameObject fx, Transform pet, Vector3 viTri, bool rieng)
    {
        // A pet's own effect gets the sorting order one below the pet's sprite and is scaled by
        // tiLeThuHoiRieng (1.3 by default), with no flip. A shared effect keeps its prefab order
        // and scale.
        if (rieng)
            SpawnVfx(fx, viTri, ThuTuNgayDuoi(pet), lat: false, tiLe: tiLeThuHoiRieng);
        else
            SpawnVfx(fx, viTri);
    }

    // Thứ tự vẽ ngay sau pet này, tính từ chính lớp vẽ của nó.
    private static int ThuTuNgayDuoi(Transform pet)
    {
        // Reads the SpriteRenderer on the transform itself, not its children. Example: order 3
        // gives 2; a null pet or a pet without a renderer gives 1 − 1 = 0.
        SpriteRenderer snr = pet != null ? pet.GetComponent<SpriteRenderer>() : null;
        return (snr != null ? snr.sortingOrder : 1) - 1;
    }

    /// <summary>
    /// Uses the same own-then-shared choice as PlayAction, and attackVfxOffset is added in both
    /// cases.
    /// </summary>
    public void PlayPetAttackVfx(Vector3 pos, bool lat = false, PetBaseData pet = null)
    {
        GameObject fx = Chon(pet != null ? pet.vfxTanCong : null, attackVfxPrefab);
        SpawnVfx(fx, pos + attackVfxOffset, lat: lat);
    }

    /// <summary>
    /// Always uses the shared skill prefab, with its offset and its own draw order.
    /// </summary>
    public void PlayPetSkillVfx(Vector3 pos)
    {
        SpawnVfx(skillVfxPrefab, pos + skillVfxOffset);
    }

    /// <summary>
    /// Results are cached statically by key, and a failed Resources.Load is cached as null, so a
    /// missing asset is looked up only once. A null or empty key returns null without touching the
    /// cache.
    /// </summary>
    public static PetBaseData LayPet(string ma)
    {
        if (string.IsNullOrEmpty(ma)) return null;
        PetBaseData p;
        if (!petTheoMa.TryGetValue(ma, out p))
        {
            p = Resources.Load<PetBaseData>("Pets/" + ma);
            petTheoMa[ma] = p;
        }
        return p;
    }

    /// <summary>
    /// Any loai other than 0, 1 or 2 means heal. Example: loai 3 for a pet without vfxHoiMau sets
    /// rieng to false and returns healVfxPrefab. A null pet always falls back to the shared prefab.
    /// </summary>
    public GameObject MauChieu(int loai, PetBaseData pet, out bool rieng)
    {
        // loai: 0 = đánh thường, 1 = chiêu, 2 = phòng thủ; còn lại = hồi máu.
        GameObject fx = pet == null ? null
            : loai == 2 ? pet.vfxPhongThu
            : loai == 1 ? pet.vfxSkill
            : loai == 0 ? pet.vfxTanCong
            : pet.vfxHoiMau;
        rieng = fx != null;
        return rieng ? fx
            : loai == 2 ? blockVfxPrefab
            : loai == 1 ? skillVfxPrefab
            : loai == 0 ? attackVfxPrefab
            : healVfxPrefab;
    }

    // Hiệu ứng chiêu trên boss.
    public void PlayPetSkillVfxTrenBoss(Vector3 pos, int thuTuVe, PetBaseData pet = null)
    {
        // A pet's own skill effect keeps its prefab draw order. thuTuVe only applies to the shared
        // one, and skillVfxOffset is never added here.
        if (pet != null && pet.vfxSkill != null)
        {
            SpawnVfx(pet.vfxSkill, pos);
        }
        else
        {
            SpawnVfx(skillVfxPrefab, pos, thuTuVe);
        }
    }

    /// <summary>
    /// blockVfxOffset is added on both paths. If hinhPet is null, the pet's own effect is drawn at
    /// order 0.
    /// </summary>
    public void PlayPetBlockVfx(Vector3 pos, PetBaseData pet = null, Transform hinhPet = null)
    {
        if (pet != null && pet.vfxPhongThu != null)
        {
            SpawnThuHoi(pet.vfxPhongThu, hinhPet, pos + blockVfxOffset, rieng: true);
        }
        else
        {
            SpawnVfx(blockVfxPrefab, pos + blockVfxOffset);
        }
    }

    /// <summary>
    /// A pet's own heal effect is placed on hinhPet when given and ignores pos and healVfxOffset.
    /// The shared effect uses pos plus the offset.
    /// </summary>
    public void PlayPetHealVfx(Vector3 pos, PetBaseData pet = null, Transform hinhPet = null)
    {
        if (pet != null && pet.vfxHoiMau != null)
        {
            SpawnThuHoi(pet.vfxHoiMau, hinhPet,
                        hinhPet != null ? hinhPet.position : pos,
                        rieng: true);
        }
        else
        {
            SpawnVfx(healVfxPrefab, pos + healVfxOffset);
        }
    }

    /// <summary>
    /// Does nothing without a prefab. The text spawns 1.5 units above the position, its scale
    /// multiplies the prefab's scale, and only the first TextMeshProUGUI in it is filled in.
    /// </summary>
    private void ShowFloatingText(Vector3 position, string msg, Color color, float scale = 1f, float lifetime = 1f)
    {
        if (floatingTextPrefab != null)
        {
            GameObject go = Instantiate(floatingTextPrefab, position + new Vector3(0, 1.5f, 0), Quaternion.identity);
            go.transform.localScale *= scale;
            
            TextMeshProUGUI txt = go.GetComponentInChildren<TextMeshProUGUI>();
            if (txt != null)
            {
                txt.text = msg;
                txt.color = color;
            }

            // Chạy Coroutine để text bay lên
            StartCoroutine(FloatText(go.transform, lifetime));
            Destroy(go, lifetime);
        }
    }

    /// <summary>
    /// Rises one unit over the lifetime. The null check matters because ShowFloatingText destroys
    /// the object at that same lifetime, so it can be gone before the last frame.
    /// </summary>
    private IEnumerator FloatText(Transform txtTransform, float lifetime)
    {
        float elapsed = 0f;
        Vector3 start = txtTransform.position;
        Vector3 end = start + new Vector3(0, 1f, 0);

        while (elapsed < lifetime)
        {
            elapsed += Time.deltaTime;
            if (txtTransform != null)
            {
                txtTransform.position = Vector3.Lerp(start, end, elapsed / lifetime);
            }
            yield return null;
        }
    }

    /// <summary>
    /// The start point is read once at the call. Lerp clamps t above 1, and the final step puts the
    /// transform exactly on endPos. A zero duration skips the loop and moves it at once.
    /// </summary>
    private IEnumerator MoveToPos(Transform targetTransform, Vector3 endPos, float duration)
    {
        float elapsed = 0f;
        Vector3 startPos = targetTransform.position;

        while (elapsed < duration)
        {
            elapsed += Time.deltaTime;
            float t = elapsed / duration;
            if (targetTransform != null)
            {
                targetTransform.position = Vector3.Lerp(startPos, endPos, t);
            }
            yield return null;
        }
        if (targetTransform != null)
        {
            targetTransform.position = endPos;
        }
    }

    /// <summary>
    /// Tints the first child SpriteRenderer red for 0.15 s, then puts back the color it had when
    /// the flash began. The caller does not wait for it.
    /// </summary>
    private IEnumerator FlashRed(Transform target)
    {
        SpriteRenderer sr = target.GetComponentInChildren<SpriteRenderer>();
        if (sr != null)
        {
            HieuUngNhanVat.ChopTrungDon(sr.gameObject);
            Color original = sr.color;
            sr.color = Color.red;
            yield return new WaitForSeconds(0.15f);
            if (sr != null) sr.color = original;
        }
    }
}
