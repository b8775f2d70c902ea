/*
 * Holds one world boss's designer-set configuration as a Unity asset: identity and prefab, combat
 * stats, target-count range, health-threshold drop settings, and last-hit and MVP rewards. It has
 * no methods, so other code reads these fields directly, and assets made from the menu entry start
 * with the defaults shown.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Adds an editor Create menu item under GameData/World Boss that makes a new asset named
/// NewWorldBoss.
/// </summary>
[CreateAssetMenu(fileName = "NewWorldBoss", menuName = "GameData/World Boss")]

public class WorldBossBaseData : ScriptableObject
{
    [Header("Basic Info")]
    public string bossId;
    public string bossName;
    public Sprite icon;
    public GameObject prefab; // Prefab Boss (phải gắn NetworkObject)


    [Header("Hộp quà — CHỈ rơi ở mốc 10%")]
    [Tooltip("Danh sách hộp quà. Để trống thì không bao giờ rơi hộp.")]
    public List<ItemData> hopQuaMoc10; // Có thể rớt Quà tặng (Để trống nếu không muốn)


    public List<ItemData> lastHitItems; // Vật phẩm rớt khi kết liễu (hp về 0)
    public List<ItemData> mvpItems;     // Vật phẩm cho Sát thương cao nhất


    [Header("Stats")]
    public int hp = 5000000; 
    public int atk = 100;
    public int def = 60;

    [Tooltip("Mỗi lần hồi máu (10% cơ hội mỗi giây) boss lấy lại bấy nhiêu máu.\n\n" +
             "Đây là con số CHẶN SOLO: trung bình boss hồi 1/10 số này mỗi giây, " +
             "nên tổng sát thương của cả đám phải vượt mức đó thì boss mới chết. " +
             "Để 10.000 nghĩa là cần hơn 1.000 sát thương/giây — một con pet sao 5 đơn độc " +
             "chỉ đánh ~830 nên không thể ôm trọn phần thưởng hạ gục lẫn MVP.\n\n" +
             "Để 0 thì quay về cách cũ: hồi 0,2% máu tối đa.")]
    public int hoiMauMoiLan = 10000;

    [Header("Skill Settings")]
    [Tooltip("So luong muc tieu toi thieu ma Boss se random tan cong cung luc")]
    public int minTargets = 1;
    /// <summary>
    /// Keep this at or above minTargets, because no attribute here enforces that order.
    /// </summary>
    [Tooltip("So luong muc tieu toi da ma Boss se random tan cong cung luc")]
    public int maxTargets = 5;
    

    [Header("===== ĐỒ RƠI THEO MỐC MÁU (50/40/30/20/10%) =====")]

    [Tooltip("Kho đồ rơi, chia theo NHÓM. Bốc nhóm trước theo tỉ lệ, " +
             "rồi mới bốc món trong nhóm theo giá.\n\n" +
             "Vì sao phải chia nhóm: nếu trộn chung rồi bốc thuần theo giá " +
             "thì 366 món ăn và đám nông sản 3 xu sẽ nuốt hết, " +
             "đồ mỏ với vật phẩm vật nuôi chỉ còn ~1,6% — coi như không bao giờ thấy.")]
    public List<NhomDoRoi> nhomDoRoi = new List<NhomDoRoi>();

    /// <summary>
    /// The five defaults add up to 8+10+12+15+20 = 65 items over one full kill. The array length is
    /// not checked here, so keep it at five entries to match the five thresholds.
    /// </summary>
    [Tooltip("Mốc 50% rơi mấy món, mốc 40% mấy món... Năm số cho năm mốc.\n" +
             "Để tăng dần cho càng về cuối càng dữ.")]
    public int[] soMonMoiMoc = new int[] { 8, 10, 12, 15, 20 };

    /// <summary>
    /// Range only clamps the inspector slider, not values set from code. For example, at 0.5 an
    /// item priced 100 weighs 100^-0.5 = 0.1 and one priced 10,000 weighs 0.01, so the cheap item
    /// is ten times as likely.
    /// </summary>
    [Tooltip("Trọng số của một món = giá bán ^ (−số này).\n\n" +
             "0,5 = căn bậc hai: món rẻ ra nhiều hơn món đắt nhưng món đắt vẫn có cửa.\n" +
             "0 = bốc đều bất kể giá (kiểu cũ — Kim Cương Thô 31.200 xu ra ngang Cỏ Ba Lá 40 xu).\n" +
             "1 = tỉ lệ nghịch đúng giá, lúc đó gần như chỉ ra đồ rác.")]
    [Range(0f, 1f)]
    public float soMuGia = 0.5f;

    /// <summary>
    /// Min stops the inspector from accepting a negative delay.
    /// </summary>
    [Tooltip("Sau khi qua mốc máu mới, đồ của mốc cũ còn nằm lại bấy nhiêu GIÂY THẬT " +
             "rồi mới dọn.\n\n" +
             "Trước đây dọn NGAY nên đánh càng đông càng thiệt: 30 pet sao 5 hạ boss trong 3 phút, " +
             "năm mốc cách nhau ~22 giây, người chơi chỉ kịp nhặt mốc cuối.")]
    [Min(0f)]
    public float giayGiuDoRoi = 60f;

    /// <summary>
    /// This is a percentage from 0 to 100, not a fraction, so 2 means 2% and not 200%.
    /// </summary>
    [Tooltip("Ở mốc 10%, MỖI món rơi ra có bấy nhiêu % cơ hội biến thành một hộp quà.\n" +
             "2% với 20 món = trung bình 0,4 hộp mỗi lần hạ boss.")]
    [Range(0f, 100f)]
    public float tiLeHopQuaMoc10 = 2f;


    [Header("===== QUÀ NGƯỜI KẾT LIỄU =====")]
    public int lastHitDiamonds = 30; 
    public int lastHitCoins = 20000;


    [Header("===== QUÀ MVP (sát thương cao nhất) =====")]
    public int mvpDiamonds = 50;
    public int mvpCoins = 50000;

    /// <summary>
    /// When true, the list is used as a uniform draw table rather than handed out in full, and new
    /// assets start with it on.
    /// </summary>
    [Tooltip("BẬT: danh sách dưới là BẢNG BỐC THĂM — MVP chỉ nhận MỘT món bốc ngẫu nhiên, " +
             "mỗi món một cửa đều nhau.\n" +
             "TẮT: phát HẾT mọi món trong danh sách.\n\n" +
             "Bản cũ luôn phát hết, nên MVP ôm trọn 5 viên ngọc mỗi lần hạ boss.")]
    public bool mvpBocMotMonNgauNhien = true;
}
