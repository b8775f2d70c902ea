/*
 * Runs one networked farm animal: the server owns its daily growth, production, feeding and
 * interaction rules, while each client walks and animates its own copy. TimeManager day events
 * advance livingDays and roll the next product, a server timer lets the animal eat from the
 * nearest stocked Trough, and clicks go through InteractAnimalServerRpc to harvest or pet.
 * SyncVars carry the shared state, and their change callbacks refresh scale and the product icon
 * on every peer. Animals with famId above zero save through FamFarmManager and have no personal
 * owner; others save through WorldSaveManager and may have an owner whose produce costs crime
 * points to take.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using FishNet.Connection;

/// <summary>
/// Static AllAnimals holds every enabled instance; the per-scene pen cache and the steal-warning
/// fields are shared by all animals.
/// </summary>
public class AnimalAI : FishNet.Object.NetworkBehaviour
{
	/// <summary>
	/// Item given on a normal harvest, and the icon fallback when poorHarvestItem has none.
	/// </summary>
	public ItemData goodHarvestItem;
	
	/// <summary>
	/// Given instead of goodHarvestItem when isNextProductPoor was rolled true.
	/// </summary>
	public ItemData poorHarvestItem;
	
	/// <summary>
	/// Given once when harvestsRemaining reaches zero: to the farm warehouse, as a spawned
	/// DroppedItem, or to a clone's owner, depending on the harvest path.
	/// </summary>
	public ItemData finalDropItem;
	
	/// <summary>
	/// Percent chance, rolled on each production day, of a poor product when the animal was both
	/// fed and petted that day; poorItemChanceWhenSad covers every other case.
	/// </summary>
	[UnityEngine.RangeAttribute(0f, 100f)]
	public float poorItemChanceWhenHappy;
	
	/// <summary>
	/// Inverts the flipX rule in UpdateVisualsClient so horizontal walking still faces the
	/// direction of motion.
	/// </summary>
	[UnityEngine.TooltipAttribute("Bật nếu bộ ảnh nhìn NGANG của con vật vẽ nó quay sang TRÁI (ví dụ con ngựa trong pack). Đa số con vật vẽ quay sang phải nên cứ để tắt.")]
	public bool sideSpriteFacesLeft;
	
	/// <summary>
	/// Pen bounds used for roaming targets, interaction range and trough distance for farm animals;
	/// if empty, Start looks one up with TimChuong, and without one the animal wanders within
	/// BAN_KINH_DAO of diemGoc.
	/// </summary>
	[UnityEngine.HeaderAttribute("Tham chiếu Đối tượng")]
	public UnityEngine.BoxCollider2D roamArea;
	
	public UnityEngine.SpriteRenderer spriteRenderer;
	
	public UnityEngine.Animator animator;
	
	public UnityEngine.GameObject productIndicator;
	
	[UnityEngine.TooltipAttribute("Ô vẽ của biểu tượng trên đầu. Để trống thì tự tìm trong productIndicator.\nNó sẽ tự đổi thành ẢNH CỦA NÔNG SẢN sắp thu được (trứng, sữa, len...) thay vì một hình cố định.")]
	public UnityEngine.SpriteRenderer productIndicatorRenderer;
	
	public DroppedItem droppedItemPrefab;
	
	[UnityEngine.HeaderAttribute("Hiệu ứng VFX (Kéo thả Prefab)")]
	public UnityEngine.GameObject heartEffectPrefab;
	
	public UnityEngine.GameObject sparkleEffectPrefab;
	
	/// <summary>
	/// Server count of game days lived; write it through LivingDays so the synced ngaySongDongBo
	/// copy follows.
	/// </summary>
	[UnityEngine.SerializeField]
	private int livingDays;
	
	/// <summary>
	/// Crime points a non-owner gets for harvesting someone else's animal.
	/// </summary>
	public const int TOI_AC_THU_HOACH_HO = 5;
	
	/// <summary>
	/// Reduced crime points when the harvester's account is in nguoiDaVuotVe, that is, they petted
	/// it since its last harvest.
	/// </summary>
	public const int TOI_AC_THU_HOACH_HO_DA_CHAM = 3;
	
	/// <summary>
	/// Above zero, ownership checks pass for everyone, saving goes through FamFarmManager and
	/// WorldSaveManager restore is skipped.
	/// </summary>
	[System.NonSerialized]
	public int famId;
	
	/// <summary>
	/// Client roaming state driven by UpdateRoamClient; the server never reads it.
	/// </summary>
	private AnimalAI.AnimalState currentState;
	
	private UnityEngine.Vector2 targetPosition;
	
	/// <summary>
	/// Seconds left standing in Idle before the next roam target is picked.
	/// </summary>
	private float restTimer;
	
	/// <summary>
	/// Client accumulator; troughs are scanned every 3 seconds.
	/// </summary>
	private float eatCheckTimer;
	
	private Trough targetTrough;
	
	/// <summary>
	/// Spawn position set in Start; centre of the fallback wander circle and of the range check
	/// when there is no roamArea.
	/// </summary>
	private UnityEngine.Vector2 diemGoc;
	
	/// <summary>
	/// Server counterpart of eatCheckTimer.
	/// </summary>
	private float demServer;
	
	/// <summary>
	/// Trough picked for the pending meal; cleared once henAnLuc fires, whether or not food was
	/// consumed.
	/// </summary>
	private Trough mangServer;
	
	/// <summary>
	/// Previous frame position, used to derive walking speed and direction.
	/// </summary>
	private UnityEngine.Vector2 lastPosition;
	
	private UnityEngine.Sprite defaultIndicatorSprite;
	
	private bool defaultIndicatorCaptured;
	
	private const float BAN_KINH_DAO = 2f;
	
	/// <summary>
	/// Static, so only one animal at a time holds the pending steal warning; clicking a different
	/// animal restarts the confirmation.
	/// </summary>
	private static AnimalAI conDangCanhBao;
	
	/// <summary>
	/// Unscaled time until which a second click on conDangCanhBao counts as confirmation.
	/// </summary>
	private static float hanCanhBao;
	
	public int LivingDays
	{
		get => livingDays;
		// Mirrors the value into ngaySongDongBo only once the server side is initialised;
		// OnStartServer also copies it across explicitly.
		set
		{
			livingDays = value;
			if (IsServerInitialized)
				ngaySongDongBo.Value = value;
		}
	}
	
	/// <summary>
	/// Returns TOI_AC_THU_HOACH_HO_DA_CHAM (3) when taiKhoan matches an entry in nguoiDaVuotVe
	/// ignoring case, otherwise TOI_AC_THU_HOACH_HO (5).
	/// </summary>
	public int ServerMucPhatThuHoach(string taiKhoan)
	{
		foreach (string nguoi in nguoiDaVuotVe)
		{
			if (string.Equals(nguoi, taiKhoan, System.StringComparison.OrdinalIgnoreCase))
				return TOI_AC_THU_HOACH_HO_DA_CHAM;
		}
		return TOI_AC_THU_HOACH_HO;
	}
	
	/// <summary>
	/// Client-visible owner test on the synced display name; farm animals never count as owned. It
	/// only drives the click warning, while the server decides with ServerLaChu on the account.
	/// </summary>
	public bool CoChu
	{
		get => famId <= 0 && !string.IsNullOrEmpty(chuThaTen.Value);
	}
	
	/// <summary>
	/// Every caller counts as owner for a farm animal or when no owner account is set; otherwise
	/// the account must match, ignoring case.
	/// </summary>
	public bool ServerLaChu(string taiKhoan)
	{
		if (famId > 0)
			return true;
		if (string.IsNullOrEmpty(chuThaTaiKhoan))
			return true;
		return string.Equals(chuThaTaiKhoan, taiKhoan, System.StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>
	/// Stores the owner account server-side and the display name in a SyncVar; null becomes empty,
	/// which leaves the animal ownerless. Ignored for farm animals.
	/// </summary>
	[FishNet.Object.ServerAttribute]
	public void ServerDatChu(string taiKhoan, string tenNhanVat)
	{
		if (famId > 0)
			return;
		chuThaTaiKhoan = taiKhoan ?? "";
		chuThaTen.Value = tenNhanVat ?? "";
	}

	/// <summary>
	/// Captures the unshrunk scale before any child scaling, sizes the click box, and subscribes
	/// the SyncVar callbacks so value changes refresh visuals on each peer.
	/// </summary>
	public override void Awake()
	{
		scaleGoc = transform.localScale;
		CaiVungBam();
		isAdult.OnChange += OnAdultChanged;
		isProductReady.OnChange += OnProductReadyChanged;
		isNextProductPoor.OnChange += OnNextProductPoorChanged;
		// Searches inactive children too, so a hidden indicator is still found.
		if (productIndicatorRenderer == null && productIndicator != null)
			productIndicatorRenderer = productIndicator.GetComponentInChildren<SpriteRenderer>(true);
		// The flag keeps this first sprite from being replaced by a later harvest icon.
		if (productIndicatorRenderer != null && !defaultIndicatorCaptured)
		{
			defaultIndicatorSprite = productIndicatorRenderer.sprite;
			defaultIndicatorCaptured = true;
		}
	}

	private void OnEnable()
	{
		// The Contains check keeps AllAnimals free of duplicates if OnEnable runs again.
		global::TimeManager.OnDayChanged += HandleDayChanged;
		if (!AllAnimals.Contains(this))
			AllAnimals.Add(this);
	}

	private void OnDisable()
	{
		global::TimeManager.OnDayChanged -= HandleDayChanged;
		AllAnimals.Remove(this);
	}

	private void Start()
	{
		// diemGoc and lastPosition start at the spawn position, and the visuals are set from the
		// current SyncVar values.
		diemGoc = transform.position;
		if (roamArea == null)
			roamArea = TimChuong();
		lastPosition = transform.position;
		UpdateScaleVisual(isAdult.Value);
		UpdateProductIndicator(isProductReady.Value);
	}

	/// <summary>
	/// Order: barnArea of the first FamFarmZone in this scene containing the animal, then the
	/// cached collider for the scene, then a depth-first search for an object named KhuChuongTrai
	/// with a BoxCollider2D, which is cached by scene handle. Zone results are not cached. Null for
	/// an invalid or unloaded scene.
	/// </summary>
	private UnityEngine.BoxCollider2D TimChuong()
	{
		UnityEngine.SceneManagement.Scene scene = gameObject.scene;
		if (!scene.IsValid() || !scene.isLoaded)
			return null;
		Vector3 viTri = transform.position;
		foreach (GameObject goc in scene.GetRootGameObjects())
		{
			foreach (FamFarmZone zone in goc.GetComponentsInChildren<FamFarmZone>(true))
			{
				if (zone.barnArea != null && zone.ContainsPosition(viTri))
					return zone.barnArea;
			}
		}
		if (chuongTheoScene.TryGetValue(scene.handle, out BoxCollider2D chuong) && chuong != null)
			return chuong;
		foreach (GameObject goc in scene.GetRootGameObjects())
		{
			Transform khu = TimTheoTen(goc.transform, "KhuChuongTrai");
			if (khu == null)
				continue;
			chuong = khu.GetComponent<BoxCollider2D>();
			if (chuong != null)
			{
				chuongTheoScene[scene.handle] = chuong;
				return chuong;
			}
		}
		return null;
	}

	/// <summary>
	/// Pre-order depth-first search by exact name, so a parent wins over its children; null when
	/// nothing matches.
	/// </summary>
	private static UnityEngine.Transform TimTheoTen(UnityEngine.Transform t, string ten)
	{
		if (t.name == ten)
			return t;
		for (int i = 0; i < t.childCount; i++)
		{
			Transform ketQua = TimTheoTen(t.GetChild(i), ten);
			if (ketQua != null)
				return ketQua;
		}
		return null;
	}

	/// <summary>
	/// Measures from the nearest point of the pen box, so a player at the fence reaches an animal
	/// anywhere inside. Example: interactRange 3 plus nhanThem 2 gives 5, so a player 4 units left
	/// of the box passes. Without a pen the limit is distance to diemGoc within interactRange +
	/// nhanThem + 2.
	/// </summary>
	private bool NguoiDungGan(UnityEngine.Vector2 nguoi, float nhanThem)
	{
		float tamVoi = interactRange + nhanThem;
		if (roamArea != null)
		{
			Bounds b = roamArea.bounds;
			Vector2 diemGan = new Vector2(Mathf.Clamp(nguoi.x, b.min.x, b.max.x), Mathf.Clamp(nguoi.y, b.min.y, b.max.y));
			return Vector2.Distance(diemGan, nguoi) <= tamVoi;
		}
		return Vector2.Distance(diemGoc, nguoi) <= tamVoi + BAN_KINH_DAO;
	}

	public override void OnStartClient()
	{
		base.OnStartClient();
		UpdateScaleVisual(isAdult.Value);
		UpdateProductIndicator(isProductReady.Value);
	}

	/// <summary>
	/// Non-farm animals first try WorldSaveManager.RestoreAnimalState; if that returns false, and
	/// always for farm animals, all synced state resets to a newborn with maxHarvests harvests
	/// left.
	/// </summary>
	public override void OnStartServer()
	{
		base.OnStartServer();
		bool daKhoiPhuc = false;
		if (famId <= 0 && WorldSaveManager.Instance != null)
			daKhoiPhuc = WorldSaveManager.Instance.RestoreAnimalState(this);
		if (!daKhoiPhuc)
		{
			harvestsRemaining.Value = maxHarvests;
			LivingDays = 0;
			isAdult.Value = false;
			hasPettedToday.Value = false;
			hasEatenToday.Value = false;
			isProductReady.Value = false;
			isNextProductPoor.Value = false;
			Debug.Log($"[AnimalAI] Initialize new animal {gameObject.name} at {transform.position}");
		}
		// Copies livingDays into the synced value on both paths.
		ngaySongDongBo.Value = livingDays;
		// Staggers the first rest between 1 and 3 seconds.
		restTimer = Random.Range(1f, 3f);
	}

	private void OnDestroy()
	{
		// Removing a handler that is not subscribed has no effect, so this is harmless after
		// OnDisable.
		global::TimeManager.OnDayChanged -= HandleDayChanged;
	}

	private void OnAdultChanged(bool prev, bool next, bool asServer)
	{
		UpdateScaleVisual(next);
	}

	private void OnProductReadyChanged(bool prev, bool next, bool asServer)
	{
		UpdateProductIndicator(next);
	}

	/// <summary>
	/// Children are drawn at half the x and y of scaleGoc with z kept; the lazy capture covers a
	/// call before Awake stored it. The icon is resized afterwards because its world size depends
	/// on this scale.
	/// </summary>
	private void UpdateScaleVisual(bool adult)
	{
		if (scaleGoc == Vector3.zero)
			scaleGoc = transform.localScale;
		transform.localScale = adult ? scaleGoc : new Vector3(scaleGoc.x * 0.5f, scaleGoc.y * 0.5f, scaleGoc.z);
		ChinhCoBieuTuong();
	}

	/// <summary>
	/// Makes every Collider2D a trigger, adding a BoxCollider2D when none exists, then fits the box
	/// to the sprite's world bounds in local units times heSoVungBam (at least 0.1). Example:
	/// sprite bounds 2 by 1 at lossyScale 2 give local 1 by 0.5, times 0.9 is 0.9 by 0.45, centred
	/// on the sprite. Skipped without a sprite or with a zero scale, which would divide by zero.
	/// </summary>
	private void CaiVungBam()
	{
		if (spriteRenderer == null)
			spriteRenderer = GetComponentInChildren<SpriteRenderer>();
		Collider2D[] colliders = GetComponents<Collider2D>();
		if (colliders.Length == 0)
			colliders = new Collider2D[] { gameObject.AddComponent<BoxCollider2D>() };
		foreach (Collider2D col in colliders)
			col.isTrigger = true;
		if (spriteRenderer == null || spriteRenderer.sprite == null)
			return;
		BoxCollider2D box = GetComponent<BoxCollider2D>();
		if (box == null)
			return;
		Bounds khung = spriteRenderer.bounds;
		Vector3 scale = transform.lossyScale;
		if (Mathf.Approximately(scale.x, 0f) || Mathf.Approximately(scale.y, 0f))
			return;
		float heSo = Mathf.Max(0.1f, heSoVungBam);
		box.size = new Vector2(Mathf.Abs(khung.size.x / scale.x), Mathf.Abs(khung.size.y / scale.y)) * heSo;
		box.offset = transform.InverseTransformPoint(khung.center);
	}

	/// <summary>
	/// Scales the icon so its longest side is kichThuocBieuTuong world units (at least 0.05).
	/// Example: target 0.5, sprite 1 by 0.5, parent lossy x 0.5 gives s = 0.5 / (1 × 0.5) = 1. Only
	/// the parent's x scale is used.
	/// </summary>
	private void ChinhCoBieuTuong()
	{
		if (productIndicatorRenderer == null || productIndicatorRenderer.sprite == null)
			return;
		Transform t = productIndicatorRenderer.transform;
		Vector3 coAnh = productIndicatorRenderer.sprite.bounds.size;
		float canhDai = Mathf.Max(coAnh.x, coAnh.y);
		float scaleCha = t.parent != null ? Mathf.Abs(t.parent.lossyScale.x) : 1f;
		if (canhDai <= 0f || scaleCha <= 0f)
			return;
		float s = Mathf.Max(0.05f, kichThuocBieuTuong) / (canhDai * scaleCha);
		t.localScale = new Vector3(s, s, 1f);
	}

	/// <summary>
	/// Swaps between the good and poor icon only while the indicator is shown.
	/// </summary>
	private void OnNextProductPoorChanged(bool prev, bool next, bool asServer)
	{
		if (isProductReady.Value)
			UpdateProductIndicator(true);
	}

	/// <summary>
	/// When shown, the sprite becomes the poor or good item's icon, falling back to the good item's
	/// icon and then to the captured default sprite, and is resized.
	/// </summary>
	private void UpdateProductIndicator(bool ready)
	{
		if (productIndicator == null)
			return;
		productIndicator.SetActive(ready);
		if (!ready)
			return;
		if (productIndicatorRenderer == null)
			productIndicatorRenderer = productIndicator.GetComponentInChildren<SpriteRenderer>(true);
		if (productIndicatorRenderer == null)
			return;
		if (!defaultIndicatorCaptured)
		{
			defaultIndicatorSprite = productIndicatorRenderer.sprite;
			defaultIndicatorCaptured = true;
		}
		ItemData item = isNextProductPoor.Value ? poorHarvestItem : goodHarvestItem;
		if (item == null || item.icon == null)
			item = goodHarvestItem;
		productIndicatorRenderer.sprite = item != null && item.icon != null ? item.icon : defaultIndicatorSprite;
		ChinhCoBieuTuong();
	}

	/// <summary>
	/// A host runs both branches: the server decides feeding, while movement and animation are
	/// computed locally on each client.
	/// </summary>
	private void Update()
	{
		if (IsServerInitialized)
			UpdateEatServer();
		if (IsClientInitialized)
		{
			UpdateRoamClient();
			UpdateVisualsClient();
		}
	}

	/// <summary>
	/// lastPosition is updated before the animator check so the next frame still measures one frame
	/// of motion. Above 0.05 units per second the dominant axis picks Walk_Right (mirrored with
	/// flipX), Walk_Up or Walk_Down; otherwise the Walk_ prefix becomes Idle_, keeping the last
	/// facing.
	/// </summary>
	private void UpdateVisualsClient()
	{
		Vector2 viTri = transform.position;
		Vector2 dichChuyen = viTri - lastPosition;
		lastPosition = viTri;
		float tocDo = dichChuyen.magnitude / Time.deltaTime;
		if (animator == null)
			return;
		string trangThai = currentAnimState;
		Vector2 huong = dichChuyen.normalized;
		if (tocDo > 0.05f)
		{
			if (Mathf.Abs(huong.x) > Mathf.Abs(huong.y))
			{
				trangThai = "Walk_Right";
				if (spriteRenderer != null)
					spriteRenderer.flipX = sideSpriteFacesLeft ? huong.x > 0f : huong.x < 0f;
			}
			else if (huong.y > 0f)
			{
				trangThai = "Walk_Up";
			}
			else
			{
				trangThai = "Walk_Down";
			}
		}
		else
		{
			trangThai = currentAnimState.Replace("Walk_", "Idle_");
		}
		// Play runs only on a change so the current clip is not restarted every frame.
		if (trangThai != currentAnimState)
		{
			animator.Play(trangThai);
			currentAnimState = trangThai;
		}
	}

	/// <summary>
	/// Every 3 seconds an unfed animal picks the nearest trough with food and schedules the meal at
	/// henAnLuc, distance over moveSpeed clamped to 2–10 seconds. Example: 4 units at 1.2 gives
	/// about 3.3 s; 1 unit gives 0.83 s, raised to 2 s. When the time comes, food is consumed only
	/// if the trough still has some.
	/// </summary>
	private void UpdateEatServer()
	{
		if (hasEatenToday.Value)
		{
			// Drops any pending meal once the animal is fed.
			henAnLuc = -1f;
			return;
		}
		if (henAnLuc > 0f)
		{
			if (Time.time < henAnLuc)
				return;
			henAnLuc = -1f;
			if (mangServer != null && mangServer.currentFood.Value > 0 && mangServer.ConsumeFood())
			{
				// Farm animals are only marked dirty; others trigger a full world save.
				hasEatenToday.Value = true;
				if (famId > 0)
				{
					if (FamFarmManager.Instance != null)
						FamFarmManager.Instance.MarkDirty(famId);
				}
				else if (WorldSaveManager.Instance != null)
				{
					WorldSaveManager.Instance.SaveWorldState();
				}
				ObserversPlaySparklesEffect();
			}
			mangServer = null;
			return;
		}
		demServer += Time.deltaTime;
		if (demServer < 3f)
			return;
		demServer = 0f;
		Trough mang = FindNearestTroughWithFood();
		if (mang == null)
			return;
		mangServer = mang;
		float khoangCach = Vector2.Distance(transform.position, mang.transform.position);
		henAnLuc = Time.time + Mathf.Clamp(khoangCach / Mathf.Max(0.3f, moveSpeed), 2f, 10f);
	}

	/// <summary>
	/// Idle counts down restTimer then picks a random pen point, Roaming walks there and rests 2–5
	/// seconds on arrival, and GoingToEat walks to the trough from the 3-second scan and waits
	/// there until the synced hasEatenToday turns true or the trough empties.
	/// </summary>
	private void UpdateRoamClient()
	{
		if (!hasEatenToday.Value && currentState != AnimalState.GoingToEat)
		{
			eatCheckTimer += Time.deltaTime;
			if (eatCheckTimer >= 3f)
			{
				eatCheckTimer = 0f;
				Trough mang = FindNearestTroughWithFood();
				if (mang != null)
				{
					targetTrough = mang;
					currentState = AnimalState.GoingToEat;
					targetPosition = mang.transform.position;
				}
			}
		}
		if (currentState == AnimalState.GoingToEat)
		{
			// Back to Idle when the server reports the meal or the trough object is gone.
			if (hasEatenToday.Value || targetTrough == null)
			{
				currentState = AnimalState.Idle;
				restTimer = Random.Range(2f, 5f);
				return;
			}
			if (Vector2.Distance(transform.position, targetPosition) > 0.2f)
			{
				transform.position = Vector2.MoveTowards(transform.position, targetPosition, moveSpeed * Time.deltaTime);
				return;
			}
			if (targetTrough.currentFood.Value <= 0)
			{
				currentState = AnimalState.Idle;
				restTimer = 2f;
			}
		}
		else if (currentState == AnimalState.Roaming)
		{
			transform.position = Vector2.MoveTowards(transform.position, targetPosition, moveSpeed * Time.deltaTime);
			if (Vector2.Distance(transform.position, targetPosition) < 0.1f)
			{
				currentState = AnimalState.Idle;
				restTimer = Random.Range(2f, 5f);
			}
		}
		else
		{
			restTimer -= Time.deltaTime;
			if (restTimer <= 0f)
			{
				targetPosition = GetRandomPointInRoamArea();
				currentState = AnimalState.Roaming;
			}
		}
	}

	/// <summary>
	/// Uniform point in the pen's axis-aligned bounds, or inside a 2-unit circle around diemGoc
	/// without a pen.
	/// </summary>
	private UnityEngine.Vector2 GetRandomPointInRoamArea()
	{
		if (roamArea == null)
			return diemGoc + Random.insideUnitCircle * BAN_KINH_DAO;
		Bounds b = roamArea.bounds;
		float x = Random.Range(b.min.x, b.max.x);
		float y = Random.Range(b.min.y, b.max.y);
		return new Vector2(x, y);
	}

	/// <summary>
	/// Closest trough in this scene with food; farm animals with a pen also ignore troughs farther
	/// than the pen's diagonal plus 10 units. Null when none qualifies.
	/// </summary>
	private Trough FindNearestTroughWithFood()
	{
		Trough ganNhat = null;
		float khoangCachMin = float.MaxValue;
		List<Trough> danhSach = Trough.AllTroughs;
		for (int i = 0; i < danhSach.Count; i++)
		{
			Trough mang = danhSach[i];
			if (mang == null || mang.currentFood.Value <= 0 || mang.gameObject.scene != gameObject.scene)
				continue;
			float khoangCach = Vector2.Distance(transform.position, mang.transform.position);
			if (famId > 0 && roamArea != null && khoangCach > roamArea.bounds.size.magnitude + 10f)
				continue;
			if (khoangCach < khoangCachMin)
			{
				khoangCachMin = khoangCach;
				ganNhat = mang;
			}
		}
		return ganNhat;
	}

	/// <summary>
	/// Server only. The check uses the count before the increment: a product is due when
	/// (livingDays − daysToAdult), floored at zero, is a multiple of daysPerProduct. Example with
	/// daysToAdult 3 and daysPerProduct 2: the change at livingDays 2 makes it adult, then products
	/// roll at livingDays 3 and 5 but not 4. Happiness needs eating and petting on the ending day;
	/// both flags reset afterwards.
	/// </summary>
	private void HandleDayChanged(int day)
	{
		if (!IsServerInitialized)
			return;
		bool denLuot = Mathf.Max(0, livingDays - Mathf.Max(1, daysToAdult)) % Mathf.Max(1, daysPerProduct) == 0;
		if (isAdult.Value && denLuot)
		{
			bool vui = hasEatenToday.Value && hasPettedToday.Value;
			float tiLeKem = vui ? poorItemChanceWhenHappy : poorItemChanceWhenSad;
			// A chance of 0 never yields a poor product.
			isNextProductPoor.Value = Random.Range(0f, 100f) < tiLeKem;
			// Products do not stack: an unharvested product stays pending and only the poor roll
			// is redone.
			isProductReady.Value = true;
			Debug.Log($"[AnimalAI] {gameObject.name} tạo sản phẩm mới. Happy: {vui}, Poor: {isNextProductPoor.Value}");
		}
		LivingDays = livingDays + 1;
		if (livingDays >= Mathf.Max(1, daysToAdult))
			isAdult.Value = true;
		hasPettedToday.Value = false;
		hasEatenToday.Value = false;
		if (famId > 0 && FamFarmManager.Instance != null)
			FamFarmManager.Instance.MarkDirty(famId);
		Debug.Log($"[AnimalAI] {gameObject.name} chuyển ngày mới. Ngày sống: {livingDays}, Adult: {isAdult.Value}");
	}

	/// <summary>
	/// Ignored over UI or beyond interactRange from the local player. Taking a ready product from
	/// an animal owned by another name needs a second click within 3 seconds of the warning; the
	/// server repeats its own checks.
	/// </summary>
	private void OnMouseDown()
	{
		if (UIClickGuard.IsPointerOverUI())
			return;
		if (PlayerStats.Instance == null)
			return;
		float khoangCach = Vector2.Distance(transform.position, PlayerStats.Instance.transform.position);
		if (khoangCach > interactRange)
		{
			Debug.LogWarning($"[AnimalAI] Bạn ở quá xa ({khoangCach:F2}m > {interactRange}m) để tương tác!");
			return;
		}
		if (CoChu && PlayerStats.Instance.playerName.Value != chuThaTen.Value && isProductReady.Value)
		{
			if (conDangCanhBao != this || Time.unscaledTime > hanCanhBao)
			{
				conDangCanhBao = this;
				hanCanhBao = Time.unscaledTime + 3f;
				GameNotice.Show("Con này của " + chuThaTen.Value + "! Bấm lần nữa để thu hoạch " + $"(+{TOI_AC_THU_HOACH_HO} tội ác, chỉ +{TOI_AC_THU_HOACH_HO_DA_CHAM} nếu bạn đã vuốt ve nó).", GameNotice.Kind.Warn);
				return;
			}
			conDangCanhBao = null;
		}
		InteractAnimalServerRpc();
	}

	public void BotTuongTac()
	{
		// Sends the same request without the click checks; the server still checks scene and
		// range.
		InteractAnimalServerRpc();
	}

	/// <summary>
	/// Any client may call this; the sender must be in the animal's scene and within interactRange
	/// + 2 of the pen. A waiting product takes priority, so the click harvests rather than pets.
	/// Persistence runs only when something changed.
	/// </summary>
	[FishNet.Object.ServerRpcAttribute(RequireOwnership = false)]
	private void InteractAnimalServerRpc(NetworkConnection conn = null)
	{
		PlayerStats stats = GetPlayerStats(conn);
		if (stats == null)
			return;
		if (stats.gameObject.scene != gameObject.scene)
			return;
		if (!NguoiDungGan(stats.transform.position, 2f))
			return;
		bool laChu = ServerLaChu(stats.accountUsername);
		string tenChu = chuThaTen.Value;
		bool daThayDoi = false;
		if (isProductReady.Value)
		{
			// Decremented first; reaching zero ends the animal's life below.
			harvestsRemaining.Value--;
			if (!laChu)
			{
				// Non-owners pay crime points, reduced if they petted since the last harvest.
				int diem = ServerMucPhatThuHoach(stats.accountUsername);
				ServerPhatToiAc(stats, conn, diem, diem == TOI_AC_THU_HOACH_HO_DA_CHAM ? "thu hoạch (đã vuốt ve giúp nên được giảm)" : "thu hoạch", tenChu);
				DaKham.CanhGacBaoTrom(stats, tenChu, chuThaTaiKhoan, "vật nuôi");
			}
			// Clears the petting record so each discount covers one harvest.
			nguoiDaVuotVe.Clear();
			ItemData item = isNextProductPoor.Value ? poorHarvestItem : goodHarvestItem;
			if (famId > 0)
			{
				if (item != null && FamFarmManager.Instance != null)
					FamFarmManager.Instance.ServerOnAnimalHarvested(famId, item, stats);
			}
			else if (item != null)
			{
				// One item plus the bonus from DaKham.ThemThuHoach; the amount ServerAddItem
				// reports as not stored goes to TargetAddItemToBackpack.
				int soLuong = 1 + DaKham.ThemThuHoach(stats, DaDacBiet.ChanNuoi);
				int conLai = stats.ServerAddItem(item, soLuong);
				if (conLai > 0)
					stats.TargetAddItemToBackpack(conn, item, conLai);
			}
			isProductReady.Value = false;
			ThanhTuu.Cong(stats, LoaiThanhTuu.ThuHoachVatNuoi, 1L);
			Debug.Log($"[AnimalAI] Client {conn.ClientId} thu hoạch {(item != null ? item.itemName : "?")}. Lượt còn lại: {harvestsRemaining.Value}");
			// On the last harvest a farm animal's final item goes to the farm warehouse and a
			// world animal drops it on the ground, then the object is despawned.
			if (harvestsRemaining.Value <= 0)
			{
				if (famId > 0)
				{
					if (finalDropItem != null && FamManager.Instance != null)
						FamManager.Instance.ServerAddWarehouse(famId, finalDropItem.itemName, 1);
				}
				else if (droppedItemPrefab != null && finalDropItem != null)
				{
					DroppedItem dropped = Instantiate(droppedItemPrefab, transform.position, Quaternion.identity);
					// Instantiate places the copy in the active scene, so it is moved into the
					// animal's scene before spawning.
					if (dropped.gameObject.scene != gameObject.scene)
						UnityEngine.SceneManagement.SceneManager.MoveGameObjectToScene(dropped.gameObject, gameObject.scene);
					dropped.itemData.Value = finalDropItem;
					dropped.amount.Value = 1;
					Spawn(dropped.gameObject);
				}
				Debug.Log("[AnimalAI] " + gameObject.name + " đã hết tuổi thọ. Bị despawn rơi " + (finalDropItem != null ? finalDropItem.itemName : "không có gì") + " xuống đất.");
				Despawn();
			}
			daThayDoi = true;
		}
		else if (!hasPettedToday.Value)
		{
			// One petting per day counts for the whole animal, whoever does it.
			hasPettedToday.Value = true;
			// Non-owners of world animals are recorded so their next harvest costs the reduced
			// points; the ServerMucPhatThuHoach check prevents duplicate entries.
			if (!laChu && famId <= 0 && ServerMucPhatThuHoach(stats.accountUsername) != TOI_AC_THU_HOACH_HO_DA_CHAM)
				nguoiDaVuotVe.Add(stats.accountUsername);
			ObserversPlayHeartsEffect();
			Debug.Log($"[AnimalAI] Client {conn.ClientId} đã vuốt ve {gameObject.name}. Trái tim bay lên.");
			daThayDoi = true;
		}
		if (!daThayDoi)
			return;
		if (famId > 0)
		{
			if (FamFarmManager.Instance != null)
				FamFarmManager.Instance.MarkDirty(famId);
		}
		else if (WorldSaveManager.Instance != null)
		{
			WorldSaveManager.Instance.SaveWorldState();
		}
	}

	// Phạt tội ác: cộng điểm qua CrimeSystem rồi báo cho người chơi.
	private void ServerPhatToiAc(PlayerStats stats, NetworkConnection conn, int diem, string hanhDong, string tenChu)
	{
		// Without a CrimeSystem on the player neither points nor notice are given.
		CrimeSystem crime = stats != null ? stats.GetComponent<CrimeSystem>() : null;
		if (crime == null)
			return;
		crime.ServerAddCrime(diem, true);
		stats.TargetNotifyClient(conn, "Con vật này của " + (string.IsNullOrEmpty(tenChu) ? "người khác" : tenChu) + "! " + $"Tự ý {hanhDong} bị +{diem} điểm tội ác.");
	}

	/// <summary>
	/// True when a non-farm animal has a product ready and taiKhoan counts as owner, which includes
	/// an animal with no owner account.
	/// </summary>
	public bool PhanThanDuocThu(string taiKhoan)
	{
		return PhanThanThuDuoc && ServerLaChu(taiKhoan);
	}

	public bool PhanThanThuDuoc
	{
		get
		{
			if (famId > 0)
				return false;
			return isProductReady.Value;
		}
	}

	/// <summary>
	/// Harvest done through than for account taiKhoanChu: same range test as players but with no
	/// extra reach, items go to CloneManager.ServerNhanDoLamViec, and no crime applies since only
	/// owners pass. False when any precondition fails.
	/// </summary>
	[FishNet.Object.ServerAttribute]
	public bool ServerPhanThanThuHoach(UnityEngine.Transform than, string taiKhoanChu)
	{
		if (than == null || string.IsNullOrEmpty(taiKhoanChu))
			return false;
		if (CloneManager.Instance == null)
			return false;
		if (!PhanThanDuocThu(taiKhoanChu))
			return false;
		if (!NguoiDungGan(than.position, 0f))
			return false;
		harvestsRemaining.Value--;
		nguoiDaVuotVe.Clear();
		ItemData item = isNextProductPoor.Value ? poorHarvestItem : goodHarvestItem;
		if (item != null)
			CloneManager.Instance.ServerNhanDoLamViec(taiKhoanChu, item.itemName, 1);
		isProductReady.Value = false;
		if (harvestsRemaining.Value <= 0)
		{
			if (finalDropItem != null)
				CloneManager.Instance.ServerNhanDoLamViec(taiKhoanChu, finalDropItem.itemName, 1);
			Debug.Log("[AnimalAI] " + gameObject.name + " hết tuổi thọ (Phân Thân của " + taiKhoanChu + " thu).");
			Despawn();
			return true;
		}
		// The despawn path returns before this save.
		if (WorldSaveManager.Instance != null)
			WorldSaveManager.Instance.SaveWorldState();
		return true;
	}

	private PlayerStats GetPlayerStats(NetworkConnection conn)
	{
		// The connection's first object is taken as the player; null when the connection or object
		// is missing.
		if (conn == null || conn.FirstObject == null)
			return null;
		return conn.FirstObject.GetComponent<PlayerStats>();
	}

	[FishNet.Object.ObserversRpcAttribute]
	private void ObserversPlayHeartsEffect()
	{
		GameAudioManager.PlayAt("animal_love", transform.position, gameObject, 8f);
		StartCoroutine(RoutineFloatingHearts());
	}

	[FishNet.Object.ObserversRpcAttribute]
	private void ObserversPlaySparklesEffect()
	{
		GameAudioManager.PlayAt("sparkle", transform.position, gameObject, 8f);
		StartCoroutine(RoutineFloatingSparkles());
	}

	/// <summary>
	/// Three hearts 0.2 s apart with up to 0.3 units of side jitter, each destroyed after 1.5 s and
	/// animated for 1.2 s.
	/// </summary>
	private IEnumerator RoutineFloatingHearts()
	{
		if (heartEffectPrefab == null)
			yield break;
		for (int i = 0; i < 3; i++)
		{
			Vector3 viTri = transform.position + new Vector3(Random.Range(-0.3f, 0.3f), 0.5f, 0f);
			GameObject tim = Instantiate(heartEffectPrefab, viTri, Quaternion.identity);
			Destroy(tim, 1.5f);
			StartCoroutine(RoutineAnimateFloatUp(tim));
			yield return new WaitForSeconds(0.2f);
		}
	}

	/// <summary>
	/// Sways with amplitude 0.2 while rising 0.8 units per second; the scale lerp uses t × 2, so it
	/// reaches 0.4 at 0.6 s and holds, since Lerp clamps. Stops if the object is destroyed.
	/// </summary>
	private IEnumerator RoutineAnimateFloatUp(GameObject obj)
	{
		float elapsed = 0f;
		float duration = 1.2f;
		Vector3 startPos = obj.transform.position;
		Vector3 scaleStart = Vector3.zero;
		Vector3 scaleEnd = new Vector3(0.4f, 0.4f, 1f);
		while (elapsed < duration)
		{
			if (obj == null)
				yield break;
			elapsed += Time.deltaTime;
			float t = elapsed / duration;
			obj.transform.position = startPos + new Vector3(Mathf.Sin(elapsed * 5f) * 0.2f, elapsed * 0.8f, 0f);
			obj.transform.localScale = Vector3.Lerp(scaleStart, scaleEnd, t * 2f);
			yield return null;
		}
	}

	/// <summary>
	/// Five sparkles 0.1 s apart scattered within ±0.4 by ±0.2 units.
	/// </summary>
	private IEnumerator RoutineFloatingSparkles()
	{
		if (sparkleEffectPrefab == null)
			yield break;
		for (int i = 0; i < 5; i++)
		{
			Vector3 viTri = transform.position + new Vector3(Random.Range(-0.4f, 0.4f), Random.Range(-0.2f, 0.2f), 0f);
			GameObject lapLanh = Instantiate(sparkleEffectPrefab, viTri, Quaternion.identity);
			Destroy(lapLanh, 1.5f);
			StartCoroutine(RoutineAnimateSparkle(lapLanh));
			yield return new WaitForSeconds(0.1f);
		}
	}

	/// <summary>
	/// Grows from 0.1 to 0.5 over 0.8 s, stopping early if the object is destroyed.
	/// </summary>
	private IEnumerator RoutineAnimateSparkle(GameObject obj)
	{
		float elapsed = 0f;
		float duration = 0.8f;
		Vector3 startScale = new Vector3(0.1f, 0.1f, 1f);
		Vector3 endScale = new Vector3(0.5f, 0.5f, 1f);
		while (elapsed < duration)
		{
			if (obj == null)
				yield break;
			elapsed += Time.deltaTime;
			float t = elapsed / duration;
			obj.transform.localScale = Vector3.Lerp(startScale, endScale, t);
			yield return null;
		}
	}
	
	/// <summary>
	/// Products given before removal; loaded into harvestsRemaining for a new animal.
	/// </summary>
	[UnityEngine.HeaderAttribute("Cấu hình Thu hoạch (Data-Driven)")]
	public int maxHarvests = 5;
	
	[UnityEngine.RangeAttribute(0f, 100f)]
	public float poorItemChanceWhenSad = 80f;
	
	[UnityEngine.TooltipAttribute("Sống đủ bấy nhiêu NGÀY GAME thì trưởng thành và bắt đầu ra sản phẩm. Cũ = 3.")]
	[UnityEngine.MinAttribute(1f)]
	public int daysToAdult = 3;
	
	[UnityEngine.TooltipAttribute("Trưởng thành rồi thì cứ bấy nhiêu NGÀY GAME ra sản phẩm một lần. 1 = ngày nào cũng ra (như cũ).")]
	[UnityEngine.MinAttribute(1f)]
	public int daysPerProduct = 1;
	
	/// <summary>
	/// Client walking speed in units per second; the server's meal delay estimate uses it floored
	/// at 0.3.
	/// </summary>
	[UnityEngine.HeaderAttribute("Cấu hình Di chuyển")]
	public float moveSpeed = 1.2f;
	
	/// <summary>
	/// Click range from the animal itself; the server measures from the pen with 2 units added.
	/// </summary>
	public float interactRange = 3f;
	
	[UnityEngine.HeaderAttribute("Biểu tượng thu hoạch & vùng bấm")]
	[UnityEngine.TooltipAttribute("Cạnh DÀI NHẤT của biểu tượng nông sản trên đầu, tính bằng ô thế giới — cố định với MỌI con (bò to hay gà nhỏ, con non hay trưởng thành, ảnh nông sản to hay nhỏ đều ra đúng cỡ này).")]
	public float kichThuocBieuTuong = 0.5f;
	
	[UnityEngine.TooltipAttribute("Vùng bấm chuột = khung hình con vật × hệ số này (1 = vừa khít hình).")]
	public float heSoVungBam = 0.9f;
	
	/// <summary>
	/// Owner account kept on the server only; empty means no owner.
	/// </summary>
	[System.NonSerialized]
	public string chuThaTaiKhoan = "";
	
	/// <summary>
	/// Accounts of non-owners who petted since the last harvest.
	/// </summary>
	[System.NonSerialized]
	public System.Collections.Generic.List<string> nguoiDaVuotVe = new System.Collections.Generic.List<string>();
	
	[System.NonSerialized]
	public string famSourceItem = "";

	/// <summary>
	/// Synchronized property.
	/// </summary>
	public readonly FishNet.Object.Synchronizing.SyncVar<bool> isAdult = new FishNet.Object.Synchronizing.SyncVar<bool>(false);

	/// <summary>
	/// Synchronized property.
	/// </summary>
	public readonly FishNet.Object.Synchronizing.SyncVar<bool> hasPettedToday = new FishNet.Object.Synchronizing.SyncVar<bool>(false);

	/// <summary>
	/// Synchronized property.
	/// </summary>
	public readonly FishNet.Object.Synchronizing.SyncVar<bool> hasEatenToday = new FishNet.Object.Synchronizing.SyncVar<bool>(false);

	/// <summary>
	/// Synchronized property.
	/// </summary>
	public readonly FishNet.Object.Synchronizing.SyncVar<bool> isProductReady = new FishNet.Object.Synchronizing.SyncVar<bool>(false);

	/// <summary>
	/// Synchronized property.
	/// </summary>
	public readonly FishNet.Object.Synchronizing.SyncVar<bool> isNextProductPoor = new FishNet.Object.Synchronizing.SyncVar<bool>(false);

	/// <summary>
	/// Synchronized property.
	/// </summary>
	public readonly FishNet.Object.Synchronizing.SyncVar<int> harvestsRemaining = new FishNet.Object.Synchronizing.SyncVar<int>();

	/// <summary>
	/// Synchronized property.
	/// </summary>
	public readonly FishNet.Object.Synchronizing.SyncVar<int> ngaySongDongBo = new FishNet.Object.Synchronizing.SyncVar<int>(0);

	/// <summary>
	/// Synchronized property.
	/// </summary>
	public readonly FishNet.Object.Synchronizing.SyncVar<string> chuThaTen = new FishNet.Object.Synchronizing.SyncVar<string>("");
	
	/// <summary>
	/// Time.time of the pending meal; -1 means none is scheduled.
	/// </summary>
	private float henAnLuc = -1f;
	
	/// <summary>
	/// Last animator state played; its direction suffix survives the Walk_/Idle_ swap.
	/// </summary>
	private string currentAnimState = "Idle_Down";
	
	/// <summary>
	/// Zero means not yet captured.
	/// </summary>
	private UnityEngine.Vector3 scaleGoc = UnityEngine.Vector3.zero;
	
	public static readonly System.Collections.Generic.List<AnimalAI> AllAnimals = new System.Collections.Generic.List<AnimalAI>();
	
	/// <summary>
	/// Keyed by Scene.handle; an entry whose collider was destroyed fails the null check in
	/// TimChuong.
	/// </summary>
	private static readonly System.Collections.Generic.Dictionary<int, UnityEngine.BoxCollider2D> chuongTheoScene = new System.Collections.Generic.Dictionary<int, UnityEngine.BoxCollider2D>();
	
	private enum AnimalState
	{
		Idle = 0,
		Roaming = 1,
		GoingToEat = 2,
	}
}
