/*
 * Holds the data and rules for a quest in which the player relays villagers' lines to a foreign
 * guest as emoji faces and translates the guest's emoji replies back. Boc rolls a quest as
 * shuffled positions into CAU plus one of three reactions per entry. HopLe checks the parallel
 * lists cau, pu and buoc against those rules, and SoXong counts entries whose step has reached 2.
 * Emoji names resolve to library indices through SoEmo's lazily built cache. Villager names and
 * maps come from NhiemVu29DuLieu by the entry's code.
 */
using UnityEngine;
using System.Collections.Generic;

// Nhiệm vụ "Vị Khách Không Nói Được" — Thương Nhân nhờ dẫn ông bạn phương xa đi chào
// dân làng. Người trong làng nói một câu, người chơi gửi nét mặt hợp với câu đó cho
// khách; khách đáp bằng nét mặt, người chơi dịch lại cho người trong làng.
public static class NhiemVu33DuLieu
{
    /// <summary>
    /// Built only through P; emo holds an emoji name such as one of the E_ constants, not a library
    /// index.
    /// </summary>
    public class PhanUng { public string emo, noi, dap; }   // emo: mặt khách đáp; noi: ý của khách;
                                                            // dap: lời người trong làng đáp lại

    public class Cau
    {
        public string ma;           // mã người trong làng
        public string loi;          // câu người trong làng nói với khách
        public string[] dung;       // các mặt gửi ĐÚNG cho câu này
        public PhanUng[] pu;        // đúng 3 phản ứng của khách
    }

    public const string TEN = "Vị Khách Không Nói Được";

    public const string NGUOI_GIAO = "NPCMerchantInteraction";
    public const string TEN_NGUOI_GIAO = "Thương Nhân Phương Xa";
    public const string TEN_KHACH = "Vị Khách Phương Xa";

    // ---------- Từ vựng nét mặt (tên = Name trong emojis.json) ----------
    public const string E_CHAO = "teen_chao";     // chìa tay chào = vẫy tay làm quen
    /// <summary>
    /// Each value is looked up by exact name through SoEmo; DuEmoji fails if any name used in CAU,
    /// or E_CHAO, has no match in the emoji library.
    /// </summary>
    public const string E_VUI = "teen_vui";       // mặt vui
    public const string E_LIKE = "teen_like";     // ngón tay cái = đồng ý
    public const string E_YEU = "teen_yeu";       // mặt mê yêu
    public const string E_HON_GIO = "teen_hongio";// hôn gió = cảm ơn
    public const string E_NGAI = "teen_ngai";     // mặt ngại đỏ
    public const string E_KHOC = "teen_khoc";
    public const string E_NGU = "teen_ngu";
    public const string E_CUOI = "bachkim_cuoi";
    public const string E_NGHI = "bachkim_nghi";
    public const string E_AN = "tocnau_an";
    public const string E_BUON = "tocnau_buon";
    public const string E_GIAN = "toclua_gian";
    public const string E_NGAU = "toclua_ngau";   // kính ngầu = kiêu hãnh
    public const string E_NGAC = "noel_ngac";
    public const string E_LE_LUOI = "noel_leluoi";
    public const string E_TIEN = "mattroi_tien";  // mặt xem tiền = tham
    public const string E_NHAY = "mattroi_nhay";  // nháy mắt
    public const string E_CHONG_MAT = "nutim_chongmat";
    public const string E_SO = "nutim_so";

