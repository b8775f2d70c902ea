/*
 * Runs an in-game help panel whose pages are built in code rather than read from an asset. Start
 * first fills guideDatabase with titled pages, then clones one sidebar button per page; each
 * button's click copies that page's title and body into the two text fields. ShowGuide opens the
 * panel and always jumps back to the first page, while HideGuide and the close button only hide
 * it. Page bodies are TextMeshPro rich text, so tags such as b, i and color are rendered, not
 * shown.
 */
using System.Collections.Generic;
using UnityEngine;
using TMPro;
using UnityEngine.UI;

public class GuideUIManager : MonoBehaviour
{
    /// <summary>
    /// Holds one help page: the sidebar label and the rich-text body shown when the page is chosen.
    /// </summary>
    [System.Serializable]
    public class GuideEntry
    {
        /// <summary>
        /// Used both as the sidebar button label and as the heading above the body. The number at
        /// the start of each name is part of the text; nothing sorts by it.
        /// </summary>
        public string categoryName;
        /// <summary>
        /// Only changes how an inspector edits this field. The pages in this class are built in
        /// code, because guideDatabase is private and not serialized.
        /// </summary>
        [TextArea(10, 50)]
        public string content;
    }

    /// <summary>
    /// The panel, title, body and close button are each null-checked where they are used.
    /// sidebarContent and btnCategoryPrefab are not checked, so both must be assigned before Start
    /// runs.
    /// </summary>
    [Header("UI References")]
    public GameObject panelGuide;
    public Transform sidebarContent; // Thùng chứa nút danh mục bên trái
    /// <summary>
    /// Each clone needs a Button on its root to be clickable and a TextMeshProUGUI somewhere below
    /// it to show the label. If either is missing, that part is skipped without an error.
    /// </summary>
    public GameObject btnCategoryPrefab; // 1 cấu hình UI nút bấm Tên danh mục
    public TextMeshProUGUI txtGuideTitle;
    public TextMeshProUGUI txtGuideContent;
    public Button btnCloseGuide;

    /// <summary>
    /// Stays null until Start runs. ShowGuide checks for null, so calling it earlier opens an empty
    /// panel instead of throwing.
    /// </summary>
    private List<GuideEntry> guideDatabase;

    private void Start()
    {
        // Must come before CreateSidebarButtons, which loops over guideDatabase and would fail on
        // a null list.
        InitializeDatabase();
        CreateSidebarButtons();
        
        // Subscribed only once, in Start. If this component is re-enabled, Start does not run
        // again, so the listener is not added twice.
        if (btnCloseGuide != null) btnCloseGuide.onClick.AddListener(HideGuide);
    }

    /// <summary>
    /// Opening does not remember the last page read; it always shows the first page again. Choosing
    /// the page after enabling the panel fills the text even if the panel is inactive or null.
    /// </summary>
    public void ShowGuide()
    {
        if (panelGuide != null) panelGuide.SetActive(true);
        // Mặc định mở danh mục đầu tiên
        if (guideDatabase != null && guideDatabase.Count > 0)
        {
            // If the list is empty, nothing is selected and the title and body keep whatever text
            // they had.
            SelectCategory(guideDatabase[0]);
        }
    }

    public void HideGuide()
    {
        // Hides the panel but keeps the selected page's text, though the next ShowGuide resets it
        // to page one.
        if (panelGuide != null) panelGuide.SetActive(false);
    }

    private void CreateSidebarButtons()
    {
        // Clears whatever the container already holds, such as placeholders in the scene. Destroy
        // takes effect at the end of the frame, so looping over the children while destroying them
        // is fine, and the new buttons below are not affected.
        foreach (Transform child in sidebarContent) Destroy(child.gameObject);

        // Buttons are created in list order, so the sidebar order is exactly the order of the Add
        // calls in InitializeDatabase.
        foreach (var entry in guideDatabase)
        {
            GameObject newBtn = Instantiate(btnCategoryPrefab, sidebarContent);
            // Turned on explicitly so the clone shows even when the template object is kept
            // inactive.
            newBtn.SetActive(true);
            
            // The true argument also searches inactive children, so the label is found even if the
            // text object starts disabled.
            TextMeshProUGUI txt = newBtn.GetComponentInChildren<TextMeshProUGUI>(true);
            if (txt != null) txt.text = entry.categoryName;

            Button btn = newBtn.GetComponent<Button>();
            if (btn != null)
            {
                // The lambda captures the foreach variable, which is a new variable on each pass,
                // so each button keeps its own page rather than the last one.
                btn.onClick.AddListener(() => SelectCategory(entry));
            }
        }
    }

    /// <summary>
    /// Only copies text into the two fields; the chosen button is not highlighted and nothing else
    /// in the panel changes.
    /// </summary>
    private void SelectCategory(GuideEntry entry)
    {
        // The title and body are checked separately, so a panel with only one of the two fields
        // still works.
        if (txtGuideTitle != null) txtGuideTitle.text = entry.categoryName;
        if (txtGuideContent != null) txtGuideContent.text = entry.content;
    }

