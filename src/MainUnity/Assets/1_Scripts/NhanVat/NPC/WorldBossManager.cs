using FishNet;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections;
using GameSave;
using UnityEngine.SceneManagement;

public class WorldBossManager : NetworkBehaviour
{
    public static WorldBossManager Instance;

    [Header("Boss Config")]
    public WorldBossBaseData bossData; // Kéo ScriptableObject boss vào đây
    public WorldBossEffectManager effectManager;
    public DroppedItem droppedItemPrefab; // Prefab dùng để thả rớt vật phẩm lên mặt đất
    public WorldBossPetAvatar petAvatarPrefab; // Prefab Pet lúc đánh Boss
    public Transform bossSpawnPoint; // Điểm sinh Boss
    private GameObject currentBossVisual;

    [Header("State (SyncVar)")]
    public readonly SyncVar<bool> isBossActive = new SyncVar<bool>(false);
    public readonly SyncVar<int> currentHp = new SyncVar<int>(0);
    
    
    private List<WorldBossPetAvatar> activePets = new List<WorldBossPetAvatar>();
    public Dictionary<string, int> playerDamageMap = new Dictionary<string, int>();

    // Tên → giây (đồng hồ mạng) lúc Pet được đứng dậy. Client đọc qua GiayChoConLai.
    public readonly SyncDictionary<string, float> deathCooldowns = new SyncDictionary<string, float>();

    [Header("Pet trong trận Boss")]
    [Tooltip("Pet gục ngã phải chờ bao nhiêu giây mới thả vào trận lại được.")]
    public float giayHoiSucPet = 60f;
    [Tooltip("Pet hiện ra cách tâm boss bấy nhiêu ô rồi mới đi vào. Phải LỚN HƠN ô Khoang Cach Toi Boss trên prefab WorldBossPetAvatar (đang 3.4), không thì pet sinh ra đã ở trong cự ly rồi, chẳng còn đoạn nào để đi vào.")]
    [Min(1f)] public float banKinhPetVaoTran = 6f;

    [Header("Hoạt ảnh boss")]
    [Tooltip("Diễn xong một đòn thì bao lâu sau boss trở về tư thế đứng.")]
    [Min(0.1f)] public float giayVeIdle = 1f;
    
    public const string BOSS_IDLE   = "Idle";
    public const string BOSS_ATTACK = "Attack";
    public const string BOSS_SKILL  = "Skill";
    public const string BOSS_DEF    = "Def";
    public const string BOSS_HEAL   = "Heal";

    // BC-15: boss được gọi bằng bùa → không thưởng kim cương
    private bool goiBangBua;

    /// <summary>Đồng hồ mạng: cùng một nguồn cho CẢ hai phía. Thời gian server ở lệnh kiểm tra không giống thời gian chờ đã lưu nên mọi phép so "đã hết giờ chưa" phải đi qua đây.</summary>
    public double GioMang()
    {
        // The tick converted to seconds keeps server and clients on one clock. Time.timeAsDouble
        // is only a fallback when no network TimeManager exists, and it does not match the tick
        // time.
        if (TimeManager != null) return TimeManager.TicksToTime(TimeManager.Tick);
        return Time.timeAsDouble;
    }

    /// <summary>Số giây Pet của tên này còn phải chờ trước khi vào trận được. 0 = làm được ngay.</summary>
    public float GiayChoConLai(string tenNguoiChoi)
    {
        if (string.IsNullOrEmpty(tenNguoiChoi)) return 0f;
        if (!deathCooldowns.TryGetValue(tenNguoiChoi, out float hetGio)) return 0f;
        // A negative remainder means the wait has expired, so it is clamped to 0 and the pet may
        // enter.
        return Mathf.Max(0f, (float)(hetGio - GioMang()));
    }
    
    [Server]
    void BossDienHoatAnh(string state)
    {
        ChayHoatAnhBoss(state);
        RpcBossHoatAnh(state);
        // This is a generation counter. Each new move bumps it, so the idle coroutine of an
        // earlier move sees a stale number and quits. For example, an attack starts waiter 3, a
        // guard 0.4 s later makes it 4, and waiter 3 wakes and does nothing.
        soLanDien++;                       // một đòn mới → phiên chờ mới
        StartCoroutine(BossVeIdle(soLanDien));
    }

    // Chờ giayVeIdle giây rồi về tư thế đứng, trừ khi đã có đòn mới.
    int soLanDien;
    IEnumerator BossVeIdle(int the)
    {
        yield return new WaitForSeconds(giayVeIdle);
        if (the != soLanDien) yield break;   // đã có đòn mới → đừng giật về Idle
        ChayHoatAnhBoss(BOSS_IDLE);
        RpcBossHoatAnh(BOSS_IDLE);
    }

    [ObserversRpc]
    void RpcBossHoatAnh(string state)
    {
        // Server đã tự chạy ở BossDienHoatAnh (ngay trước khi gọi tới đây).
        // Chạy lần hai sẽ reset clip từ đầu một lần nữa.
        if (IsServerInitialized) return;
        ChayHoatAnhBoss(state);
    }

    void ChayHoatAnhBoss(string state)
    {
        if (currentBossVisual == null) return;
        // The Animator is fetched on every call because the visual is destroyed and
        // re-instantiated on each spawn.
        Animator animator = currentBossVisual.GetComponentInChildren<Animator>();
        if (animator == null || animator.runtimeAnimatorController == null) return;
        // Layer -1 with normalized time 0 restarts the state from its first frame, even if it is
        // already playing.
        animator.Play(state, -1, 0f);
    }