    // ---------- Lời thoại ----------
    public const string LOI_CHO_CHAO = "Ông bạn ta đang vẫy chào bạn kìa! Chào lại ông ấy đi: mở ô chat, bấm nút biểu cảm rồi gửi mặt CHÀO (đứng gần ông ấy). Làm quen xong ông ấy mới chịu đi theo.";
    public const string LOI_DANG = "Danh sách những người cần gặp ở trong bảng Nhiệm Vụ. Tới gặp từng người, bấm \"Phiên dịch\" dưới chân họ.";
    public const string LOI_HOI = "Đi chào đủ cả rồi à? Ông bạn ta trông vui hẳn ra kìa!";
    public const string LOI_DA_XONG = "Ông bạn ta về nước rồi, còn hẹn mùa sau quay lại thăm bạn đấy.";
    /// <summary>
    /// Shown while the guest still waits for a face; a sent face moves things on only if Dung finds
    /// it in that entry's dung list.
    /// </summary>
    public const string LOI_NHO = "Vị khách đứng cạnh bạn, ngơ ngác chưa hiểu gì. Hãy nói lại cho ông ấy bằng NÉT MẶT: mở ô chat, bấm nút biểu cảm, gửi mặt hợp nhất với câu trên (đứng gần người này).";
    /// <summary>
    /// {0} is a composite format placeholder for the villager being translated for.
    /// </summary>
    public const string LOI_DICH = "Vị khách đáp lại bằng nét mặt này. Bạn dịch lại cho {0}:";
    public const string LOI_DICH_SAI = "Hả, thật à? ... Nhìn mặt ông ấy đâu có giống thế. Bạn dịch lại xem nào.";

    public const string MEO = "Mẹo: biểu cảm gửi trong ô chat công cộng (ai đứng gần cũng thấy). Gửi lúc đứng cạnh người cần dịch. Gửi sai mặt thì khách ngơ ngác, đợi vài giây rồi gửi lại.";

    /// <summary>
    /// Packs exactly three reactions into pu, which is what Boc's rd.Next(3) and HopLe's 0..2 range
    /// for pu rely on.
    /// </summary>
    private static Cau C(string ma, string loi, string[] dung, PhanUng a, PhanUng b, PhanUng c)
    {
        Cau x = new Cau();
        x.ma = ma; x.loi = loi; x.dung = dung; x.pu = new PhanUng[] { a, b, c };
        return x;
    }

    private static PhanUng P(string emo, string noi, string dap)
    {
        PhanUng p = new PhanUng(); p.emo = emo; p.noi = noi; p.dap = dap;
        return p;
    }

    // Tra chỉ số emoji theo tên (tạo lần đầu khi thư viện emoji đã nạp).
    private static Dictionary<string, int> soTheoTen;

    /// <summary>
    /// Returns the library index of the emoji with this name, or -1.
    /// </summary>
    public static int SoEmo(string ten)
    {
        // The cache is built once and never rebuilt, so emojis added to the library afterwards are
        // not found.
        if (soTheoTen == null)
        {
            EmojiLibrary lib = EmojiLibrary.Get();
            // Returning before assigning soTheoTen leaves the cache null, so the next call tries
            // again once the library reports loaded.
            if (lib == null || !lib.CoDong) return -1;     // thư viện chưa nạp: không lưu dict rỗng
            soTheoTen = new Dictionary<string, int>();
            // Null entries and empty names are skipped, and on duplicate names the lowest index
            // wins because of the ContainsKey check.
            for (int i = 0; i < lib.hoatAnh.Length; i++)
                if (lib.hoatAnh[i] != null && !string.IsNullOrEmpty(lib.hoatAnh[i].ten) && !soTheoTen.ContainsKey(lib.hoatAnh[i].ten))
                    soTheoTen[lib.hoatAnh[i].ten] = i;
        }
        int so;
        // A null name or an unknown name both give -1.
        return ten != null && soTheoTen.TryGetValue(ten, out so) ? so : -1;
    }

    /// <summary>
    /// Reverse lookup read straight from the library rather than the cache; gives null while the
    /// library is not loaded, for an index outside 0..Length-1, or for a null entry.
    /// </summary>
    public static string TenEmo(int i)
    {
        EmojiLibrary lib = EmojiLibrary.Get();
        if (lib == null || !lib.CoDong || i < 0 || i >= lib.hoatAnh.Length || lib.hoatAnh[i] == null) return null;
        return lib.hoatAnh[i].ten;
    }

