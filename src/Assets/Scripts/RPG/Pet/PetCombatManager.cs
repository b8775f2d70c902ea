using System.Collections.Generic;
using FishNet.Object;
using FishNet.Connection;
using UnityEngine;

public class PetCombatManager : NetworkBehaviour
{
    /// <summary>
    /// Set by the first instance to wake; later instances leave it unchanged.
    /// </summary>
    public static PetCombatManager Instance;

    // Lời thách đấu đang chờ trả lời: tên người bị thách -> tên những người thách đấu
    private readonly Dictionary<string, HashSet<string>> pendingChallenges = new Dictionary<string, HashSet<string>>();

    /// <summary>
    /// Calls the base Awake before claiming the shared Instance.
    /// </summary>
    public override void Awake()
    {
        base.Awake();
        if (Instance == null) Instance = this;
    }

    // ─── CHỨC NĂNG THÁCH ĐẤU ────────────────────────────
    [ServerRpc(RequireOwnership = false)]
    public void CmdSendChallengeRequest(string enemyName, NetworkConnection conn = null)
    {
        // conn is the sender's connection. The sender's identity comes from their first owned
        // object, not from a client-supplied name.
        PlayerStats myStats = conn.FirstObject.GetComponent<PlayerStats>();
        if (myStats == null) return;
        
        string myName = myStats.playerName.Value;

        // Tìm người bị thách đấu trên server
        PlayerStats[] allPlayers = Object.FindObjectsByType<PlayerStats>(FindObjectsSortMode.None);
        PlayerStats enemy = null;
        foreach (var p in allPlayers)
        {
            if (p.playerName.Value == enemyName)
            {
                enemy = p;
                break;
            }
        }

        if (enemy == null)
        {
            myStats.TargetNotifyClient(conn, $"Người chơi {enemyName} không online!");
            return;
        }

        PlayerPetManager myPetMgr = myStats.GetComponent<PlayerPetManager>();
        PlayerPetManager enemyPetMgr = enemy.GetComponent<PlayerPetManager>();

        if (string.IsNullOrEmpty(myPetMgr.petSystemData.activePetId))
        {
            myStats.TargetNotifyClient(conn, "Bạn chưa trang bị Thú Cưng để thách đấu!");
            return;
        }

        if (string.IsNullOrEmpty(enemyPetMgr.petSystemData.activePetId))
        {
            myStats.TargetNotifyClient(conn, $"Đối thủ {enemyName} chưa trang bị Thú Cưng!");
            return;
        }

        // Entries are keyed by the player's display name. Replies and lookups therefore depend on
        // names staying unique and unchanged while a challenge is open.
        string enemyKey = enemy.playerName.Value;
        if (!pendingChallenges.TryGetValue(enemyKey, out HashSet<string> challengers))
        {
            challengers = new HashSet<string>();
            pendingChallenges[enemyKey] = challengers;
        }
        // The set holds each challenger once, so repeated requests to the same player collapse
        // into a single pending entry.
        challengers.Add(myName);

        // Gọi mở hội thoại sang UI bên client thông qua TargetRpc
        TargetShowChallengeRequest(enemy.Owner, myName);
    }

    [TargetRpc]
    public void TargetShowChallengeRequest(NetworkConnection conn, string challengerName)
    {
        GameAudioManager.Play("notify");
        Debug.Log($"[PetCombat] {challengerName} muốn thách đấu với bạn!");
        if (ChallengeRequestUI.Instance != null)
        {
            ChallengeRequestUI.Instance.ShowRequest(challengerName);
        }
        else
        {
            Debug.LogWarning("Chưa gắn script ChallengeRequestUI vào trong Scene!");
        }
    }

