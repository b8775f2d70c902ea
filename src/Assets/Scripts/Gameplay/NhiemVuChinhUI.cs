/*
 * Holds part of the quest UI's shared state and helpers. When a quest answer is judged, the
 * feedback text and colour are updated and the mayor dialogue is redrawn. Small pixel-art sprites
 * are built at runtime from character grids and cached in static fields, so each is made once per
 * domain load. Many per-puzzle fields and static colour and position constants back the other
 * partial parts of the class. Two nested pointer handlers, for a scrub bar and for draggable
 * pieces, write back into this instance and call its redraw and drop methods.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public partial class NhiemVuChinhUI : MonoBehaviour
{

private enum Viec
{
    Khong,
    NhanNhiemVu,
    ChaoHoi,
    VeTraLoi,
    GapTruongLang
}

/// <summary>
/// Clears the waiting flag and sets feedback text and colour from the verdict. A correct answer
/// always gets the same message. A wrong one names the NPC only when a non-empty name is found for
/// its code.
/// </summary>
private void KhiCoKetQua(bool dung, string maNpc)
{
    choKetQua = false;
    if (dung)
    {
        phanHoi = L.T("Chính xác!");
        mauPhanHoi = TcUi.XANH;
    }
    else
    {
        // The null-conditional makes an unknown NPC code yield a null name, which selects the
        // generic retry message below.
        string ten = NhiemVuChinhDuLieu.Tim(maNpc)?.ten;
        phanHoi = string.IsNullOrEmpty(ten)
            ? L.T("Chưa đúng, chọn lại nhé!")
            : L.F("Chưa đúng! Nhớ lại lời {0} rồi chọn lại nhé.", L.T(ten));
        mauPhanHoi = TcUi.RUBY;
    }
    // The feedback is redrawn right away only while a dialogue is open and its key is the mayor
    // interaction; otherwise it waits for the next draw.
    if (hoiThoai != null && maHoiThoai == "NPCMayorInteraction") VeHoiThoai();
}

// === Bien the do hoa cho cac muc bang, toan bo tu ve bang code ===

private static Sprite AnhNut()
{
    // Lazy cache: the first call builds the texture and later calls return the same Sprite
    // instance.
    if (anhNut != null) return anhNut;
    // A 24×24 grid at 24 pixels per unit gives a sprite one world unit on each side.
    return anhNut = VeTuChu(new[]
    {
        "........................",
        "..oooooooooooooooooooo..",
        ".orrRRRRRRRRRRRRRRRRrro.",
        ".orrrrrrrrrrrrrrrrrrrro.",
        "..oooooooooooooooooooo..",
        "...opppppppppppppppppo..",
        "...opppppppeeppppppsso..",
        "...oppttttpeepttttppso..",
        "...opppppppeeppppppsso..",
        "...oppttttpeepttttppso..",
        "...opppppppeeppppppsso..",
        "...oppttttpeepttttppso..",
        "...opppppppeeppppppsso..",
        "...oppttttppppttttppso..",
        "...opppppppeeppppppsso..",
        "...oppttttpeepttttppso..",
        "...opppppppppppppppsso..",
        "...oppttttttttttppppso..",
        "...opppppppppppppppsso..",
        "..oooooooooooooooooooo..",
        ".orrRRRRRRRRRRRRRRRRrro.",
        ".orrrrrrrrrrrrrrrrrrrro.",
        "..oooooooooooooooooooo..",
        "........................"
    }, 24f);
}

/// <summary>
/// Same caching pattern; a 12×12 grid at 16 pixels per unit comes out 0.75 units wide and tall.
/// </summary>
private static Sprite AnhCham()
{
    if (anhCham != null) return anhCham;
    return anhCham = VeTuChu(new[]
    {
        "...oooooo...",
        "..oyyyyyyo..",
        ".oyyyddyyyo.",
        ".oyyyddyyyo.",
        ".oyyyddyyyo.",
        ".oyyyddyyyo.",
        ".oyyyyyyyyo.",
        ".oyyyddyyyo.",
        "..oyyyyyyo..",
        "...oooooo...",
        ".....oo.....",
        "......o....."
    }, 16f);
}

/// <summary>
/// Same size and scale as the grid above but with a different palette, so the two sprites can swap
/// without resizing anything.
/// </summary>
private static Sprite AnhHoi()
{
    if (anhHoi != null) return anhHoi;
    return anhHoi = VeTuChu(new[]
    {
        "...oooooo...",
        "..obbbbbbo..",
        ".obbddddbbo.",
        ".obddbbddbo.",
        ".obbbbbddbo.",
        ".obbbbddbbo.",
        ".obbbddbbbo.",
        ".obbbbbbbbo.",
        "..obbddbbo..",
        "...oooooo...",
        ".....oo.....",
        "......o....."
    }, 16f);
}

/// <summary>
/// A 10-wide, 14-tall grid at 16 pixels per unit, so the sprite is taller than it is wide.
/// </summary>
private static Sprite AnhCoc()
{
    if (anhCoc != null) return anhCoc;
    return anhCoc = VeTuChu(new[]
    {
        "....oooooo",
        "....ollllo",
        "....ollllo",
        "....ollllo",
        "....oooooo",
        "...oRo....",
        "...oro....",
        "...oro....",
        "...oRo....",
        "...oro....",
        "...oro....",
        "...oRo....",
        "..oorroo..",
        "...oooo..."
    }, 16f);
}

/// <summary>
/// An 8×8 grid at 8 pixels per unit, again one world unit square.
/// </summary>
private static Sprite AnhChamDo()
{
    if (anhChamDo != null) return anhChamDo;
    return anhChamDo = VeTuChu(new[]
    {
        "..oooo..",
        ".ollllo.",
        "ollllllo",
        "ollllllo",
        "ollllllo",
        "ollllllo",
        ".ollllo.",
        "..oooo.."
    }, 8f);
}

/// <summary>
/// Turns text rows into a texture with one pixel per character, coloured through Mau. Width comes
/// from the first row, so an empty array throws, and characters past that width are ignored.
/// </summary>
private static Sprite VeTuChu(string[] hang, float ppu)
{
    int cao = hang.Length, rong = hang[0].Length;
    var tex = new Texture2D(rong, cao, TextureFormat.RGBA32, false)
    { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
    var pix = new Color32[rong * cao];
    for (int y = 0; y < cao; y++)
    {
        for (int x = 0; x < rong; x++)
        {
            // A row shorter than the first is padded with '.', which Mau maps to transparent.
            char c = x < hang[y].Length ? hang[y][x] : '.';
            // Text rows run top to bottom but texture rows start at the bottom, so row y is
            // written to texture row cao-1-y. In a 24-row grid, row 0 lands in texture row 23.
            pix[(cao - 1 - y) * rong + x] = Mau(c);
        }
    }
    tex.SetPixels32(pix);
    // Uploads without mipmaps and marks the texture non-readable, dropping the CPU-side pixel
    // copy; the pixels cannot be read back afterwards.
    tex.Apply(false, true);
    // The pivot sits at bottom centre, so the sprite stands on its position instead of being
    // centred on it.
    return Sprite.Create(tex, new Rect(0, 0, rong, cao), new Vector2(0.5f, 0f), ppu);
}

private static Color32 Mau(char c)
{
    // Each listed character is fully opaque. Every other character, '.' included, becomes fully
    // transparent black.
    switch (c)
    {
        case 'o': return new Color32(74, 42, 14, 255);
        case 'r': return new Color32(169, 108, 42, 255);
        case 'R': return new Color32(232, 176, 74, 255);
        case 'p': return new Color32(247, 231, 193, 255);
        case 's': return new Color32(226, 201, 143, 255);
        case 't': return new Color32(150, 116, 70, 255);
        case 'e': return new Color32(200, 48, 40, 255);
        case 'y': return new Color32(255, 214, 74, 255);
        case 'b': return new Color32(143, 227, 255, 255);
        case 'd': return new Color32(58, 34, 8, 255);
        case 'l': return new Color32(214, 48, 49, 255);
        default: return new Color32(0, 0, 0, 0);
    }
}

private readonly Dictionary<string, SpriteRenderer> dau = new Dictionary<string, SpriteRenderer>();
private readonly Dictionary<string, SpriteRenderer> boNhoHinh = new Dictionary<string, SpriteRenderer>();
private readonly Dictionary<string, List<GameObject>> bongBong = new Dictionary<string, List<GameObject>>();
private readonly List<PlayerStats> dsNguoi = new List<PlayerStats>();
private readonly List<DogAI> dsCho = new List<DogAI>();
private readonly List<ButterflyAI> dsBuom = new List<ButterflyAI>();
private readonly List<GameObject> dsCoc = new List<GameObject>();
private readonly Dictionary<int, int> soNhapNv30 = new Dictionary<int, int>();
private int hgBen = -1;
private int thuChon = -1;
private readonly int[] khai = { 1, 0, 0, 12 };
private readonly TextMeshProUGUI[] chuKhaiO = new TextMeshProUGUI[4];
private int monChon = -1;
private readonly int[] khoaThu = { -1, -1, -1, -1 };
private string khoaKqCuoi = "";
private readonly int[] nuocCo = new int[3];
private readonly List<int> nuocBuoc = new List<int>();
private string nuocKhoa = "";
private int duocGoc = -1;
private readonly List<int> duocCham = new List<int>();
private float songT = 9f;
private readonly List<int> songChuyen = new List<int>();
private string songKhoa = "";
private string songKqCuoi = "";
private string ruongKhoa = "";
private string ruongKq = "";
/// <summary>
/// These start as empty arrays rather than null, so their length can be read before the first
/// setup.
/// </summary>
private int[] ruongXoay = new int[0];
private int[] ruongDat = new int[0];
private int ruongChon = -1;
private readonly HashSet<string> daXinNgheNv29 = new HashSet<string>();
private int traK = -1;
private int traChon = -1;
private int dichChon = -1;
private int chiMatChon = -1;
private int chiMatSai = -1;
private int chiMatThat = -1;
private readonly List<int> loXe = new List<int>();
private int chonBr = -1;
private readonly Dictionary<int, RectTransform> banhBr = new Dictionary<int, RectTransform>();
private readonly List<int> buocLk = new List<int>();
private int[] chiaKc = new int[9];
private int oCh = -1;
private int gioCh = 3;
private int gioHienCh = -1;
private int thiVong = -1;
private float thiXacNhanLuc = -10f;
private float thiXacNhanVaoLuc = -10f;
private int thiXacNhanVaoVong = -1;
private int chonThiCau = -1;
private int thiGiayHien = -1;
private readonly float[] thiHan = { -1f, -1f, -1f, -1f, -1f };
private int tgChonDong = -1;
private string tenAdminNv = "";
private int adminNvXacNhan = -1;
private readonly List<int> buaNet = new List<int>();
private string buaKhoa = "";
private string buaKq = "";
private int chiBao = -1;
private int chiNang = -1;
private int latDau = -1;
private readonly List<int[]> renMau = new List<int[]>();
private readonly List<float> renGo = new List<float>();
private readonly List<Image> chamRen = new List<Image>();
private readonly List<ManhGhep> manhGhep = new List<ManhGhep>();
private int soCotGhep = 4;
private readonly int[] chonO = new int[5];
private int oChon = -1;
private int oSang = -1;
private readonly int[] ngoi = { -1, -1, -1, -1, -1, -1, -1, -1, -1 };
private int khachChon = -1;

/// <summary>
/// Static, so this list is shared by all instances and keeps its contents across scene loads.
/// </summary>
private static readonly List<string> TAT_CA_MA = new List<string>();
private static readonly Vector2 CO_NUT_CHAO = new Vector2(170f, 54f);

/// <summary>
/// Index 0 is empty and titles follow from index 1. The last ten entries are read from
/// NhiemVuThuGom.TRUYEN at type initialisation, so that array must already hold at least ten
/// entries or this class's static initialiser throws.
/// </summary>
private static readonly string[] TEN_NV =
{
    "",
    "Làm quen Buôn Làng",
    "Ai Trộm Hạt Giống?",
    "Tiệc Mùa Gặt",
    "Lũ Chó Tha Chìa Khoá",
    "Dẫn Người Giúp Việc Về",
    "Bắt Bướm Hiếm",
    "Năm Lá Thư Không Tên",
    "Hộp Nhạc Phương Xa",
    "Tấm Ảnh Kỷ Niệm",
    "Chiếc Khăn Truyền Tay",
    "Năm Cao Thủ Kéo Búa Bao",
    "Que Dò Của Thợ Đào",
    "Bóng Sương Đội Lốt",
    "Nhịp Búa Thợ Rèn",
    "Từ Kẹp Tóc Tới Con Bò",
    "Thú Cưng Trốn Hộp",
    "Lời Nhắn Giảng Hoà",
    "Lá Đơn Ba Chữ Ký",
    "Tin Đồn Biến Dạng",
    "Người Gác Mất Tiếng",
    "Mười Hai Bao Hạt",
    "Ổ Khoá Hạt Ngọc",
    "Đong Nước Muối",
    "Thắp Đuốc Hầm Cũ",
    "Chuông Gió Lạc",
    "Chở Thú Qua Sông",
    "Xếp Hàng Vào Rương",
    "Bùa Một Nét",
    "Món Ruột Cả Làng",
    "Điều Tra Dân Số",
    "Đồ Thất Lạc",
    "Làng Bị Yểm Bùa",
    "Vị Khách Không Nói Được",
    "Quả Cầu Tua Lại",
    "Chuyến Xe Bò Cuối Ngày",
    "Bánh Răng Tháp Đồng Hồ",
    "Lẻn Vào Kho",
    "Kéo Co Đêm Hội",
    "Truy Nguồn Đám Cháy",
    "Kỳ Thi Trạng Nguyên",
    NhiemVuThuGom.TRUYEN[0].ten,
    NhiemVuThuGom.TRUYEN[1].ten,
    NhiemVuThuGom.TRUYEN[2].ten,
    NhiemVuThuGom.TRUYEN[3].ten,
    NhiemVuThuGom.TRUYEN[4].ten,
    NhiemVuThuGom.TRUYEN[5].ten,
    NhiemVuThuGom.TRUYEN[6].ten,
    NhiemVuThuGom.TRUYEN[7].ten,
    NhiemVuThuGom.TRUYEN[8].ten,
    NhiemVuThuGom.TRUYEN[9].ten,
};

private static readonly Color32[] MAU_SAP =
{
    new Color32(0xD9, 0x3B, 0x2F, 0xFF),
    new Color32(0x2F, 0x7E, 0xD9, 0xFF),
    new Color32(0xF2, 0xC2, 0x2E, 0xFF),
    new Color32(0x8E, 0x4F, 0xC9, 0xFF),
    new Color32(0xF4, 0xF0, 0xE6, 0xFF)
};

private static readonly Color[] MAU_NGOC =
{
    new Color(0.88f, 0.22f, 0.22f), // do
    new Color(0.98f, 0.82f, 0.18f), // vang
    new Color(0.30f, 0.74f, 0.32f), // xanh la
    new Color(0.26f, 0.50f, 0.94f), // xanh duong
    new Color(0.62f, 0.34f, 0.82f), // tim
    new Color(0.96f, 0.96f, 0.96f)  // trang
};

private static readonly Color MAU_KHE_TRONG = new Color(0.16f, 0.12f, 0.09f, 0.9f);
private static readonly Vector2 TAM_SO_DO = new Vector2(-190f, 35f);
private static readonly Color MAU_BONG = new Color(0.72f, 0.8f, 1f, 0.82f);
private static readonly Color MAU_KHO = new Color(0.62f, 0.30f, 0.26f, 1f);
private static readonly Vector2 TAM_XE = new Vector2(-230f, 45f);
private static readonly Color[] MAU_CHUYEN =
{
    new Color(1f, 0.55f, 0.18f, 0.95f),
    new Color(0.3f, 0.62f, 1f, 0.95f),
    new Color(0.78f, 0.42f, 1f, 0.95f),
    new Color(0.95f, 0.35f, 0.55f, 0.95f),
    new Color(0.25f, 0.8f, 0.7f, 0.95f)
};

private static readonly Vector2 TAM_BR = new Vector2(-200f, 70f);
private static readonly Color MAU_TRUOC = new Color(0.93f, 0.74f, 0.36f, 1f);
private static readonly Color MAU_SAU = new Color(0.62f, 0.72f, 0.84f, 1f);

/// <summary>
/// Static sprite cache keyed by an int and shared by all instances, like the lazily built sprites
/// above.
/// </summary>
private static readonly Dictionary<int, Sprite> anhBanhRang = new Dictionary<int, Sprite>();
private static readonly Vector2 TAM_LK = new Vector2(-250f, 45f);

private static readonly Vector2 TAM_CH = new Vector2(-230f, 50f);
private static readonly Color MAU_BAO = new Color(0.78f, 0.64f, 0.42f, 1f);
private static readonly Color MAU_TRAI = new Color(0.55f, 0.8f, 0.6f, 1f);
private static readonly Color MAU_PHAI = new Color(0.9f, 0.4f, 0.45f, 1f);
private static readonly Color MAU_GO = new Color(0.42f, 0.28f, 0.16f, 1f);
private static readonly Color MAU_HOP = new Color32(0x8A, 0x5A, 0x2B, 0xFF);
private static readonly Color MAU_HOP_MO = new Color32(0x3A, 0x26, 0x14, 0xFF);

/// <summary>
/// Also static, so its entries outlive any single UI instance.
/// </summary>
private static readonly List<int[]> lichSuKbb = new List<int[]>();

private static readonly Vector2 TAM_KHUNG_GHEP = new Vector2(-320f, -30f);
private static readonly Color32[] MAU_DOAN =
{
    new Color32(0x7A, 0x2E, 0x2A, 0xFF),
    new Color32(0x24, 0x48, 0x78, 0xFF),
    new Color32(0x2C, 0x5E, 0x34, 0xFF)
};

private static readonly Color32[] MAU_PHIM =
{
    new Color32(0xC8, 0x4B, 0x3C, 0xFF),
    new Color32(0xD9, 0x84, 0x36, 0xFF),
    new Color32(0xD8, 0xB8, 0x3A, 0xFF),
    new Color32(0x6E, 0xA8, 0x45, 0xFF),
    new Color32(0x3E, 0x9A, 0x9A, 0xFF),
    new Color32(0x45, 0x6F, 0xB8, 0xFF),
    new Color32(0x86, 0x5A, 0xB0, 0xFF)
};

private static readonly Vector2 TAM_BAN = new Vector2(-410f, -10f);

/// <summary>
/// Maps a press or drag on its own rect to a point on a 0–72 scale and seeks the owning UI there.
/// </summary>
private class ThanhTuaCau : MonoBehaviour, IPointerDownHandler, IDragHandler
{
    public NhiemVuChinhUI ui;

    public void OnPointerDown(PointerEventData e) { Dat(e); }

    public void OnDrag(PointerEventData e) { Dat(e); }

    private void Dat(PointerEventData e)
    {
        var rt = (RectTransform)transform;
        // Input is ignored when no owner is set or the pointer cannot be projected onto the rect's
        // plane.
        if (ui == null || !RectTransformUtility.ScreenPointToLocalPointInRectangle(rt, e.position, e.pressEventCamera, out var diem)) return;
        // Horizontal fraction across the rect, clamped to 0..1. With xMin −100, width 200 and
        // pointer x 50, t is 0.75, so cauT becomes 54. Max(1, width) avoids dividing by zero for a
        // collapsed rect.
        float t = Mathf.Clamp01((diem.x - rt.rect.xMin) / Mathf.Max(1f, rt.rect.width));
        // Clears cauChay before writing the new position, then redraws so the change shows at
        // once.
        ui.cauChay = false;
        ui.cauT = t * 72f;
        ui.VeKhungCau();
    }
}

/// <summary>
/// Draggable piece. It keeps the grab offset so it does not jump under the pointer, and hands
/// itself to the owner on release. While khoa is set, all three pointer events are ignored.
/// </summary>
private class ManhGhep : MonoBehaviour, IPointerDownHandler, IDragHandler, IPointerUpHandler
{
    public NhiemVuChinhUI ui;
    public int dung;
    public RectTransform rt;
    public RectTransform cha;
    public Image img;
    public Outline vien;
    public bool khoa;
    /// <summary>
    /// Offset between the piece's anchored position and the pointer at press time, reused for every
    /// drag step.
    /// </summary>
    private Vector2 lech;

    public void OnPointerDown(PointerEventData e)
    {
        if (khoa) return;
        // Moving to the last sibling draws the dragged piece above the others under the same
        // parent.
        rt.SetAsLastSibling();
        // The grab offset is measured in the parent cha's local space, the same space OnDrag
        // reads, so the two stay consistent.
        if (RectTransformUtility.ScreenPointToLocalPointInRectangle(cha, e.position, e.pressEventCamera, out var diem))
            lech = rt.anchoredPosition - diem;
    }

    public void OnDrag(PointerEventData e)
    {
        if (khoa) return;
        // If the pointer cannot be projected this frame, the piece simply stays where it was.
        if (RectTransformUtility.ScreenPointToLocalPointInRectangle(cha, e.position, e.pressEventCamera, out var diem))
            rt.anchoredPosition = diem + lech;
    }

    public void OnPointerUp(PointerEventData e)
    {
        // Only unlocked pieces with an owner are reported; ThaManh decides what happens after the
        // drop.
        if (!khoa && ui != null) ui.ThaManh(this);
    }
}
}