    // Phần này ghi nhớ số ngày, tháng, năm gần nhất Boss xuất hiện. 
    private int lastSpawnDayCache = -1;
    private int lastSpawnMonthCache = -1;
    private int lastSpawnYearCache = -1;

    private bool m50, m40, m30, m20, m10;
    // Phần dọn rác: vật phẩm rơi nào đã nằm đủ lâu thì thu hồi.
    // Tuple giữ thời điểm thu hồi theo Time.time của server.
    private readonly List<(DroppedItem monRoi, float thuHoiLuc)> doDaRoi = new List<(DroppedItem, float)>();
    private Coroutine combatLoop;

    public override void Awake()
    {
        base.Awake();
        if (Instance == null)
            Instance = this;
        else
            Destroy(gameObject);

        isBossActive.OnChange += OnBossStateChanged;
        currentHp.OnChange += OnBossHpChanged;
    }

    public override void OnStartServer()
    {
        base.OnStartServer();
        
        // Trả lại trạng thái boss nếu server vừa khởi động lại (chống lag/crash)
        if (WorldSaveManager.Instance != null && !string.IsNullOrEmpty(WorldSaveManager.Instance.cachedBossData))
        {
            LoadBossStateFromDB(WorldSaveManager.Instance.cachedBossData);
        }
        
        // global:: selects the game's calendar TimeManager with its day, month and year events.
        // The bare TimeManager in GioMang is the network tick manager of this NetworkBehaviour.
        global::TimeManager.OnDayChanged += CheckBossSchedule;
        global::TimeManager.OnHourChanged += CheckBossNotification; // Sub thông báo
        
        // Nếu boss chưa load được (vừa mới chạy game)
        // Tùy miễn gọi nếu đúng ngày 15 nhưng không tìm thấy trong DB (trường hợp hi hữu)
        if (global::TimeManager.Instance.currentDay.Value == 15 && !isBossActive.Value && !HasSpawnedToday())
        {
            // This spawns on server start only on day 15, when no boss is active and none was
            // spawned today, so a restart after a kill does not bring the boss back.
            SpawnBoss();
        }
    }

    public override void OnStopServer()
    {
        // The state is saved before unsubscribing and tearing down, while IsServerInitialized
        // still lets SaveBossState run.
        SaveBossState();
        base.OnStopServer();
        global::TimeManager.OnDayChanged -= CheckBossSchedule;
        global::TimeManager.OnHourChanged -= CheckBossNotification;
    }

    // Phần này dùng để trigger lưu data thay vì gọi trực tiếp
    private void SaveBossState()
    {
        if (!IsServerInitialized) return;
        if (WorldSaveManager.Instance != null)
        {
            WorldSaveManager.Instance.SaveWorldState();
        }
    }
    
    // Phần này JSON và parse
    public string GetBossStateJson()
    {
        WorldBossSaveData data = new WorldBossSaveData
        {
            currentHp = currentHp.Value,
            lastSpawnDay = lastSpawnDayCache,
            lastSpawnMonth = lastSpawnMonthCache,
            lastSpawnYear = lastSpawnYearCache,
            goiBangBua = goiBangBua
        };
        return JsonUtility.ToJson(data);
    }

    public void LoadBossStateFromDB(string json)
    {
        if (!string.IsNullOrEmpty(json) && json != "{}")
        {
            try
            {
                WorldBossSaveData data = JsonUtility.FromJson<WorldBossSaveData>(json);
                if (data != null)
                {
                    // Phục hồi State Boss
                    lastSpawnDayCache = data.lastSpawnDay;
                    lastSpawnMonthCache = data.lastSpawnMonth;
                    lastSpawnYearCache = data.lastSpawnYear;

                    // Only a positive saved HP brings a boss back alive. Despawn and death both
                    // leave HP at 0 or below, so the saved state does not revive them. The charm
                    // flag is restored only in this branch.
                    if (data.currentHp > 0)
                    {
                        currentHp.Value = data.currentHp;
                        isBossActive.Value = true; 
                        goiBangBua          = data.goiBangBua; // BC-15
                        Debug.Log("[WorldBoss] Da phuc hoi mau Boss tu DB: " + currentHp.Value);                        if (combatLoop != null) StopCoroutine(combatLoop);
                        combatLoop = StartCoroutine(BossCombatLoop());
                        return;
                    }
                }
            }
            catch (Exception) { }
        }
        
        // This runs when the JSON is empty, "{}", unparsable or holds no positive HP. If the boss
        // is still flagged active, it is refilled to full health.
        if (isBossActive.Value) currentHp.Value = bossData.hp;
    }

    private bool HasSpawnedToday()
    {
        if (global::TimeManager.Instance == null) return false;
        
        int day = global::TimeManager.Instance.currentDay.Value;
        int month = global::TimeManager.Instance.currentMonth.Value;
        int year = global::TimeManager.Instance.currentYear.Value;
        
        // All three parts must match. The caches start at -1, so nothing counts as spawned today
        // until a spawn or a load sets them.
        return (lastSpawnDayCache == day && lastSpawnMonthCache == month && lastSpawnYearCache == year);
    }