    /// <summary>
    /// Builds the pages in display order, numbered 1 to 36 in their category names. The text states
    /// game rules and figures such as costs, odds, limits and timings as fixed strings; nothing
    /// here reads them from the systems they describe. So when one of those values changes
    /// elsewhere, the matching sentence must be edited by hand.
    /// </summary>
    private void InitializeDatabase()
    {
        // A fresh list on each call, so running it again replaces the pages instead of adding
        // duplicates. Existing sidebar buttons still point at the old entries until
        // CreateSidebarButtons runs again.
        guideDatabase = new List<GuideEntry>();

        // 1. TRỒNG TRỌT
        guideDatabase.Add(new GuideEntry
        {
            categoryName = "1. Trồng trọt",
            content = "<color=#FFFF00><b>HƯỚNG DẪN TRỒNG TRỌT (FARMING)</b></color>\n\n" +
                      "<b>1. Ô Đất & Quyền Canh Tác:</b>\n" +
                      "- <b>Đất công cộng:</b> ai cũng trồng và thu hoạch được — kể cả hái trộm cây của bạn.\n" +
                      "- <b>Đất thuê riêng:</b> gặp NPC Địa Chủ để thuê. Chỉ mình bạn được canh tác, không lo bị trộm (xem mục Thuê Đất Riêng).\n" +
                      "- Nếu bạn hái trộm cây người khác trồng, bạn bị <b>+1 Điểm Tội Ác</b>.\n\n" +
                      "<b>2. Quy Trình Trồng Cây:</b>\n" +
                      "Bước 1 — <b>Cuốc đất</b>: biến đất hoang thành đất trồng được.\n" +
                      "Bước 2 — <b>Gieo hạt</b>: chọn hạt giống trong túi đồ rồi bấm vào ô đất.\n" +
                      "Bước 3 — <b>Tưới nước</b>: BẮT BUỘC, cây không được tưới sẽ không lớn.\n\n" +
                      "<b>3. Chi Phí Thể Lực & Kinh Nghiệm (Quan Trọng):</b>\n" +
                      "Mỗi thao tác đều tốn Máu và cho Kinh Nghiệm:\n" +
                      "- <b>Cuốc đất:</b> −10 Máu, +15 EXP\n" +
                      "- <b>Gieo hạt:</b> −5 Máu, +20 EXP\n" +
                      "- <b>Tưới nước:</b> −3 Máu, +10 EXP\n" +
                      "Hết máu là không làm nông được nữa. Hãy ăn món ăn để hồi phục.\n" +
                      "<i>Mẹo: kỹ năng \"Bền bỉ thể lực\" giảm tới 30% lượng máu hao tổn cho mọi thao tác.</i>\n\n" +
                      "<b>4. Cây Lớn Theo Giai Đoạn:</b>\n" +
                      "Cây đi qua nhiều giai đoạn trước khi chín. <b>Mỗi lần lên giai đoạn, đất lại khô</b> — bạn phải tưới tiếp thì cây mới lớn nữa. Đây là lý do cây cần được ghé thăm đều đặn.\n\n" +
                      "<b>5. Cây Héo & Dọn Đất:</b>\n" +
                      "Bỏ bê quá lâu cây sẽ héo chết. Sau khi chết khoảng <b>10 giây</b>, ô đất tự dọn thành đất trống để bạn trồng lại.\n\n" +
                      "<b>6. Thu Hoạch:</b>\n" +
                      "- Số nông sản thu được là <b>ngẫu nhiên</b> trong khoảng riêng của từng loại cây.\n" +
                      "- <b>Tự tay gieo hạt thì được thưởng thêm nông sản</b> so với người khác đến hái. Trồng cây của mình luôn lợi hơn!\n" +
                      "- Kỹ năng \"Thu hoạch may mắn\" cho tỉ lệ <b>nhân đôi</b> nông sản.\n\n" +
                      "<b>7. Thuê NPC Giúp Việc:</b>\n" +
                      "- Giá: <b>50 Xu/ngày</b> hoặc <b>2 Kim Cương/ngày</b>, thuê tối đa <b>30 ngày</b>.\n" +
                      "- Mỗi người được thuê tối đa <b>3 NPC</b> cùng lúc.\n" +
                      "- NPC tự động tưới nước và thu hoạch giúp bạn, kể cả khi bạn offline.\n" +
                      "- <b>Lưu ý:</b> túi của mỗi NPC chỉ chứa <b>10 ô</b>. Đầy túi là NPC ngừng gom — hãy ghé lấy nông sản thường xuyên kẻo phí công."
        });

        // 2. CHĂN NUÔI
        guideDatabase.Add(new GuideEntry
        {
            categoryName = "2. Chăn nuôi",
            content = "<color=#FFFF00><b>HƯỚNG DẪN CHĂN NUÔI (LIVESTOCK)</b></color>\n\n" +
                      "<b>1. Kiếm Động Vật:</b>\n" +
                      "- <b>Mua</b> ở Cửa Hàng, hoặc\n" +
                      "- <b>Đặt bẫy</b> bắt thú hoang ngoài Khu Vực Rừng.\n" +
                      "Sau khi có trong túi đồ, vào khu Chuồng Trại và thả chúng ra.\n\n" +
                      "<b>2. Trưởng Thành & Sức Chứa:</b>\n" +
                      "- Động vật con cần <b>3 ngày</b> để lớn. Chưa trưởng thành thì chưa cho sản phẩm.\n" +
                      "- Chuồng chứa mặc định <b>5 con</b>. Muốn nuôi nhiều hơn, cả server phải cùng góp tiền cho Dự Án Mở Rộng Chuồng ở chỗ Trưởng Làng. Dự án xong, ai góp từ <b>1% mục tiêu</b> trở lên nhận quà theo hạng góp qua <b>Hòm Thư</b>.\n\n" +
                      "<b>3. Chăm Sóc Hằng Ngày (2 việc):</b>\n" +
                      "- <b>Cho ăn:</b> bỏ \"Thức ăn gia súc\" vào Máng Ăn. Cả đàn ăn chung từ máng này.\n" +
                      "- <b>Vuốt ve:</b> bấm vào từng con vật (phải đứng trong khoảng <b>3m</b>).\n" +
                      "Cả hai việc đều phải làm <b>mỗi ngày</b>.\n\n" +
                      "<b>4. Vì Sao Phải Chăm Đủ (Rất Quan Trọng):</b>\n" +
                      "Chất lượng sản phẩm phụ thuộc hoàn toàn vào việc bạn có chăm đủ hay không:\n" +
                      "- <b>Được ăn no VÀ được vuốt ve:</b> gần như luôn cho <b>sản phẩm Xịn</b>.\n" +
                      "- <b>Bỏ đói hoặc quên vuốt ve:</b> có tới <b>80% khả năng</b> chỉ cho <b>sản phẩm Kém</b>!\n" +
                      "Chênh lệch rất lớn — bỏ bê một ngày là mất gần hết giá trị ngày đó.\n\n" +
                      "<b>5. Tuổi Thọ Có Hạn:</b>\n" +
                      "Mỗi con vật chỉ cho khoảng <b>5 lượt thu hoạch</b>. Hết số lượt đó, nó sẽ già và hóa kiếp, để lại nguyên liệu cuối cùng (như Thịt).\n" +
                      "<i>Hãy tính trước: nuôi gối đầu lứa mới trước khi lứa cũ hết lượt, để nông trại không bị đứt sản lượng.</i>"
        });

        // 3. KHAI KHOÁNG
        guideDatabase.Add(new GuideEntry
        {
            categoryName = "3. Khai khoáng",
            content = "<color=#FFFF00><b>HƯỚNG DẪN KHAI KHOÁNG (MINING)</b></color>\n\n" +
                      "<b>1. Mở Khóa Mỏ Đá:</b>\nTrong Hang Động có 30 mỏ đá. Cấp độ (Level) của bạn đạt bao nhiêu thì bạn sẽ được phép đào bấy nhiêu mỏ (VD: Cấp 5 sẽ đào được 5 mỏ).\n\n" +
                      "<b>2. Đào Mỏ & Thể Lực:</b>\n" +
                      "Mỗi nhát cuốc tiêu hao <b>5 Máu</b>. Quặng rơi ra <b>ngẫu nhiên theo tỉ lệ</b> — quặng càng quý thì tỉ lệ càng thấp (Đồng, Sắt, Vàng, Kim Cương...).\n" +
                      "<i>Mẹo: kỹ năng \"Bền bỉ thể lực\" giảm tới 30% máu hao tổn, giúp bạn đào được nhiều mỏ hơn trong một lần.</i>\n" +
                      "<i>Mẹo 2: mỗi ô mỏ chỉ đào được MỘT LẦN cho tới đợt hồi phục, nên hãy đào hết số ô bạn mở khóa được rồi mới nghỉ.</i>\n\n" +
                      "<b>3. Hồi Phục Mỏ:</b>\nSau khi bị khai thác, mỏ đá sẽ bị vỡ. Cứ sau mỗi 2 Ngày trong game, toàn bộ mỏ đá sẽ tự động hồi phục lại để bạn đào tiếp.\n\n" +
                      "<b>4. Máy Luyện Kim:</b>\nBên trong hang có Máy Luyện Kim đang bị hỏng. Bạn cần thu thập đủ 300 Chip Hỏng để sửa chữa. Sau khi sửa xong, bạn có thể nung quặng thô thành các Thỏi Kim Loại (Ingot) dùng để chế tác."
        });

        // 4. NẤU ĂN
        guideDatabase.Add(new GuideEntry
        {
            categoryName = "4. Nấu ăn",
            content = "<color=#FFFF00><b>HƯỚNG DẪN NẤU ĂN (COOKING)</b></color>\n\n" +
                      "<b>1. Nấu Nướng:</b>\nHãy đến gần Bếp Lò (Cooking Station) và click vào đó để mở giao diện. Bỏ các nguyên liệu (từ Trồng trọt, Câu cá, Chăn nuôi) vào nồi và bắt đầu nấu.\n\n" +
                      "<b>2. Khám Phá Công Thức:</b>\nNếu nguyên liệu bạn chọn khớp 100% với một công thức ẩn, bạn sẽ nấu thành công món đó! Tên món ăn và công thức sẽ được lưu vĩnh viễn vào Sổ Tay Nấu Ăn (Cookbook) để bạn dễ dàng xem lại lần sau.\n\n" +
                      "<b>3. Rủi Ro Cháy Nồi:</b>\nHãy cẩn thận! Nếu bạn ném nguyên liệu lung tung không khớp với công thức nào, TẤT CẢ nguyên liệu trong nồi sẽ biến mất và bạn chỉ nhận lại được Rác Thải (Thức ăn hỏng).\n\n" +
                      "<b>4. Nấu Nhiều Phần Cùng Lúc:</b>\nBỏ nguyên liệu gấp nhiều lần công thức gốc để nấu ra nhiều phần trong một lần.\n" +
                      "<i>Ví dụ: công thức cần 1 Trứng + 1 Sữa. Bỏ 3 Trứng + 3 Sữa sẽ nấu ra 3 phần.</i>\n" +
                      "<b>Lưu ý:</b> nguyên liệu phải <b>cân đối theo đúng tỉ lệ</b>. Bỏ 3 Trứng nhưng chỉ 1 Sữa thì chỉ nấu được 1 phần, phần trứng thừa vẫn bị tính vào nồi.\n\n" +
                      "<b>5. Kỹ Năng Bếp Trưởng:</b>\nMỗi cấp kỹ năng \"Bếp trưởng tài ba\" cộng <b>5% cơ hội nhân đôi</b> số món nấu được (tối đa <b>50%</b> ở cấp 10). Đây là kỹ năng đáng đầu tư nếu bạn hay nấu ăn để bán hoặc để đua sự kiện Mùa Hạ.\n\n" +
                      "<b>6. Vì Sao Nấu Ăn Quan Trọng:</b>\n" +
                      "- <b>Hồi máu:</b> món ăn là cách chính để hồi thể lực, mà mọi hoạt động (làm nông, đào mỏ) đều tốn máu.\n" +
                      "- <b>Sự kiện Mùa Hạ:</b> lễ hội ẩm thực tính điểm theo <b>số LOẠI món khác nhau</b> bạn nấu được, nên càng khám phá nhiều công thức càng có lợi.\n" +
                      "- <b>Bán kiếm lời:</b> món ăn thường có giá bán tốt hơn nguyên liệu thô."
        });

        // 5. NÂNG CẤP TRANG BỊ
        guideDatabase.Add(new GuideEntry
        {
            categoryName = "5. Nâng Cấp Trang Bị",
            content = "<color=#FFFF00><b>HƯỚNG DẪN NÂNG CẤP TRANG BỊ</b></color>\n\n" +
                      "<b>1. Thợ Rèn:</b>\nGặp NPC Thợ Rèn (đứng trong khoảng 2m) để đập đồ. Có 4 món nâng cấp được: <b>Danh Hiệu, Cánh, Hào Raldavex, Trang Phục</b>. Cấp tối đa là <b>+5</b>.\n\n" +
                      "<b>2. Bảng Chi Phí & Tỉ Lệ Thành Công:</b>\n" +
                      "- <b>Lên +1:</b> 1.000 Xu, 3 nguyên liệu — tỉ lệ <b>70%</b>\n" +
                      "- <b>Lên +2:</b> 5.000 Xu, 8 nguyên liệu — tỉ lệ <b>50%</b>\n" +
                      "- <b>Lên +3:</b> 15.000 Xu, 20 nguyên liệu — tỉ lệ <b>30%</b>\n" +
                      "- <b>Lên +4:</b> 50.000 Xu, 50 nguyên liệu — tỉ lệ <b>15%</b>\n" +
                      "- <b>Lên +5:</b> 200.000 Xu, 150 nguyên liệu — tỉ lệ <b>5%</b>\n\n" +
                      "<b>3. Dùng Kim Cương Tăng Tỉ Lệ:</b>\nTrả thêm Kim Cương để <b>cộng thẳng 20% tỉ lệ thành công</b>. Chi phí kim cương theo từng cấp: <b>5 / 15 / 35 / 80 / 200</b>.\n" +
                      "<i>Ví dụ: lên +5 vốn chỉ 5%, thêm 200 Kim Cương sẽ thành 25% — gấp 5 lần cơ hội.</i>\n\n" +
                      "<b>4. Khi Thành Công:</b>\nTrang bị lên cấp và được <b>cộng dồn vĩnh viễn</b> các chỉ số ngẫu nhiên:\n" +
                      "- Máu tối đa: <b>+10 đến +50</b>\n" +
                      "- Tốc độ chạy: <b>+5% đến +20%</b>\n" +
                      "- Kinh nghiệm nhận thêm: <b>+1% đến +5%</b>\n" +
                      "May mắn thì mỗi lần đập đều ăn được chỉ số cao.\n\n" +
                      "<b>5. Khi Thất Bại:</b>\n- Mất Xu, nguyên liệu (và Kim Cương nếu có dùng).\n" +
                      "- <b>KHÔNG bị tụt cấp</b> — đây là điểm dễ chịu, đập hỏng không mất cấp đã có.\n" +
                      "- Nhưng bị <b>trừ ngẫu nhiên 5 đến 20 Máu</b> trong phần máu thưởng đã tích lũy (không bao giờ trừ xuống âm).\n\n" +
                      "<b>6. Lời Khuyên:</b>\nTừ +4 trở đi tỉ lệ rất thấp và chi phí cực đắt. Hãy tích đủ Xu, nguyên liệu và Kim Cương rồi mới đập, đừng đập lắt nhắt."
        });

        // 6. NUÔI PET & ĐẤU TRƯỜNG
        guideDatabase.Add(new GuideEntry
        {
            categoryName = "6. Nuôi Pet & Đấu Trường",
            content = "<color=#FFFF00><b>HƯỚNG DẪN HỆ THỐNG PET</b></color>\n\n" +
                      "<b>1. Trợ Thủ Pet:</b>\nPet không chỉ để làm cảnh! Khi trang bị, Pet sẽ đi theo bạn và thậm chí còn có thể tham gia tấn công phụ giúp bạn khi săn Boss Thế Giới.\n\n" +
                      "<b>2. Cho Ăn & Lên Cấp:</b>\nBạn cần cho Pet ăn để tăng điểm Kinh Nghiệm (EXP). Khi thanh EXP đầy, Pet sẽ tự động Lên Cấp và gia tăng các chỉ số cơ bản (Máu, Công, Thủ).\n\n" +
                      "<b>3. Nâng Cấp Sao & Tiến Hóa:</b>\nHãy đến gặp NPC Chuyên Gia Pet để nâng cấp sao cho Pet. Mỗi cấp sao tăng 20% sức mạnh, và khi đạt đủ điều kiện, Pet có thể Tiến Hóa sang hình dáng mới ngầu hơn!\n\n" +
                      "<b>4. Giải Đấu Pet (Arena):</b>\n" +
                      "- <b>Đăng ký:</b> Ngày 1 đến Ngày 5 hàng tháng, phí <b>50 Kim Cương</b>.\n" +
                      "- <b>Thi đấu:</b> Ngày 7 đến Ngày 25, các trận tự động diễn ra, bạn không cần online.\n" +
                      "- <b>QUAN TRỌNG:</b> Chỉ số Pet được <b>chụp lại ngay lúc đăng ký</b>. Nâng cấp Pet sau khi đã đăng ký sẽ KHÔNG làm mạnh thêm trong giải này — hãy nâng Pet cho đủ mạnh TRƯỚC khi đăng ký!\n\n" +
                      "<b>5. Phần Thưởng Giải Đấu:</b>\n" +
                      "- <b>Hạng 1:</b> 1.000 Kim Cương + 5.000 Xu\n" +
                      "- <b>Hạng 2:</b> 500 Kim Cương + 2.000 Xu\n" +
                      "- <b>Hạng 3:</b> 300 Kim Cương + 1.000 Xu\n" +
                      "- <b>Hạng 4:</b> 100 Kim Cương + 500 Xu\n" +
                      "- <b>Hạng 5:</b> 50 Kim Cương + 200 Xu\n" +
                      "Kèm theo vật phẩm thưởng tùy hạng. Nhớ đến NPC nhận thưởng — mỗi giải chỉ nhận một lần.\n\n" +
                      "<b>6. Sức Mạnh Pet Được Tính Thế Nào:</b>\nChỉ số = (Chỉ số gốc + Cấp độ × Hệ số tăng trưởng) × (1 + 0.2 × Số sao).\n" +
                      "Nghĩa là <b>mỗi sao cộng thẳng 20%</b> vào cả Máu, Công lẫn Thủ — nâng sao là cách tăng sức mạnh mạnh nhất.\n\n" +
                      "<b>7. Thách Đấu Người Chơi:</b>\n- Gửi lời thách đấu tới bất kỳ ai đang online, kể cả khi hai người ở hai bản đồ khác nhau.\n- Cả hai đều phải đang trang bị Pet.\n- Trận đấu diễn ra tự động, bạn xem hiệu ứng và kết quả.\n\n" +
                      "<b>8. Kinh Nghiệm Thực Chiến:</b>\nPet đánh càng nhiều và tỉ lệ thắng càng cao thì được cộng thêm sức mạnh vĩnh viễn, <b>tối đa +10%</b>. Phần thưởng này chỉ đạt mức tối đa khi Pet đã đánh đủ nhiều trận — đánh vài trận rồi nghỉ sẽ không ăn thua."
        });

        // 7. BOSS THẾ GIỚI
        guideDatabase.Add(new GuideEntry
        {
            categoryName = "7. Boss Thế Giới",
            content = "<color=#FFFF00><b>HƯỚNG DẪN SĂN BOSS THẾ GIỚI</b></color>\n\n" +
                      "<b>1. Xuất Hiện & Tham Chiến:</b>\nBoss sẽ tự động xuất hiện vào <b>Ngày 15</b> hàng tháng (hoặc khi Trưởng Làng kích hoạt đặc quyền ép Boss hồi sinh). Để tham gia đánh Boss, bạn bắt buộc phải trang bị <b>Thú Cưng (Pet)</b> làm người thế thân.\n\n" +
                      "<b>2. Cơ Chế Chiến Đấu:</b>\nTrận chiến diễn ra liên tục theo thời gian thực (Auto-Combat). Pet của bạn tự xả sát thương (có tỷ lệ Hồi Máu, Dùng Skill hoặc Đánh Chí Mạng). Ngược lại, Boss cũng liên tục phản đòn, tự buff khiên (Block giảm 50% sát thương) và khạc lửa diện rộng (AoE) vào nhiều Pet cùng lúc!\n\n" +
                      "<b>3. Hình Phạt Chờ (Death Cooldown):</b>\nNếu Pet của bạn bị đánh hết máu (HP = 0), nó sẽ văng khỏi trận và bạn phải chịu án phạt <b>Chờ Hồi Sinh 60 giây</b> mới được thả Pet vào lại.\n\n" +
                      "<b>4. Nhặt Quà Mốc Máu:</b>\nKhi Máu Boss tụt xuống các mốc 50%, 40%, 30%, 20%, 10%, Boss sẽ đánh rơi rải rác 1-20 hộp quà. Ai đứng gần có thể nhặt thoải mái!\n\n" +
                      "<b>5. Sức Mạnh Của Boss:</b>\nBoss có khoảng <b>1.000.000 Máu</b>, <b>500 Công</b> và <b>200 Thủ</b> — một mình bạn không thể hạ nổi. Đây là hoạt động cần <b>cả server chung tay</b>.\n" +
                      "Đòn diện rộng của Boss đánh trúng <b>1 đến 5 Pet</b> cùng lúc, nên càng đông người tham chiến thì sát thương càng bị chia mỏng.\n\n" +
                      "<b>6. Phần Thưởng Chung Cuộc:</b>\n" +
                      "- <b>MVP (sát thương cao nhất):</b> <b>1.000 Kim Cương + 20.000 Xu</b>\n" +
                      "- <b>Last Hit (đòn kết liễu):</b> <b>500 Kim Cương + 10.000 Xu</b>\n" +
                      "Cả hai đều được xướng tên trên toàn server.\n\n" +
                      "<b>7. Chiến Thuật:</b>\n" +
                      "- Muốn tranh MVP: nâng Pet thật mạnh (ưu tiên nâng sao, mỗi sao +20% chỉ số) và tham chiến từ đầu tới cuối.\n" +
                      "- Muốn tranh Last Hit: canh lúc Boss sắp hết máu rồi thả Pet vào — nhưng coi chừng bị đòn diện rộng hạ gục và phải chờ hồi sinh 60 giây, lỡ mất thời cơ.\n" +
                      "- Kể cả không tranh được hai giải trên, việc nhặt hộp quà rơi ở các mốc máu vẫn rất đáng để tham gia."
        });

        // 8. BẦU CỬ TRƯỞNG LÀNG
        guideDatabase.Add(new GuideEntry
        {
            categoryName = "8. Bầu Cử Trưởng Làng",
            content = "<color=#FFFF00><b>HƯỚNG DẪN BẦU CỬ TRƯỞNG LÀNG</b></color>\n\n" +
                      "<b>1. Chu Kỳ Bầu Cử (4 Tháng In-game):</b>\n" +
                      "- <b>Tháng 1 (Tranh Cử):</b> Người chơi Level 10+ có thể quyên góp xu ẩn danh vào ngân quỹ. Top 5 quyên góp sẽ trở thành Ứng Cử Viên.\n" +
                      "- <b>Tháng 2 (Bầu Cử):</b> Người chơi bỏ phiếu cho Top 5. Quỹ Cử Tri (30% ngân sách) sẽ được chia đều cho tất cả những ai đã đi bầu!\n" +
                      "- <b>Tháng 3 & 4 (Nhiệm Kỳ):</b> Người nhiều phiếu nhất đắc cử Trưởng Làng.\n\n" +
                      "<b>2. Đặc Quyền Trưởng Làng:</b>\n" +
                      "- <b>Thu Thuế:</b> Được quyền đặt mức thuế server từ <b>1% đến 10%</b>. Mọi giao dịch BÁN đồ của dân làng đều bị trừ thuế, và tiền đó chảy thẳng vào túi riêng Trưởng Làng.\n" +
                      "- <b>Mua Phúc Lợi Toàn Dân</b> (trả bằng Ngân Quỹ):\n" +
                      "   • Reset Đào Mỏ toàn server: <b>300.000 Xu</b> (2 ngày game/lần)\n" +
                      "   • Ép Boss Thế Giới hồi sinh: <b>1.000.000 Xu</b> (1 tháng game/lần, boss này không rơi kim cương)\n" +
                      "   • Ân Xá tù nhân: <b>30.000 Xu</b> (1 ngày game/lần)\n" +
                      "   • Giờ Vàng: <b>50.000 Xu</b> — rương kho báu Khu Vực Rừng ra từ 18 giờ thay vì 20 giờ (1 ngày game/lần)\n" +
                      "   • Ngày Học Tập x1,5 EXP: <b>100.000 Xu</b> (kéo dài 1 ngày game)\n" +
                      "- <b>Phát Chẩn:</b> Từ <b>Ngày 15</b> của tháng cuối nhiệm kỳ, Trưởng Làng có thể phát ngân quỹ còn dư cho dân làng. Mỗi đợt phát phải chia cho <b>ít nhất 20 người</b>, ai nhanh tay thì nhận được.\n\n" +
                      "<b>3. Quỹ Cử Tri — Lý Do Nên Đi Bầu:</b>\n<b>30% ngân sách</b> được trích ra chia đều cho TẤT CẢ những ai đã bỏ phiếu. Cứ đi bầu là có tiền, dù bạn bầu cho ai và người đó có thắng hay không.\n\n" +
                      "<b>4. Đảo Chính (Bãi Nhiệm):</b>\nNếu Trưởng Làng thu thuế cao mà không lo phúc lợi, dân làng có thể ký tên bãi nhiệm. Đạt <b>30% số phiếu</b> của kỳ bầu cử là Trưởng Làng bị phế truất ngay lập tức, và <b>thuế về 0% vĩnh viễn</b> cho tới hết nhiệm kỳ.\n\n" +
                      "<b>5. Lời Khuyên:</b>\nLàm Trưởng Làng không chỉ để thu thuế — nếu tham quá sẽ bị lật đổ và mất trắng quyền thu thuế. Cân bằng giữa thu thuế và mua phúc lợi mới giữ được ghế hết nhiệm kỳ."
        });

        // 9. TỘI PHẠM & ĐI TÙ
        guideDatabase.Add(new GuideEntry
        {
            categoryName = "9. Tội Phạm & Đi Tù",
            content = "<color=#FFFF00><b>HỆ THỐNG TỘI PHẠM (CRIME)</b></color>\n\n" +
                      "<b>1. Điểm Tội Ác:</b>\nMỗi người chơi có tối đa 100 Điểm Tội Ác. Điểm này tăng lên khi bạn làm việc xấu:\n" +
                      "- Trộm Cây Trồng: +1 Điểm.\n" +
                      "- Trộm Bẫy Thú: +3 Điểm.\n" +
                      "- Hái trộm vườn công cộng bị Lính Canh thấy: +2 Điểm.\n" +
                      "<i>Mẹo: Nếu 1 ngày trong game bạn không phạm tội, điểm sẽ tự động giảm đi 5.</i>\n\n" +
                      "<b>2. Bắt Giam:</b>\nNgay khi Điểm Tội Ác chạm mức 100/100, bạn lập tức bị bắt giam và cưỡng chế dịch chuyển vào Nhà Tù (khóa toàn bộ tính năng bản đồ).\n\n" +
                      "<b>3. Ngồi Tù & Cai Ngục:</b>\n" +
                      "- Án phạt mặc định: <b>24 Giờ trong game</b> (khoảng <b>6 tiếng ngoài đời</b>).\n" +
                      "- Thời gian tù <b>vẫn trôi khi bạn offline</b> — cứ thoát game đi làm việc khác, quay lại là gần xong án.\n" +
                      "- Trong tù bạn <b>không đi đâu được</b>, mọi tính năng bản đồ bị khóa.\n" +
                      "- Nói chuyện với NPC Quản Giáo để xem còn bao nhiêu giờ, hoặc giải khuây bằng các Minigame cá cược (xem 2 mục Casino).\n" +
                      "- Hết hạn, bạn được thả về Làng và <b>Điểm Tội Ác reset về 0</b>.\n\n" +
                      "<b>4. Lối Thoát Sớm:</b>\nTrưởng Làng có thể bỏ <b>30.000 Xu</b> từ ngân quỹ để mua gói <b>Ân Xá</b>, thả toàn bộ tù nhân. Nếu bạn đang ngồi tù, hãy thử nhờ vả Trưởng Làng!\n\n" +
                      "<b>5. Lời Khuyên:</b>\nTrộm cắp lời trước mắt nhưng 24 giờ ngồi tù là cái giá rất đắt — trong lúc đó cây của bạn héo, vật nuôi đói và bỏ lỡ sự kiện. Nếu muốn trộm, hãy để mắt tới thanh Điểm Tội Ác và dừng lại trước khi chạm 100."
        });

        // 10. SỰ KIỆN MÙA XUÂN
        guideDatabase.Add(new GuideEntry
        {
            categoryName = "10. Sự Kiện Mùa Xuân",
            content = "<color=#FFFF00><b>LỄ HỘI MÙA XUÂN (SPRING EVENT)</b></color>\n\n" +
                      "Lễ hội chỉ diễn ra vào Mùa Xuân (Tháng 1, 2, 3 In-game) và được chia làm 2 giai đoạn:\n\n" +
                      "<b>1. Nửa Đầu Tháng (Ngày 1 - 15) - Giai đoạn Gom Hoa:</b>\n" +
                      "- Hãy thu thập hoa và mang nộp cho NPC Sự Kiện để đổi lấy <b>Điểm Mùa Xuân</b>.\n" +
                      "- <b>Chỉ những vật phẩm được đánh dấu là HOA SỰ KIỆN mới nộp được.</b> Bảng nộp sẽ tự lọc ra hoa trong túi bạn — thứ gì không hiện lên nghĩa là không nộp được, đừng mất công tìm cách nộp đồ khác.\n" +
                      "- <b>Mẹo:</b> Số điểm mỗi loại hoa là ngẫu nhiên (10-100 điểm) và thay đổi theo từng Tháng/Năm. Hoa rẻ tháng này có thể cực kỳ đắt giá vào tháng sau — hãy xem bảng điểm trước khi nộp để ưu tiên loại đang có giá!\n\n" +
                      "<b>2. Nửa Sau Tháng (Ngày 16 - 30) - Giai đoạn Đổi Quà:</b>\n" +
                      "- NPC sẽ ngừng nhận hoa và chính thức mở Cửa Hàng Sự Kiện.\n" +
                      "- Bạn dùng Điểm Mùa Xuân tích lũy để đổi quà. Cửa hàng sẽ bốc ngẫu nhiên 10 món đồ hiếm ra bán và danh sách này sẽ thay đổi mỗi tháng!"
        });

        // 11. ẨM THỰC MÙA HÈ
        guideDatabase.Add(new GuideEntry
        {
            categoryName = "11. Sự Kiện Mùa Hè",
            content = "<color=#FFFF00><b>LỄ HỘI ẨM THỰC (SUMMER EVENT)</b></color>\n\n" +
                      "Lễ hội Ẩm Thực diễn ra vào Mùa Hè (Tháng 5 và Tháng 6 In-game):\n\n" +
                      "<b>1. Giai Đoạn Đua Top (Tháng 5):</b>\n" +
                      "- Mang các món ăn do bạn tự nấu đến nộp cho NPC Sự Kiện để ghi danh lên Bảng Xếp Hạng.\n" +
                      "- <b>Quy Tắc Độc Nhất:</b> Mỗi món ăn bạn chỉ được nộp ĐÚNG 1 LẦN trong suốt sự kiện! Để leo Top, bạn phải tìm tòi công thức và nấu ra thật nhiều <b>loại món ăn khác nhau</b>.\n\n" +
                      "<b>2. Giai Đoạn Phát Thưởng (Tháng 6):</b>\n" +
                      "- Tính năng nộp món ăn kết thúc. Bảng xếp hạng chốt sổ dựa trên tổng số lượng <i>món ăn độc nhất</i> bạn đã nộp.\n" +
                      "- Đến gặp NPC để nhận rương thưởng (Xu, Kim Cương, Vật Phẩm) tùy theo thứ hạng (Rank) của bạn!"
        });

        // 12. CÂU CÁ MÙA THU
        guideDatabase.Add(new GuideEntry
        {
            categoryName = "12. Sự Kiện Mùa Thu & Câu Cá",
            content = "<color=#FFFF00><b>LỄ HỘI CÂU CÁ (AUTUMN EVENT)</b></color>\n\n" +
                      "Mùa Thu kéo dài từ Tháng 7 đến Tháng 9, đây là lúc bạn trổ tài sát cá để đua Top Server:\n\n" +
                      "<b>1. Tháng 7 & 8 (Giai đoạn Đi Câu):</b>\n" +
                      "- Hãy đến gặp NPC Sự Kiện để mua <b>Bẫy Cá</b> (Thường hoặc VIP). Đứng gần khu vực có nước và dùng Bẫy trong túi đồ.\n" +
                      "- Chờ đợi cá cắn câu và hoàn thành 1 trong 2 Minigame ngẫu nhiên (Bấm Mũi Tên hoặc Kéo Cáp) để bắt cá.\n\n" +
                      "<b>2. Nửa Đầu Tháng 9 (Giai đoạn Nộp Cá):</b>\n" +
                      "- Mang cá câu được nộp cho NPC để đổi <b>Điểm Mùa Thu</b>.\n" +
                      "- <b>Chỉ những vật phẩm được đánh dấu là CÁ SỰ KIỆN mới nộp được.</b> Bảng nộp tự lọc ra cá trong túi bạn, thứ gì không hiện lên là không nộp được.\n" +
                      "- <b>Mẹo:</b> Giống sự kiện hoa mùa xuân, điểm từng loại cá là ngẫu nhiên và biến động theo năm/tháng. Xem bảng điểm rồi hãy nộp — cùng một con cá, năm nay 20 điểm nhưng sang năm có thể 90 điểm!\n\n" +
                      "<b>3. Nửa Sau Tháng 9 (Giai đoạn Phát Thưởng):</b>\n" +
                      "- Tính năng nộp cá đóng lại. Tùy theo thứ hạng Điểm Mùa Thu trên Bảng Xếp Hạng Top Server, bạn sẽ nhận được phần thưởng (Kim Cương, Xu, Vật phẩm) từ NPC."
        });

        // 13. SĂN QUÀ MÙA ĐÔNG
        guideDatabase.Add(new GuideEntry
        {
            categoryName = "13. Sự Kiện Mùa Đông",
            content = "<color=#FFFF00><b>LỄ HỘI MÙA ĐÔNG (WINTER EVENT)</b></color>\n\n" +
                      "Sự kiện sinh tồn vui nhộn diễn ra vào Mùa Đông (Tháng 10, 11, 12 In-game):\n\n" +
                      "<b>1. Ngày 1 đến Ngày 24 (Săn Hộp Quà Goku):</b>\n" +
                      "- Mỗi ngày từ 8h sáng đến 8h tối, Boss Goku sẽ xuất hiện ngẫu nhiên và đi dạo quanh bản đồ.\n" +
                      "- Cứ mỗi 1 giờ in-game, Goku sẽ ném <b>Quả Cầu Kênh Khi</b>. Khi phát nổ, nó gây <b>20 sát thương</b> và <b>Làm choáng (Đóng băng) 3 giây</b> tất cả người chơi xung quanh, đồng thời rơi ra <b>1-10 Hộp Quà</b>.\n" +
                      "- Hãy né đòn khống chế, cướp Hộp Quà và mang nộp cho NPC Sự Kiện để đổi <b>Điểm Mùa Đông</b> (1-10 điểm/hộp).\n\n" +
                      "<b>2. Ngày 25 đến Ngày 30 (Cửa Hàng Giáng Sinh):</b>\n" +
                      "- Boss Goku biến mất, NPC ngừng nhận Hộp Quà và chuyển sang Mở Cửa Hàng Sự Kiện.\n" +
                      "- Dùng Điểm Mùa Đông để mua sắm. Cửa hàng sẽ bán ngẫu nhiên 10 vật phẩm hiếm, danh sách đồ bán sẽ được thay đổi vào mỗi đợt sự kiện!"
        });

        // 14. GIAO HÀNG
        guideDatabase.Add(new GuideEntry
        {
            categoryName = "14. Giao Hàng & Bưu Điện",
            content = "<color=#FFFF00><b>NHIỆM VỤ GIAO HÀNG (DELIVERY & MAILBOX)</b></color>\n\n" +
                      "<b>1. Bảng Giao Hàng:</b>\n" +
                      "Tương tác với Bảng Nhiệm Vụ để nhận Đơn Hàng. Nộp đủ hàng (nông sản, vật phẩm) để nhận <b>Xu và Kinh Nghiệm</b>.\n\n" +
                      "<b>2. Số Ô Nhiệm Vụ Theo Cấp Độ:</b>\n" +
                      "Cấp càng cao càng nhận được nhiều đơn cùng lúc — cứ <b>mỗi 10 cấp thêm 1 ô</b>:\n" +
                      "- Cấp 1–9: <b>1 ô</b>\n" +
                      "- Cấp 10–19: <b>2 ô</b>\n" +
                      "- Cấp 20–29: <b>3 ô</b>\n" +
                      "- ... tăng dần đến tối đa <b>7 ô</b> (từ cấp 60 trở lên).\n\n" +
                      "<b>3. Làm Mới Đơn Hàng:</b>\n" +
                      "- Nộp xong một đơn thì đơn mới xuất hiện ngay tại ô đó.\n" +
                      "- Đơn quá khó thì có thể <b>Hủy</b>, nhưng ô đó bị <b>phạt chờ 30 phút</b> mới có đơn mới.\n" +
                      "<i>Mẹo: chỉ hủy khi đơn thật sự bất khả thi — chờ 30 phút thường thiệt hơn là cố gom hàng.</i>\n\n" +
                      "<b>4. Bưu Điện — Thưởng Thời Gian Chơi:</b>\n" +
                      "Hệ thống tự cộng dồn thời gian bạn online và gửi thư kèm quà (Xu, Kim Cương, Vật phẩm) khi đạt các mốc: <b>15, 30, 60, 120 và 180 phút</b>.\n" +
                      "- Thời gian chơi được <b>lưu lại</b>, không mất khi bạn thoát game.\n" +
                      "- Mỗi mốc chỉ nhận <b>một lần</b>.\n" +
                      "- Quà nằm trong Hòm Thư, phải vào <b>bấm nhận</b> thì mới vào túi đồ.\n" +
                      "<i>Lưu ý: hãy chừa ô trống trong túi trước khi nhận thư, kẻo túi đầy không nhận được đủ quà.</i>"
        });

        // 15 & 16. CASINO CAI NGỤC
        guideDatabase.Add(new GuideEntry
        {
            categoryName = "15. Casino Cai Ngục (Phần 1)",
            content = "<color=#FFFF00><b>TỔ HỢP SÒNG BÀI TRONG NHÀ TÙ</b></color>\n\n" +
                      "<b>LUẬT CHUNG (đọc trước khi chơi):</b>\n" +
                      "- Mỗi trò cho <b>5 lượt cược mỗi ngày</b>. Hết 5 lượt bạn <b>vẫn chơi được nhưng ở chế độ Chơi Vui</b>: không mất Xu, cũng không nhận thưởng.\n" +
                      "- Tiền cược bị <b>trừ ngay khi bắt đầu ván</b>. Thắng hay thua đều đã mất khoản đó.\n" +
                      "- Thắng thì được thưởng <b>Kinh Nghiệm</b> tính theo mức cược (cược càng lớn, EXP càng nhiều).\n" +
                      "- Bạn <b>không cần ở tù</b> mới chơi được — cứ vào Nhà Tù gặp Cai Ngục là chơi.\n\n" +
                      "<b>1. Chợ Đen (Black Market):</b>\n" +
                      "Đua với NPC gom vàng. Mỗi lượt rút thẻ: thẻ <b>Chiến Lợi Phẩm</b> cho Vàng nhưng kèm <b>Lời Nguyền</b>, thẻ <b>Hành Động</b> gây rối đối thủ.\n" +
                      "- <b>Thắng:</b> gom đủ <b>30 Vàng</b> trước NPC.\n" +
                      "- <b>Thua ngay lập tức:</b> Lời Nguyền chạm <b>15</b> là đột tử, bất kể đang có bao nhiêu Vàng.\n" +
                      "<i>Mẹo: thẻ nhiều Vàng thường kèm nhiều Lời Nguyền. Về cuối ván, hãy ưu tiên thẻ ít Lời Nguyền dù được ít Vàng hơn.</i>\n\n" +
                      "<b>2. Cờ Tử Thần 21:</b>\n" +
                      "Hai bên thay phiên đánh thẻ vào một <b>Bể Điểm Chung</b>. Thẻ Tấn công cộng điểm, thẻ Phòng thủ trừ điểm.\n" +
                      "- <b>Ai khiến Bể Điểm vượt quá 21 thì người đó THUA.</b>\n" +
                      "<i>Mẹo: giữ lại vài thẻ Phòng thủ cho lượt cuối để cứu nguy khi điểm đã cận 21.</i>\n\n" +
                      "<b>3. Lưới Sinh Tồn (Grid):</b>\n" +
                      "Lật các ô trên lưới <b>6x6</b> để tìm và cứu Con Tin, đua với NPC.\n" +
                      "- Bạn có <b>3 tim</b>. Lật trúng Bẫy mất 1 tim, lật trúng ô Hồi Máu được thêm tim.\n" +
                      "- <b>Hết 3 tim là thua ngay.</b>\n" +
                      "<i>Mẹo: đây là trò ăn may nhiều nhất trong 6 trò — đừng cược lớn.</i>"
        });

        // This sixteenth page continues the numbering of the fifteenth (games 4 to 6 after 1 to 3)
        // and sends the reader back to it for the shared betting rules. Renumbering, splitting or
        // moving either page means checking that these references still hold.
        guideDatabase.Add(new GuideEntry
        {
            categoryName = "16. Casino Cai Ngục (Phần 2)",
            content = "<color=#FFFF00><b>CÁC MINIGAME KHÁC CỦA CAI NGỤC</b></color>\n\n" +
                      "<i>(Luật chung về lượt cược và tiền thưởng xem ở mục Casino Phần 1)</i>\n\n" +
                      "<b>4. Bơm Bom (Bomb):</b>\n" +
                      "Hai bên thay phiên bơm hơi vào quả bom, mỗi lượt chọn bơm <b>+1, +2 hoặc +3</b>.\n" +
                      "- Quả bom có <b>Ngưỡng nổ được giấu kín</b>. Ai bơm khiến tổng chạm ngưỡng thì người đó thua.\n" +
                      "- Mỗi bên có <b>3 lượt Bỏ Qua</b> để đẩy lượt bơm sang đối thủ khi thấy nguy hiểm. Dùng hết là buộc phải bơm.\n" +
                      "- Mỗi lượt chỉ có <b>10 giây</b> để quyết định, quá giờ sẽ bị xử tự động.\n" +
                      "<i>Mẹo: giữ lượt Bỏ Qua cho lúc tổng đã cao. Bơm +1 an toàn hơn nhưng kéo dài ván, dễ cạn lượt Bỏ Qua.</i>\n\n" +
                      "<b>5. Trí Tuệ Nguyên Tố:</b>\n" +
                      "Hai bên bắt đầu với <b>50 Máu</b>. Mỗi lượt đánh thẻ cùng Nguyên Tố để dồn sát thương vào <b>Bể Sát Thương</b>.\n" +
                      "- Nếu không có thẻ hợp lệ để đánh tiếp, bạn buộc phải <b>Chịu Đòn</b> — nhận TOÀN BỘ sát thương đang tích trong Bể.\n" +
                      "- <b>Hết 50 Máu là thua.</b>\n" +
                      "<i>Mẹo: đây là trò cần tính toán nhất. Bể càng dồn cao thì càng nguy hiểm cho người hết bài trước — hãy để ý số thẻ còn lại trên tay.</i>\n\n" +
                      "<b>6. Tài Xỉu (Dice):</b>\n" +
                      "Trò đơn giản và nhanh nhất: đoán xúc xắc ra <b>Nhỏ (1-3)</b> hay <b>Lớn (4-6)</b>.\n" +
                      "- Tỉ lệ 50/50 hoàn toàn may rủi, không có kỹ năng nào can thiệp được.\n" +
                      "<i>Mẹo: phù hợp khi bạn muốn tiêu nhanh 5 lượt cược trong ngày.</i>"
        });

        // 17. THỜI GIAN & THỜI TIẾT
        guideDatabase.Add(new GuideEntry
        {
            categoryName = "17. Lịch Thời Gian & Thời Tiết",
            content = "<color=#FFFF00><b>CƠ CHẾ THỜI GIAN (TIME SYSTEM)</b></color>\n\n" +
                      "<b>1. Nhịp Thời Gian:</b>\nThời gian trong game trôi liên tục kể cả khi bạn offline (máy chủ chạy 24/7).\n" +
                      "- 1 Phút trong game = 15 giây ngoài đời.\n" +
                      "- 1 Giờ trong game = 15 phút ngoài đời.\n" +
                      "- 1 Ngày trong game = 6 tiếng ngoài đời.\n\n" +
                      "<b>2. Lịch & Bốn Mùa:</b>\nMỗi tháng luôn có <b>30 Ngày</b>.\n" +
                      "- <b>Mùa Xuân:</b> Tháng 1, 2, 3.\n" +
                      "- <b>Mùa Hạ:</b> Tháng 4, 5, 6.\n" +
                      "- <b>Mùa Thu:</b> Tháng 7, 8, 9.\n" +
                      "- <b>Mùa Đông:</b> Tháng 10, 11, 12.\n\n" +
                      "<b>3. Ngày & Đêm:</b>\nÁnh sáng bản đồ tự đổi theo giờ. Ban đêm trời tối hơn, hãy chú ý khi đi xa.\n\n" +
                      "<b>4. Thời Tiết Theo Mùa:</b>\nMỗi mùa có hiệu ứng thời tiết riêng (hoa đào bay mùa Xuân, mưa rơi mùa Hạ...). Thời tiết KHÔNG xuất hiện suốt ngày mà chỉ kéo dài vài tiếng vào những khung giờ ngẫu nhiên, và không phải ngày nào cũng có."
        });

        // 18. KỸ NĂNG
        guideDatabase.Add(new GuideEntry
        {
            categoryName = "18. Kỹ Năng Nhân Vật",
            content = "<color=#FFFF00><b>HỆ THỐNG KỸ NĂNG (SKILLS)</b></color>\n\n" +
                      "<b>1. Điểm Kỹ Năng:</b>\nMỗi khi Lên Cấp, bạn nhận được Điểm Kỹ Năng. Có <b>7 kỹ năng</b>, mỗi kỹ năng nâng được tối đa <b>Cấp 10</b>. Hiệu quả cộng dồn theo từng cấp và có tác dụng vĩnh viễn.\n\n" +
                      "<b>2. Danh Sách 7 Kỹ Năng:</b>\n" +
                      "- <b>Tốc độ:</b> +3% tốc độ chạy mỗi cấp (tối đa +30%).\n" +
                      "- <b>Thu hoạch may mắn:</b> +3% tỉ lệ nhân đôi nông sản khi gặt mỗi cấp.\n" +
                      "- <b>Bền bỉ thể lực:</b> -3% máu hao tổn cho MỌI hoạt động mỗi cấp (làm nông, đào mỏ...).\n" +
                      "- <b>Thương gia:</b> -2% giá mua ở Shop và +2% giá bán đồ mỗi cấp.\n" +
                      "- <b>Bếp trưởng tài ba:</b> +5% cơ hội nhân đôi món ăn khi nấu mỗi cấp (tối đa 50%).\n" +
                      "- <b>Nông dân chính hiệu:</b> +2% tỉ lệ hồi đầy máu miễn phí khi sang ngày mới mỗi cấp.\n" +
                      "- <b>Bảo vệ môi trường:</b> +5% cơ hội nhân đôi khi nhặt vật phẩm rơi trên đất mỗi cấp.\n\n" +
                      "<i>Mẹo: Nếu bạn chuyên làm nông thì ưu tiên Bền bỉ thể lực và Thu hoạch may mắn. Nếu chuyên buôn bán thì Thương gia là lựa chọn hàng đầu.</i>"
        });

        // 19. THUÊ ĐẤT RIÊNG
        guideDatabase.Add(new GuideEntry
        {
            categoryName = "19. Thuê Đất Riêng",
            content = "<color=#FFFF00><b>THUÊ ĐẤT (LAND RENTAL)</b></color>\n\n" +
                      "<b>1. Vì Sao Nên Thuê Đất?</b>\nĐất công cộng thì ai cũng có thể hái trộm nông sản của bạn. Khi thuê Đất Riêng, chỉ mình bạn mới được trồng và thu hoạch trên mảnh đất đó.\n\n" +
                      "<b>2. Giá Thuê:</b>\nHãy tìm gặp NPC <b>Địa Chủ</b>. Mỗi lượt thuê kéo dài <b>30 ngày trong game</b> (tương đương 1 tháng lịch game), giá:\n" +
                      "- <b>500 Xu</b>, hoặc\n" +
                      "- <b>10 Kim Cương</b>.\n\n" +
                      "<b>3. Hết Hạn & Thời Gian Ân Hạn:</b>\nKhi hết 30 ngày, bạn KHÔNG mất đất ngay. Hệ thống cho thêm <b>5 ngày ân hạn</b> để bạn kịp gia hạn.\n" +
                      "Nếu quá hạn ân hạn mà vẫn chưa đóng tiếp, mảnh đất mới trở lại thành đất công cộng và người khác được vào canh tác.\n\n" +
                      "<b>4. Gia Hạn Thông Minh:</b>\nNếu bạn gia hạn KHI CÒN HẠN, 30 ngày mới sẽ được cộng dồn vào ngày hết hạn cũ — không bị mất ngày thừa. Vậy nên cứ yên tâm đóng sớm.\n\n" +
                      "<b>4. Bảng Tên Đất:</b>\nMỗi mảnh đất đã thuê đều có bảng ghi tên chủ, ai đi ngang cũng thấy bạn là chủ nhân."
        });

        // 20. CỬA HÀNG & THƯƠNG NHÂN
        guideDatabase.Add(new GuideEntry
        {
            categoryName = "20. Cửa Hàng & Thương Nhân",
            content = "<color=#FFFF00><b>MUA BÁN (SHOP & MERCHANT)</b></color>\n\n" +
                      "<b>1. Cửa Hàng Thường:</b>\nBán hạt giống, dụng cụ và vật phẩm cơ bản. Giá cả ổn định, luôn có sẵn hàng.\n\n" +
                      "<b>2. Gian Hàng Bí Ẩn (QUAN TRỌNG):</b>\nThương Nhân có một <b>Gian Hàng Bí Ẩn</b> chuyên bán đồ hiếm, nhưng nó <b>CHỈ MỞ ĐÚNG 2 NGÀY MỖI THÁNG: Ngày 15 và Ngày 30</b>.\n" +
                      "- Chỉ ở đây mới mua được <b>vật nuôi hiếm</b> (Gà Quỷ, Gà Vũ Trụ, Dê, Cừu, Đà Điểu...) và <b>hạt giống Tốt / Hảo Hạng</b> của mùa đang chạy.\n" +
                      "- Mỗi đợt bày 4 món. Mỗi món có <b>tồn kho giới hạn chung cả server</b>, và <b>mỗi người chỉ được mua 1 cái mỗi món</b> mỗi đợt.\n" +
                      "- Danh sách hàng được bốc lại mỗi đợt mở bán, nên đừng bỏ lỡ ngày 15 và 30!\n\n" +
                      "<b>3. Hàng Theo Mùa:</b>\nQuầy thường bán sẵn hạt giống của <b>mùa sau</b> để bạn gieo đón mùa — mỗi ngày bày 6 món khác nhau.\n\n" +
                      "<b>4. Quầy Cố Định:</b>\nThương Nhân luôn bán bẫy bắt thú, dầu ăn, thức ăn gia súc và <b>Còi Gọi Phân Thân</b>. Hộp quà KHÔNG bán ở đây nữa.\n\n" +
                      "<b>5. Cửa Hàng Kim Cương (City — Thợ Bán Trang Bị):</b>\nChỉ bán bằng <b>Kim Cương</b>.\n" +
                      "- <b>Đồ mặc</b> có chỉ số cố định, ghi rõ trên thẻ hàng: <b>Vĩnh viễn</b> (rẻ, ngang đồ chế Cầu Vồng), <b>Thuê</b> 30 ngày game (chỉ số cao, hết hạn là mất — kể cả đá đã khảm) và <b>Vĩnh viễn xịn</b> (cao nhất, giá đắt). Những món này không có trong hộp quà.\n" +
                      "- <b>Mọi loại hộp quà</b> (trừ Hộp Quà Mùa Đông) và <b>Xì Teen</b> cấp 1, cấp 2 (không bán Cầu Vồng). Mua thẳng viên cấp 2 đắt hơn tự ghép, nhưng không phải chịu rủi ro hỏng.\n\n" +
                      "<b>6. Bán Nông Sản:</b>\nBạn có thể bán nông sản, khoáng sản và món ăn để lấy Xu. Lưu ý: nếu server đang có Trưởng Làng thu thuế, một phần tiền bán sẽ bị trừ thuế.\n\n" +
                      "<i>Mẹo: Nâng kỹ năng Thương Gia để mua rẻ hơn và bán được giá hơn.</i>"
        });

        // 21. TÚI ĐỒ
        guideDatabase.Add(new GuideEntry
        {
            categoryName = "21. Túi Đồ & Vật Phẩm",
            content = "<color=#FFFF00><b>QUẢN LÝ TÚI ĐỒ (INVENTORY)</b></color>\n\n" +
                      "<b>1. Số Ô Chứa:</b>\nBan đầu bạn có 30 ô. Bạn có thể dùng <b>30 Kim Cương</b> để mở rộng thêm (mỗi lần thêm 10 ô, tối đa 100 ô).\n\n" +
                      "<b>2. Thao Tác Với Đồ:</b>\n" +
                      "- <b>Kéo thả:</b> Kéo một ô sang ô khác để đổi chỗ, hoặc thả lên ô cùng loại để gộp chồng.\n" +
                      "- <b>Tách đồ:</b> Chọn ô rồi bấm Tách để chia một chồng đồ thành hai.\n" +
                      "- <b>Sắp xếp:</b> Bấm nút Sắp Xếp để tự gộp các ô trùng loại (theo đúng giới hạn chồng của từng món) rồi xếp lại theo thứ tự: <b>Trang bị → Đồ tiêu hao → Nguyên liệu &amp; Hạt giống → Pet và Danh hiệu</b>.\n" +
                      "- <b>Vứt bỏ:</b> Cẩn thận, đồ đã vứt sẽ mất vĩnh viễn, không lấy lại được!\n\n" +
                      "<b>3. Trang Bị Thời Trang:</b>\nCó 4 ô trang bị: Danh Hiệu, Cánh, Hào Raldavex và Trang Phục. Ngoài việc làm đẹp, chúng còn cộng chỉ số (Máu, Tốc độ, Kinh nghiệm) khi được nâng cấp ở Thợ Rèn.\n\n" +
                      "<b>4. Túi Đầy:</b>\nKhi túi đã đầy, bạn sẽ không nhặt thêm được đồ. Vật phẩm rơi ngoài bản đồ sẽ nằm lại chờ bạn dọn chỗ trống rồi quay lại nhặt."
        });

        // 22. BẠN BÈ & CHAT
        guideDatabase.Add(new GuideEntry
        {
            categoryName = "22. Bạn Bè & Trò Chuyện",
            content = "<color=#FFFF00><b>CỘNG ĐỒNG (SOCIAL)</b></color>\n\n" +
                      "<b>1. Kết Bạn:</b>\nMở bảng Cộng Đồng để tìm kiếm người chơi theo tên và gửi lời mời kết bạn. Người kia đồng ý thì hai bên chính thức thành bạn.\n\n" +
                      "<b>2. Trạng Thái Online:</b>\nDanh sách bạn bè hiển thị ai đang online, ai đã offline theo thời gian thực.\n\n" +
                      "<b>3. Nhắn Tin Riêng:</b>\nBạn có thể nhắn tin riêng cho bất kỳ người chơi nào đang online, dù hai người đang ở hai bản đồ khác nhau.\n\n" +
                      "<b>4. Các Kênh Chat:</b>\n" +
                      "- <b>Chat Khu Vực:</b> Miễn phí, chỉ những người đang ở CÙNG bản đồ với bạn mới nhìn thấy.\n" +
                      "- <b>Chat Thế Giới:</b> Tốn <b>5 Kim Cương</b> mỗi lần gửi, nhưng TOÀN BỘ người chơi trên server đều đọc được.\n\n" +
                      "<b>5. Thách Đấu:</b>\nTừ bảng thông tin người chơi, bạn có thể gửi lời thách đấu Thú Cưng cho họ."
        });

        // 23. VÒNG QUAY & GIFTCODE
        guideDatabase.Add(new GuideEntry
        {
            categoryName = "23. Vòng Quay & Giftcode",
            content = "<color=#FFFF00><b>MAY MẮN & QUÀ TẶNG</b></color>\n\n" +
                      "<b>1. Vòng Quay May Mắn:</b>\nTìm gặp NPC Vòng Quay để thử vận may. Có 2 chế độ quay:\n" +
                      "- <b>Quay bằng Xu:</b> tốn <b>100 Xu</b> mỗi lượt, phần thưởng phổ thông.\n" +
                      "- <b>Quay bằng Kim Cương:</b> tốn <b>5 Kim Cương</b> mỗi lượt, phần thưởng giá trị hơn hẳn.\n" +
                      "Lưu ý: hãy chừa sẵn ô trống trong túi đồ — nếu túi đầy, hệ thống sẽ chặn không cho quay để tránh mất quà.\n\n" +
                      "<b>2. Nhập Giftcode:</b>\nMở bảng Giftcode và nhập mã do quản trị viên phát để nhận quà. Mỗi mã chỉ dùng được một lần cho mỗi tài khoản, và một số mã có giới hạn lượt hoặc hạn sử dụng — hãy nhập sớm!\n\n" +
                      "<b>3. Theo Dõi Thông Báo:</b>\nMã quà thường được phát qua Chat Thế Giới hoặc các dịp sự kiện đặc biệt."
        });

        // 24. BẢNG TALNETIX DANH CẢ NĂM
        guideDatabase.Add(new GuideEntry
        {
            categoryName = "24. Talnetix Danh Cả Năm",
            content = "<color=#FFFF00><b>BẢNG TALNETIX DANH (YEARLY HONOR)</b></color>\n\n" +
                      "<b>1. Tổng Kết 4 Mùa:</b>\nBảng Talnetix Danh tổng hợp thành tích của bạn qua CẢ BỐN sự kiện mùa trong năm: Top Mùa Xuân (gom hoa), Top Mùa Hạ (ẩm thực), Top Mùa Thu (câu cá) và Top Mùa Đông (săn hộp quà).\n\n" +
                      "<b>2. Xem Bảng Xếp Hạng:</b>\nBạn có thể xem Top 10 của từng mùa trong năm hiện tại, và Top 10 Talnetix Danh tổng hợp của năm.\n\n" +
                      "<b>3. Nhận Thưởng (Quan Trọng):</b>\nPhần thưởng Talnetix Danh được trao cho <b>Top 5 của NĂM NGOÁI</b>. Nghĩa là bạn phải phấn đấu cả năm, sang năm mới mới đến nhận được quà (Kim Cương, Xu và vật phẩm hiếm).\n" +
                      "Mỗi người chỉ nhận thưởng <b>một lần duy nhất</b> cho mỗi năm.\n\n" +
                      "<b>4. Talnetix Dự:</b>\nĐây là danh hiệu danh giá nhất trong game — muốn đạt được, bạn phải chơi đều và giỏi ở cả bốn mùa chứ không chỉ một sự kiện."
        });

        // 25. DI CHUYỂN GIỮA CÁC BẢN ĐỒ
        guideDatabase.Add(new GuideEntry
        {
            categoryName = "25. Bản Đồ & Dịch Chuyển",
            content = "<color=#FFFF00><b>DI CHUYỂN GIỮA CÁC BẢN ĐỒ</b></color>\n\n" +
                      "<b>1. Cổng Dịch Chuyển:</b>\nHãy tìm các Cổng Dịch Chuyển đặt rải rác để đi sang bản đồ khác. Đứng vào cổng là tự động chuyển.\n\n" +
                      "<b>2. Các Khu Vực Trong Game:</b>\n" +
                      "- <b>Nông Trại (quê nhà):</b> Nơi bạn trồng trọt, chăn nuôi, nấu ăn. Cũng là nơi đặt Bảng Giao Hàng, Hòm Thư, Máy Luyện Kim và các NPC Thị Trưởng / Bầu Cử / Thương Nhân / Nâng Cấp Pet.\n" +
                      "- <b>Thị Trấn:</b> Nơi tập trung nhiều NPC dịch vụ và sự kiện — Cửa Hàng, Đấu Trường Pet, Vòng Quay May Mắn, Thuê Người Làm, Thợ Rèn và các NPC Sự Kiện bốn mùa.\n" +
                      "- <b>Vườn Cây:</b> Có cây ăn quả rơi quả tự do để nhặt. <b>Coi chừng Lính Canh</b> — hái trộm ở đây bị cộng Điểm Tội Ác.\n" +
                      "- <b>Khu Vực Rừng:</b> Nơi đặt bẫy săn thú hoang để lấy động vật về nuôi.\n" +
                      "- <b>Khu Đất Cho Thuê:</b> Các mảnh đất riêng bạn có thể thuê từ Địa Chủ.\n" +
                      "- <b>Đấu Trường Boss:</b> Nơi Boss Thế Giới xuất hiện hằng tháng.\n" +
                      "- <b>Nhà Tù:</b> Nơi bạn bị đưa tới khi Điểm Tội Ác đầy 100. Cũng là chỗ có sòng bài của Cai Ngục (ai cũng vào chơi được, không cần đang ở tù).\n\n" +
                      "<b>3. Điều Quan Trọng Nhất Cần Nhớ:</b>\n<b>Thế giới vẫn chạy khi bạn không có mặt.</b> Cây vẫn lớn (và vẫn héo nếu không ai tưới), vật nuôi vẫn đói, bẫy vẫn sập, thời gian ngồi tù vẫn trôi — dù bạn đang ở bản đồ khác hay đã thoát game.\n" +
                      "Vì vậy hãy tính toán trước khi đi xa hoặc nghỉ chơi lâu: tưới cây, cho vật nuôi ăn, hoặc thuê NPC Giúp Việc trông nom hộ."
        });

        // 26. PHÂN THÂN
        guideDatabase.Add(new GuideEntry
        {
            categoryName = "26. Phân Thân",
            content = "<color=#FFFF00><b>PHÂN THÂN — NGƯỜI LÀM VIỆC LÚC BẠN NGỦ</b></color>\n\n" +
                      "<b>1. Tạo Phân Thân:</b>\n" +
                      "Gom đủ <b>5 viên Xì Teen Cấp 3 khác màu</b> (Xanh Lá, Xanh Dương, Đỏ, Vàng, Cầu Vồng) rồi tới NPC Ghép Ngọc ở <b>Thành Phố</b>, chọn dòng <b>Ghép Phân Thân</b>.\n" +
                      "- Tỉ lệ thành công <b>60%</b>. Hỏng thì <b>mất cả 5 viên</b>.\n" +
                      "- <b>Mỗi tài khoản chỉ có ĐÚNG MỘT Phân Thân, tồn tại vĩnh viễn.</b> Đã có rồi thì không ghép thêm được nữa.\n\n" +
                      "<b>2. Nó Hoạt Động Khi Nào:</b>\n" +
                      "- Bạn <b>đang online</b> → nó chỉ lẽo đẽo đi theo bạn, KHÔNG làm việc.\n" +
                      "- Bạn <b>thoát game</b> → nó ra khu làm việc và bắt đầu kiếm cho bạn.\n" +
                      "- Vào Đấu Trường Rùa hay Sân Bóng thì nó không theo vào (tránh cản trận đấu), và cũng không làm việc.\n" +
                      "Bấm vào Phân Thân để mở bảng điều khiển — chỉ mình bạn mở được.\n\n" +
                      "<b>3. Chín Nghề:</b>\n" +
                      "Nhặt đồ rơi · Thu hoạch nông trại (gặt cây <b>và</b> thu sản phẩm vật nuôi) · Câu cá · Đào kho báu · Săn rương · Đào mỏ · Dắt rùa · Thu linh hồn · Săn boss mùa đông.\n\n" +
                      "<b>4. Sức Khỏe — Trừ Theo TỪNG HÀNH ĐỘNG:</b>\n" +
                      "- Việc thường (nhặt, gặt, mở rương, dắt rùa): <b>1 máu</b>\n" +
                      "- Câu cá: <b>3 máu</b> (1 công sức + 2 của cái bẫy)\n" +
                      "- Đào mỏ / Đào kho báu: <b>6 máu</b> (1 + 5 của cuốc hoặc máy đào)\n" +
                      "- Thu linh hồn: <b>5 máu mỗi giờ game</b> (tiền bật đèn)\n" +
                      "Riêng nhặt đồ rơi <b>vẫn trừ máu dù người khác nhặt mất trước</b> — bỏ công đi tìm là đã tốn sức.\n\n" +
                      "<b>5. Nhịp Làm Việc:</b>\n" +
                      "Nhặt đồ rơi / Thu hoạch / Săn rương: 1 phút game một việc. Câu cá / Đào kho báu / Đào mỏ: 10 phút game. Dắt rùa: 5 phút game.\n" +
                      "<b>Chỉ nghề Nhặt đồ rơi mới cho bạn tự đặt nhịp</b> (1–120 phút game). Các nghề khác cố định, vì chúng ra đồ thật — hạ nhịp là nó làm nhanh hơn cả người ngồi bấm tay.\n\n" +
                      "<b>6. Nuôi Nó — Quan Trọng Nhất:</b>\n" +
                      "Bỏ vào kho của nó: <b>đồ hồi máu, bẫy cá, máy đào</b> (nút Nạp đồ). Kho chỉ nhận đúng ba loại này.\n" +
                      "Máu tụt dưới <b>35%</b> thì nó <b>tự hồi</b>: ăn đồ trong kho trước, hết đồ mới đụng tới kim cương.\n" +
                      "Ô <b>Trần KC hồi máu</b> quyết định mỗi lần tụt máu nó được rút tối đa mấy viên. Để <b>0</b> (mặc định) là cấm dùng kim cương. 1 kim cương = 20 máu.\n" +
                      "Hết đồ ăn, hết kim cương trong kho thì nó gục và nghỉ việc — bạn về cho ăn rồi giao việc lại.\n\n" +
                      "<b>7. Thu Hoạch:</b>\n" +
                      "Mọi thứ nó kiếm được nằm trong <b>kho riêng</b>, không tự vào ba lô bạn. Mở bảng bấm <b>Thu hoạch</b> để lấy về. Ba lô đầy thì phần thừa <b>giữ nguyên trong kho</b>, không mất.\n\n" +
                      "<b>8. Ngoại Hình:</b>\n" +
                      "Bấm <b>Cập nhật ngoại hình</b> để nó mặc y hệt bộ đồ bạn đang mặc và giữ mãi bộ đó. Máu tối đa của nó cũng lấy theo trang bị lúc đó — nhưng <b>máu hiện tại giữ nguyên</b>, cập nhật không phải cách hồi máu."
        });

        // 27. ĐIỂM DANH 7 NGÀY
        guideDatabase.Add(new GuideEntry
        {
            categoryName = "27. Điểm Danh 7 Ngày",
            content = "<color=#FFFF00><b>ĐIỂM DANH 7 NGÀY</b></color>\n\n" +
                      "<b>1. Mỗi Tháng Một Lần:</b>\n" +
                      "Tính theo <b>tháng ngoài đời thật</b>, không phải lịch trong game. Sang tháng mới là làm lại từ Ngày 1 với một bộ quà mới.\n\n" +
                      "<b>2. Cách Nhận:</b>\n" +
                      "- Mở khoá <b>tuần tự</b>: phải nhận Ngày 1 rồi mới tới Ngày 2.\n" +
                      "- <b>Mỗi ngày thật chỉ nhận được MỘT mốc.</b>\n" +
                      "- <b>KHÔNG bắt đăng nhập liên tiếp</b> — nghỉ mấy hôm quay lại vẫn tiếp đúng chỗ cũ.\n\n" +
                      "<b>3. Bảng Tự Hiện:</b>\n" +
                      "Vào game xong, nếu còn mốc nhận được thì bảng tự bật. Nhận hết trong ngày rồi thì nó không làm phiền nữa.\n\n" +
                      "<b>4. Quà Đổi Mỗi Tháng:</b>\n" +
                      "Máy chủ bốc quà cho từng ngày vào đầu mỗi tháng, và <b>tất cả người chơi nhận bộ giống hệt nhau</b> trong tháng đó. Ngày 7 thường là món giá trị nhất.\n" +
                      "Quà có thể là vật phẩm, vàng, kim cương, hoặc <b>trang bị với chỉ số ngẫu nhiên và hạn dùng ngẫu nhiên</b> — mỗi người mở ra một bộ chỉ số khác nhau.\n\n" +
                      "<b>5. Lưu Ý:</b>\n" +
                      "- <b>Ba lô phải đủ chỗ</b> mới nhận được. Đầy thì hệ thống từ chối và mốc <b>vẫn còn nguyên</b> — dọn chỗ rồi nhận lại.\n" +
                      "- Hết tháng mà chưa nhận hết thì phần còn lại <b>mất</b>. Đừng để dồn."
        });

        // 28. BANG HỘI (FAM)
        guideDatabase.Add(new GuideEntry
        {
            categoryName = "28. Bang Hội (Fam)",
            content = "<color=#FFFF00><b>BANG HỘI — FAM</b></color>\n\n" +
                      "<b>1. Lập & Gia Nhập:</b>\n" +
                      "- Lập fam tốn <b>1.000 Kim Cương</b>. Tên dài 2–16 ký tự, chọn biểu tượng lần đầu miễn phí (đổi sau tốn 500 KC).\n" +
                      "- Chủ fam tự đặt <b>phí xin vào</b> bằng kim cương.\n\n" +
                      "<b>2. Chức Vụ:</b>\n" +
                      "Chủ fam · <b>tối đa 1 Phó fam</b> · Thành viên. Phó thay chủ duyệt đơn và quản lý khi chủ vắng.\n\n" +
                      "<b>3. Sức Chứa:</b>\n" +
                      "Fam mới có <b>5 chỗ</b>. Mỗi lần nâng thêm 5 chỗ, tối đa <b>50 người</b>. Cứ <b>10 cấp bang</b> mới nâng được một lần.\n\n" +
                      "<b>4. Điểm Cống Hiến (CP):</b>\n" +
                      "- Thu 1 ô cây ở nông trại fam: <b>+2 CP</b>\n" +
                      "- Thu 1 sản phẩm vật nuôi fam: <b>+3 CP</b>\n" +
                      "- Góp <b>1.000 vàng = 1 CP</b> · Góp <b>1 kim cương = 10 CP</b>\n" +
                      "CP dùng để đổi đồ trong kho fam và xếp hạng đóng góp.\n\n" +
                      "<b>5. Nông Trại Fam:</b>\n" +
                      "Một bản đồ riêng của cả bang. Bắt đầu 1 hàng 5 ô, mở tối đa <b>8 hàng (40 ô)</b> và <b>5 vật nuôi</b>.\n" +
                      "<b>Đất là của chung:</b> ai trong fam cũng trồng, tưới, thu hoạch của nhau được. Nông sản vào <b>kho fam</b>, không vào ba lô người thu.\n\n" +
                      "<b>6. Hai Quỹ:</b>\n" +
                      "Fam có quỹ vàng và quỹ kim cương riêng, dùng cho việc chung như nâng cấp bang và mở rộng nông trại.\n\n" +
                      "<i>Lưu ý: Phân Thân KHÔNG thu hoạch được đất fam — nông sản phải vào quỹ chung chứ không vào kho riêng của nó.</i>"
        });

        // 29. ĐÁ BÓNG FAM
        guideDatabase.Add(new GuideEntry
        {
            categoryName = "29. Đá Bóng Giữa Các Fam",
            content = "<color=#FFFF00><b>GIẢI ĐÁ BÓNG GIỮA CÁC FAM</b></color>\n\n" +
                      "<b>1. Lịch Thi Đấu:</b>\n" +
                      "Giải mở vào <b>ngày 10, 20 và 30</b> hàng tháng theo lịch trong game — tức khoảng <b>2,5 ngày thật</b> một kỳ.\n" +
                      "Đăng ký mở từ đầu ngày, <b>đóng lúc 12 giờ game</b> rồi bốc thăm ngay.\n\n" +
                      "<b>2. Đội Hình:</b>\n" +
                      "Mỗi fam ra sân <b>tối đa 5 người</b> (tối thiểu 1). Một kỳ nhận tối đa <b>16 fam</b>; dưới 2 fam thì huỷ kỳ đó.\n\n" +
                      "<b>3. Thể Thức:</b>\n" +
                      "- Đá ở bản đồ <b>Sân Bóng</b>, có <b>2 sân chạy song song</b> nên nhiều trận diễn ra cùng lúc.\n" +
                      "- Mỗi trận <b>5 phút thật</b>, không chia hiệp.\n" +
                      "- Hoà thì đá <b>hiệp phụ 3 phút, bàn thắng vàng</b> — ai ghi trước thắng luôn.\n" +
                      "- Nghỉ 1 phút giữa hai lượt đấu. Chờ giao bóng tối đa 90 giây, không ai vào sân thì xử thua.\n\n" +
                      "<b>4. Sút Bóng Tốn Sức Khỏe:</b>\n" +
                      "Mỗi cú sút trừ <b>2 máu</b>. Đá cả trận là mất khá nhiều — nhớ mang theo đồ ăn.\n\n" +
                      "<b>5. Mẹo:</b>\n" +
                      "Bóng có ma sát và tốc độ tối đa, sút mạnh chưa chắc đã hay. Chuyền ngắn và chọn vị trí thường hiệu quả hơn."
        });

        // 30. ĐẤU TRƯỜNG RÙA
        guideDatabase.Add(new GuideEntry
        {
            categoryName = "30. Đấu Trường Rùa",
            content = "<color=#FFFF00><b>ĐẤU TRƯỜNG RÙA</b></color>\n\n" +
                      "<b>1. Đăng Ký:</b>\n" +
                      "- Phí <b>5 Kim Cương</b>, và bạn phải <b>CỞI HẾT TRANG BỊ</b> mới đăng ký được.\n" +
                      "- Đăng ký xong máu về đúng <b>100</b> như mọi người — thắng thua do kỹ năng, không do ai giàu hơn.\n" +
                      "- <b>Đang thi đấu thì KHÔNG mặc lại trang bị được.</b> Muốn mặc phải huỷ đăng ký trước.\n" +
                      "- Trả phí <b>một lần</b>, sau đó dắt bao nhiêu con cũng được. Chỉ phải đăng ký lại khi <b>bị bắn chết</b> hoặc rời khỏi bản đồ.\n\n" +
                      "<b>2. Lấy Rùa:</b>\n" +
                      "NPC nhả rùa <b>20 con mỗi giờ game</b> (không cộng dồn — hết giờ là đặt lại về 20). Mỗi người chỉ dắt <b>một con</b> tại một thời điểm.\n\n" +
                      "<b>3. Dắt Về Đích:</b>\n" +
                      "Rùa bám theo bạn. Đi quá xa thì nó đứng lại chờ. Dắt về <b>NPC Đăng Ký</b> để giao và nhận vàng.\n" +
                      "Phần thưởng chia ba hạng ngẫu nhiên: <b>500–1.200</b> · <b>200–500</b> · <b>100–200</b> vàng.\n\n" +
                      "<b>4. Bắn Nhau:</b>\n" +
                      "- Bấm vào người hoặc rùa để khoá mục tiêu, hồi chiêu <b>1 giây</b>.\n" +
                      "- <b>2 sát thương</b> lên người chơi, <b>1</b> lên rùa.\n" +
                      "- Rùa bị bắn <b>cứ 5 phát thì phản lại 1 máu</b> vào kẻ bắn phát thứ 5.\n" +
                      "- Bắn chết rùa của người khác thì bạn nhận vàng <b>theo quãng đường con rùa đó đã đi</b> — càng gần đích càng được nhiều. Chủ nó mất trắng.\n\n" +
                      "<b>5. Vật Phẩm Cho Rùa:</b>\n" +
                      "Bấm vào rùa của mình để mua: chạy nhanh, khiên bảo hộ, hồi máu — mỗi món <b>5 Kim Cương</b>.\n\n" +
                      "<b>6. Phân Thân Cũng Dắt Được:</b>\n" +
                      "Phân thân lấy rùa từ <b>chính cái quầy 20 con đó</b> và quầy vẫn trừ đi một — nó tranh rùa với bạn như mọi người.\n" +
                      "Nó <b>không biết bắn</b>, chỉ biết dắt và ăn đồ hồi máu. Bạn <b>bắn được nó</b> như bắn người thật, có thanh máu hẳn hoi. Bắn chết thì nó mất rùa và phải đăng ký lại (tốn 5 KC trong kho riêng của nó)."
        });

        // 31. THỢ SĂN BAN ĐÊM
        guideDatabase.Add(new GuideEntry
        {
            categoryName = "31. Thợ Săn Ban Đêm",
            content = "<color=#FFFF00><b>THỢ SĂN BAN ĐÊM — SĂN LINH HỒN</b></color>\n\n" +
                      "<b>1. Chỉ Mở Ban Đêm:</b>\n" +
                      "Vùng săn chỉ vào được từ <b>18 giờ tới 6 giờ</b> theo lịch trong game. Trời sáng là bị đẩy ra.\n\n" +
                      "<b>2. Cây Đèn:</b>\n" +
                      "- <b>Bật đèn tốn 5 máu</b> (tắt thì không mất gì).\n" +
                      "- Đèn đốt dầu liên tục, soi lâu và giữ nhiều hồn cùng lúc thì tốn nhanh hơn.\n" +
                      "- Ánh sáng đèn là <b>vũ khí duy nhất</b>: rọi vào hồn để thu.\n" +
                      "- Hết dầu là đèn tắt, và trong bóng tối bạn gần như mù.\n\n" +
                      "<b>3. Thanh Khiếp Đảm:</b>\n" +
                      "Đứng trong tối thì thanh này tụt, đứng trong vùng sáng thì hồi lại. Ma áp sát cắn cũng làm tụt (tối đa 4 con cắn cùng lúc).\n" +
                      "<b>Cạn Khiếp Đảm là bị đẩy ra khỏi map</b> và <b>mất 30% số hồn chưa nộp</b>.\n\n" +
                      "<b>4. Bán Hồn:</b>\n" +
                      "Nộp hồn cho NPC để lấy vàng. Giá <b>thả nổi theo thị trường</b>: từ <b>70 vàng</b> khi thị trường sạch, tụt dần xuống tối thiểu <b>20 vàng</b> khi cả server bán ra quá nhiều. Độ bão hoà tự rút dần mỗi giờ game.\n" +
                      "<b>Bán dồn một lúc là tự dìm giá của chính mình</b> — bán rải ra thì được nhiều hơn.\n\n" +
                      "<b>5. Tổ Ma:</b>\n" +
                      "Tổ có <b>4.000 máu</b> và cần <b>ít nhất 3 người cùng rọi</b> mới phá được. Phá xong thưởng lớn cho cả nhóm.\n\n" +
                      "<b>6. Phân Thân:</b>\n" +
                      "Phân thân làm nghề này <b>chỉ nhận vàng, không nhận linh hồn</b> — để nó không cày bảng xếp hạng thợ săn lúc bạn ngủ và không dìm giá của người chơi thật. Nó học theo người gom chậm nhất đang trong map; map vắng người thì không kiếm được gì nhưng <b>máu vẫn hao</b>."
        });

        // 32. ĐÀO KHO BÁU
        guideDatabase.Add(new GuideEntry
        {
            categoryName = "32. Đào Kho Báu & Thẻ Pet",
            content = "<color=#FFFF00><b>ĐÀO KHO BÁU & SƯU TẦM THẺ PET</b></color>\n\n" +
                      "<b>1. Máy Đào:</b>\n" +
                      "Mua ở NPC Thợ Đào giá <b>30 Kim Cương</b>, dùng được <b>100 lượt</b>. Số lượt còn lại xem ngay trong ba lô khi bấm vào Máy Đào.\n" +
                      "Máy hỏng thì tự biến mất khỏi ba lô, mua cái mới là đào tiếp.\n\n" +
                      "<b>2. Nhận Nhiệm Vụ:</b>\n" +
                      "Mỗi nhiệm vụ có <b>5 điểm đào</b> rải trên bản đồ. Phải đứng <b>đúng chỗ</b> mới đào được — server kiểm, không lách được.\n" +
                      "Mỗi nhát đào trừ <b>5 máu</b> và <b>1 lượt máy</b>.\n\n" +
                      "<b>3. Kết Quả Mỗi Nhát:</b>\n" +
                      "- <b>~35%</b> ra <b>Thẻ Pet</b>\n" +
                      "- <b>~25%</b> ra <b>Bản Đồ Kho Báu</b> (dùng để mở nhiệm vụ xịn hơn)\n" +
                      "- Còn lại là vật phẩm thường\n" +
                      "<b>Cơ chế bảo đảm:</b> đào <b>5 nhát liên tiếp không ra thẻ</b> thì nhát sau chắc chắn ra — không ai xui mãi được.\n\n" +
                      "<b>4. Thẻ Pet Có Hạn Ngạch:</b>\n" +
                      "Mỗi loại thẻ chỉ tồn tại một số bản <b>giới hạn trên toàn máy chủ</b>. Thẻ càng hiếm thì càng ít bản. Hết hạn ngạch là không ai đào ra được nữa.\n" +
                      "Giá thu mua của NPC <b>thay đổi theo số thẻ đang nằm trong tay người chơi</b> — càng nhiều người giữ thì giá càng thấp.\n\n" +
                      "<b>5. Bảng Xếp Hạng Đào:</b>\n" +
                      "Có bảng xếp hạng riêng cho người sưu tầm. Xem ở NPC Thợ Đào.\n\n" +
                      "<b>6. Phân Thân:</b>\n" +
                      "Phân thân đào được kho báu và <b>vẫn ra thẻ pet theo đúng hạn ngạch chung</b>, nhưng chậm hơn nhiều: 10 phút game một lượt, và cũng ăn độ bền máy đào. Nhớ bỏ Máy Đào vào kho của nó."
        });

        // 33. GHÉP XÌ TEEN
        guideDatabase.Add(new GuideEntry
        {
            categoryName = "33. Ghép Ngọc Xì Teen",
            content = "<color=#FFFF00><b>GHÉP NGỌC XÌ TEEN</b></color>\n\n" +
                      "<b>1. Năm Màu, Ba Cấp:</b>\n" +
                      "Ngọc Xì Teen có 5 màu — <b>Xanh Lá, Xanh Dương, Đỏ, Vàng, Cầu Vồng</b> — và mỗi màu có 3 cấp.\n\n" +
                      "<b>2. Cách Ghép Lên Cấp:</b>\n" +
                      "Tới NPC Ghép Ngọc ở <b>Thành Phố</b>. Cần <b>5 viên cùng loại</b> để ghép lên 1 viên cấp trên.\n" +
                      "- Thành công: nhận 1 viên cấp cao hơn.\n" +
                      "- <b>Thất bại: mất 2 viên, trả lại 3 viên.</b>\n" +
                      "Mỗi dòng trên bảng đã ghi sẵn bạn đang có mấy viên trên 5, tỉ lệ thành công bao nhiêu, và hỏng thì mất mấy viên. Thiếu ngọc thì nút bị làm mờ.\n\n" +
                      "<b>3. Ghép Phân Thân:</b>\n" +
                      "Dòng cuối cùng của bảng. Cần <b>đủ 5 màu ở Cấp 3</b>, mỗi màu một viên.\n" +
                      "- Tỉ lệ <b>60%</b>. Hỏng thì <b>mất cả 5 viên</b>, không trả lại viên nào.\n" +
                      "- Thành công thì có Phân Thân <b>vĩnh viễn</b> — xem mục Phân Thân.\n" +
                      "- Đã có Phân Thân rồi thì dòng này biến mất.\n\n" +
                      "<b>4. Lời Khuyên:</b>\n" +
                      "Ngọc cấp 3 rất đắt công. Trước khi bấm ghép Phân Thân, hãy chắc bạn chấp nhận được rủi ro mất cả 5 viên."
        });

        // 34. SƯƠNG QUÊN (BATTLE ROYALE)
        guideDatabase.Add(new GuideEntry
        {
            categoryName = "34. Sương Quên (Sinh Tồn)",
            content = "<color=#FFFF00><b>SƯƠNG QUÊN — CHẾ ĐỘ SINH TỒN</b></color>\n\n" +
                      "<b>1. Một Thế Giới Riêng:</b>\n" +
                      "Bản đồ tách hẳn khỏi nông trại. Đồ đạc trong đó <b>chỉ sống trong trận</b> — hết trận là mất sạch, và <b>ba lô nông trại của bạn không hề bị đụng tới</b>.\n" +
                      "Thứ duy nhất mang sang là <b>máu tối đa</b>. Không mang trang bị, không mang cánh, không mang hào raldavex.\n\n" +
                      "<b>2. Vào Chơi:</b>\n" +
                      "Tới NPC Sương Quên bấm <b>Đăng ký — MIỄN PHÍ</b>. Đủ <b>3 người</b> là mở trận. Đang có trận thì bạn được xếp cho lượt sau.\n" +
                      "Một trận <b>15 phút</b>. Xong là dọn bản đồ rồi mở lại ngay.\n\n" +
                      "<b>3. Điều Khiển:</b>\n" +
                      "- Trái: cần di chuyển\n" +
                      "- Giữa: <b>10 ô nhanh</b> + nút mở ba lô\n" +
                      "- Phải: 2 nút kỹ năng + nút đánh\n" +
                      "- <b>Đè nút đánh rồi KÉO để nhắm</b> — xoay đủ 360°, nhả tay là đánh. Kéo về giữa rồi nhả là <b>huỷ đòn</b>, không tốn hồi chiêu.\n" +
                      "- Chạm nhả nhanh thì tự nhắm về người gần nhất.\n\n" +
                      "<b>4. Nhặt Đồ — 7 Nguồn:</b>\n" +
                      "Rương gỗ (70 cái) · Rương sắt (12) · <b>Két Cổ</b> (4, giữa bản đồ) · Quái lang thang · <b>Trùm khu</b> (3 con) · Túi người chết · <b>Tiếp tế</b> (2 lần rơi trong vùng an toàn).\n" +
                      "Rương đầu tiên bạn mở <b>luôn ra một vũ khí</b> — không ai phải chạy tay không.\n\n" +
                      "<b>5. GHÉP ĐỒ — Trái Tim Của Chế Độ:</b>\n" +
                      "Bạn nhặt <b>vũ khí</b> (cách đánh) và <b>đá</b> (chỉ số) RIÊNG, rồi tự ghép lại.\n" +
                      "- <b>Đá chỉ số</b> cộng thẳng: công, chí mạng, tầm, máu, giáp...\n" +
                      "- <b>Đá biến hoá</b> thì ĐỔI CÁCH VŨ KHÍ HOẠT ĐỘNG. Cùng một viên <b>Đá Nổ</b>: cắm vào Kiếm thì đòn chém tạo sóng nổ, cắm vào Cung thì mũi tên nổ khi trúng, cắm vào Lướt thì nổ ngay chỗ xuất phát.\n" +
                      "Có <b>6 đá biến hoá × 5 họ vũ khí = 30 kiểu khác nhau</b>. Hãy thí nghiệm!\n\n" +
                      "<b>6. Độ Hiếm Quyết Định SỐ Ô CẮM:</b>\n" +
                      "Thường <b>0 ô</b> · Khá <b>1 ô</b> · Hiếm <b>2 ô</b> · Cổ <b>3 ô</b>.\n" +
                      "Kéo <b>2 món cùng loại cùng bậc</b> chồng lên nhau để ghép lên bậc cao hơn (đá thì cần 3 viên). Đá đang cắm rơi về ba lô, không mất.\n" +
                      "Cắm rồi muốn rút ra phải có <b>Búa Tháo Đá</b> — không có búa mà rút thì đá vỡ.\n\n" +
                      "<b>7. Sương Quên — KHÔNG chỉ trừ máu:</b>\n" +
                      "Bo siết qua <b>5 vòng</b>. Đứng ngoài sương thì máu tụt <b>chậm</b>, nhưng cứ vài giây <b>một viên đá bật khỏi ô cắm và rơi xuống đất</b>.\n" +
                      "Cuối trận không phải đua máu mà là <b>đua giữ build</b>. Đá rơi ra ai nhặt cũng được — nên đó thành điểm nóng.\n\n" +
                      "<b>8. Chết Rồi Vẫn Chơi:</b>\n" +
                      "Bạn hoá <b>Hồn</b>: bay được, xuyên tường, không nhặt đồ — nhưng <b>đặt bom được</b>.\n" +
                      "Bom sát thương <b>cố định</b>, không ăn đá, không mạnh lên được. Nhưng giết được thì <b>vẫn tính điểm</b>. Chỉ không cộng điểm sống sót nữa.\n\n" +
                      "<b>9. Thưởng — Chốt Theo NGÀY TRONG GAME:</b>\n" +
                      "Điểm <b>cộng dồn suốt một ngày game</b> (6 giờ thật, khoảng 21 trận), hết ngày mới chốt bảng và trả xu theo thứ hạng.\n" +
                      "Nghĩa là <b>thua một trận không mất gì</b> — còn cả chục trận để gỡ. Xu tự vào ví lúc bạn đăng nhập, không cần chờ online lúc chốt.\n\n" +
                      "<b>10. Mẹo:</b>\n" +
                      "- Mở ba lô <b>KHÔNG dừng trận</b> — mở giữa lúc đánh nhau là tự chọn chỗ chết. Để đồ cần gấp ở 10 ô nhanh.\n" +
                      "- Két Cổ và trùm khu là nơi <b>duy nhất</b> ra đá biến hoá (ngoài việc giết người đã có).\n" +
                      "- Máu <b>không tự hồi</b>, bình máu thì hiếm. Đừng ăn đòn bừa."
        });

        // 35. BÁO CÁO LỖI (BUG REPORT)
        guideDatabase.Add(new GuideEntry
        {
            categoryName = "35. Báo Lỗi & Hỗ Trợ",
            content = "<color=#FFFF00><b>BÁO LỖI (BUG REPORT)</b></color>\n\n" +
                      "<b>1. Gửi Báo Cáo:</b>\n" +
                      "Gặp lỗi trong game? Hãy mở bảng Báo Lỗi, ghi rõ tiêu đề và mô tả chi tiết tình huống bạn gặp phải rồi gửi đi.\n\n" +
                      "<b>2. Mô Tả Càng Rõ Càng Tốt:</b>\n" +
                      "Hãy cho biết bạn đang ở đâu, đang làm gì và lỗi xảy ra thế nào. Thông tin càng chi tiết, quản trị viên càng sửa nhanh.\n\n" +
                      "<b>3. Giới Hạn 5 Báo Cáo:</b>\n" +
                      "Mỗi người chỉ được có tối đa <b>5 báo cáo đang chờ xử lý</b> cùng lúc. Nếu đã đủ 5, bạn phải đợi quản trị viên phản hồi hoặc <b>tự xóa bớt báo cáo cũ</b> thì mới gửi thêm được.\n\n" +
                      "<b>4. Theo Dõi & Xóa:</b>\n" +
                      "Bạn xem lại được toàn bộ báo cáo đã gửi cùng trạng thái xử lý, và có thể xóa những báo cáo không cần nữa để lấy chỗ gửi cái mới.\n\n" +
                      "<i>Cảm ơn bạn đã giúp trò chơi ngày một hoàn thiện hơn!</i>"
        });

        // 36. KẾT DUYÊN RỒI THẤT TỊCH VỚI CHẾ TÀI
        guideDatabase.Add(new GuideEntry
        {
            categoryName = "36. Kết Duyên & Sợi Tơ Hồng",
            content = "<color=#FFFF00><b>KẾT DUYÊN (CẶP ĐÔI)</b></color>\n\n" +
"<b>1. Ngỏ Lời:</b>\n" +
"Mua nhẫn ở <b>Ông Tơ</b> (quảng trường Đất Kỷ Niệm). Đứng thật gần người ấy, chạm vào nhân vật của họ, chọn <b>Kết Duyên</b>. Kết Duyên dành cho một nam một nữ; <b>Tri Kỷ</b> cho hai người bất kỳ. Người ấy từ chối thì nhẫn vẫn còn.\n\n" +
"<b>2. Sợi Tơ Hồng:</b>\n" +
"Đồng ý xong, một sợi chỉ (đỏ — Tri Kỷ là xanh) nối hai nhân vật, ai cũng nhìn thấy. Người ấy ở xa thì sợi chỉ chỉ hướng. Chạm nút <b>Giật chỉ</b> để trêu người ấy. Nhẫn động hiện ngay sau tên bạn.\n\n" +
"<b>3. Ngày Bên Nhau:</b>\n" +
"Mỗi ngày cả hai đều có vào game thì +1 ngày. Sợi chỉ đổi màu và mở thêm: 7 ngày tim bay · 30 ngày danh hiệu đôi + dịch chuyển tới người ấy · 100 ngày hào raldavex đôi · 365 ngày Trăm Năm. Tất cả là đồ ảo để khoe, không cộng sức mạnh.\n\n" +
"<b>4. Riêng Hai Người (miễn phí):</b>\n" +
"Nắm tay đi cùng (người được dắt tự đi theo, kể cả qua cổng), Cõng, Ôm, Hôn gió — ở bảng Kết Duyên.\n\n" +
"<b>5. Vườn Uyên Ương & Lễ Se Chỉ:</b>\n" +
"Ở quảng trường Đất Kỷ Niệm có tượng các cặp bên nhau lâu nhất, mỗi cặp đứng trên đôi bục ghép thành trái tim. Lễ Se Chỉ đặt ở Ông Tơ ngay đó khi cả hai đứng cạnh ông. Lễ Linh Đình báo cả server, khách được tung hoa miễn phí. Lễ xong sợi chỉ có nút thắt vĩnh viễn.\n\n" +
"<b>6. Thất Tịch:</b>\n" +
"Ngày 1–7 tháng 7 mỗi năm, các cặp cùng góp lông bắc <b>Cầu Ô Thước</b> bằng việc ở bên nhau. Cầu thành thì sợi chỉ mọi cặp lấp lánh 7 ngày và tên được khắc lên cầu.\n\n" +
"<i>Chia tay: cùng đồng ý thì miễn phí; một phía mất 100.000 xu và chờ 3 ngày. Chia tay rồi chờ 7 ngày mới ngỏ lời người mới.</i>"
        });
    }
}