    /// <summary>
    /// Runs on the server for the challenged player. conn identifies who is replying.
    /// </summary>
    [ServerRpc(RequireOwnership = false)]
    public void CmdReplyChallenge(string challengerName, bool isAccepted, NetworkConnection conn = null)
    {
        PlayerStats enemyStats = conn.FirstObject.GetComponent<PlayerStats>();
        if (enemyStats == null) return;
        
        string enemyName = enemyStats.playerName.Value;

        // A reply counts only if it removes a challenge this server recorded, so a reply to a
        // challenge that was never sent does nothing. The entry is used up before the challenger
        // lookup, so it is gone even if the challenger has since left.
        if (challengerName == null
            || !pendingChallenges.TryGetValue(enemyName, out HashSet<string> pending)
            || !pending.Remove(challengerName))
        {
            return;
        }
        // Drops empty sets so the map only holds players with open challenges.
        if (pending.Count == 0) pendingChallenges.Remove(enemyName);

        PlayerStats[] allPlayers = Object.FindObjectsByType<PlayerStats>(FindObjectsSortMode.None);
        PlayerStats challenger = null;
        foreach (var p in allPlayers)
        {
            if (p.playerName.Value == challengerName)
            {
                challenger = p;
                break;
            }
        }

        if (challenger == null) return;

        if (!isAccepted)
        {
            challenger.TargetNotifyClient(challenger.Owner, $"{enemyName} đã từ chối lời thách đấu.");
            return;
        }

        // ĐỒNG Ý -> Tiến hành giả lập trận đấu trên Server!
        PlayerPetManager myPetMgr = challenger.GetComponent<PlayerPetManager>();
        PlayerPetManager enemyPetMgr = enemyStats.GetComponent<PlayerPetManager>();

        // The lookup uses each player's activePetId at reply time, not at challenge time.
        GameSave.PlayerPetData p1 = myPetMgr.petSystemData.pets.Find(p => p.id == myPetMgr.petSystemData.activePetId);
        GameSave.PlayerPetData p2 = enemyPetMgr.petSystemData.pets.Find(p => p.id == enemyPetMgr.petSystemData.activePetId);

        if (p1 == null || p2 == null) return;

        string petId1 = p1.petId;
        string petId2 = p2.petId;

        PetBaseData base1 = Resources.Load<PetBaseData>("Pets/" + petId1);
        PetBaseData base2 = Resources.Load<PetBaseData>("Pets/" + petId2);

        if (base1 == null || base2 == null) return;

        // Lõi toán học tính sát thương / giao chiến
        CombatResult result = SimulateCombat(p1, base1, p2, base2);

        // Ghi nhận thành tựu thắng trận Thú Cưng
        if (result.winnerPetId == p1.id)
        {
            // A win is recorded only when ThanhTuu allows this pairing to count. A draw records no
            // win for either side.
            if (ThanhTuu.DuocTinhThangThachDau(challenger, enemyStats))
            {
                ThanhTuu.Cong(challenger, LoaiThanhTuu.ThangTranPet, 1L);
            }
        }
        else if (result.winnerPetId == p2.id && ThanhTuu.DuocTinhThangThachDau(enemyStats, challenger))
        {
            ThanhTuu.Cong(enemyStats, LoaiThanhTuu.ThangTranPet, 1L);
        }

        // SimulateCombat has already raised totalMatches and totalWins on both pets' data, so both
        // players are saved.
        challenger.SaveToDatabase();
        enemyStats.SaveToDatabase();

        // Gửi logs chiến đấu xuống cho cả 2 làm "Video map" vẽ UI Animations
        // P1 (challenger) là owner trận đấu, P2 (enemy) cũng phải xem được output
        TargetReceiveCombatResult(challenger.Owner, result, challenger.NetworkObject, enemyStats.NetworkObject, p1, p2);
        // conn is the replying player, the second participant. Both get the same result to play
        // back.
        TargetReceiveCombatResult(conn, result, challenger.NetworkObject, enemyStats.NetworkObject, p1, p2);
    }

    // ─── LÕI GIAO CHIẾN (SERVER AUTHORITATIVE) ─────────────────────

    /// <summary>
    /// TỶ LỆ PHẦN THƯỞNG: Tính bonus dựa trên tỷ lệ thắng trận đấu (0% - 10%)
    /// </summary>
    private float CalculateWinRateBonus(GameSave.PlayerPetData pet)
    {
        if (pet.totalMatches == 0) return 0f;
        float winRate = (float)pet.totalWins / pet.totalMatches;
        // Giảm dần bonus khi match ít để tránh imba/ingame highwin rate
        float matchFactor = Mathf.Min(1f, pet.totalMatches / 20f); 
        // Scales the win rate by how many matches have been played, up to 20. For example, 7 wins
        // in 10 matches gives 0.7 × 0.1 × 0.5 = 0.035, while 15 wins in 20 matches gives 0.075.
        // The bonus never goes above 0.1.
        return winRate * 0.1f * matchFactor; // Max 10% buff
    }