    private void CheckBossNotification(int hour)
    {
        if (!IsServerInitialized) return;
        // 1 tiếng trước khi ngày 15 đến (tức là 23h ngày 14)
        if (global::TimeManager.Instance.currentDay.Value == 14 && hour == 23 && !isBossActive.Value)
        {
            // This is announced only at hour 23 of day 14 and only when no boss is already up, for
            // example one called early by the charm.
            FishNet.InstanceFinder.ServerManager.Broadcast(new WorldChatBroadcastMsg
            {
                senderName = "Hệ Thống",
                message = "Mây máu đang kéo về Quảng Trường... " + TenBoss + " sẽ giáng thế sau 1 giờ nữa! Hãy chuẩn bị Pet thật mạnh!"
            });
        }
    }
    
    // Tên boss lấy thẳng từ bảng của chính con boss.
    string TenBoss =>
        bossData != null && !string.IsNullOrWhiteSpace(bossData.bossName)
            ? bossData.bossName.Trim()
            : "Boss Thế Giới";

    private void CheckBossSchedule(int day)
    {
        if (!IsServerInitialized) return;
        

        // The boss window is day 15 to day 30. It spawns on the day-15 event and is removed on the
        // day-30 event if still alive.
        if (day == 15 && !isBossActive.Value)
        {
            if (!HasSpawnedToday()) // Bảo vệ nếu Spawn boss lúc ON giờ (sẽ ko Spawn)
            {
                SpawnBoss();
            }
        }
        else if (day == 30 && isBossActive.Value)
        {
            DespawnBoss(); // Chết lúc cuối ngày tùy cấu hình
        }
    }

    private void SpawnBoss()
    {
        if (global::TimeManager.Instance != null)
        {
            // The date is recorded first so HasSpawnedToday blocks a second spawn on the same day
            // 15, including after a restart, since the date is saved in GetBossStateJson.
            lastSpawnDayCache = global::TimeManager.Instance.currentDay.Value;
            lastSpawnMonthCache = global::TimeManager.Instance.currentMonth.Value;
            lastSpawnYearCache = global::TimeManager.Instance.currentYear.Value;
        }

        isBossActive.Value = true;
        // A positive HP is kept as is. Only a dead or cleared boss is refilled to bossData.hp.
        if (currentHp.Value <= 0) currentHp.Value = bossData.hp;
        m50 = m40 = m30 = m20 = m10 = false;
        playerDamageMap.Clear();
        // Clearing cooldowns lets pets knocked out in a previous fight join the new one
        // immediately.
        deathCooldowns.Clear();
        activePets.Clear();
        doDaRoi.Clear();
        
        // Hiển thị tại sân và thêm model 
        if (bossSpawnPoint != null)
        {
            bossSpawnPoint.gameObject.SetActive(true);
            // Nếu có đính kèm prefab s trong ScriptableObject
            if (bossData != null && bossData.prefab != null)
            {
                currentBossVisual = Instantiate(bossData.prefab, bossSpawnPoint);
                currentBossVisual.transform.localPosition = Vector3.zero;
            }
        }
        
        FishNet.InstanceFinder.ServerManager.Broadcast(new WorldChatBroadcastMsg
        {
            senderName = "Hệ Thống",
            message = "Bầu trời nhuốm đỏ! " + TenBoss + " đã giáng thế tại Quảng Trường! Hãy đến NPC Boss để tham chiến!"
        });
        // Khởi động vòng lặp combat
        if (combatLoop != null) StopCoroutine(combatLoop);
        // Any running loop is stopped first, so exactly one combat loop drives the boss.
        combatLoop = StartCoroutine(BossCombatLoop());
    }

    /// <summary>
    /// BC-15: Respawn Boss ngay lập tức dùng bùa Trưởng Nông Trại.
    /// khongRoiKimCuong = true → boss mới sinh ra không thưởng kim cương.
    /// </summary>
    public void ForceRespawn(bool khongRoiKimCuong = false)
    {
        if (!IsServerInitialized) return;
        if (isBossActive.Value) DespawnBoss();

        // This must come after DespawnBoss, which resets goiBangBua to false.
        goiBangBua           = khongRoiKimCuong;
        currentHp.Value      = bossData != null ? bossData.hp : 0;
        SpawnBoss();
        Debug.Log("[WorldBossManager] Boss đã được hồi sinh" +
                  (khongRoiKimCuong ? " bằng bùa Trưởng Nông Trại (không rơi kim cương)." : "."));
    }

    private void DespawnBoss()
    {
        isBossActive.Value = false;
        currentHp.Value    = 0;     // boss đã rời đi: không để lại máu, kẻo lần khởi động sau tưởng boss còn sống
        goiBangBua         = false; // BC-15: reset flag về mặc định cho lần spawn sau
        
        if (combatLoop != null) StopCoroutine(combatLoop);
        
        // Thu hồi Pet đang đánh
        foreach (var pet in activePets)
        {
            if (pet != null)
            {
                if (pet.ownerPetManager != null)
                    pet.ownerPetManager.isFightingWorldBoss.Value = false;
                pet.Despawn();
            }
        }
        activePets.Clear();
        
        // Gỡ phá model Boss
        if (currentBossVisual != null) Destroy(currentBossVisual);
        if (bossSpawnPoint != null) bossSpawnPoint.gameObject.SetActive(false);
    }
    