    // Mọi tên emoji trong data phải có thật trong emojis.json lúc load game
    public static bool DuEmoji()
    {
        // Also returns false whenever the library is not yet loaded, since SoEmo then gives -1 for
        // every name.
        if (SoEmo(E_CHAO) < 0) return false;
        foreach (Cau c in CAU)
        {
            foreach (string d in c.dung) if (SoEmo(d) < 0) return false;
            foreach (PhanUng p in c.pu) if (SoEmo(p.emo) < 0) return false;
        }
        return true;
    }

    // Mặt gửi có trong danh sách cho phép của câu cau không
    public static bool Dung(int cau, string emo)
    {
        // The match is an exact, case-sensitive string comparison; for example, the
        // NPC_UpgradeEquipment entry accepts either noel_ngac or nutim_so.
        if (cau < 0 || cau >= CAU.Length || emo == null) return false;
        foreach (string d in CAU[cau].dung) if (d == emo) return true;
        return false;
    }

    // ---------- Bốc quest: xáo chọn so câu + bốc 1 trong 3 phản ứng cho mỗi câu ----------
    public static void Boc(int so, System.Random rd, out List<int> cau, out List<int> pu)
    {
        // Fisher–Yates shuffle over every position in CAU, so the picked entries are distinct.
        List<int> chiso = new List<int>();
        for (int i = 0; i < CAU.Length; i++) chiso.Add(i);
        for (int i = chiso.Count - 1; i > 0; i--)
        {
            int j = rd.Next(i + 1);
            int t = chiso[j]; chiso[j] = chiso[i]; chiso[i] = t;
        }
        // The count is clamped to 1..CAU.Length: with 18 entries, so = 0 yields one entry and so =
        // 50 yields all 18. GetRange copies, so cau does not share storage with chiso.
        cau = chiso.GetRange(0, Mathf.Clamp(so, 1, CAU.Length));
        pu = new List<int>();
        // pu lines up with cau by position, each value a uniform pick of 0, 1 or 2.
        foreach (int c in cau) pu.Add(rd.Next(3));
    }

    /// <summary>
    /// True only when all three lists are non-null, non-empty and of equal length, every cau value
    /// is a distinct valid position in CAU, and every pu and buoc value lies in 0..2. It does not
    /// check the list length against any requested count.
    /// </summary>
    public static bool HopLe(IList<int> cau, IList<int> pu, IList<int> buoc)
    {
        if (cau == null || pu == null || buoc == null || cau.Count == 0 ||
            pu.Count != cau.Count || buoc.Count != cau.Count) return false;
        HashSet<int> daCo = new HashSet<int>();
        for (int i = 0; i < cau.Count; i++)
        {
            if (cau[i] < 0 || cau[i] >= CAU.Length || !daCo.Add(cau[i]) ||
                pu[i] < 0 || pu[i] > 2 || buoc[i] < 0 || buoc[i] > 2) return false;
        }
        return true;
    }

    /// <summary>
    /// A step of 2 means that entry is finished. A null list counts as 0, and values above 2 would
    /// also count.
    /// </summary>
    public static int SoXong(IList<int> buoc)
    {
        int n = 0;
        if (buoc != null) foreach (int b in buoc) if (b >= 2) n++;
        return n;
    }

    /// <summary>
    /// Gives the position within the rolled list, not within CAU, of the first entry whose villager
    /// code equals ma. Out-of-range positions are skipped, and the result is -1 when nothing
    /// matches.
    /// </summary>
    public static int ViTri(IList<int> cau, string ma)
    {
        if (cau == null || ma == null) return -1;
        for (int i = 0; i < cau.Count; i++)
            if (cau[i] >= 0 && cau[i] < CAU.Length && CAU[cau[i]].ma == ma) return i;
        return -1;
    }

    /// <summary>
    /// Falls back to the raw code when NhiemVu29DuLieu does not know it, so something can still be
    /// displayed.
    /// </summary>
    public static string TenNguoi(string ma)
    {
        int i = NhiemVu29DuLieu.ChiSo(ma);
        return i < 0 ? ma : NhiemVu29DuLieu.MON[i].ten;
    }