    /// <summary>
    /// Both pets act at the same time each turn. All damage is resolved from that turn's chosen
    /// actions, then healing is applied.
    /// </summary>
    [Server]
    public CombatResult SimulateCombat(GameSave.PlayerPetData pet1, PetBaseData base1, GameSave.PlayerPetData pet2, PetBaseData base2)
    {
        CombatResult result = new CombatResult();

        // 1. Tính chỉ số cuối cùng của 2 linh thú
        float winRateBonus1 = CalculateWinRateBonus(pet1);
        float winRateBonus2 = CalculateWinRateBonus(pet2);

        PetConfig.ChiSo stats1 = PetConfig.TinhChiSo(base1, pet1, winRateBonus1);
        PetConfig.ChiSo stats2 = PetConfig.TinhChiSo(base2, pet2, winRateBonus2);

        int p1Hp = stats1.hp;
        int p1Atk = stats1.atk;
        int p1Def = stats1.def;

        int p2Hp = stats2.hp;
        int p2Atk = stats2.atk;
        int p2Def = stats2.def;

        int p1MaxHp = p1Hp;
        int p2MaxHp = p2Hp;

        // Biến đếm sạc skill theo lượt
        int p1SkillCooldown = 0;
        int p2SkillCooldown = 0;

        // 2. Chạy vòng lặp Turn-based (Max 100 turns đề phòng kẹt vòng)
        int turnCount = 0;
        int maxTurns = 100;

        // The 100-turn cap ends the fight even if neither pet reaches 0 HP.
        while (p1Hp > 0 && p2Hp > 0 && turnCount < maxTurns)
        {
            turnCount++;
            CombatTurn currentTurn = new CombatTurn { turnNumber = turnCount };

            // Random quyết định hành động hoặc dùng Skill
            PetAction act1 = GetRandomAction(base1, p1SkillCooldown >= base1.requiredSkillCharge);
            // The skill fires on the first turn that the charge reaches requiredSkillCharge. With
            // a required charge of 0 or less, every turn is a skill.
            PetAction act2 = GetRandomAction(base2, p2SkillCooldown >= base2.requiredSkillCharge);

            currentTurn.pet1Action = act1;
            currentTurn.pet2Action = act2;

            int p1Damage = 0;
            int p2Damage = 0;

            // Xử lý hành động của Pet 1
            if (act1 == PetAction.Skill)
            {
                p1Damage = (int)(p1Atk * base1.skillDamageMultiplier);
                p1SkillCooldown = 0; // Reset bộ sạc
            }
            else if (act1 == PetAction.Attack)
            {
                p1Damage = p1Atk;
            }
            else if (act1 == PetAction.Heal)
            {
                // Heal restores 10% of max HP, truncated. For example, 95 max HP heals 9.
                currentTurn.pet1HealAmount = (int)(p1MaxHp * 0.1f);
            }
            else if (act1 == PetAction.Skip)
            {
                // Charge only grows on Skip turns. Attack, Defend and Heal leave it unchanged.
                p1SkillCooldown++; // Sạc tích lũy
            }

            // Xử lý hành động của Pet 2
            if (act2 == PetAction.Skill)
            {
                p2Damage = (int)(p2Atk * base2.skillDamageMultiplier);
                p2SkillCooldown = 0; // Reset bộ sạc
            }
            else if (act2 == PetAction.Attack)
            {
                p2Damage = p2Atk;
            }
            else if (act2 == PetAction.Heal)
            {
                currentTurn.pet2HealAmount = (int)(p2MaxHp * 0.1f);
            }
            else if (act2 == PetAction.Skip)
            {
                p2SkillCooldown++; // Sạc tích lũy
            }

            // Xử lý phòng thủ (Defend) chặn Damage Incoming
            if (act2 == PetAction.Defend && p1Damage > 0)
            {
                // def only applies when the defender chose Defend. Any hit that deals damage still
                // does at least 1.
                p1Damage = Mathf.Max(1, p1Damage - p2Def); // Chặn trừ trúng đầu def
            }
            if (act1 == PetAction.Defend && p2Damage > 0)
            {
                p2Damage = Mathf.Max(1, p2Damage - p1Def); // Chặn trừ trúng đầu def
            }

            // Trừ HP cuối lượt và Healing
            p2Hp -= p1Damage;
            // Healing is added after damage, so a pet knocked to 0 or below can come back above 0
            // in the same turn.
            p2Hp += currentTurn.pet2HealAmount;
            if (p2Hp > p2MaxHp) p2Hp = p2MaxHp;

            p1Hp -= p2Damage;
            p1Hp += currentTurn.pet1HealAmount;
            if (p1Hp > p1MaxHp) p1Hp = p1MaxHp;

            currentTurn.pet1DamageDealt = p1Damage;
            currentTurn.pet2DamageDealt = p2Damage;
            currentTurn.pet1HpLeft = p1Hp;
            currentTurn.pet2HpLeft = p2Hp;

            result.turns.Add(currentTurn);
        }

        // Tính quyết định thắng thua
        if (p1Hp > p2Hp)
        {
            result.winnerPetId = pet1.id;
            pet1.totalWins++;
        }
        else if (p2Hp > p1Hp)
        {
            result.winnerPetId = pet2.id;
            pet2.totalWins++;
        }
        else
        {
            // If both pets end with equal HP, whether both knocked out or tied at the cap, the
            // result is a draw.
            result.winnerPetId = "DRAW";
        }

        // Matches are counted for both pets, including draws.
        pet1.totalMatches++;
        pet2.totalMatches++;

        return result;
    }