    private void OnBossStateChanged(bool oldState, bool newState, bool asServer)
    {
        // The server creates and destroys the model itself in SpawnBoss and DespawnBoss, so only
        // the client-side callback acts. The null check stops a host from creating a second model.
        if (!asServer && bossSpawnPoint != null) 
        {
            bossSpawnPoint.gameObject.SetActive(newState);
            if (newState && bossData != null && bossData.prefab != null && currentBossVisual == null) 
            {
                currentBossVisual = Instantiate(bossData.prefab, bossSpawnPoint);
                currentBossVisual.transform.localPosition = Vector3.zero;
            }
            else if (!newState && currentBossVisual != null) 
            {
                Destroy(currentBossVisual);
            }
        }
    }

    private void OnBossHpChanged(int oldHp, int newHp, bool asServer)
    {
    }

    public void AddPetToCombat(string ownerName, PetBaseData pData, PlayerPetData savedPetData, PlayerPetManager petMgr)
    {
        if (!IsServerInitialized) return;
        
        // Kiểm tra đã trong trận chưa
        foreach (var p in activePets)
        {
            // One pet per owner name. A second request from the same owner is ignored.
            if (p.ownerName.Value == ownerName) return;
        }

        // Đặt pet lên vòng quanh bossSpawnPoint
        float angle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
        // The ring lies in the XY plane, at banKinhPetVaoTran units from the boss.
        Vector3 spawnPos = bossSpawnPoint.position + new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0) * banKinhPetVaoTran;
        
        WorldBossPetAvatar petAvatar = Instantiate(petAvatarPrefab, spawnPos, Quaternion.identity);
        
        // Ép Pet vào đúng scene có vùng Boss
        if (petAvatar.gameObject.scene != this.gameObject.scene)
        {
            // Instantiate places objects in the active scene, so the pet is moved next to the boss
            // to be seen and despawned with it.
            UnityEngine.SceneManagement.SceneManager.MoveGameObjectToScene(petAvatar.gameObject, this.gameObject.scene);
        }
        
        // SyncVars are filled before Spawn so the first spawn message already carries owner, stats
        // and HP.
        petAvatar.ownerName.Value = ownerName;
        petAvatar.petBaseId.Value = savedPetData.petId;
        petAvatar.ownerPetManager = petMgr;
        
        var stats = PetConfig.TinhChiSo(pData, savedPetData);
        petAvatar.maxHp.Value = stats.hp;
        petAvatar.currentHp.Value = stats.hp;
        petAvatar.atk.Value = stats.atk;
        petAvatar.def.Value = stats.def;
        petAvatar.targetBoss = bossSpawnPoint;
        
