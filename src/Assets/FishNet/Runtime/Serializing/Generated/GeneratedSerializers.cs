/*
 * Decodes the game's network messages and data records from a FishNet Reader. At startup
 * InitializeOnce binds each type to a decode delegate in GenericReader<T>. That is what lets
 * generic calls such as ReadList<T> and ReadArrayAllocated<T> find a reader for every element
 * type. The public Read methods decode the same layouts and also call one another directly for
 * nested fields. Every method reads fields strictly in the order written, because the byte stream
 * carries no field names. Many reference types begin with a boolean that marks a null value. No
 * state is shared between calls apart from the registered delegates.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using FishNet.Object.Synchronizing;
using FishNet.Serializing;
using UnityEngine;
using FishNet.Serializing.Generated;
using System.Runtime.CompilerServices;

namespace FishNet.Serializing.Generated
{
    /// <summary>
    /// Holds only decode methods and their one-time registration, with no fields of its own. Each
    /// method expects the Reader to sit at the start of a value and consumes exactly that value's
    /// fields in sequence, leaving the next value for the caller.
    /// </summary>
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    public static class GeneratedReaders___Internal
    {
        /// <summary>
        /// Unity runs this once at startup; no game code calls it. Each list and array registration
        /// only hands off to ReadList or ReadArrayAllocated, which need a reader for the element
        /// type. That is why every element type such as ArenaMatchData or SVDaMsg is registered
        /// here as well.
        /// </summary>
        [RuntimeInitializeOnLoadMethod]
        private static void InitializeOnce()
        {
            // ItemData is decoded by ItemDataSerializer.ReadItemData rather than by a method of
            // this class, so that method alone defines its wire layout.
            GenericReader<ItemData>.SetRead(ItemDataSerializer.ReadItemData);
            // Each inline lambda repeats the body of the matching public Read method further down;
            // this one matches ReadGameVersionRequestBroadcast. If a type's layout changes, both
            // copies have to change together. Otherwise a registered read and a direct read of the
            // same bytes would yield different values.
            GenericReader<GameVersionRequestBroadcast>.SetRead((r) => {return new GameVersionRequestBroadcast() { clientBuild = r.ReadInt32()};});
            GenericReader<GameVersionInfoBroadcast>.SetRead((r) => {return new GameVersionInfoBroadcast() { latestBuild = r.ReadInt32(), downloadLink = r.ReadStringAllocated(), message = r.ReadStringAllocated()};});
            GenericReader<KdCauBroadcast>.SetRead((r) => {return new KdCauBroadcast() { sangDen = r.ReadInt64()};});
            GenericReader<RequestPlayerInfoBroadcast>.SetRead((r) => {return new RequestPlayerInfoBroadcast() { targetCharName = r.ReadStringAllocated()};});
            // The nested info field goes straight to ReadPlayerEquipmentInfo, so that method's
            // leading null flag is consumed as part of this broadcast.
            GenericReader<ResponsePlayerInfoBroadcast>.SetRead((r) => {return new ResponsePlayerInfoBroadcast() { info = ReadPlayerEquipmentInfo(r)};});
            // Types registered by method group, like this one, have no inline copy, so their
            // public method is the single place their layout lives.
            GenericReader<PlayerEquipmentInfo>.SetRead(ReadPlayerEquipmentInfo);
            // ReadArrayAllocated returns a newly created array each time, so callers may keep the
            // result without it being overwritten by later reads.
            GenericReader<string[]>.SetRead((r) => {return r.ReadArrayAllocated<string>();});
            GenericReader<int[]>.SetRead((r) => {return r.ReadArrayAllocated<int>();});
            GenericReader<float[]>.SetRead((r) => {return r.ReadArrayAllocated<float>();});
            GenericReader<WorldChatBroadcastMsg>.SetRead((r) => {return new WorldChatBroadcastMsg() { senderName = r.ReadStringAllocated(), message = r.ReadStringAllocated()};});
            // Enums travel as a 32-bit integer and are cast back with no range check. A received 7
            // therefore becomes (RPSChoice)7 even if RPSChoice names no such member.
            GenericReader<RPSChoice>.SetRead((r) => {return (RPSChoice)r.ReadInt32();});
            // Five scalars are followed by four lists. prevStandings and standings share the same
            // element type, so only their position in the stream tells them apart.
            GenericReader<ArenaUIDataPayload>.SetRead((r) => {return new ArenaUIDataPayload() { month = r.ReadInt32(), year = r.ReadInt32(), isRegistered = r.ReadBoolean(), myRank = r.ReadInt32(), hasClaimed = r.ReadBoolean(), prevStandings = ReadArenaStandingDataList(r), allMatches = ReadArenaMatchDataList(r), allRegs = ReadArenaRegistrationDataList(r), standings = ReadArenaStandingDataList(r)};});
            GenericReader<DatabaseManager.ArenaStandingData>.SetRead((r) => {return new DatabaseManager.ArenaStandingData() { id = r.ReadInt32(), month = r.ReadInt32(), year = r.ReadInt32(), regId = r.ReadInt32(), ownerName = r.ReadStringAllocated(), petBaseId = r.ReadStringAllocated(), points = r.ReadInt32(), wins = r.ReadInt32(), draws = r.ReadInt32(), losses = r.ReadInt32(), finalRank = r.ReadInt32()};});
            // ReadList decodes each element through the reader registered for ArenaStandingData on
            // the line above, so both registrations must exist before such a list is read.
            GenericReader<List<DatabaseManager.ArenaStandingData>>.SetRead((r) => {return r.ReadList<DatabaseManager.ArenaStandingData>();});
            GenericReader<DatabaseManager.ArenaMatchData>.SetRead((r) => {return new DatabaseManager.ArenaMatchData() { id = r.ReadInt32(), month = r.ReadInt32(), year = r.ReadInt32(), roundNumber = r.ReadInt32(), regId1 = r.ReadInt32(), regId2 = r.ReadInt32(), winnerRegId = r.ReadInt32(), isDraw = r.ReadBoolean(), simulated = r.ReadBoolean()};});
            GenericReader<List<DatabaseManager.ArenaMatchData>>.SetRead((r) => {return r.ReadList<DatabaseManager.ArenaMatchData>();});
            GenericReader<DatabaseManager.ArenaRegistrationData>.SetRead((r) => {return new DatabaseManager.ArenaRegistrationData() { id = r.ReadInt32(), month = r.ReadInt32(), year = r.ReadInt32(), ownerName = r.ReadStringAllocated(), petUid = r.ReadStringAllocated(), petBaseId = r.ReadStringAllocated(), petLevel = r.ReadInt32(), petStar = r.ReadInt32(), petHp = r.ReadInt32(), petAtk = r.ReadInt32(), petDef = r.ReadInt32(), petSkillCharge = r.ReadInt32(), petCrit = r.ReadSingle(), totalWinsSnapshot = r.ReadInt32(), totalMatchesSnapshot = r.ReadInt32(), hasClaimedReward = r.ReadBoolean()};});
            GenericReader<List<DatabaseManager.ArenaRegistrationData>>.SetRead((r) => {return r.ReadList<DatabaseManager.ArenaRegistrationData>();});
            GenericReader<bool[]>.SetRead((r) => {return r.ReadArrayAllocated<bool>();});
            // PlayerStats is not decoded field by field. ReadNetworkBehaviour resolves a reference
            // to an existing networked object and the cast narrows it. The cast throws
            // InvalidCastException if the resolved behaviour is another type, while a null result
            // stays null.
            GenericReader<PlayerStats>.SetRead((r) => {return ((PlayerStats)r.ReadNetworkBehaviour());});
            // KdDongBang and the other types registered by method group from here on are reference
            // types with a leading null flag. Arrays of them built by ReadArrayAllocated can
            // therefore hold null entries.
            GenericReader<KdDongBang>.SetRead(ReadKdDongBang);
            GenericReader<KdDongBang[]>.SetRead((r) => {return r.ReadArrayAllocated<KdDongBang>();});
            GenericReader<KdThongTin>.SetRead(ReadKdThongTin);
            GenericReader<PetCombatManager.CombatResult>.SetRead(ReadCombatResult);
            GenericReader<PetCombatManager.CombatTurn>.SetRead(ReadCombatTurn);
            GenericReader<PetCombatManager.PetAction>.SetRead((r) => {return (PetCombatManager.PetAction)r.ReadInt32();});
            GenericReader<List<PetCombatManager.CombatTurn>>.SetRead((r) => {return r.ReadList<PetCombatManager.CombatTurn>();});
            GenericReader<GameSave.PlayerPetData>.SetRead(ReadPlayerPetData);
            GenericReader<NgoaiHinhDong>.SetRead(ReadNgoaiHinhDong);
            GenericReader<NgoaiHinhDong[]>.SetRead((r) => {return r.ReadArrayAllocated<NgoaiHinhDong>();});
            GenericReader<long[]>.SetRead((r) => {return r.ReadArrayAllocated<long>();});
            GenericReader<BangVangDong>.SetRead(ReadBangVangDong);
            GenericReader<BangVangDong[]>.SetRead((r) => {return r.ReadArrayAllocated<BangVangDong>();});
            GenericReader<TcViDong>.SetRead(ReadTcViDong);
            GenericReader<TcBaiDong>.SetRead(ReadTcBaiDong);
            GenericReader<TcBaiDong[]>.SetRead((r) => {return r.ReadArrayAllocated<TcBaiDong>();});
            GenericReader<TcBlDong>.SetRead(ReadTcBlDong);
            GenericReader<TcBlDong[]>.SetRead((r) => {return r.ReadArrayAllocated<TcBlDong>();});
            GenericReader<TcHoSoDong>.SetRead(ReadTcHoSoDong);
            GenericReader<TcShopDong>.SetRead(ReadTcShopDong);
            GenericReader<TcShopDong[]>.SetRead((r) => {return r.ReadArrayAllocated<TcShopDong>();});
            GenericReader<TcPkDong>.SetRead(ReadTcPkDong);
            GenericReader<TcBxhDong>.SetRead(ReadTcBxhDong);
            GenericReader<TcBxhDong[]>.SetRead((r) => {return r.ReadArrayAllocated<TcBxhDong>();});
            GenericReader<TcGiaoDienDong>.SetRead(ReadTcGiaoDienDong);
            // ver is read as an unsigned 32-bit value, so it ranges from 0 to 4294967295 and never
            // arrives negative.
            GenericReader<DogAI.DogAnimState>.SetRead((r) => {return new DogAI.DogAnimState() { state = r.ReadStringAllocated(), flip = r.ReadBoolean(), ver = r.ReadUInt32()};});
            GenericReader<CandidateSyncData>.SetRead((r) => {return new CandidateSyncData() { charName = r.ReadStringAllocated(), votes = r.ReadInt32()};});
            GenericReader<ShopSlot>.SetRead((r) => {return new ShopSlot() { itemName = r.ReadStringAllocated(), price = r.ReadInt32()};});
            GenericReader<MysteryShopSlot>.SetRead((r) => {return new MysteryShopSlot() { itemName = r.ReadStringAllocated(), price = r.ReadInt32(), currentStock = r.ReadInt32()};});
            GenericReader<QuanAnSlot>.SetRead((r) => {return new QuanAnSlot() { itemName = r.ReadStringAllocated(), price = r.ReadInt32(), traBangKimCuong = r.ReadBoolean(), laHangCoDinh = r.ReadBoolean()};});
            GenericReader<BlackMarketInfoMsg>.SetRead((r) => {return new BlackMarketInfoMsg() { diamondToGold = r.ReadInt32()};});
            GenericReader<BlackMarketResultMsg>.SetRead((r) => {return new BlackMarketResultMsg() { ok = r.ReadBoolean(), message = r.ReadStringAllocated(), refreshInfo = r.ReadBoolean()};});
            GenericReader<CloneStateMsg>.SetRead((r) => {return new CloneStateMsg() { coPhanThan = r.ReadBoolean(), nghe = r.ReadInt32(), mau = r.ReadSingle(), mauToiDa = r.ReadSingle(), khoVang = r.ReadInt64(), khoKimCuong = r.ReadInt64(), khoXp = r.ReadInt64(), tongGioLam = r.ReadInt64(), gioiHanRua = r.ReadInt32(), nhipPhut = r.ReadInt32(), doBenMayDao = r.ReadInt32(), tranHoiMau = r.ReadInt32(), kho = ReadCloneSlotMsgArray(r)};});
            GenericReader<CloneSlotMsg>.SetRead((r) => {return new CloneSlotMsg() { tenMon = r.ReadStringAllocated(), soLuong = r.ReadInt32()};});
            GenericReader<CloneSlotMsg[]>.SetRead((r) => {return r.ReadArrayAllocated<CloneSlotMsg>();});
            GenericReader<DigStateMsg>.SetRead((r) => {return new DigStateMsg() { coMayDao = r.ReadBoolean(), doBenConLai = r.ReadInt32(), doBenToiDa = r.ReadInt32(), diem = ReadDigPointMsgArray(r), doiBanDo = r.ReadInt32(), demKhongRaThe = r.ReadInt32(), nguongBaoDam = r.ReadInt32(), ghiChu = r.ReadStringAllocated()};});
            GenericReader<DigPointMsg>.SetRead((r) => {return new DigPointMsg() { maMoc = r.ReadStringAllocated(), tenScene = r.ReadStringAllocated(), x = r.ReadSingle(), y = r.ReadSingle(), daDao = r.ReadBoolean()};});
            GenericReader<DigPointMsg[]>.SetRead((r) => {return r.ReadArrayAllocated<DigPointMsg>();});
            GenericReader<DigResultMsg>.SetRead((r) => {return new DigResultMsg() { ketCuc = r.ReadInt32(), tenVatPham = r.ReadStringAllocated(), bacThe = r.ReadInt32(), maMocVuaDao = r.ReadStringAllocated(), diemBiNguoi = r.ReadBoolean(), ghiChu = r.ReadStringAllocated()};});
            GenericReader<CardPricePageMsg>.SetRead((r) => {return new CardPricePageMsg() { dong = ReadCardPriceRowArray(r), trang = r.ReadInt32(), tongSoTrang = r.ReadInt32()};});
            GenericReader<CardPriceRow>.SetRead((r) => {return new CardPriceRow() { maThe = r.ReadStringAllocated(), tenThe = r.ReadStringAllocated(), bac = r.ReadInt32(), daPhat = r.ReadInt32(), hanNgach = r.ReadInt32(), giaThuMua = r.ReadInt64(), minhDangCo = r.ReadInt32()};});
            GenericReader<CardPriceRow[]>.SetRead((r) => {return r.ReadArrayAllocated<CardPriceRow>();});
            GenericReader<DigRankMsg>.SetRead((r) => {return new DigRankMsg() { dong = ReadDigRankRowArray(r), hangCuaMinh = r.ReadInt32(), giaTriCuaMinh = r.ReadInt64(), thangGame = r.ReadInt32(), soQuaCho = r.ReadInt32(), giayConLai = r.ReadSingle(), thuongVang = ReadInt32Array(r), thuongKimCuong = ReadInt32Array(r)};});
            GenericReader<DigRankRow>.SetRead((r) => {return new DigRankRow() { hang = r.ReadInt32(), ten = r.ReadStringAllocated(), giaTri = r.ReadInt64(), soThe = r.ReadInt32(), theQuy = r.ReadStringAllocated(), laMinh = r.ReadBoolean()};});
            GenericReader<DigRankRow[]>.SetRead((r) => {return r.ReadArrayAllocated<DigRankRow>();});
            GenericReader<DoiDanhSachMsg>.SetRead((r) => {return new DoiDanhSachMsg() { congThuc = ReadDoiCongThucMsgArray(r)};});
            GenericReader<DoiCongThucMsg>.SetRead((r) => {return new DoiCongThucMsg() { chiSo = r.ReadInt32(), ten = r.ReadStringAllocated(), nguyenLieu = ReadDoiNguyenLieuMsgArray(r), maNhan = r.ReadStringAllocated(), tenNhan = r.ReadStringAllocated(), soLuongNhan = r.ReadInt32(), duNguyenLieu = r.ReadBoolean()};});
            GenericReader<DoiNguyenLieuMsg>.SetRead((r) => {return new DoiNguyenLieuMsg() { maVatPham = r.ReadStringAllocated(), tenHienThi = r.ReadStringAllocated(), canCo = r.ReadInt32(), dangCo = r.ReadInt32()};});
            GenericReader<DoiNguyenLieuMsg[]>.SetRead((r) => {return r.ReadArrayAllocated<DoiNguyenLieuMsg>();});
            GenericReader<DoiCongThucMsg[]>.SetRead((r) => {return r.ReadArrayAllocated<DoiCongThucMsg>();});
            GenericReader<List<string>>.SetRead((r) => {return r.ReadList<string>();});
            GenericReader<PlayerFriendManager.FriendInfo>.SetRead((r) => {return new PlayerFriendManager.FriendInfo() { name = r.ReadStringAllocated(), isOnline = r.ReadBoolean()};});
            GenericReader<List<PlayerFriendManager.FriendInfo>>.SetRead((r) => {return r.ReadList<PlayerFriendManager.FriendInfo>();});
            GenericReader<LoginRewardStateMsg>.SetRead((r) => {return new LoginRewardStateMsg() { dangMo = r.ReadBoolean(), mocKeTiep = r.ReadInt32(), nhanDuocNgay = r.ReadBoolean(), thang = r.ReadStringAllocated(), cacNgay = ReadLoginRewardSlotMsgArray(r)};});
            GenericReader<LoginRewardSlotMsg>.SetRead((r) => {return new LoginRewardSlotMsg() { ngay = r.ReadInt32(), tenMon = r.ReadStringAllocated(), tenFileIcon = r.ReadStringAllocated(), loai = r.ReadInt32(), daNhan = r.ReadBoolean()};});
            GenericReader<LoginRewardSlotMsg[]>.SetRead((r) => {return r.ReadArrayAllocated<LoginRewardSlotMsg>();});
            GenericReader<MailData>.SetRead((r) => {return new MailData() { mailID = r.ReadStringAllocated(), title = r.ReadStringAllocated(), content = r.ReadStringAllocated(), itemName = r.ReadStringAllocated(), itemAmount = r.ReadInt32(), coins = r.ReadInt32(), diamonds = r.ReadInt32(), tokenId = r.ReadInt32(), tokenAmount = r.ReadInt32(), isClaimed = r.ReadBoolean()};});
            GenericReader<DeliveryQuest>.SetRead((r) => {return new DeliveryQuest() { questID = r.ReadStringAllocated(), requiredItems = ReadItemRequirementList(r), rewardGold = r.ReadInt32(), rewardExp = r.ReadInt32(), isOnCooldown = r.ReadBoolean(), cooldownEndTime = r.ReadStringAllocated()};});
            GenericReader<ItemRequirement>.SetRead((r) => {return new ItemRequirement() { itemName = r.ReadStringAllocated(), amount = r.ReadInt32()};});
            GenericReader<List<ItemRequirement>>.SetRead((r) => {return r.ReadList<ItemRequirement>();});
            GenericReader<PlayerRefineryMachine.CraftingTask>.SetRead((r) => {return new PlayerRefineryMachine.CraftingTask() { recipeName = r.ReadStringAllocated(), amount = r.ReadInt32(), remainingTime = r.ReadSingle(), maxTime = r.ReadSingle()};});
            GenericReader<PlayerRefineryMachine.PendingOutput>.SetRead((r) => {return new PlayerRefineryMachine.PendingOutput() { itemName = r.ReadStringAllocated(), amount = r.ReadInt32()};});
            // pha, vongSuong and bienCo are single unpacked bytes, each limited to 0 to 255, while
            // tamBo and tamBoKe are Vector2 values.
            GenericReader<SVTranMsg>.SetRead((r) => {return new SVTranMsg() { pha = r.ReadUInt8Unpacked(), giayConLai = r.ReadSingle(), soNguoiSong = r.ReadInt32(), soNguoiDangCho = r.ReadInt32(), tamBo = r.ReadVector2(), banKinhBo = r.ReadSingle(), banKinhBoKe = r.ReadSingle(), vongSuong = r.ReadUInt8Unpacked(), tamBoKe = r.ReadVector2(), bienCo = r.ReadUInt8Unpacked()};});
            GenericReader<SVTuiMsg>.SetRead((r) => {return new SVTuiMsg() { baLo = ReadSVMonMsgArray(r), vuKhi = ReadSVMonMsgArray(r), kyNang = ReadSVMonMsgArray(r), giap = ReadSVMonMsgArray(r), oVuKhiDangCam = r.ReadInt32(), mau = r.ReadSingle(), mauToiDa = r.ReadSingle(), mp = r.ReadSingle(), mpToiDa = r.ReadSingle(), giap_ = r.ReadSingle(), diem = r.ReadInt32()};});
            GenericReader<SVMonMsg>.SetRead((r) => {return new SVMonMsg() { ma = r.ReadStringAllocated(), bac = r.ReadUInt8Unpacked(), soLuong = r.ReadInt32(), maRieng = r.ReadInt32(), da = ReadSVDaMsgArray(r), luyen = r.ReadSingle()};});
            GenericReader<SVDaMsg>.SetRead((r) => {return new SVDaMsg() { ma = r.ReadStringAllocated(), bac = r.ReadUInt8Unpacked(), maRieng = r.ReadInt32()};});
            GenericReader<SVDaMsg[]>.SetRead((r) => {return r.ReadArrayAllocated<SVDaMsg>();});
            GenericReader<SVMonMsg[]>.SetRead((r) => {return r.ReadArrayAllocated<SVMonMsg>();});
            GenericReader<SVKetQuaMsg>.SetRead((r) => {return new SVKetQuaMsg() { bang = ReadSVDongDiemMsgArray(r), diemCuaBan = r.ReadInt32(), hangCuaBan = r.ReadInt32(), diemTrongNgay = r.ReadInt32(), hangTrongNgay = r.ReadInt32()};});
            GenericReader<SVDongDiemMsg>.SetRead((r) => {return new SVDongDiemMsg() { ten = r.ReadStringAllocated(), diem = r.ReadInt32(), soLanHa = r.ReadInt32(), hang = r.ReadInt32(), conSong = r.ReadBoolean(), tuyetKy = r.ReadStringAllocated(), vuKhi = r.ReadStringAllocated(), bacVuKhi = r.ReadUInt8Unpacked()};});
            GenericReader<SVDongDiemMsg[]>.SetRead((r) => {return r.ReadArrayAllocated<SVDongDiemMsg>();});
            GenericReader<Vector2[]>.SetRead((r) => {return r.ReadArrayAllocated<Vector2>();});
            GenericReader<WandererInfoMsg>.SetRead((r) => {return new WandererInfoMsg() { hasQuest = r.ReadBoolean(), questItemName = r.ReadStringAllocated(), questAmount = r.ReadInt32(), questState = r.ReadInt32(), secondsLeft = r.ReadSingle(), haveAmount = r.ReadInt32(), rewardGold = r.ReadInt32(), crimeReduce = r.ReadInt32()};});
            GenericReader<WandererResultMsg>.SetRead((r) => {return new WandererResultMsg() { ok = r.ReadBoolean(), message = r.ReadStringAllocated(), refreshInfo = r.ReadBoolean()};});
            // kieu, trangThai and mau are single unpacked bytes, so each holds 0 to 255. viTri and
            // huong are Vector2 values.
            GenericReader<SVTrieuHoiMsg>.SetRead((r) => {return new SVTrieuHoiMsg() { id = r.ReadInt32(), kieu = r.ReadUInt8Unpacked(), viTri = r.ReadVector2(), huong = r.ReadVector2(), trangThai = r.ReadUInt8Unpacked(), mau = r.ReadUInt8Unpacked()};});
            GenericReader<SVTrieuHoiMsg[]>.SetRead((r) => {return r.ReadArrayAllocated<SVTrieuHoiMsg>();});
            // The dropped item mon is decoded inline through ReadSVMonMsg, which brings its own
            // nested SVDaMsg array with it.
            GenericReader<SVDoRoiMsg>.SetRead((r) => {return new SVDoRoiMsg() { id = r.ReadInt32(), viTri = r.ReadVector2(), mon = ReadSVMonMsg(r)};});
            GenericReader<SVDoRoiMsg[]>.SetRead((r) => {return r.ReadArrayAllocated<SVDoRoiMsg>();});
            GenericReader<TownProject>.SetRead((r) => {return new TownProject() { projectName = r.ReadStringAllocated(), projectType = ReadProjectType(r), zoneIDToUnlock = r.ReadInt32(), bonusAnimalCapacity = r.ReadInt32(), targetCoins = r.ReadInt32(), currentCoins = r.ReadInt32(), isCompleted = r.ReadBoolean()};});
            GenericReader<ProjectType>.SetRead((r) => {return (ProjectType)r.ReadInt32();});
            GenericReader<Vector3[]>.SetRead((r) => {return r.ReadArrayAllocated<Vector3>();});
            // Like PlayerStats, WorldBossPetAvatar is resolved as a network behaviour reference
            // and cast, throwing InvalidCastException if the object found is a different behaviour
            // type.
            GenericReader<WorldBossPetAvatar>.SetRead((r) => {return ((WorldBossPetAvatar)r.ReadNetworkBehaviour());});
            // All five seasonal leaderboard row types use null-flagged readers. The list
            // registration right after each one relies on that element reader.
            GenericReader<SpringTopData>.SetRead(ReadSpringTopData);
            GenericReader<List<SpringTopData>>.SetRead((r) => {return r.ReadList<SpringTopData>();});
            GenericReader<SummerTopData>.SetRead(ReadSummerTopData);
            GenericReader<List<SummerTopData>>.SetRead((r) => {return r.ReadList<SummerTopData>();});
            GenericReader<AutumnTopData>.SetRead(ReadAutumnTopData);
            GenericReader<List<AutumnTopData>>.SetRead((r) => {return r.ReadList<AutumnTopData>();});
            GenericReader<WinterTopData>.SetRead(ReadWinterTopData);
            GenericReader<List<WinterTopData>>.SetRead((r) => {return r.ReadList<WinterTopData>();});
            GenericReader<YearlyTopData>.SetRead(ReadYearlyTopData);
            GenericReader<List<YearlyTopData>>.SetRead((r) => {return r.ReadList<YearlyTopData>();});
        }

        /// <summary>
        /// Reads a single 32-bit clientBuild. There is no null flag, so every call returns a new
        /// instance.
        /// </summary>
        public static GameVersionRequestBroadcast ReadGameVersionRequestBroadcast(Reader reader)
        {
            return new GameVersionRequestBroadcast() { clientBuild = reader.ReadInt32() };
        }

        /// <summary>
        /// The two strings downloadLink and message are read back to back. If the sender swapped
        /// them, their meanings would swap silently instead of the read failing.
        /// </summary>
        public static GameVersionInfoBroadcast ReadGameVersionInfoBroadcast(Reader reader)
        {
            return new GameVersionInfoBroadcast() { latestBuild = reader.ReadInt32(), downloadLink = reader.ReadStringAllocated(), message = reader.ReadStringAllocated() };
        }

        /// <summary>
        /// sangDen is read as a 64-bit integer. Reading it with a narrower method would leave part
        /// of the value in the stream and misalign everything read after it.
        /// </summary>
        public static KdCauBroadcast ReadKdCauBroadcast(Reader reader)
        {
            return new KdCauBroadcast() { sangDen = reader.ReadInt64() };
        }

        /// <summary>
        /// Decodes only targetCharName, with no null flag in front of it.
        /// </summary>
        public static RequestPlayerInfoBroadcast ReadRequestPlayerInfoBroadcast(Reader reader)
        {
            return new RequestPlayerInfoBroadcast() { targetCharName = reader.ReadStringAllocated() };
        }

        /// <summary>
        /// Wraps one PlayerEquipmentInfo. When the sender marked it null, info comes back null and
        /// only that flag is consumed for it.
        /// </summary>
        public static ResponsePlayerInfoBroadcast ReadResponsePlayerInfoBroadcast(Reader reader)
        {
            return new ResponsePlayerInfoBroadcast() { info = ReadPlayerEquipmentInfo(reader) };
        }

        /// <summary>
        /// Decodes a player name, five per-slot arrays and four float totals. The arrays are
        /// independent on the wire, so nothing here checks that equippedItemNames, upgradeLevels
        /// and the three bonus arrays have the same length.
        /// </summary>
        public static PlayerEquipmentInfo ReadPlayerEquipmentInfo(Reader reader)
        {
            // A true flag means the sender wrote null and no fields follow, so the method returns
            // before reading anything else. A false flag means all ten fields come next, starting
            // with playerName.
            if (reader.ReadBoolean())
                return null;
            return new PlayerEquipmentInfo()
            {
                playerName = reader.ReadStringAllocated(),
                equippedItemNames = ReadStringArray(reader),
                upgradeLevels = ReadInt32Array(reader),
                bonusHealthPerSlot = ReadSingleArray(reader),
                bonusSpeedPerSlot = ReadSingleArray(reader),
                bonusExpPerSlot = ReadSingleArray(reader),
                totalMaxHP = reader.ReadSingle(),
                totalBonusExp = reader.ReadSingle(),
                totalBonusSell = reader.ReadSingle(),
                totalBonusSpeed = reader.ReadSingle()
            };
        }

        /// <summary>
        /// Shared string array helper, called by ReadPlayerEquipmentInfo and by the hww alias.
        /// </summary>
        public static string[] ReadStringArray(Reader reader)
        {
            return reader.ReadArrayAllocated<string>();
        }

        /// <summary>
        /// Shared int array helper, reused by PlayerEquipmentInfo, TcGiaoDienDong, the two reward
        /// arrays of DigRankMsg and the hwx alias.
        /// </summary>
        public static int[] ReadInt32Array(Reader reader)
        {
            return reader.ReadArrayAllocated<int>();
        }

        /// <summary>
        /// Float array helper behind the three per-slot bonus arrays and the hwy alias.
        /// </summary>
        public static float[] ReadSingleArray(Reader reader)
        {
            return reader.ReadArrayAllocated<float>();
        }

        // Tên rút gọn mà mã RPC sinh sẵn trong các file PlayerStats gọi.
        public static int[] hwx(Reader reader) => ReadInt32Array(reader);
        /// <summary>
        /// Each short name simply forwards to its full helper. It reads exactly the same bytes, and
        /// any change to the helper reaches callers of the short name too.
        /// </summary>
        public static string[] hww(Reader reader) => ReadStringArray(reader);
        public static float[] hwy(Reader reader) => ReadSingleArray(reader);

        /// <summary>
        /// senderName comes before message in the stream.
        /// </summary>
        public static WorldChatBroadcastMsg ReadWorldChatBroadcastMsg(Reader reader)
        {
            return new WorldChatBroadcastMsg() { senderName = reader.ReadStringAllocated(), message = reader.ReadStringAllocated() };
        }

        /// <summary>
        /// The cast accepts any 32-bit value, so out-of-range numbers are passed on as RPSChoice
        /// unchanged.
        /// </summary>
        public static RPSChoice ReadRPSChoice(Reader reader)
        {
            return (RPSChoice)reader.ReadInt32();
        }

        /// <summary>
        /// Each list carries its own length, so an empty list still consumes that count. The lists
        /// after it therefore stay aligned even when earlier ones hold no entries.
        /// </summary>
        public static ArenaUIDataPayload ReadArenaUIDataPayload(Reader reader)
        {
            return new ArenaUIDataPayload()
            {
                month = reader.ReadInt32(),
                year = reader.ReadInt32(),
                isRegistered = reader.ReadBoolean(),
                myRank = reader.ReadInt32(),
                hasClaimed = reader.ReadBoolean(),
                prevStandings = ReadArenaStandingDataList(reader),
                allMatches = ReadArenaMatchDataList(reader),
                allRegs = ReadArenaRegistrationDataList(reader),
                standings = ReadArenaStandingDataList(reader)
            };
        }

        /// <summary>
        /// Reads eleven fields in initializer order: four integers, the strings ownerName and
        /// petBaseId, then points, wins, draws, losses and finalRank. There is no null flag, so
        /// each call returns a new instance.
        /// </summary>
        public static DatabaseManager.ArenaStandingData ReadArenaStandingData(Reader reader)
        {
            return new DatabaseManager.ArenaStandingData()
            {
                id = reader.ReadInt32(),
                month = reader.ReadInt32(),
                year = reader.ReadInt32(),
                regId = reader.ReadInt32(),
                ownerName = reader.ReadStringAllocated(),
                petBaseId = reader.ReadStringAllocated(),
                points = reader.ReadInt32(),
                wins = reader.ReadInt32(),
                draws = reader.ReadInt32(),
                losses = reader.ReadInt32(),
                finalRank = reader.ReadInt32()
            };
        }

        /// <summary>
        /// Called twice by ReadArenaUIDataPayload, first for prevStandings and last for standings.
        /// </summary>
        public static List<DatabaseManager.ArenaStandingData> ReadArenaStandingDataList(Reader reader)
        {
            return reader.ReadList<DatabaseManager.ArenaStandingData>();
        }

        /// <summary>
        /// winnerRegId is read whether or not isDraw is true, so a draw still carries a winner
        /// value in the stream. The record ends with the two booleans isDraw and simulated.
        /// </summary>
        public static DatabaseManager.ArenaMatchData ReadArenaMatchData(Reader reader)
        {
            return new DatabaseManager.ArenaMatchData()
            {
                id = reader.ReadInt32(),
                month = reader.ReadInt32(),
                year = reader.ReadInt32(),
                roundNumber = reader.ReadInt32(),
                regId1 = reader.ReadInt32(),
                regId2 = reader.ReadInt32(),
                winnerRegId = reader.ReadInt32(),
                isDraw = reader.ReadBoolean(),
                simulated = reader.ReadBoolean()
            };
        }

        /// <summary>
        /// Decodes allMatches through the ArenaMatchData reader registered at startup.
        /// </summary>
        public static List<DatabaseManager.ArenaMatchData> ReadArenaMatchDataList(Reader reader)
        {
            return reader.ReadList<DatabaseManager.ArenaMatchData>();
        }

        /// <summary>
        /// Reads sixteen fields, the most of the arena records. petCrit is the only float and comes
        /// right before the two snapshot counts, with hasClaimedReward last.
        /// </summary>
        public static DatabaseManager.ArenaRegistrationData ReadArenaRegistrationData(Reader reader)
        {
            return new DatabaseManager.ArenaRegistrationData()
            {
                id = reader.ReadInt32(),
                month = reader.ReadInt32(),
                year = reader.ReadInt32(),
                ownerName = reader.ReadStringAllocated(),
                petUid = reader.ReadStringAllocated(),
                petBaseId = reader.ReadStringAllocated(),
                petLevel = reader.ReadInt32(),
                petStar = reader.ReadInt32(),
                petHp = reader.ReadInt32(),
                petAtk = reader.ReadInt32(),
                petDef = reader.ReadInt32(),
                petSkillCharge = reader.ReadInt32(),
                petCrit = reader.ReadSingle(),
                totalWinsSnapshot = reader.ReadInt32(),
                totalMatchesSnapshot = reader.ReadInt32(),
                hasClaimedReward = reader.ReadBoolean()
            };
        }

        /// <summary>
        /// Decodes allRegs, the third of the four lists in ArenaUIDataPayload.
        /// </summary>
        public static List<DatabaseManager.ArenaRegistrationData> ReadArenaRegistrationDataList(Reader reader)
        {
            return reader.ReadList<DatabaseManager.ArenaRegistrationData>();
        }

        /// <summary>
        /// Reads a bool array as one standalone value through ReadArrayAllocated.
        /// </summary>
        public static bool[] ReadBooleanArray(Reader reader)
        {
            return reader.ReadArrayAllocated<bool>();
        }

        /// <summary>
        /// The resolved network behaviour is cast to PlayerStats. A behaviour of another type
        /// throws InvalidCastException here rather than returning null.
        /// </summary>
        public static PlayerStats ReadPlayerStats(Reader reader)
        {
            return (PlayerStats)reader.ReadNetworkBehaviour();
        }

        /// <summary>
        /// Null-flagged like PlayerEquipmentInfo. loai is one unpacked byte, so it holds 0 to 255.
        /// </summary>
        public static KdDongBang ReadKdDongBang(Reader reader)
        {
            if (reader.ReadBoolean())
                return null;
            return new KdDongBang()
            {
                tenA = reader.ReadStringAllocated(),
                tenB = reader.ReadStringAllocated(),
                ngay = reader.ReadInt32(),
                loai = reader.ReadUInt8Unpacked()
            };
        }

        /// <summary>
        /// Each element passes through ReadKdDongBang with its own null flag. For example, a true
        /// flag on the third element yields an array whose index 2 is null while the others are
        /// filled.
        /// </summary>
        public static KdDongBang[] ReadKdDongBangArray(Reader reader)
        {
            return reader.ReadArrayAllocated<KdDongBang>();
        }

        /// <summary>
        /// Seventeen fields follow the null flag, mixing strings, a byte, integers and booleans.
        /// The tt-prefixed group closes the record, with ttSangDen as its only 64-bit value.
        /// </summary>
        public static KdThongTin ReadKdThongTin(Reader reader)
        {
            if (reader.ReadBoolean())
                return null;
            return new KdThongTin()
            {
                nguoiAy = reader.ReadStringAllocated(),
                loai = reader.ReadUInt8Unpacked(),
                ngay = reader.ReadInt32(),
                daLe = reader.ReadBoolean(),
                nguoiAyOnline = reader.ReadBoolean(),
                mapNguoiAy = reader.ReadStringAllocated(),
                giayChoDichChuyen = reader.ReadInt32(),
                xinChiaTayBoi = reader.ReadStringAllocated(),
                ngayConLaiChiaTay = reader.ReadInt32(),
                coTheTuChia = reader.ReadBoolean(),
                leTrangThai = reader.ReadStringAllocated(),
                thatTichChay = reader.ReadBoolean(),
                ttTienDo = reader.ReadInt32(),
                ttMucTieu = reader.ReadInt32(),
                ttCuaCap = reader.ReadInt32(),
                ttXong = reader.ReadBoolean(),
                ttSangDen = reader.ReadInt64()
            };
        }

        /// <summary>
        /// Reads the null flag, then winnerPetId, then the turn list. Each turn in that list
        /// carries its own null flag through ReadCombatTurn.
        /// </summary>
        public static PetCombatManager.CombatResult ReadCombatResult(Reader reader)
        {
            if (reader.ReadBoolean())
                return null;
            return new PetCombatManager.CombatResult()
            {
                winnerPetId = reader.ReadStringAllocated(),
                turns = ReadCombatTurnList(reader)
            };
        }

        /// <summary>
        /// pet1Action and pet2Action are enums decoded as 32-bit integers through ReadPetAction.
        /// After them come six integers, and logMessage is the last field.
        /// </summary>
        public static PetCombatManager.CombatTurn ReadCombatTurn(Reader reader)
        {
            if (reader.ReadBoolean())
                return null;
            return new PetCombatManager.CombatTurn()
            {
                turnNumber = reader.ReadInt32(),
                pet1Action = ReadPetAction(reader),
                pet2Action = ReadPetAction(reader),
                pet1DamageDealt = reader.ReadInt32(),
                pet2DamageDealt = reader.ReadInt32(),
                pet1HealAmount = reader.ReadInt32(),
                pet2HealAmount = reader.ReadInt32(),
                pet1HpLeft = reader.ReadInt32(),
                pet2HpLeft = reader.ReadInt32(),
                logMessage = reader.ReadStringAllocated()
            };
        }

        /// <summary>
        /// Same unchecked integer-to-enum cast as ReadRPSChoice.
        /// </summary>
        public static PetCombatManager.PetAction ReadPetAction(Reader reader)
        {
            return (PetCombatManager.PetAction)reader.ReadInt32();
        }

        /// <summary>
        /// Used by ReadCombatResult for the turns field, so every element goes through the
        /// null-flagged CombatTurn reader.
        /// </summary>
        public static List<PetCombatManager.CombatTurn> ReadCombatTurnList(Reader reader)
        {
            return reader.ReadList<PetCombatManager.CombatTurn>();
        }

        /// <summary>
        /// Fifteen fields follow the null flag. isFollowing is the only boolean and sits between
        /// currentExp and totalMatches, and the three hn fields close the record.
        /// </summary>
        public static GameSave.PlayerPetData ReadPlayerPetData(Reader reader)
        {
            if (reader.ReadBoolean())
                return null;
            return new GameSave.PlayerPetData()
            {
                id = reader.ReadStringAllocated(),
                petId = reader.ReadStringAllocated(),
                starLevel = reader.ReadInt32(),
                currentLevel = reader.ReadInt32(),
                currentExp = reader.ReadInt32(),
                isFollowing = reader.ReadBoolean(),
                totalMatches = reader.ReadInt32(),
                totalWins = reader.ReadInt32(),
                thanhTayHp = reader.ReadInt32(),
                thanhTayAtk = reader.ReadInt32(),
                thanhTayDef = reader.ReadInt32(),
                thanhTayBac = reader.ReadInt32(),
                hnHp = reader.ReadInt32(),
                hnAtk = reader.ReadInt32(),
                hnDef = reader.ReadInt32()
            };
        }

        /// <summary>
        /// gioiTinh is the only integer. The other five fields are strings, read in the order ten,
        /// danhHieu, canh, haoRaldavex, trangPhuc.
        /// </summary>
        public static NgoaiHinhDong ReadNgoaiHinhDong(Reader reader)
        {
            if (reader.ReadBoolean())
                return null;
            return new NgoaiHinhDong()
            {
                ten = reader.ReadStringAllocated(),
                gioiTinh = reader.ReadInt32(),
                danhHieu = reader.ReadStringAllocated(),
                canh = reader.ReadStringAllocated(),
                haoRaldavex = reader.ReadStringAllocated(),
                trangPhuc = reader.ReadStringAllocated()
            };
        }

        /// <summary>
        /// Builds the array from null-flagged elements, so individual entries can be null.
        /// </summary>
        public static NgoaiHinhDong[] ReadNgoaiHinhDongArray(Reader reader)
        {
            return reader.ReadArrayAllocated<NgoaiHinhDong>();
        }

        /// <summary>
        /// Reads a long array as a standalone value through ReadArrayAllocated.
        /// </summary>
        public static long[] ReadInt64Array(Reader reader)
        {
            return reader.ReadArrayAllocated<long>();
        }

        /// <summary>
        /// After hang, ten and four integers, the last five fields from gioiTinh to trangPhuc have
        /// the same types and order as those in NgoaiHinhDong.
        /// </summary>
        public static BangVangDong ReadBangVangDong(Reader reader)
        {
            if (reader.ReadBoolean())
                return null;
            return new BangVangDong()
            {
                hang = reader.ReadInt32(),
                ten = reader.ReadStringAllocated(),
                capDo = reader.ReadInt32(),
                xu = reader.ReadInt32(),
                kimCuong = reader.ReadInt32(),
                diem = reader.ReadInt32(),
                gioiTinh = reader.ReadInt32(),
                danhHieu = reader.ReadStringAllocated(),
                canh = reader.ReadStringAllocated(),
                haoRaldavex = reader.ReadStringAllocated(),
                trangPhuc = reader.ReadStringAllocated()
            };
        }

        /// <summary>
        /// Elements carry their own null flag through ReadBangVangDong.
        /// </summary>
        public static BangVangDong[] ReadBangVangDongArray(Reader reader)
        {
            return reader.ReadArrayAllocated<BangVangDong>();
        }

        /// <summary>
        /// tongKiem and camDangToi are 64-bit, all other numbers are 32-bit, and laAdmin is the
        /// only boolean.
        /// </summary>
        public static TcViDong ReadTcViDong(Reader reader)
        {
            if (reader.ReadBoolean())
                return null;
            return new TcViDong()
            {
                ruby = reader.ReadInt32(),
                tongKiem = reader.ReadInt64(),
                rubyTimNgay = reader.ReadInt32(),
                rubyXuNgay = reader.ReadInt32(),
                rubyKcNgay = reader.ReadInt32(),
                giaiDoNgay = reader.ReadInt32(),
                pkNgay = reader.ReadInt32(),
                baiNgay = reader.ReadInt32(),
                laAdmin = reader.ReadBoolean(),
                tuan = reader.ReadInt32(),
                chuDeTuan = reader.ReadStringAllocated(),
                camDangToi = reader.ReadInt64(),
                nguoiTheoDoi = reader.ReadInt32(),
                dangTheoDoi = reader.ReadInt32()
            };
        }

        /// <summary>
        /// Twenty-five fields follow the null flag. icon and gocIcon are byte arrays read with
        /// their own size prefix into newly allocated arrays, and id, luc and goc are 64-bit.
        /// </summary>
        public static TcBaiDong ReadTcBaiDong(Reader reader)
        {
            if (reader.ReadBoolean())
                return null;
            // The object initializer is evaluated top to bottom. Moving one member, for example
            // luc above tim, would change which bytes each field receives without any error at
            // read time.
            return new TcBaiDong()
            {
                id = reader.ReadInt64(),
                ten = reader.ReadStringAllocated(),
                icon = reader.ReadUInt8ArrayAndSizeAllocated(),
                loai = reader.ReadUInt8Unpacked(),
                tim = reader.ReadInt32(),
                bl = reader.ReadInt32(),
                daTim = reader.ReadBoolean(),
                cuaToi = reader.ReadBoolean(),
                luc = reader.ReadInt64(),
                daGiai = reader.ReadBoolean(),
                nguoiGiai = reader.ReadStringAllocated(),
                dapAn = reader.ReadStringAllocated(),
                manh = reader.ReadInt32(),
                goc = reader.ReadInt64(),
                gocTen = reader.ReadStringAllocated(),
                gocIcon = reader.ReadUInt8ArrayAndSizeAllocated(),
                dayLen = reader.ReadBoolean(),
                dangTheoDoi = reader.ReadBoolean(),
                tuan = reader.ReadInt32(),
                baoCao = reader.ReadInt32(),
                an = reader.ReadBoolean(),
                luotDoanCon = reader.ReadInt32(),
                bia = reader.ReadInt32(),
                khung = reader.ReadInt32(),
                hieuUng = reader.ReadInt32()
            };
        }

        /// <summary>
        /// Elements are read one by one through ReadTcBaiDong, each with its own null flag.
        /// </summary>
        public static TcBaiDong[] ReadTcBaiDongArray(Reader reader)
        {
            return reader.ReadArrayAllocated<TcBaiDong>();
        }

        /// <summary>
        /// Reads ten, then a size-prefixed icon byte array, then luc as a 64-bit value.
        /// </summary>
        public static TcBlDong ReadTcBlDong(Reader reader)
        {
            if (reader.ReadBoolean())
                return null;
            return new TcBlDong()
            {
                ten = reader.ReadStringAllocated(),
                icon = reader.ReadUInt8ArrayAndSizeAllocated(),
                luc = reader.ReadInt64()
            };
        }

        /// <summary>
        /// Array of null-flagged TcBlDong elements.
        /// </summary>
        public static TcBlDong[] ReadTcBlDongArray(Reader reader)
        {
            return reader.ReadArrayAllocated<TcBlDong>();
        }

        /// <summary>
        /// tongTim is the only 64-bit value. ketDuyen is the only string besides ten and closes the
        /// record.
        /// </summary>
        public static TcHoSoDong ReadTcHoSoDong(Reader reader)
        {
            if (reader.ReadBoolean())
                return null;
            return new TcHoSoDong()
            {
                ten = reader.ReadStringAllocated(),
                baiSo = reader.ReadInt32(),
                nguoiTheoDoi = reader.ReadInt32(),
                dangTheoDoi = reader.ReadInt32(),
                toiTheoDoi = reader.ReadBoolean(),
                manh = reader.ReadInt32(),
                laToi = reader.ReadBoolean(),
                tongTim = reader.ReadInt64(),
                bia = reader.ReadInt32(),
                khung = reader.ReadInt32(),
                hieuUng = reader.ReadInt32(),
                ketDuyen = reader.ReadStringAllocated()
            };
        }

        /// <summary>
        /// Reads five 32-bit integers after the null flag, in the order id, gia, daBan, gioiHan,
        /// soCo.
        /// </summary>
        public static TcShopDong ReadTcShopDong(Reader reader)
        {
            if (reader.ReadBoolean())
                return null;
            return new TcShopDong()
            {
                id = reader.ReadInt32(),
                gia = reader.ReadInt32(),
                daBan = reader.ReadInt32(),
                gioiHan = reader.ReadInt32(),
                soCo = reader.ReadInt32()
            };
        }

        /// <summary>
        /// Array of null-flagged TcShopDong elements.
        /// </summary>
        public static TcShopDong[] ReadTcShopDongArray(Reader reader)
        {
            return reader.ReadArrayAllocated<TcShopDong>();
        }

        /// <summary>
        /// giayCon is the only float. icon is a size-prefixed byte array between soCau and diemToi,
        /// and the two strings ketQua and dapAnCauTruoc close the record.
        /// </summary>
        public static TcPkDong ReadTcPkDong(Reader reader)
        {
            if (reader.ReadBoolean())
                return null;
            return new TcPkDong()
            {
                trangThai = reader.ReadInt32(),
                doiThu = reader.ReadStringAllocated(),
                cau = reader.ReadInt32(),
                soCau = reader.ReadInt32(),
                icon = reader.ReadUInt8ArrayAndSizeAllocated(),
                diemToi = reader.ReadInt32(),
                diemDoi = reader.ReadInt32(),
                giayCon = reader.ReadSingle(),
                ketQua = reader.ReadStringAllocated(),
                dapAnCauTruoc = reader.ReadStringAllocated()
            };
        }

        /// <summary>
        /// Reads four fields after the null flag: the string ten and three integers.
        /// </summary>
        public static TcBxhDong ReadTcBxhDong(Reader reader)
        {
            if (reader.ReadBoolean())
                return null;
            return new TcBxhDong()
            {
                ten = reader.ReadStringAllocated(),
                diem = reader.ReadInt32(),
                thang = reader.ReadInt32(),
                thua = reader.ReadInt32()
            };
        }

        /// <summary>
        /// Array of null-flagged TcBxhDong elements.
        /// </summary>
        public static TcBxhDong[] ReadTcBxhDongArray(Reader reader)
        {
            return reader.ReadArrayAllocated<TcBxhDong>();
        }

        /// <summary>
        /// daCo is read first as a length-prefixed int array, and bia, khung and hieuUng are read
        /// only after the whole array has been consumed.
        /// </summary>
        public static TcGiaoDienDong ReadTcGiaoDienDong(Reader reader)
        {
            if (reader.ReadBoolean())
                return null;
            return new TcGiaoDienDong()
            {
                daCo = ReadInt32Array(reader),
                bia = reader.ReadInt32(),
                khung = reader.ReadInt32(),
                hieuUng = reader.ReadInt32()
            };
        }

        /// <summary>
        /// No null flag. state, flip and the unsigned ver are read, and a new value is returned on
        /// each call.
        /// </summary>
        public static DogAI.DogAnimState ReadDogAnimState(Reader reader)
        {
            return new DogAI.DogAnimState() { state = reader.ReadStringAllocated(), flip = reader.ReadBoolean(), ver = reader.ReadUInt32() };
        }

        /// <summary>
        /// Reads charName then votes.
        /// </summary>
        public static CandidateSyncData ReadCandidateSyncData(Reader reader)
        {
            return new CandidateSyncData() { charName = reader.ReadStringAllocated(), votes = reader.ReadInt32() };
        }

        /// <summary>
        /// Reads itemName then price.
        /// </summary>
        public static ShopSlot ReadShopSlot(Reader reader)
        {
            return new ShopSlot() { itemName = reader.ReadStringAllocated(), price = reader.ReadInt32() };
        }

        /// <summary>
        /// Reads the same first two fields as ShopSlot, plus currentStock.
        /// </summary>
        public static MysteryShopSlot ReadMysteryShopSlot(Reader reader)
        {
            return new MysteryShopSlot() { itemName = reader.ReadStringAllocated(), price = reader.ReadInt32(), currentStock = reader.ReadInt32() };
        }

        /// <summary>
        /// Starts like ShopSlot, then adds two booleans in the order traBangKimCuong, laHangCoDinh.
        /// </summary>
        public static QuanAnSlot ReadQuanAnSlot(Reader reader)
        {
            return new QuanAnSlot() { itemName = reader.ReadStringAllocated(), price = reader.ReadInt32(), traBangKimCuong = reader.ReadBoolean(), laHangCoDinh = reader.ReadBoolean() };
        }

        /// <summary>
        /// Reads a single 32-bit diamondToGold.
        /// </summary>
        public static BlackMarketInfoMsg ReadBlackMarketInfoMsg(Reader reader)
        {
            return new BlackMarketInfoMsg() { diamondToGold = reader.ReadInt32() };
        }

        /// <summary>
        /// A boolean, a string, then a boolean, the same layout ReadWandererResultMsg uses.
        /// </summary>
        public static BlackMarketResultMsg ReadBlackMarketResultMsg(Reader reader)
        {
            return new BlackMarketResultMsg() { ok = reader.ReadBoolean(), message = reader.ReadStringAllocated(), refreshInfo = reader.ReadBoolean() };
        }

        /// <summary>
        /// khoVang, khoKimCuong, khoXp and tongGioLam are 64-bit, and mau and mauToiDa are floats.
        /// The slot array kho is read last, after all twelve scalars.
        /// </summary>
        public static CloneStateMsg ReadCloneStateMsg(Reader reader)
        {
            return new CloneStateMsg()
            {
                coPhanThan = reader.ReadBoolean(),
                nghe = reader.ReadInt32(),
                mau = reader.ReadSingle(),
                mauToiDa = reader.ReadSingle(),
                khoVang = reader.ReadInt64(),
                khoKimCuong = reader.ReadInt64(),
                khoXp = reader.ReadInt64(),
                tongGioLam = reader.ReadInt64(),
                gioiHanRua = reader.ReadInt32(),
                nhipPhut = reader.ReadInt32(),
                doBenMayDao = reader.ReadInt32(),
                tranHoiMau = reader.ReadInt32(),
                kho = ReadCloneSlotMsgArray(reader)
            };
        }

        /// <summary>
        /// Reads tenMon then soLuong.
        /// </summary>
        public static CloneSlotMsg ReadCloneSlotMsg(Reader reader)
        {
            return new CloneSlotMsg() { tenMon = reader.ReadStringAllocated(), soLuong = reader.ReadInt32() };
        }

        /// <summary>
        /// Array of CloneSlotMsg elements, each decoded through the registered reader without a
        /// null flag.
        /// </summary>
        public static CloneSlotMsg[] ReadCloneSlotMsgArray(Reader reader)
        {
            return reader.ReadArrayAllocated<CloneSlotMsg>();
        }

        /// <summary>
        /// The point array diem sits between the durability integers and doiBanDo. Every point must
        /// be consumed before the remaining integers and ghiChu can be read.
        /// </summary>
        public static DigStateMsg ReadDigStateMsg(Reader reader)
        {
            return new DigStateMsg()
            {
                coMayDao = reader.ReadBoolean(),
                doBenConLai = reader.ReadInt32(),
                doBenToiDa = reader.ReadInt32(),
                diem = ReadDigPointMsgArray(reader),
                doiBanDo = reader.ReadInt32(),
                demKhongRaThe = reader.ReadInt32(),
                nguongBaoDam = reader.ReadInt32(),
                ghiChu = reader.ReadStringAllocated()
            };
        }

        /// <summary>
        /// x and y are two separate floats, not a Vector2, and come after the two strings; daDao is
        /// last.
        /// </summary>
        public static DigPointMsg ReadDigPointMsg(Reader reader)
        {
            return new DigPointMsg() { maMoc = reader.ReadStringAllocated(), tenScene = reader.ReadStringAllocated(), x = reader.ReadSingle(), y = reader.ReadSingle(), daDao = reader.ReadBoolean() };
        }

        /// <summary>
        /// Array of DigPointMsg elements.
        /// </summary>
        public static DigPointMsg[] ReadDigPointMsgArray(Reader reader)
        {
            return reader.ReadArrayAllocated<DigPointMsg>();
        }

        /// <summary>
        /// Strings and integers alternate. diemBiNguoi is the only boolean, placed just before the
        /// closing ghiChu.
        /// </summary>
        public static DigResultMsg ReadDigResultMsg(Reader reader)
        {
            return new DigResultMsg()
            {
                ketCuc = reader.ReadInt32(),
                tenVatPham = reader.ReadStringAllocated(),
                bacThe = reader.ReadInt32(),
                maMocVuaDao = reader.ReadStringAllocated(),
                diemBiNguoi = reader.ReadBoolean(),
                ghiChu = reader.ReadStringAllocated()
            };
        }

        /// <summary>
        /// The row array comes first, and the page numbers trang and tongSoTrang follow it.
        /// </summary>
        public static CardPricePageMsg ReadCardPricePageMsg(Reader reader)
        {
            return new CardPricePageMsg() { dong = ReadCardPriceRowArray(reader), trang = reader.ReadInt32(), tongSoTrang = reader.ReadInt32() };
        }

        /// <summary>
        /// giaThuMua is the only 64-bit field; every other number is 32-bit.
        /// </summary>
        public static CardPriceRow ReadCardPriceRow(Reader reader)
        {
            return new CardPriceRow()
            {
                maThe = reader.ReadStringAllocated(),
                tenThe = reader.ReadStringAllocated(),
                bac = reader.ReadInt32(),
                daPhat = reader.ReadInt32(),
                hanNgach = reader.ReadInt32(),
                giaThuMua = reader.ReadInt64(),
                minhDangCo = reader.ReadInt32()
            };
        }

        /// <summary>
        /// Array of CardPriceRow elements.
        /// </summary>
        public static CardPriceRow[] ReadCardPriceRowArray(Reader reader)
        {
            return reader.ReadArrayAllocated<CardPriceRow>();
        }

        /// <summary>
        /// After the row array come three 32-bit integers, the 64-bit giaTriCuaMinh and the float
        /// giayConLai. Two int arrays close the message, thuongVang first and then thuongKimCuong.
        /// </summary>
        public static DigRankMsg ReadDigRankMsg(Reader reader)
        {
            return new DigRankMsg()
            {
                dong = ReadDigRankRowArray(reader),
                hangCuaMinh = reader.ReadInt32(),
                giaTriCuaMinh = reader.ReadInt64(),
                thangGame = reader.ReadInt32(),
                soQuaCho = reader.ReadInt32(),
                giayConLai = reader.ReadSingle(),
                thuongVang = ReadInt32Array(reader),
                thuongKimCuong = ReadInt32Array(reader)
            };
        }

        /// <summary>
        /// giaTri is the only 64-bit field, and laMinh is the closing boolean.
        /// </summary>
        public static DigRankRow ReadDigRankRow(Reader reader)
        {
            return new DigRankRow()
            {
                hang = reader.ReadInt32(),
                ten = reader.ReadStringAllocated(),
                giaTri = reader.ReadInt64(),
                soThe = reader.ReadInt32(),
                theQuy = reader.ReadStringAllocated(),
                laMinh = reader.ReadBoolean()
            };
        }

        /// <summary>
        /// Array of DigRankRow elements.
        /// </summary>
        public static DigRankRow[] ReadDigRankRowArray(Reader reader)
        {
            return reader.ReadArrayAllocated<DigRankRow>();
        }

        /// <summary>
        /// The recipe array is nested three deep: recipes, each recipe's ingredient array, and each
        /// ingredient's fields.
        /// </summary>
        public static DoiDanhSachMsg ReadDoiDanhSachMsg(Reader reader)
        {
            return new DoiDanhSachMsg() { congThuc = ReadDoiCongThucMsgArray(reader) };
        }

        /// <summary>
        /// nguyenLieu is read in the middle of the recipe, so each ingredient array is fully
        /// consumed before maNhan.
        /// </summary>
        public static DoiCongThucMsg ReadDoiCongThucMsg(Reader reader)
        {
            return new DoiCongThucMsg()
            {
                chiSo = reader.ReadInt32(),
                ten = reader.ReadStringAllocated(),
                nguyenLieu = ReadDoiNguyenLieuMsgArray(reader),
                maNhan = reader.ReadStringAllocated(),
                tenNhan = reader.ReadStringAllocated(),
                soLuongNhan = reader.ReadInt32(),
                duNguyenLieu = reader.ReadBoolean()
            };
        }

        /// <summary>
        /// Two strings, then the two integers canCo and dangCo.
        /// </summary>
        public static DoiNguyenLieuMsg ReadDoiNguyenLieuMsg(Reader reader)
        {
            return new DoiNguyenLieuMsg() { maVatPham = reader.ReadStringAllocated(), tenHienThi = reader.ReadStringAllocated(), canCo = reader.ReadInt32(), dangCo = reader.ReadInt32() };
        }

        /// <summary>
        /// Array of DoiNguyenLieuMsg elements.
        /// </summary>
        public static DoiNguyenLieuMsg[] ReadDoiNguyenLieuMsgArray(Reader reader)
        {
            return reader.ReadArrayAllocated<DoiNguyenLieuMsg>();
        }

        /// <summary>
        /// Array of DoiCongThucMsg elements, each of which holds its own ingredient array.
        /// </summary>
        public static DoiCongThucMsg[] ReadDoiCongThucMsgArray(Reader reader)
        {
            return reader.ReadArrayAllocated<DoiCongThucMsg>();
        }

        /// <summary>
        /// Reads a string list through ReadList, which reads the element count first.
        /// </summary>
        public static List<string> ReadStringList(Reader reader)
        {
            return reader.ReadList<string>();
        }

        /// <summary>
        /// Reads name then isOnline.
        /// </summary>
        public static PlayerFriendManager.FriendInfo ReadFriendInfo(Reader reader)
        {
            return new PlayerFriendManager.FriendInfo() { name = reader.ReadStringAllocated(), isOnline = reader.ReadBoolean() };
        }

        /// <summary>
        /// List of FriendInfo elements decoded through the reader registered at startup.
        /// </summary>
        public static List<PlayerFriendManager.FriendInfo> ReadFriendInfoList(Reader reader)
        {
            return reader.ReadList<PlayerFriendManager.FriendInfo>();
        }

        /// <summary>
        /// The string thang sits between the boolean nhanDuocNgay and the slot array cacNgay.
        /// </summary>
        public static LoginRewardStateMsg ReadLoginRewardStateMsg(Reader reader)
        {
            return new LoginRewardStateMsg()
            {
                dangMo = reader.ReadBoolean(),
                mocKeTiep = reader.ReadInt32(),
                nhanDuocNgay = reader.ReadBoolean(),
                thang = reader.ReadStringAllocated(),
                cacNgay = ReadLoginRewardSlotMsgArray(reader)
            };
        }

        /// <summary>
        /// loai is a 32-bit integer here, not a byte, and daNhan closes the record.
        /// </summary>
        public static LoginRewardSlotMsg ReadLoginRewardSlotMsg(Reader reader)
        {
            return new LoginRewardSlotMsg()
            {
                ngay = reader.ReadInt32(),
                tenMon = reader.ReadStringAllocated(),
                tenFileIcon = reader.ReadStringAllocated(),
                loai = reader.ReadInt32(),
                daNhan = reader.ReadBoolean()
            };
        }

        /// <summary>
        /// Array of LoginRewardSlotMsg elements.
        /// </summary>
        public static LoginRewardSlotMsg[] ReadLoginRewardSlotMsgArray(Reader reader)
        {
            return reader.ReadArrayAllocated<LoginRewardSlotMsg>();
        }

        /// <summary>
        /// Reads ten fields: four strings, then five integers, with isClaimed last. There is no
        /// null flag, so a new instance is returned every time.
        /// </summary>
        public static MailData ReadMailData(Reader reader)
        {
            return new MailData()
            {
                mailID = reader.ReadStringAllocated(),
                title = reader.ReadStringAllocated(),
                content = reader.ReadStringAllocated(),
                itemName = reader.ReadStringAllocated(),
                itemAmount = reader.ReadInt32(),
                coins = reader.ReadInt32(),
                diamonds = reader.ReadInt32(),
                tokenId = reader.ReadInt32(),
                tokenAmount = reader.ReadInt32(),
                isClaimed = reader.ReadBoolean()
            };
        }

        /// <summary>
        /// cooldownEndTime arrives as a string and is not parsed here. The required items list sits
        /// between questID and the two reward integers.
        /// </summary>
        public static DeliveryQuest ReadDeliveryQuest(Reader reader)
        {
            return new DeliveryQuest()
            {
                questID = reader.ReadStringAllocated(),
                requiredItems = ReadItemRequirementList(reader),
                rewardGold = reader.ReadInt32(),
                rewardExp = reader.ReadInt32(),
                isOnCooldown = reader.ReadBoolean(),
                cooldownEndTime = reader.ReadStringAllocated()
            };
        }

        /// <summary>
        /// Reads itemName then amount.
        /// </summary>
        public static ItemRequirement ReadItemRequirement(Reader reader)
        {
            return new ItemRequirement() { itemName = reader.ReadStringAllocated(), amount = reader.ReadInt32() };
        }

        /// <summary>
        /// List used for DeliveryQuest.requiredItems.
        /// </summary>
        public static List<ItemRequirement> ReadItemRequirementList(Reader reader)
        {
            return reader.ReadList<ItemRequirement>();
        }

        /// <summary>
        /// remainingTime and maxTime are floats read after the integer amount.
        /// </summary>
        public static PlayerRefineryMachine.CraftingTask ReadCraftingTask(Reader reader)
        {
            return new PlayerRefineryMachine.CraftingTask() { recipeName = reader.ReadStringAllocated(), amount = reader.ReadInt32(), remainingTime = reader.ReadSingle(), maxTime = reader.ReadSingle() };
        }

        /// <summary>
        /// Same layout as ItemRequirement: a string then an integer.
        /// </summary>
        public static PlayerRefineryMachine.PendingOutput ReadPendingOutput(Reader reader)
        {
            return new PlayerRefineryMachine.PendingOutput() { itemName = reader.ReadStringAllocated(), amount = reader.ReadInt32() };
        }

        /// <summary>
        /// tamBoKe comes after vongSuong, so the two Vector2 values are separated by three fields
        /// rather than read side by side.
        /// </summary>
        public static SVTranMsg ReadSVTranMsg(Reader reader)
        {
            return new SVTranMsg()
            {
                pha = reader.ReadUInt8Unpacked(),
                giayConLai = reader.ReadSingle(),
                soNguoiSong = reader.ReadInt32(),
                soNguoiDangCho = reader.ReadInt32(),
                tamBo = reader.ReadVector2(),
                banKinhBo = reader.ReadSingle(),
                banKinhBoKe = reader.ReadSingle(),
                vongSuong = reader.ReadUInt8Unpacked(),
                tamBoKe = reader.ReadVector2(),
                bienCo = reader.ReadUInt8Unpacked()
            };
        }

        /// <summary>
        /// Four SVMonMsg arrays are read first in the order baLo, vuKhi, kyNang, giap, each with
        /// nested SVDaMsg arrays. Then come one integer, five floats and a final integer. giap and
        /// giap_ are distinct fields, an array and a float.
        /// </summary>
        public static SVTuiMsg ReadSVTuiMsg(Reader reader)
        {
            return new SVTuiMsg()
            {
                baLo = ReadSVMonMsgArray(reader),
                vuKhi = ReadSVMonMsgArray(reader),
                kyNang = ReadSVMonMsgArray(reader),
                giap = ReadSVMonMsgArray(reader),
                oVuKhiDangCam = reader.ReadInt32(),
                mau = reader.ReadSingle(),
                mauToiDa = reader.ReadSingle(),
                mp = reader.ReadSingle(),
                mpToiDa = reader.ReadSingle(),
                giap_ = reader.ReadSingle(),
                diem = reader.ReadInt32()
            };
        }

        /// <summary>
        /// da is a nested array read before luyen, so luyen is found only after every SVDaMsg entry
        /// has been read.
        /// </summary>
        public static SVMonMsg ReadSVMonMsg(Reader reader)
        {
            return new SVMonMsg()
            {
                ma = reader.ReadStringAllocated(),
                bac = reader.ReadUInt8Unpacked(),
                soLuong = reader.ReadInt32(),
                maRieng = reader.ReadInt32(),
                da = ReadSVDaMsgArray(reader),
                luyen = reader.ReadSingle()
            };
        }

        /// <summary>
        /// Reads ma, the one-byte bac and maRieng.
        /// </summary>
        public static SVDaMsg ReadSVDaMsg(Reader reader)
        {
            return new SVDaMsg() { ma = reader.ReadStringAllocated(), bac = reader.ReadUInt8Unpacked(), maRieng = reader.ReadInt32() };
        }

        /// <summary>
        /// Array of SVDaMsg elements nested inside each SVMonMsg.
        /// </summary>
        public static SVDaMsg[] ReadSVDaMsgArray(Reader reader)
        {
            return reader.ReadArrayAllocated<SVDaMsg>();
        }

        /// <summary>
        /// Called four times by ReadSVTuiMsg, once per item group.
        /// </summary>
        public static SVMonMsg[] ReadSVMonMsgArray(Reader reader)
        {
            return reader.ReadArrayAllocated<SVMonMsg>();
        }

        /// <summary>
        /// The score table bang comes first, followed by four integers for the receiving player's
        /// own results.
        /// </summary>
        public static SVKetQuaMsg ReadSVKetQuaMsg(Reader reader)
        {
            return new SVKetQuaMsg()
            {
                bang = ReadSVDongDiemMsgArray(reader),
                diemCuaBan = reader.ReadInt32(),
                hangCuaBan = reader.ReadInt32(),
                diemTrongNgay = reader.ReadInt32(),
                hangTrongNgay = reader.ReadInt32()
            };
        }

        /// <summary>
        /// conSong is read before the two strings, and the one-byte bacVuKhi is the last field.
        /// </summary>
        public static SVDongDiemMsg ReadSVDongDiemMsg(Reader reader)
        {
            return new SVDongDiemMsg()
            {
                ten = reader.ReadStringAllocated(),
                diem = reader.ReadInt32(),
                soLanHa = reader.ReadInt32(),
                hang = reader.ReadInt32(),
                conSong = reader.ReadBoolean(),
                tuyetKy = reader.ReadStringAllocated(),
                vuKhi = reader.ReadStringAllocated(),
                bacVuKhi = reader.ReadUInt8Unpacked()
            };
        }

        /// <summary>
        /// Array of SVDongDiemMsg elements.
        /// </summary>
        public static SVDongDiemMsg[] ReadSVDongDiemMsgArray(Reader reader)
        {
            return reader.ReadArrayAllocated<SVDongDiemMsg>();
        }

        /// <summary>
        /// Reads a Vector2 array as a standalone value.
        /// </summary>
        public static Vector2[] ReadVector2Array(Reader reader)
        {
            return reader.ReadArrayAllocated<Vector2>();
        }

        /// <summary>
        /// Every quest field is read even when hasQuest is false, so the sender has to write all
        /// eight fields in every case.
        /// </summary>
        public static WandererInfoMsg ReadWandererInfoMsg(Reader reader)
        {
            return new WandererInfoMsg()
            {
                hasQuest = reader.ReadBoolean(),
                questItemName = reader.ReadStringAllocated(),
                questAmount = reader.ReadInt32(),
                questState = reader.ReadInt32(),
                secondsLeft = reader.ReadSingle(),
                haveAmount = reader.ReadInt32(),
                rewardGold = reader.ReadInt32(),
                crimeReduce = reader.ReadInt32()
            };
        }

        /// <summary>
        /// Same layout as BlackMarketResultMsg: ok, message, refreshInfo.
        /// </summary>
        public static WandererResultMsg ReadWandererResultMsg(Reader reader)
        {
            return new WandererResultMsg() { ok = reader.ReadBoolean(), message = reader.ReadStringAllocated(), refreshInfo = reader.ReadBoolean() };
        }

        /// <summary>
        /// The Vector2 values viTri and huong are read between the bytes kieu and trangThai.
        /// </summary>
        public static SVTrieuHoiMsg ReadSVTrieuHoiMsg(Reader reader)
        {
            return new SVTrieuHoiMsg()
            {
                id = reader.ReadInt32(),
                kieu = reader.ReadUInt8Unpacked(),
                viTri = reader.ReadVector2(),
                huong = reader.ReadVector2(),
                trangThai = reader.ReadUInt8Unpacked(),
                mau = reader.ReadUInt8Unpacked()
            };
        }

        /// <summary>
        /// Array of SVTrieuHoiMsg elements.
        /// </summary>
        public static SVTrieuHoiMsg[] ReadSVTrieuHoiMsgArray(Reader reader)
        {
            return reader.ReadArrayAllocated<SVTrieuHoiMsg>();
        }

        /// <summary>
        /// id and viTri are read first, then the full item through ReadSVMonMsg.
        /// </summary>
        public static SVDoRoiMsg ReadSVDoRoiMsg(Reader reader)
        {
            return new SVDoRoiMsg() { id = reader.ReadInt32(), viTri = reader.ReadVector2(), mon = ReadSVMonMsg(reader) };
        }

        /// <summary>
        /// Array of SVDoRoiMsg elements, each with a nested item and its own SVDaMsg array.
        /// </summary>
        public static SVDoRoiMsg[] ReadSVDoRoiMsgArray(Reader reader)
        {
            return reader.ReadArrayAllocated<SVDoRoiMsg>();
        }

        /// <summary>
        /// projectType is decoded through ReadProjectType between projectName and the four
        /// integers, and isCompleted is last.
        /// </summary>
        public static TownProject ReadTownProject(Reader reader)
        {
            return new TownProject()
            {
                projectName = reader.ReadStringAllocated(),
                projectType = ReadProjectType(reader),
                zoneIDToUnlock = reader.ReadInt32(),
                bonusAnimalCapacity = reader.ReadInt32(),
                targetCoins = reader.ReadInt32(),
                currentCoins = reader.ReadInt32(),
                isCompleted = reader.ReadBoolean()
            };
        }

        /// <summary>
        /// Same unchecked integer-to-enum cast used for the other enums here.
        /// </summary>
        public static ProjectType ReadProjectType(Reader reader)
        {
            return (ProjectType)reader.ReadInt32();
        }

        /// <summary>
        /// Reads a Vector3 array as a standalone value.
        /// </summary>
        public static Vector3[] ReadVector3Array(Reader reader)
        {
            return reader.ReadArrayAllocated<Vector3>();
        }

        /// <summary>
        /// The resolved behaviour is cast to WorldBossPetAvatar and throws InvalidCastException if
        /// it is another type.
        /// </summary>
        public static WorldBossPetAvatar ReadWorldBossPetAvatar(Reader reader)
        {
            return (WorldBossPetAvatar)reader.ReadNetworkBehaviour();
        }

        /// <summary>
        /// Every seasonal row begins with the null flag, username and charName. What follows
        /// differs by season, so each season needs its own reader.
        /// </summary>
        public static SpringTopData ReadSpringTopData(Reader reader)
        {
            if (reader.ReadBoolean())
                return null;
            return new SpringTopData()
            {
                username = reader.ReadStringAllocated(),
                charName = reader.ReadStringAllocated(),
                points = reader.ReadInt32(),
                rank = reader.ReadInt32()
            };
        }

        /// <summary>
        /// List of null-flagged SpringTopData rows.
        /// </summary>
        public static List<SpringTopData> ReadSpringTopDataList(Reader reader)
        {
            return reader.ReadList<SpringTopData>();
        }

        /// <summary>
        /// lastSubmitTime is 64-bit and sits between foodCount and rank, and rewardClaimed closes
        /// the row.
        /// </summary>
        public static SummerTopData ReadSummerTopData(Reader reader)
        {
            if (reader.ReadBoolean())
                return null;
            return new SummerTopData()
            {
                username = reader.ReadStringAllocated(),
                charName = reader.ReadStringAllocated(),
                foodCount = reader.ReadInt32(),
                lastSubmitTime = reader.ReadInt64(),
                rank = reader.ReadInt32(),
                rewardClaimed = reader.ReadBoolean()
            };
        }

        /// <summary>
        /// List of null-flagged SummerTopData rows.
        /// </summary>
        public static List<SummerTopData> ReadSummerTopDataList(Reader reader)
        {
            return reader.ReadList<SummerTopData>();
        }

        /// <summary>
        /// Like SpringTopData, with the boolean reward_claimed added at the end.
        /// </summary>
        public static AutumnTopData ReadAutumnTopData(Reader reader)
        {
            if (reader.ReadBoolean())
                return null;
            return new AutumnTopData()
            {
                username = reader.ReadStringAllocated(),
                charName = reader.ReadStringAllocated(),
                points = reader.ReadInt32(),
                rank = reader.ReadInt32(),
                reward_claimed = reader.ReadBoolean()
            };
        }

        /// <summary>
        /// List of null-flagged AutumnTopData rows.
        /// </summary>
        public static List<AutumnTopData> ReadAutumnTopDataList(Reader reader)
        {
            return reader.ReadList<AutumnTopData>();
        }

        /// <summary>
        /// Same layout as SpringTopData: two strings, then points and rank.
        /// </summary>
        public static WinterTopData ReadWinterTopData(Reader reader)
        {
            if (reader.ReadBoolean())
                return null;
            return new WinterTopData()
            {
                username = reader.ReadStringAllocated(),
                charName = reader.ReadStringAllocated(),
                points = reader.ReadInt32(),
                rank = reader.ReadInt32()
            };
        }

        /// <summary>
        /// List of null-flagged WinterTopData rows.
        /// </summary>
        public static List<WinterTopData> ReadWinterTopDataList(Reader reader)
        {
            return reader.ReadList<WinterTopData>();
        }

        /// <summary>
        /// Reads totalPoints in place of points and ends with the boolean rewardClaimed.
        /// </summary>
        public static YearlyTopData ReadYearlyTopData(Reader reader)
        {
            if (reader.ReadBoolean())
                return null;
            return new YearlyTopData()
            {
                username = reader.ReadStringAllocated(),
                charName = reader.ReadStringAllocated(),
                totalPoints = reader.ReadInt32(),
                rank = reader.ReadInt32(),
                rewardClaimed = reader.ReadBoolean()
            };
        }

        /// <summary>
        /// List of null-flagged YearlyTopData rows, the last type registered at startup.
        /// </summary>
        public static List<YearlyTopData> ReadYearlyTopDataList(Reader reader)
        {
            return reader.ReadList<YearlyTopData>();
        }
    }
}