    /// <summary>
    /// Unlike TenNguoi, an unknown code gives an empty map name.
    /// </summary>
    public static string MapNguoi(string ma)
    {
        int i = NhiemVu29DuLieu.ChiSo(ma);
        return i < 0 ? "" : NhiemVu29DuLieu.MON[i].scene;
    }

    // Thứ tự hiện 3 phản ứng khi dịch, cố định theo câu.
    public static int[] ThuTuDich(int cau)
    {
        // Picks a fixed permutation of the three reactions from the entry index, so the order
        // stays the same every time. For example, cau 0 gives 1 % 3 = 1, so {2,0,1}; cau 1 gives 6
        // % 3 = 0, so {0,1,2}; cau 2 gives 11 % 3 = 2, so {1,2,0}. Abs keeps negative inputs
        // inside the switch.
        switch (Mathf.Abs(cau * 5 + 1) % 3)
        {
            case 0: return new int[] { 0, 1, 2 };
            case 1: return new int[] { 2, 0, 1 };
            default: return new int[] { 1, 2, 0 };
        }
    }

    /// <summary>
    /// Entries are referenced by array position through Boc, HopLe and ViTri. Reordering or
    /// removing entries changes what an already-stored index in cau refers to, while appending only
    /// widens the valid range.
    /// </summary>
    public static readonly Cau[] CAU = {
        C("NPCMayorInteraction", "Chào mừng ông khách tới làng chúng tôi! Cứ tự nhiên như ở nhà nhé!", new[] { E_CHAO },
            P(E_VUI, "Ông ấy vui lắm, cảm ơn làng mình đã đón tiếp.", "Thế thì tốt quá! Ông ở chơi bao lâu cũng được."),
            P(E_NGAI, "Ông ấy hơi ngại, lần đầu được đón long trọng thế này.", "Ha ha, có gì đâu mà ngại, người một nhà cả!"),
            P(E_YEU, "Ông ấy bảo mới tới đã thấy quý làng mình rồi.", "Quý hoá quá! Làng cũng quý ông lắm.")),
        C("NPCElectionInteraction", "Ông có ủng hộ tôi làm Trưởng Nông Trại khoá tới không? Đồng ý thì giơ ngón cái lên nhé!", new[] { E_LIKE },
            P(E_LIKE, "Ông ấy giơ ngón cái: ủng hộ anh hết mình!", "Tuyệt! Thêm một phiếu rồi!"),
            P(E_NGHI, "Ông ấy còn phải nghĩ đã, chưa quyết được.", "Không sao, còn lâu mới bầu, ông cứ từ từ."),
            P(E_CUOI, "Ông ấy cười phá lên, chắc tưởng anh nói đùa.", "Ơ kìa, tôi nói thật mà...")),
        C("NPC_FarmWorkerShop", "Cô giúp việc nhà tôi cứ đứng nhìn ông mãi, chắc là cảm ông rồi đấy, mà cô ấy ngại không dám nói...", new[] { E_NGAI },
            P(E_NGAI, "Ông ấy đỏ mặt, ngại quá chẳng biết nói gì.", "Ha ha, hai người ngại như nhau, xứng đôi đấy!"),
            P(E_HON_GIO, "Ông ấy gửi lại cô ấy một cái hôn gió!", "Ối giời, để tôi chạy đi báo cô ấy ngay!"),
            P(E_LE_LUOI, "Ông ấy lè lưỡi trêu, bảo anh đừng có gán ghép.", "Ơ, thế là tôi bị ông ấy chọc lại rồi.")),
        C("NPCSummerEventInteraction", "Mời ông khách ăn thử bát lẩu thập cẩm của tôi, nóng hổi vừa thổi vừa ăn đây!", new[] { E_AN },
            P(E_YEU, "Ông ấy mê món lẩu của anh lắm, khen ngon hết lời!", "Ha ha, nghe câu này còn sướng hơn được tiền!"),
            P(E_KHOC, "Ông ấy cay quá, chảy cả nước mắt!", "Chết, tôi quên mất người phương xa không quen ăn cay!"),
            P(E_NGU, "Ông ấy ăn no quá, giờ chỉ muốn đánh một giấc.", "No rồi thì đi nghỉ đi, mai ghé ăn tiếp nhé!")),
        C("NPC_HamNguc", "Đừng có xuống hầm một mình nhé, dưới đó tối om, lại còn có ma đấy!", new[] { E_SO },
            P(E_SO, "Ông ấy sợ run cả người, hứa không bao giờ xuống.", "Phải thế chứ, dưới đó không đùa được đâu."),
            P(E_NGAU, "Ông ấy đeo kính đen vào, bảo ma gặp ông còn phải sợ.", "Gan thật! Nhưng tôi vẫn không cho xuống đâu."),
            P(E_CUOI, "Ông ấy cười ngặt nghẽo, bảo làm gì có ma.", "Cười đi, đêm nay nghe tiếng động là biết.")),
        C("NightHunterNPC", "Khuya rồi đấy, ông về nghỉ sớm đi, đêm ở đây lạnh lắm, ra đường dễ cảm.", new[] { E_NGU },
            P(E_NGU, "Ông ấy cũng buồn ngủ díp mắt rồi, cảm ơn lão đã nhắc.", "Ừ, ngủ ngon nhé. Đêm cứ để lão canh."),
            P(E_NGHI, "Ông ấy còn đang nghĩ xem tối nay ngủ ở đâu.", "Hỏi Thương Nhân Phương Xa ấy, nhà hắn rộng."),
            P(E_VUI, "Ông ấy vui lắm, lần đầu có người lo cho mình như thế.", "Ha, ở đây ai cũng là hàng xóm cả mà.")),
        C("NPC_EquipmentShop", "Ông mặc thử bộ giáp này vào xem, trông oai phong ra phết, ra đường ai cũng phải ngoái nhìn!", new[] { E_NGAU },
            P(E_NGAU, "Ông ấy đeo kính đen, tạo dáng: đúng là ngầu thật!", "Chuẩn rồi! Mua luôn đi ông ơi."),
            P(E_TIEN, "Ông ấy hỏi bộ này bao nhiêu tiền, mắt sáng rực.", "Rẻ thôi, rẻ thôi! Để tôi bớt cho ông chút."),
            P(E_CHONG_MAT, "Ông ấy mặc vào nặng quá, chóng hết cả mặt.", "Ấy chết, cởi ra mau! Để tôi tìm bộ nhẹ hơn.")),
        C("NPC_UpgradeEquipment", "Ối! Ông vừa giẫm lên cục than hồng rơi ngoài lò kìa!", new[] { E_NGAC, E_SO },
            P(E_KHOC, "Ông ấy bỏng chân, đau chảy nước mắt.", "Khổ thân! Nhúng chân vào xô nước kia ngay!"),
            P(E_NGAU, "Ông ấy bảo chẳng hề hấn gì, chân ông cứng lắm.", "Ghê thật! Chân ông chắc rèn bằng sắt."),
            P(E_CHONG_MAT, "Ông ấy nhảy loạn lên, giờ chóng hết cả mặt.", "Ngồi xuống đây nghỉ, uống ngụm nước đã.")),
        C("NPC_GemUpgrade", "Viên ngọc này ta để dành riêng cho ông, chuyện này là bí mật giữa hai ta thôi nhé, đừng kể ai!", new[] { E_NHAY },
            P(E_NHAY, "Ông ấy nháy mắt: hiểu rồi, giữ kín như bưng.", "Hì hì, đúng là người biết chuyện."),
            P(E_TIEN, "Ông ấy hỏi viên ngọc này đáng giá bao nhiêu.", "Quý lắm! Nhưng tặng ông thì không tính tiền."),
            P(E_NGAC, "Ông ấy ngạc nhiên lắm, không ngờ được tặng quà.", "Có gì đâu, quà gặp mặt thôi mà.")),
        C("NPCPetUpgradeInteraction", "Hôm nay ta mừng lắm, con mèo ta nuôi vừa đẻ được năm con mèo con!", new[] { E_VUI },
            P(E_YEU, "Ông ấy thích mèo con lắm, muốn xin một bé.", "Được thôi, chọn bé nào ông thích nhất!"),
            P(E_SO, "Ông ấy sợ mèo, lùi lại mấy bước liền.", "Ha ha, mèo con thì có gì mà sợ!"),
            P(E_HON_GIO, "Ông ấy gửi mấy bé mèo con một cái hôn gió.", "Dễ thương thật, mấy bé cũng kêu meo meo đáp lại kìa!")),
        C("NPCLuckyWheelInteraction", "Thầy đố ông: con gì đầu dê mình ốc? Nghĩ kỹ rồi hẵng trả lời!", new[] { E_NGHI },
            P(E_NGHI, "Ông ấy vò đầu nghĩ mãi vẫn chưa ra.", "Đáp án là CON DỐC: chữ \"dê\" ghép với chữ \"ốc\"! Hà hà."),
            P(E_CHONG_MAT, "Ông ấy nghĩ nhiều quá, chóng hết cả mặt.", "Thôi thôi, nghỉ đi! Đáp án là CON DỐC đấy."),
            P(E_LE_LUOI, "Ông ấy lè lưỡi chịu thua.", "Chịu thua thì thầy nói luôn: CON DỐC!")),
        C("NPCSpringEventInteraction", "Tặng ông bó hoa đẹp nhất vườn em, coi như quà làm quen nhé!", new[] { E_YEU, E_HON_GIO },
            P(E_HON_GIO, "Ông ấy gửi lại cô một nụ hôn gió cảm ơn.", "Ôi, ngại quá đi mất!"),
            P(E_NGAI, "Ông ấy ngại đỏ cả mặt, lần đầu được tặng hoa.", "Hi hi, ông khách dễ thương ghê."),
            P(E_KHOC, "Ông ấy cảm động quá, rưng rưng nước mắt.", "Đừng khóc mà, em tặng thật lòng đấy!")),
        C("NPC_AutumnEvent", "Kể ông nghe chuyện cười: có anh đi câu cả ngày, cuối cùng giật lên được... chiếc dép của chính mình, ha ha ha!", new[] { E_CUOI },
            P(E_CUOI, "Ông ấy cười lăn cười bò.", "Ha ha, biết ngay ông cũng thích chuyện câu cá mà!"),
            P(E_NGHI, "Ông ấy nghĩ mãi không hiểu sao dép lại ở dưới sông.", "Thì... anh ấy làm rơi lúc ngủ gật đấy!"),
            P(E_BUON, "Ông ấy buồn thay cho anh câu cá, mất toi cả buổi.", "Ông khách đúng là người tốt bụng.")),
        C("NPC_WinterEvent", "Con mèo trắng của bà đi đâu mất ba hôm nay rồi, bà nhớ nó quá...", new[] { E_BUON, E_KHOC },
            P(E_BUON, "Ông ấy buồn cùng bà, bảo sẽ để ý tìm giúp.", "Cảm ơn ông, có ai thấy nó thì báo bà nhé."),
            P(E_KHOC, "Ông ấy cũng từng lạc mất một con mèo, nghe xong khóc theo.", "Thôi ông đừng khóc, rồi nó cũng tự về thôi mà."),
            P(E_LIKE, "Ông ấy giơ ngón cái: nhất định nó sẽ về.", "Ừ, bà cũng tin là thế.")),
        C("PrisonWardenNPC", "Này! Ai cho ông đứng đây? Khu này cấm người lạ, lùi ra ngay!", new[] { E_GIAN, E_SO },
            P(E_SO, "Ông ấy sợ quá, lùi ngay ra ngoài.", "Tốt. Lần sau nhớ đọc biển cấm."),
            P(E_NGAI, "Ông ấy ngại quá, bảo không biết đây là khu cấm.", "Không biết thì thôi, giờ biết rồi đấy."),
            P(E_NGHI, "Ông ấy đang nghĩ xem đường nào để ra.", "Đi thẳng cổng kia, đừng rẽ lung tung.")),
        C("NPC_Digger", "Đào hũ cả ngày dưới hố, giờ đầu óc tôi quay mòng mòng, chóng hết cả mặt!", new[] { E_CHONG_MAT },
            P(E_CHONG_MAT, "Ông ấy cũng chóng mặt theo, nghe thôi đã thấy mệt.", "Ha ha, thế mới biết nghề đào vất vả!"),
            P(E_TIEN, "Ông ấy hỏi đào có được nhiều tiền không.", "Hôm nào trúng hũ to thì giàu, hôm nào trượt thì... ăn cháo."),
            P(E_LIKE, "Ông ấy giơ ngón cái khen anh chăm chỉ.", "Cảm ơn ông! Nghe khen là hết mệt.")),
        C("NPC_Wanderer", "Lêu lêu, ông khách đi đường mà nhìn đâu thế, vấp cả vào đống rơm kìa!", new[] { E_LE_LUOI },
            P(E_LE_LUOI, "Ông ấy lè lưỡi trêu lại cụ.", "Ha ha, ông này cũng tinh nghịch chẳng kém ta!"),
            P(E_NGAI, "Ông ấy ngại quá, đỏ mặt phủi rơm.", "Thôi thôi, vấp tí có sao, ta trêu tí thôi."),
            P(E_GIAN, "Ông ấy hơi giận, bảo cụ đừng trêu nữa.", "Ấy chết, ta xin lỗi, xin lỗi!")),
        C("NPC_BlackMarket", "Món này hiếm lắm, cả vùng chỉ có một, giá một trăm nghìn xu. Ông có mua không?", new[] { E_TIEN },
            P(E_TIEN, "Ông ấy mê lắm, mắt sáng như hai đồng xu.", "Hê hê, biết ngay ông là người sành hàng."),
            P(E_NGAC, "Ông ấy giật mình vì giá đắt quá.", "Đắt xắt ra miếng, ông ơi!"),
            P(E_GIAN, "Ông ấy giận, bảo bán thế là cắt cổ.", "Thôi được, bớt cho ông chút vậy, đừng giận.")),
    };