    private PetAction GetRandomAction(PetBaseData baseData, bool skillReady)
    {
        // Nếu Skill đã sạc đủ thì luôn dùng Skill, ngược lại chia theo tỉ lệ thường
        if (skillReady)
        {
            return PetAction.Skill;
        }

        // r falls in 0..99 and is checked against running totals. For example, chances of 40, 20,
        // 20 and 10 give Attack for r<40, Defend for r<60, Skip for r<80, Heal for r<90, and Skip
        // otherwise. Bands beyond a running total of 100 are never reached.
        int r = Random.Range(0, 100);
        int currentSum = 0;

        currentSum += baseData.attackChance;
        if (r < currentSum) return PetAction.Attack;

        currentSum += baseData.defendChance;
        if (r < currentSum) return PetAction.Defend;

        currentSum += baseData.skillChance;
        if (r < currentSum) return PetAction.Skip; // Skip ở đây thực chất là Sạc (thay cho Skill chance trong sự nghiệp AI Turn-based)

        currentSum += baseData.healChance;
        if (r < currentSum) return PetAction.Heal;

        return PetAction.Skip;
    }

    [TargetRpc]
    public void TargetReceiveCombatResult(NetworkConnection conn, CombatResult result, NetworkObject p1Obj, NetworkObject p2Obj, GameSave.PlayerPetData p1, GameSave.PlayerPetData p2)
    {
        if (PetCombatVisualizer.Instance != null)
        {
            string petId1 = p1.petId;
            string petId2 = p2.petId;

            // The client loads the same base data by petId for playback.
            PetBaseData base1 = Resources.Load<PetBaseData>("Pets/" + petId1);
            PetBaseData base2 = Resources.Load<PetBaseData>("Pets/" + petId2);

            PetCombatVisualizer.Instance.PlayCombat(result, p1Obj, p2Obj, p1, base1, p2, base2);
        }
    }

    // ─── ENUM & DATA MODELS ────────────────────────────

    public enum PetAction
    {
        Attack,
        Defend,
        Skill,
        Heal,
        Skip
    }

    [System.Serializable]
    public class CombatTurn
    {
        public int turnNumber;
        public PetAction pet1Action;
        public PetAction pet2Action;
        public int pet1DamageDealt;
        public int pet2DamageDealt;
        public int pet1HealAmount;
        public int pet2HealAmount;
        public int pet1HpLeft;
        public int pet2HpLeft;
        public string logMessage;
    }

    [System.Serializable]
    public class CombatResult
    {
        public string winnerPetId;
        public List<CombatTurn> turns = new List<CombatTurn>();
    }
}