        InstanceFinder.ServerManager.Spawn(petAvatar.gameObject);
        activePets.Add(petAvatar);
    }

    private IEnumerator BossCombatLoop()
    {
        bool bossIsBlocking = false;
        bool hasSavedSinceLastCombat = false;
        while (isBossActive.Value && currentHp.Value > 0)
        {
            yield return new WaitForSeconds(1f); // Đánh mỗi 1s

            // While no pets fight, the state is saved once per empty spell. The flag is cleared as
            // soon as pets return, so the next emptying saves again.
            if (activePets.Count == 0)
            {
                // Boss đang rỗng -> Không có action -> tiết kiệm CPU, nhưng lưu DB nếu vừa rút pet hết
                if (!hasSavedSinceLastCombat)
                {
                    SaveBossState();
                    hasSavedSinceLastCombat = true;
                }
                continue;
            }
            hasSavedSinceLastCombat = false;

            // Pet tấn công Boss
            for (int i = activePets.Count - 1; i >= 0; i--)
            {
                // The list is walked backwards so RemoveAt does not skip the next pet.
                var pet = activePets[i];
                if (pet == null) { activePets.RemoveAt(i); continue; }
                
                // Do sát thương (mặc định 50 nếu chưa gán)
                int patk = pet.atk.Value > 0 ? pet.atk.Value : 50;
                
                // Kịch bản Pet: Hồi máu (10%), Skill (20%), Crit (15%), Thường (55%)
                float rand = UnityEngine.Random.value;
                int dmgDealt = 0;
                bool isCrit = false;

                // The thresholds are cumulative. Below 0.10 is heal (10%), below 0.30 is skill
                // (20%), below 0.45 is crit (15%), and the rest is a normal hit (55%). A heal
                // deals no damage and leaves the damage map untouched.
                if (rand < 0.10f)
                {
                    int healAmt = Mathf.RoundToInt(pet.maxHp.Value * 0.15f);
                    pet.currentHp.Value = Mathf.Min(pet.maxHp.Value, pet.currentHp.Value + healAmt);
                    if (effectManager != null)
                    {
                        effectManager.RpcPlayPetHealEffect(pet.transform.position, pet);
                        effectManager.RpcShowFloatingText(pet.transform.position, $"+{healAmt}", Color.green, 1f, 1.5f);
                    }
                }
                else
                {
                    if (rand < 0.30f)
                    {
                        dmgDealt = Mathf.RoundToInt(patk * 1.5f);
                        pet.RpcPlayAttackAnim();
                        if (effectManager != null) 
                        {
                            effectManager.RpcPlayPetSkillEffect(bossSpawnPoint.position, pet);
                            effectManager.RpcShowFloatingText(pet.transform.position, "SKILL", Color.cyan, 1f, 1.5f);
                        }
                    }
                    else if (rand < 0.45f)
                    {
                        dmgDealt = Mathf.RoundToInt(patk * 2.0f);
                        isCrit = true;
                        pet.RpcPlayAttackAnim();
                        if (effectManager != null) 
                        {
                            effectManager.RpcPlayPetAttackEffect(bossSpawnPoint.position, PetDungBenPhaiBoss(pet), pet);
                        }
                    }
                    else
                    {
                        dmgDealt = Mathf.RoundToInt(patk * UnityEngine.Random.Range(0.9f, 1.1f));
                        pet.RpcPlayAttackAnim();
                        if (effectManager != null) 
                        {
                            effectManager.RpcPlayPetAttackEffect(bossSpawnPoint.position, PetDungBenPhaiBoss(pet), pet);
                        }
                    }

                    // Trừ giáp Boss
                    // 4. Khiên Boss (Block) Check
                    dmgDealt = Mathf.Max(1, dmgDealt - bossData.def);
                    
                    // Armour is taken first with a floor of 1, then the block halves the result.
                    // With patk 100, a crit gives 200, minus def 30 is 170, and blocked it is 85.
                    if (bossIsBlocking)
                    {
                        dmgDealt = Mathf.RoundToInt(dmgDealt * 0.5f); // Chặn giảm 50%
                        if (effectManager != null)
                            effectManager.RpcShowFloatingText(bossSpawnPoint.position, "BLOCK", Color.gray, 1f, 1.5f);
                    }
                    
                    // Lưu dmg map
                    if (!playerDamageMap.ContainsKey(pet.ownerName.Value)) playerDamageMap[pet.ownerName.Value] = 0;
                    // Damage is keyed by owner name, so it keeps adding up for a player across
                    // re-entered pets.
                    playerDamageMap[pet.ownerName.Value] += dmgDealt;
                    
                    currentHp.Value -= dmgDealt;
                    
                    // Gọi RPC hiển thị dmg số pop ở đầu Boss
                    if (effectManager != null)
                    {
                        if (isCrit && !bossIsBlocking)
                            effectManager.RpcShowFloatingText(bossSpawnPoint.position, $"-{dmgDealt} CRIT", Color.magenta, 1.2f, 1.5f);
                        else
                            effectManager.RpcShowFloatingText(bossSpawnPoint.position, $"-{dmgDealt}", Color.red, 1f, 1.5f);
                    }

                    // The killing pet gets the last hit. The loop ends at once, so later pets do
                    // not hit a dead boss and no milestones are checked this pass.
                    if (currentHp.Value <= 0)
                    {
                        BossDie(pet.ownerName.Value);
                        yield break; // Ngắt combat loop
                    }
                }
            }

            // Milestones run once per pass after all pet hits. A large drop can cross several
            // thresholds at once.
            CheckMilestones();

            // Boss tấn công hoặc Skill (random 1-3 target)
            // Boss Action Roll (Def: 15%, Heal: 10%, Attack/Skill: 75%)
            float bRand = UnityEngine.Random.value;
            // The boss roll is below 0.10 for heal (10%), below 0.25 for guard (15%), and the rest
            // for attack (75%). A guard set here applies to the pets' hits in the next pass and
            // stays until a heal or an attack clears it.
            if (bRand < 0.10f)
            {
                // HỒI MÁU
                int healAmt = bossData.hoiMauMoiLan > 0 ? bossData.hoiMauMoiLan : Mathf.RoundToInt(bossData.hp * 0.002f); // Default 0.2%
                currentHp.Value = Mathf.Min(bossData.hp, currentHp.Value + healAmt);
                bossIsBlocking = false;
                BossDienHoatAnh(BOSS_HEAL);
                if (effectManager != null)
                    effectManager.RpcShowFloatingText(bossSpawnPoint.position, $"+{healAmt}", Color.green, 1f, 1.5f);
            }
            else if (bRand < 0.25f)
            {
                // ĐỠ ĐÒN (Shield)
                bossIsBlocking = true;
                BossDienHoatAnh(BOSS_DEF);
                if (effectManager != null)
                    effectManager.RpcShowFloatingText(bossSpawnPoint.position, "GUARD", Color.blue, 1f, 1.5f);
            }
            else
            {
                // TẤN CÔNG
                bossIsBlocking = false;
                
                // The integer Random.Range excludes its upper bound, hence +1. Take then caps the
                // number of targets at the pets present.
                int targets = UnityEngine.Random.Range(bossData.minTargets, bossData.maxTargets + 1);
                bool isSkill = targets > 1; // Đánh nhiều target là Skill
                
                BossDienHoatAnh(isSkill ? BOSS_SKILL : BOSS_ATTACK);
                // ToList takes a snapshot because pets knocked out below are removed from
                // activePets during the loop.
                foreach (var targetPet in activePets.OrderBy(x => UnityEngine.Random.value).Take(targets).ToList())
                {
                    if (effectManager != null)
                    {
                        if (isSkill) effectManager.RpcPlaySkillEffect(targetPet.transform.position);
                        else effectManager.RpcPlayAttackEffect(targetPet.transform.position);
                    }

                    int dmg = Mathf.RoundToInt(bossData.atk * UnityEngine.Random.Range(0.9f, 1.1f));
                    bool isCrit = false;
                    // Pet defence scales the hit with a floor of 1 before the 1.5x skill or crit
                    // multiplier. A skill is always shown as a crit.
                    dmg = Mathf.Max(1, Mathf.RoundToInt(dmg * PetConfig.HeSoChiuDon(targetPet.def.Value)));

                    if (isSkill)
                    {
                        dmg = Mathf.RoundToInt(dmg * 1.5f); // Skill dmg mạnh hơn
                        isCrit = true;
                    }
                    else if (UnityEngine.Random.value < 0.1f)
                    {
                        dmg = Mathf.RoundToInt(dmg * 1.5f); // Crit
                        isCrit = true;
                    }
                    
                    targetPet.currentHp.Value -= dmg;
                    targetPet.RpcPlayHitAnim();
                    
                    if (effectManager != null)
                    {
                        if (isCrit)
                            effectManager.RpcShowFloatingText(targetPet.transform.position, $"-{dmg} CRIT!", Color.yellow, 1.2f, 1.5f);
                        else
                            effectManager.RpcShowFloatingText(targetPet.transform.position, $"-{dmg}", Color.red, 1f, 1.5f);
                    }
                    
                    if (targetPet.currentHp.Value <= 0)
                    {
                        // The cooldown is stored as an absolute network-clock time, not as a
                        // duration. If GioMang() is 1200 and giayHoiSucPet is 60, the stored value
                        // is 1260, and GiayChoConLai returns 30 when the clock reads 1230.
                        deathCooldowns[targetPet.ownerName.Value] = (float)(GioMang() + giayHoiSucPet);
                        NetworkConnection connOwner = GetConnectionByName(targetPet.ownerName.Value);
                        if (connOwner != null)
                        {
                            PlayerStats ps = connOwner.FirstObject.GetComponent<PlayerStats>();
                            if (ps != null) ps.TargetNotifyClient(connOwner, $"Pet của bạn đã gục ngã! Cần chờ {Mathf.CeilToInt(giayHoiSucPet)} giây để hồi sức.");
                        }
                        if (targetPet.ownerPetManager != null) targetPet.ownerPetManager.isFightingWorldBoss.Value = false;
                        activePets.Remove(targetPet);
                        targetPet.Despawn();
                    }
                }
            }
        }
    }

    /// <summary>
    /// Pet đang đứng BÊN PHẢI boss hay bên trái.
    /// </summary>
    bool PetDungBenPhaiBoss(WorldBossPetAvatar pet)
    {
        if (pet == null || bossSpawnPoint == null) return false;
        // A strict comparison means a pet exactly in line with the boss counts as standing on the
        // left.
        return pet.transform.position.x > bossSpawnPoint.position.x;
    }

    /// <summary>
    /// This is also the only caller of DonDoHetHan, so expired drops are collected only on passes
    /// where pets are fighting.
    /// </summary>
    private void CheckMilestones()
    {
        float ratio = (float)currentHp.Value / bossData.hp;
        // Each threshold fires once per spawn, and SpawnBoss resets the flags. With hp 10000,
        // reaching 3500 gives a ratio of 0.35 and drops both milestone 0 and milestone 1 in this
        // call.
        if (ratio <= 0.50f && !m50) { DropItems(0); m50 = true; }
        if (ratio <= 0.40f && !m40) { DropItems(1); m40 = true; }
        if (ratio <= 0.30f && !m30) { DropItems(2); m30 = true; }
        if (ratio <= 0.20f && !m20) { DropItems(3); m20 = true; }
        if (ratio <= 0.10f && !m10) { DropItems(4); m10 = true; }

        // Thu hồi đồ rơi quá hạn.
        DonDoHetHan();
    }

    /// <summary>
    /// Thu hồi vật phẩm boss rơi mà chẳng ai nhặt sau giayGiuDoRoi giây.
    /// </summary>
    [Server]
    void DonDoHetHan()
    {
        int daDon = 0;
        for (int i = doDaRoi.Count - 1; i >= 0; i--)
        {
            var (monRoi, thu) = doDaRoi[i];

            // Có người nhặt rồi thì bỏ khỏi sổ chứ chẳng dọn chi cho mệt
            if (monRoi == null || !monRoi.IsSpawned) { doDaRoi.RemoveAt(i); continue; }
            // Expiry uses the server's Time.time, not the network clock.
            if (Time.time < thu) continue;

            monRoi.Despawn();
            doDaRoi.RemoveAt(i);
            daDon++;
        }

        if (daDon > 0) Debug.Log($"[WorldBoss] Đã thu {daDon} vật phẩm rơi quá hạn.");
    }

    /// <summary>
    /// Bước một trong việc bốc một vật phẩm rơi: chọn NHÓM theo tỉ lệ trước.
    /// </summary>
    ItemData BocTheoNhom()
    {
        var nhom = bossData.nhomDoRoi;
        if (nhom == null || nhom.Count == 0) return null;

        // Cộng tổng từ chính trọng số nhập tay.
        float tong = 0f;
        for (int i = 0; i < nhom.Count; i++)
            if (nhom[i] != null && nhom[i].vatPham != null && nhom[i].vatPham.Count > 0)
                tong += Mathf.Max(0f, nhom[i].tiLe);
        if (tong <= 0f) return null;

        // This is a weighted pick over the same groups as the sum, with negative weights counted
        // as 0. With weights 70, 20 and 10, a draw of 85 leaves 15 after the first group and -5
        // after the second, so the second group is chosen.
        float want = UnityEngine.Random.Range(0f, tong);
        for (int i = 0; i < nhom.Count; i++)
        {
            if (nhom[i] == null || nhom[i].vatPham == null || nhom[i].vatPham.Count == 0) continue;
            want -= Mathf.Max(0f, nhom[i].tiLe);
            if (want <= 0f) return BocTheoGia(nhom[i].vatPham);
        }
        return null;
    }

    /// <summary>
    /// Bước hai: lăn giá. Giá càng cao thì trọng số càng thấp (w = giá ^ -Alpha).
    /// </summary>
    ItemData BocTheoGia(List<ItemData> kho)
    {
        if (kho == null || kho.Count == 0) return null;

        // Số mũ giới hạn trong [0, 1].
        float alpha = Mathf.Clamp01(bossData != null ? bossData.soMuGia : 0.5f);
        float tong = 0f;
        for (int i = 0; i < kho.Count; i++)
        {
            if (kho[i] == null) continue;
            // Price is floored at 1. With alpha 0.5, a price of 100 weighs 0.1 and a price of
            // 10000 weighs 0.01, so the cheap item is ten times likelier. With alpha 0, every item
            // weighs 1.
            tong += Mathf.Pow(Mathf.Max(1, kho[i].sellPrice), -alpha);
        }
        // The sum is 0 only when every entry is null. The uniform pick may then return null, which
        // DropItems skips.
        if (tong <= 0f) return kho[UnityEngine.Random.Range(0, kho.Count)];

        float r = UnityEngine.Random.Range(0f, tong);
        for (int i = 0; i < kho.Count; i++)
        {
            if (kho[i] == null) continue;
            r -= Mathf.Pow(Mathf.Max(1, kho[i].sellPrice), -alpha);
            if (r <= 0f) return kho[i];
        }
        // This is reached only when float rounding leaves r slightly above 0 after the last
        // weight.
        return kho[kho.Count - 1];
    }

    void DropItems(int chiSoMoc)
    {
        if (bossData.nhomDoRoi == null || bossData.nhomDoRoi.Count == 0) return;
        if (droppedItemPrefab == null) return;

        // Số món cho ĐÚNG mốc đó.
        int[] soMonMoc = bossData.soMonMoiMoc;
        // Each milestone drops at least one item. If its entry is missing, it drops 10.
        int soMon = soMonMoc != null && chiSoMoc >= 0 && chiSoMoc < soMonMoc.Length
            ? Mathf.Max(1, soMonMoc[chiSoMoc])
            : 10;                                   // thiếu cấu hình → mặc định 10 món

        // Chỉ mốc cuối mới có cơ hội rơi hộp quà.
        bool tinhThemHopQua = chiSoMoc == (soMonMoc != null ? soMonMoc.Length - 1 : 4)
            && bossData.hopQuaMoc10 != null && bossData.hopQuaMoc10.Count > 0;

        int soHop = 0;
        for (int i = 0; i < soMon; i++)
        {
            // Mỗi món: có thể là hộp quà (mốc cuối), không thì bốc theo nhóm.
            ItemData item;
            // tiLeHopQuaMoc10 is a percentage from 0 to 100 rolled separately for each slot. At
            // 20, about one slot in five becomes a gift box.
            if (tinhThemHopQua && UnityEngine.Random.Range(0f, 100f) < bossData.tiLeHopQuaMoc10)
            {
                item = bossData.hopQuaMoc10[UnityEngine.Random.Range(0, bossData.hopQuaMoc10.Count)];
                soHop++;
            }
            else
            {
                item = BocTheoNhom();
            }
            if (item == null) continue;

            // Drops scatter within 3 units of the boss in the XY plane.
            Vector2 offset = UnityEngine.Random.insideUnitCircle * 3f;
            Vector3 spawnPos = bossSpawnPoint.position + (Vector3)offset;

            // Đưa vật phẩm rơi vào cùng scene với boss.
            DroppedItem droppedObj = Instantiate(droppedItemPrefab, spawnPos, Quaternion.identity);
            if (droppedObj.gameObject.scene != gameObject.scene)
                UnityEngine.SceneManagement.SceneManager.MoveGameObjectToScene(droppedObj.gameObject, gameObject.scene);
                
            droppedObj.itemData.Value = item;
            droppedObj.amount.Value = 1;
            InstanceFinder.ServerManager.Spawn(droppedObj.gameObject);
            
            // Ghi vào sổ: quá hạn sẽ Despawn ở DonDoHetHan.
            doDaRoi.Add((droppedObj, Time.time + Mathf.Max(0f, bossData.giayGiuDoRoi)));
        }
        string chuY = soHop > 0 ? $" Có cả {soHop} HỘP QUÀ!" : "";
        InstanceFinder.ServerManager.Broadcast(new WorldChatBroadcastMsg
        {
            senderName = "Hệ Thống",
            message = $"{TenBoss} vừa rơi ra {soMon} vật phẩm quý giá! Mau đến nhặt!{chuY}"
        });
    }

    // Phát tiếng boss bị hạ cho mọi người đang xem.
    [ObserversRpc]
    void RpcBossDefeatSound() =>
        GameAudioManager.PlayAt("boss_defeat", bossSpawnPoint != null ? bossSpawnPoint.position : transform.position, gameObject, 25f);

    private void BossDie(string lastHitPlayer)
    {
        RpcBossDefeatSound();
        isBossActive.Value = false;
        // HP is already at 0 or below here, so this save will not revive the boss on the next
        // start.
        SaveBossState();

        // BC-15: bùa Trưởng Nông Trại → bỏ qua thưởng kim cương (kết liễu lẫn MVP); xu và vật phẩm vẫn giữ.
        int reward = goiBangBua ? 0 : bossData.lastHitDiamonds;
        int mvpReward = goiBangBua ? 0 : bossData.mvpDiamonds;

        GiveRewards(lastHitPlayer, reward, bossData.lastHitCoins, bossData.lastHitItems, $"Bạn đã tung đòn kết liễu {TenBoss}!");

        string mvp = "";
        int maxDmg = 0;
        foreach (var kvp in playerDamageMap)
        {
            // A strict comparison keeps the first top scorer met on ties, and no one with 0 damage
            // becomes MVP. The last hitter can also be MVP and be rewarded twice.
            if (kvp.Value > maxDmg) { maxDmg = kvp.Value; mvp = kvp.Key; }
        }

        if (!string.IsNullOrEmpty(mvp))
        {
            GiveRewards(mvp, mvpReward, bossData.mvpCoins, QuaMvp(), $"Bạn đạt MVP ({maxDmg} sát thương)!");
        }

        FishNet.InstanceFinder.ServerManager.Broadcast(new WorldChatBroadcastMsg
        {
            senderName = "Hệ Thống",
            message = $"{TenBoss} đã bị đánh bại! Đòn kết liễu: {lastHitPlayer}. MVP: {mvp}."
        });
        
        // DespawnBoss comes after the rewards because it zeroes HP and clears goiBangBua.
        DespawnBoss();
    }
    /// <summary>
    /// Món riêng cho MVP. Bật mvpBocMotMonNgauNhien thì chỉ bốc một món ngẫu nhiên
    /// trong mvpItems; không thì trao cả danh sách.
    /// </summary>
    List<ItemData> QuaMvp()
    {
        List<ItemData> ds = bossData.mvpItems;
        // Without the random pick, the configured list is returned as is, including null or empty.
        // GiveRewards accepts both.
        if (ds == null || ds.Count == 0) return ds;
        if (!bossData.mvpBocMotMonNgauNhien) return ds;

        List<ItemData> hopLe = new List<ItemData>();
        foreach (var item in ds)
            if (item != null) hopLe.Add(item);
        if (hopLe.Count == 0) return hopLe;

        return new List<ItemData> { hopLe[UnityEngine.Random.Range(0, hopLe.Count)] };
    }

    void GiveRewards(string playerName, int diamonds, int coins, List<ItemData> items, string reason)
    {
        // Tìm kết nối của người chơi theo tên.
        NetworkConnection conn = GetConnectionByName(playerName);
        
        // A player who is offline gets the reward by mail instead of losing it.
        if (conn == null)
        {
            // Người thắng đã thoát game → gửi qua hòm thư (mailbox) thay vì bỏ mất vàng ngọc.
            GuiQuaQuaThu(playerName, diamonds, coins, items, reason);
            return;
        }

        PlayerStats stats = conn.FirstObject.GetComponent<PlayerStats>();
        // A connection with no PlayerStats receives nothing, neither directly nor by mail.
        if (stats == null) return;

        if (diamonds > 0) stats.AddDiamonds(diamonds);
        stats.AddCoins(coins);
        stats.TargetNotifyClient(conn, reason + (diamonds > 0 ? $" +{diamonds} Kim Cương," : "") + $" +{coins} Xu");

        if (items != null)
        {
            foreach (var item in items)
            {
                if (item == null) continue;
                int added = stats.ServerAddItem(item, 1);
                // The client is told only the amount actually added. Items that were not added are
                // not mailed.
                if (added > 0) stats.TargetAddItemToBackpack(conn, item, added);
            }
        }
    }

    /// <summary>
    /// Người thưởng đã thoát game: ghi phần thưởng vào hòm thư — cứ mỗi vật phẩm một
    /// lá, xu/kim cương chỉ đặt vào lá đầu tiên để không trùng lặp khi nhận.
    /// </summary>
    [Server]
    void GuiQuaQuaThu(string playerName, int diamonds, int coins, List<ItemData> items, string reason)
    {
        if (DatabaseManager.Instance == null || string.IsNullOrEmpty(playerName)) return;

        string tieuDe = $"Phần thưởng {TenBoss}";
        bool daGuiNgocXu = false;

        if (items != null)
        {
            foreach (var item in items)
            {
                if (item == null) continue;
                // Coins and diamonds ride on the first mail only. With three items and 500 coins,
                // the mails carry 500, 0 and 0 coins.
                DatabaseManager.Instance.GuiThuVatPhamOffline(
                    playerName, tieuDe, reason,
                    item.itemName, 1,
                    daGuiNgocXu ? 0 : coins,
                    daGuiNgocXu ? 0 : diamonds);
                daGuiNgocXu = true;
            }
        }

        // Vẫn phải gửi xu/kim cương ngay cả khi danh sách vật phẩm rỗng
        if (!daGuiNgocXu)
            DatabaseManager.Instance.GuiThuVatPhamOffline(playerName, tieuDe, reason, "", 0, coins, diamonds);

        Debug.Log($"[WorldBoss] {playerName} offline — đã gửi phần thưởng vào hòm thư " +
                  $"({coins} xu, {diamonds} kim cương, {(items != null ? items.Count : 0)} vật phẩm).");
    }

    // Hàm hỗ trợ tìm NetworkConnection từ tên
    public NetworkConnection GetConnectionByName(string name)
    {
        // This is a linear scan by player name that returns the first match. It assumes
        // FirstObject is the player object holding PlayerStats.
        foreach (var conn in FishNet.InstanceFinder.ServerManager.Clients.Values)
        {
            if (conn.FirstObject != null)
            {
                PlayerStats ps = conn.FirstObject.GetComponent<PlayerStats>();
                if (ps != null && ps.playerName.Value == name)
                    return conn;
            }
        }
        return null;
    }
}