    /// <summary>
    /// The third line states the loop every entry follows: the villager speaks, the player sends a
    /// face, the guest answers with a face, and the player translates it back.
    /// </summary>
    public static readonly string[] LOI_GIAO = {
        "Ồ, bạn tới thật đúng lúc! Ông bạn cũ của ta từ xứ xa vừa sang chơi. Khổ nỗi ông ấy không biết một chữ tiếng mình.",
        "Bù lại ông ấy đọc NÉT MẶT giỏi lắm, mà người bên ấy cũng chỉ nói chuyện bằng nét mặt thôi.",
        "Bạn dẫn ông ấy đi chào mấy người quen giúp ta. Người ta nói gì, bạn nói lại cho ông ấy bằng BIỂU CẢM trong ô chat; ông ấy đáp bằng nét mặt thì bạn dịch lại cho người ta.",
    };

    /// <summary>
    /// Closing lines for when the quest is handed in; the last one points the player toward a next
    /// task at the prison.
    /// </summary>
    public static readonly string[] LOI_KET = {
        "Cảm ơn bạn nhiều lắm! Ông bạn ta bảo đi khắp nơi chưa thấy làng nào mến khách như làng mình.",
        "Đây là chút quà, của ta với ông ấy góp lại.",
        "À này, nghe nói Quản Giáo dưới Nhà Tù đang đau đầu vì kho làng đêm nào cũng mất trộm. Bạn tinh ý thế, xuống giúp ông ấy một tay.",
    };
}
