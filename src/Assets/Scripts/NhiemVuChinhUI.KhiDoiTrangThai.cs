/*
 * Turns a change in main-quest progress into player feedback. The previous snapshot is compared
 * with the current one, and each `if` block reacts to one specific before/after pair of `nv` and
 * `buoc` values. On such a transition the code shows a notice, resets per-quest minigame fields,
 * or raises a `vuaXongNv*` flag together with `trang = 0`. After all the comparisons, every panel
 * that currently exists is redrawn, so the redraw sees the flags and resets made above it. The
 * blocks are independent `if`s rather than an else-chain, so one update can trigger several of
 * them.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Hiện nhiệm vụ đang làm + hộp thoại khi bấm nút Tương Tác.
/// </summary>
public partial class NhiemVuChinhUI : MonoBehaviour
{
    /// <summary>
    /// Compares `cu.td` (before) with `goi.td` (now) and reacts to the difference. Because `cu` is
    /// the earlier snapshot and `goi` the newer one, an update is only noticed as an edge if the
    /// caller passes the old state here before it is lost. If the same state is passed twice, no
    /// block fires and the method only redraws the panels.
    /// </summary>
    private void KhiDoiTrangThai(NvChinhGoiTin cu)
    {
        // Every state change clears `choKetQua` first, before any block runs, so no pending result
        // carries across a progress update. The nv 25 completion block clears it a second time on
        // its own path.
        choKetQua = false;
        // `tienDo` is read without a null check. The guard below only covers the previous
        // snapshot, so all comparisons assume the current `td` is present.
        NvChinhTienDo tienDo = goi.td;

        // With no previous snapshot (for example the first update, or a `cu` whose `td` is null),
        // nothing can be compared. The whole notice and flag section is skipped, and execution
        // falls through to the panel redraw at the end.
        if (cu != null && cu.td != null)
        {
            NvChinhTienDo truocDo = cu.td;

            // Nhiệm Vụ 1: nhận vụ (bước 0 → 1), mỗi lần gặp thêm một người thì báo số đã gặp
            if (truocDo.nv == 1 && tienDo.nv == 1)
            {
                // Accepting a quest shows up as `buoc` moving from 0 to 1 while `nv` stays the
                // same. Most later quests detect their acceptance notice with this same pattern.
                if (truocDo.buoc == 0 && tienDo.buoc == 1)
                {
                    GameNotice.Show(L.T("Đã nhận nhiệm vụ: đi chào hỏi mọi người! Bấm nút Nhiệm Vụ bên phải để xem danh sách."), GameNotice.Kind.Good);
                }
                else if (tienDo.buoc == 1 && tienDo.gap.Count > truocDo.gap.Count)
                {
                    // Progress is detected by the `gap` list getting longer, and the newest entry
                    // is taken to be the last element. For example, if `gap` grows from 2 to 3
                    // entries, `gap[2]` is looked up for the name. `SoDaGap()` and `TongCanGap()`
                    // then fill the "(da/tong)" counter.
                    string ma = tienDo.gap[tienDo.gap.Count - 1];
                    int da = SoDaGap();
                    int tong = TongCanGap();
                    // When the met count reaches the total, the "go back" message replaces the
                    // counter message. A failed `Tim` lookup yields null, and the `?? ""` passes
                    // an empty name instead.
                    GameNotice.Show(da >= tong
                        ? L.T("Đã chào đủ mọi người! Quay về gặp Trưởng Làng.")
                        : L.F("Đã gặp {0} ({1}/{2})", L.T(NhiemVuChinhDuLieu.Tim(ma)?.ten ?? ""), da, tong), GameNotice.Kind.Good);
                }
            }

            // Nhiệm Vụ 1 xong khi đang nói với Trưởng Làng → mở mục Hoàn Thành
            if (truocDo.nv == 1 && tienDo.nv == 2 && maHoiThoai == "NPCMayorInteraction")
            {
                // Completion of nv 1 is flagged only when the dialogue key `maHoiThoai` equals
                // "NPCMayorInteraction" at that moment. Finishing nv 1 while any other dialogue is
                // active moves on without raising `vuaXongNv1`.
                vuaXongNv1 = true;
                trang = 0;
            }

            // Nhiệm Vụ 2: nhận vụ án, mỗi lời khai mới thì báo số đã ghi
            if (truocDo.nv == 2 && tienDo.nv == 2)
            {
                if (truocDo.buoc == 0 && tienDo.buoc == 1)
                {
                    GameNotice.Show(L.T("Đã nhận vụ án: đi hỏi chuyện 5 nhân chứng! Bấm nút Nhiệm Vụ bên phải để xem là ai."), GameNotice.Kind.Good);
                }
                else if (tienDo.buoc == 1 && tienDo.nghe.Count > truocDo.nghe.Count)
                {
                    // Vừa ghi thêm được 1 lời khai vào sổ → nhắc số còn lại, để người chơi biết phải đi đâu tiếp
                    int da = SoDaNghe();
                    // The total comes from the length of the witness table rather than a counter,
                    // so adding a witness there changes the denominator automatically. If the last
                    // `nghe` entry is not found, the name is empty.
                    int tong = NhiemVu2DuLieu.NHAN_CHUNG.Length;
                    string ten = NhiemVu2DuLieu.TimNhanChung(tienDo.nghe[tienDo.nghe.Count - 1])?.ten ?? "";
                    GameNotice.Show(da >= tong
                        ? L.T("Đủ 5 lời khai! Về gặp Trưởng Làng dựng lại vụ án.")
                        : L.F("Đã ghi lời khai của {0} vào sổ ({1}/{2})", L.T(ten), da, tong), GameNotice.Kind.Good);
                }

                // Two routes lead to the nv 2 completion flag: staying in nv 2 while `buoc`
                // reaches 3 (here), or jumping from `buoc` 1 straight to nv 3 (below). The
                // `!vuaXongNv2` guard on both means whichever fires first sets the flag and resets
                // `trang`, and the other does nothing.
                if (truocDo.buoc != 3 && tienDo.buoc == 3 && !vuaXongNv2)
                {
                    vuaXongNv2 = true;
                    trang = 0;
                }
            }

            // This is the direct nv 2 to nv 3 jump route. It requires the previous `buoc` to have
            // been exactly 1.
            if (truocDo.nv == 2 && truocDo.buoc == 1 && tienDo.nv == 3 && !vuaXongNv2)
            {
                vuaXongNv2 = true;
                trang = 0;
            }

            // Nhiệm Vụ 3: mời khách dự tiệc, mỗi vị nhận lời thì báo số đã mời
            if (truocDo.nv == 3 && tienDo.nv == 3)
            {
                if (truocDo.buoc == 0 && tienDo.buoc == 1)
                {
                    GameNotice.Show(L.T("Đã nhận lời nhờ: đi mời 7 vị khách dự Tiệc Mùa Gặt! Bấm nút Nhiệm Vụ bên phải để xem là ai."), GameNotice.Kind.Good);
                }
                else if (tienDo.buoc == 1 && tienDo.nghe.Count > truocDo.nghe.Count)
                {
                    // This reuses the `nghe` list that nv 2 uses for testimonies. Growth of the
                    // list counts as one more guest accepted, and its last element is looked up in
                    // the guest table.
                    int da = SoDaMoi();
                    int tong = NhiemVu3DuLieu.KHACH.Length;
                    string ten = NhiemVu3DuLieu.TimKhach(tienDo.nghe[tienDo.nghe.Count - 1])?.ten ?? "";
                    GameNotice.Show(da >= tong
                        ? L.T("Đủ 7 vị khách! Về gặp Trưởng Làng xếp chỗ ngồi.")
                        : L.F("{0} đã nhận lời, lời dặn ghi vào Sổ Khách Mời ({1}/{2})", L.T(ten), da, tong), GameNotice.Kind.Good);
                }
                // This mirrors nv 2. Either `buoc` reaches 3 inside nv 3, or the block below
                // catches a jump from `buoc` 1 to nv 4, and the shared guard prevents a double
                // reset.
                if (truocDo.buoc != 3 && tienDo.buoc == 3 && !vuaXongNv3)
                {
                    vuaXongNv3 = true;
                    trang = 0;
                }
            }

            if (truocDo.nv == 3 && truocDo.buoc == 1 && tienDo.nv == 4 && !vuaXongNv3)
            {
                vuaXongNv3 = true;
                trang = 0;
            }

            // Nhiệm Vụ 4: nhận khúc xương, cho chó ăn
            if (truocDo.nv == 4 && tienDo.nv == 4)
            {
                if (truocDo.buoc == 0 && tienDo.buoc == 1)
                {
                    GameNotice.Show(L.T("Nhận 1 Khúc Xương! Tới gần con chó nào đó, bấm \"Cho ăn\" dưới chân nó."), GameNotice.Kind.Good);
                }
                else if (truocDo.buoc == 1 && tienDo.buoc == 1 && truocDo.xuong == 0 && tienDo.xuong > 0)
                {
                    // The second bone notice needs `buoc` to stay 1 while `xuong` goes from
                    // exactly 0 to a positive count. Receiving a bone while still holding one (for
                    // example 1 to 2) does not repeat it.
                    GameNotice.Show(L.T("Nhận thêm 1 Khúc Xương. Thử con chó khác xem!"), GameNotice.Kind.Good);
                }
                if (truocDo.buoc != 3 && tienDo.buoc == 3 && !vuaXongNv4)
                {
                    vuaXongNv4 = true;
                    trang = 0;
                }
            }

            // For nv 4 the jump to nv 5 is recognised from `buoc` 2, not 1 as for nv 2 and nv 3.
            if (truocDo.nv == 4 && truocDo.buoc == 2 && tienDo.nv == 5 && !vuaXongNv4)
            {
                vuaXongNv4 = true;
                trang = 0;
            }

            // nv 10 has no in-quest `buoc == 3` route. Its completion flag is raised only on the
            // jump from `buoc` 1 to nv 11.
            if (truocDo.nv == 10 && truocDo.buoc == 1 && tienDo.nv == 11 && !vuaXongNv10)
            {
                vuaXongNv10 = true;
                trang = 0;
            }

            // Nhiệm Vụ 11: nhận lời thách Kéo Búa Bao → xóa lịch sử các ván
            if (truocDo.nv == 11 && tienDo.nv == 11 && truocDo.buoc == 0 && tienDo.buoc == 1)
            {
                // Accepting nv 11 clears the game history list and zeroes the win-streak counter,
                // so a new challenge starts from an empty record.
                lichSuKbb.Clear();
                thangLienKbb = 0;
                GameNotice.Show(L.T("Đã nhận lời thách! Thầy Bói là cao thủ đầu tiên, bấm \"Kéo Búa Bao\" dưới chân ông."), GameNotice.Kind.Good);
            }

            // nv 18 completes by the jump from `buoc` 2 to nv 19 here, or by staying in nv 18 in
            // the later block. Both share the `!vuaXongNv18` guard.
            if (truocDo.nv == 18 && truocDo.buoc == 2 && tienDo.nv == 19 && !vuaXongNv18)
            {
                vuaXongNv18 = true;
                trang = 0;
            }

            // Nhiệm Vụ 19: lần ngược tin đồn
            if (truocDo.nv == 19 && tienDo.nv == 19 && truocDo.buoc == 0 && tienDo.buoc == 1)
            {
                GameNotice.Show(L.T("Đã nhận lời Bếp Trưởng! Lần ngược tin đồn, bắt đầu từ người kể cho ông."), GameNotice.Kind.Good);
            }
            else if (truocDo.nv == 19 && tienDo.nv == 19 && tienDo.buoc == 1 && SoDaHoiNv19(tienDo) > SoDaHoiNv19(truocDo))
            {
                // `SoDaHoiNv19` is evaluated on both snapshots to detect a new entry. The
                // denominator in the progress text is the literal 4. Once `DaHoiDuNv19` reports
                // completion, the finish message replaces the counter.
                GameNotice.Show(DaHoiDuNv19(tienDo)
                    ? L.T("Đã tìm ra người tận mắt trông thấy! Về kể chuyện thật cho Bếp Trưởng.")
                    : L.F("Đã ghi vào Sổ tin đồn ({0}/{1}). Đi hỏi người vừa được nhắc tên!", SoDaHoiNv19(tienDo), 4), GameNotice.Kind.Good);
            }

            // Any move from nv 19 to nv 20 raises the flag, whatever the previous `buoc` was.
            if (truocDo.nv == 19 && tienDo.nv == 20 && !vuaXongNv19)
            {
                vuaXongNv19 = true;
                trang = 0;
            }

            if (truocDo.nv == 20 && tienDo.nv == 20 && truocDo.buoc == 0 && tienDo.buoc == 1)
            {
                GameNotice.Show(L.T("Đã nhận lời Người Gác! Bấm \"Hỏi ông\" để bắt đầu hỏi."), GameNotice.Kind.Good);
            }
            // This is the shape used by many later quests: while the old state sits in `buoc` 1,
            // leaving that quest or reaching `buoc` 3 sets the completion flag. This variant has
            // no guard and does not reset `trang`, so repeated matching transitions just set the
            // flag true again.
            if (truocDo.nv == 20 && truocDo.buoc == 1)
            {
                if (tienDo.nv != 20 || tienDo.buoc == 3) vuaXongNv20 = true;
            }

            // Nhiệm Vụ 21: cân bao → đặt lại hai đĩa cân
            if (truocDo.nv == 21 && tienDo.nv == 21 && truocDo.buoc == 0 && tienDo.buoc == 1)
            {
                // The chained assignment zeroes both `canTrai` and `canPhai`. The two selection
                // indices go to -1, which the rest of the class presumably treats as "nothing
                // chosen".
                canTrai = canPhai = 0;
                chiBao = -1;
                chiNang = -1;
                GameNotice.Show(L.T("Đã nhận lời Quản Lý Đất! Bấm \"Ra cân bao\" để bắt đầu cân."), GameNotice.Kind.Good);
            }
            if (truocDo.nv == 21 && truocDo.buoc == 1)
            {
                if (tienDo.nv != 21 || tienDo.buoc == 3) vuaXongNv21 = true;
            }

            // Nhiệm Vụ 22: mở rương → xóa các lần thử hạt ngọc
            if (truocDo.nv == 22 && tienDo.nv == 22 && truocDo.buoc == 0 && tienDo.buoc == 1)
            {
                // Every slot of `khoaThu` is set to -1 and the last-result text is emptied, so a
                // fresh chest attempt shows no earlier tries.
                for (int i = 0; i < khoaThu.Length; i++)
                {
                    khoaThu[i] = -1;
                }
                khoaKqCuoi = "";
                GameNotice.Show(L.T("Đã nhận lời Chợ Đen! Bấm \"Mở rương\" để thử gắn hạt ngọc."), GameNotice.Kind.Good);
            }
            if (truocDo.nv == 22 && truocDo.buoc == 1)
            {
                if (tienDo.nv != 22 || tienDo.buoc == 3) vuaXongNv22 = true;
            }

            if (truocDo.nv == 23 && tienDo.nv == 23 && truocDo.buoc == 0 && tienDo.buoc == 1)
            {
                // The acceptance notice formats the target amount `rnCan` from the new snapshot
                // into the message.
                GameNotice.Show(L.F("Đã nhận lời Lão Ngư! Cần đong đúng {0} lít nước muối.", tienDo.rnCan), GameNotice.Kind.Good);
            }
            if (truocDo.nv == 23 && truocDo.buoc == 1)
            {
                if (tienDo.nv != 23 || tienDo.buoc == 3) vuaXongNv23 = true;
            }

            if (truocDo.nv == 24 && tienDo.nv == 24 && truocDo.buoc == 0 && tienDo.buoc == 1)
            {
                GameNotice.Show(L.T("Đã nhận lời Người Gác Hầm! Bấm \"Xuống hầm\" để thắp đuốc."), GameNotice.Kind.Good);
            }
            if (truocDo.nv == 24 && truocDo.buoc == 1)
            {
                if (tienDo.nv != 24 || tienDo.buoc == 3) vuaXongNv24 = true;
            }

            // Nhiệm Vụ 25: ba chiếc chuông rơi ở ba map
            if (truocDo.nv == 25 && tienDo.nv == 25 && truocDo.buoc == 0 && tienDo.buoc == 1 && NhiemVu25DuLieu.HopLe(tienDo))
            {
                // `NhiemVu25DuLieu.HopLe(tienDo)` is checked in the condition before `cgMap[0..2]`
                // is indexed here. If it fails, the acceptance notice is skipped entirely rather
                // than shown with missing places.
                GameNotice.Show(L.F("Đã nhận lời Người Gác! Chuông rơi ở {0}, {1} và {2}. Tới nơi rồi lắng tai nghe.",
                    TenMap.Hien(tienDo.cgMap[0]), TenMap.Hien(tienDo.cgMap[1]), TenMap.Hien(tienDo.cgMap[2])), GameNotice.Kind.Good);
            }
            // Within nv 25, `buoc` 1 to 2 means the last of the three bells was just collected.
            if (truocDo.nv == 25 && truocDo.buoc == 1 && tienDo.nv == 25 && tienDo.buoc == 2)
            {
                GameNotice.Show(L.T("Đủ 3 chiếc chuông! Mang về cho Người Gác Sương Quên treo lại."), GameNotice.Kind.Good);
            }

            // Nhiệm Vụ 29: hỏi món ruột
            if (truocDo.nv == 29 && tienDo.nv == 29 && truocDo.buoc == 0 && tienDo.buoc == 1)
            {
                // Accepting nv 29 clears the set of people already asked and resets the gift
                // result and chosen key.
                daXinNgheNv29.Clear();
                tangKetQua = 0;
                tangMa = null;
                GameNotice.Show(L.T("Đã nhận lời Bếp Trưởng! Đi hỏi món ruột của từng người, bấm \"Hỏi món\" dưới chân họ."), GameNotice.Kind.Good);
            }
            if (truocDo.nv == 29 && truocDo.buoc == 1)
            {
                if (tienDo.nv != 29 || tienDo.buoc == 3) vuaXongNv29 = true;
            }

            // Nhiệm Vụ 30: phiếu điều tra
            if (truocDo.nv == 30 && tienDo.nv == 30 && truocDo.buoc == 0 && tienDo.buoc == 1)
            {
                // Accepting nv 30 clears the entered numbers and the pending-submit flag, so the
                // survey form starts blank.
                soNhapNv30.Clear();
                choNopNv30 = false;
                GameNotice.Show(L.T("Đã nhận phiếu điều tra! Mở bảng Nhiệm Vụ xem phiếu rồi tới từng map đếm cho kỹ."), GameNotice.Kind.Good);
            }
            if (truocDo.nv == 30 && truocDo.buoc == 1)
            {
                if (tienDo.nv != 30 || tienDo.buoc == 3) vuaXongNv30 = true;
            }

            // Nhiệm Vụ 31: trả đồ thất lạc
            if (truocDo.nv == 31 && tienDo.nv == 31 && truocDo.buoc == 0 && tienDo.buoc == 1)
            {
                // Accepting nv 31 clears the return result, the selected key, and both selection
                // indices (back to -1).
                traKetQua = 0;
                traMa = null;
                traK = -1;
                traChon = -1;
                GameNotice.Show(L.T("Đã nhận túi đồ thất lạc! Xem dấu vết trong bảng Nhiệm Vụ rồi mang trả đúng chủ."), GameNotice.Kind.Good);
            }
            if (truocDo.nv == 31 && truocDo.buoc == 1)
            {
                if (tienDo.nv != 31 || tienDo.buoc == 3) vuaXongNv31 = true;
            }

            // Nhiệm Vụ 32: tìm bùa rơi
            if (truocDo.nv == 32 && tienDo.nv == 32 && truocDo.buoc == 0 && tienDo.buoc == 1)
            {
                choGiai = false;
                GameNotice.Show(L.T("Đã nhận lời Thầy Bói! Bùa rơi ở map nào xem trong bảng Nhiệm Vụ. Thấy đồ vật khác thường thì lại gần chạm vào nó."), GameNotice.Kind.Good);
            }
            // Unlike most quests in this section, nv 32 is finished from `buoc` 2. This block also
            // resets `trang`, but it has no guard.
            if (truocDo.nv == 32 && truocDo.buoc == 2)
            {
                if (tienDo.nv != 32 || tienDo.buoc == 3)
                {
                    vuaXongNv32 = true;
                    trang = 0;
                }
            }

            // Nhiệm Vụ 33: làm quen vị khách
            if (truocDo.nv == 33 && tienDo.nv == 33 && truocDo.buoc == 0 && tienDo.buoc == 1)
            {
                // Accepting nv 33 clears the translation result, key and choice.
                dichKetQua = 0;
                dichMa = null;
                dichChon = -1;
                GameNotice.Show(L.T("Đã nhận lời Thương Nhân! Vị khách đang vẫy chào bạn: mở ô chat, gửi biểu cảm CHÀO để làm quen."), GameNotice.Kind.Good);
            }

            // Nhiệm Vụ 39: điều tra vệt cháy
            if (truocDo.nv == 39 && tienDo.nv == 39 && truocDo.buoc == 0 && tienDo.buoc == 1)
            {
                GameNotice.Show(L.T("Đã nhận bản vẽ vệt cháy! Bấm \"Điều tra\" ở Quản Lý Đất hoặc trong bảng Nhiệm Vụ."), GameNotice.Kind.Good);
            }
            if (truocDo.nv == 39 && truocDo.buoc == 1)
            {
                if (tienDo.nv != 39 || tienDo.buoc == 3)
                {
                    vuaXongNv39 = true;
                    trang = 0;
                    // After the flag and `trang` reset, the quest's panel is closed. The redraw at
                    // the end of the method runs afterwards, so any state `DongBangCh` changes is
                    // already in place when panels reopen. nv 37, 38, 36 and 35 follow the same
                    // sequence with their own panels.
                    DongBangCh();
                }
            }

            // Nhiệm Vụ 37: lẻn vào kho
            if (truocDo.nv == 37 && tienDo.nv == 37 && truocDo.buoc == 0 && tienDo.buoc == 1)
            {
                GameNotice.Show(L.T("Đã nhận lời Chợ Đen! Bấm \"Lẻn vào kho\" ở ông hoặc trong bảng Nhiệm Vụ."), GameNotice.Kind.Good);
            }
            if (truocDo.nv == 37 && truocDo.buoc == 1)
            {
                if (tienDo.nv != 37 || tienDo.buoc == 3)
                {
                    vuaXongNv37 = true;
                    trang = 0;
                    DongBangLk();
                }
            }

            // Nhiệm Vụ 38: kéo co, mỗi tin đồn mới thì báo số đã nghe
            if (truocDo.nv == 38 && tienDo.nv == 38 && truocDo.buoc == 0 && tienDo.buoc == 1)
            {
                GameNotice.Show(L.T("Đã nhận lời chỉ huy kéo co! Đi hỏi 4 người có tên trong bảng Nhiệm Vụ để nghe tin đồn."), GameNotice.Kind.Good);
            }
            else if (truocDo.nv == 38 && tienDo.nv == 38 && tienDo.buoc == 1 && tienDo.kcSeed == truocDo.kcSeed && tienDo.kcNghe.Count > truocDo.kcNghe.Count)
            {
                // Rumour progress only counts when `kcSeed` is unchanged between snapshots. A
                // reseeded list that happens to be longer is not announced. Both the finish
                // threshold and the denominator are the literal 4.
                GameNotice.Show(tienDo.kcNghe.Count >= 4
                    ? L.T("Đã nghe đủ 4 tin đồn! Mở bảng xếp đội rồi ra sân.")
                    : L.F("Đã ghi tin đồn ({0}/{1}).", tienDo.kcNghe.Count, 4), GameNotice.Kind.Good);
            }
            if (truocDo.nv == 38 && truocDo.buoc == 1)
            {
                if (tienDo.nv != 38 || tienDo.buoc == 3)
                {
                    vuaXongNv38 = true;
                    trang = 0;
                    DongBangKc();
                }
            }

            // Nhiệm Vụ 36: lắp bánh răng
            if (truocDo.nv == 36 && tienDo.nv == 36 && truocDo.buoc == 0 && tienDo.buoc == 1)
            {
                GameNotice.Show(L.T("Đã nhận hộp bánh răng! Bấm \"Lắp bánh răng\" ở Thợ Rèn hoặc trong bảng Nhiệm Vụ."), GameNotice.Kind.Good);
            }
            if (truocDo.nv == 36 && truocDo.buoc == 1)
            {
                if (tienDo.nv != 36 || tienDo.buoc == 3)
                {
                    vuaXongNv36 = true;
                    trang = 0;
                    DongBangBr();
                }
            }

            // Nhiệm Vụ 35: xếp lộ trình giao hàng
            if (truocDo.nv == 35 && tienDo.nv == 35 && truocDo.buoc == 0 && tienDo.buoc == 1)
            {
                GameNotice.Show(L.T("Đã nhận đơn hàng! Bấm \"Xếp lộ trình\" ở Thương Nhân Bán Đồ hoặc trong bảng Nhiệm Vụ."), GameNotice.Kind.Good);
            }
            if (truocDo.nv == 35 && truocDo.buoc == 1)
            {
                if (tienDo.nv != 35 || tienDo.buoc == 3)
                {
                    vuaXongNv35 = true;
                    trang = 0;
                    DongBangXe();
                }
            }

            // Nhiệm Vụ 34: quả cầu pha lê
            if (truocDo.nv == 34 && tienDo.nv == 34 && truocDo.buoc == 0 && tienDo.buoc == 1)
            {
                chiMatDang = false;
                chiMatChon = -1;
                chiMatKq = 0;
                GameNotice.Show(L.T("Đã nhận quả cầu pha lê! Bấm \"Xem quả cầu\" ở Quản Giáo hoặc trong bảng Nhiệm Vụ."), GameNotice.Kind.Good);
            }
            if (truocDo.nv == 34 && truocDo.buoc == 1)
            {
                if (tienDo.nv != 34 || tienDo.buoc == 3)
                {
                    vuaXongNv34 = true;
                    trang = 0;
                    DongBangCau();
                }
            }

            // Nhiệm Vụ 33 xong → vị khách đổi nét mặt
            if (truocDo.nv == 33 && truocDo.buoc == 2)
            {
                // nv 33 is finished from `buoc` 2. When it is, the visitor object `khach`, if
                // present, is told to show the expression "teen_hongio" with the value `4f`.
                if (tienDo.nv != 33 || tienDo.buoc == 3)
                {
                    vuaXongNv33 = true;
                    trang = 0;
                    // `khach` may be absent, for example if no visitor exists in the scene. In
                    // that case the completion still sets the flag and `trang`, and only the
                    // expression change is skipped.
                    if (khach != null)
                    {
                        khach.HienMat("teen_hongio", 4f);
                    }
                }
            }

            if (truocDo.nv == 28 && tienDo.nv == 28 && truocDo.buoc == 0 && tienDo.buoc == 1)
            {
                GameNotice.Show(L.T("Đã nhận lời Thầy Bói! Bấm \"Vẽ bùa\" để bắt đầu."), GameNotice.Kind.Good);
            }
            if (truocDo.nv == 28 && truocDo.buoc == 1)
            {
                if (tienDo.nv != 28 || tienDo.buoc == 3) vuaXongNv28 = true;
            }

            if (truocDo.nv == 27 && tienDo.nv == 27 && truocDo.buoc == 0 && tienDo.buoc == 1)
            {
                GameNotice.Show(L.T("Đã nhận lời Thợ Bán Trang Bị! Bấm \"Xếp hàng\" để bắt đầu."), GameNotice.Kind.Good);
            }
            if (truocDo.nv == 27 && truocDo.buoc == 1)
            {
                if (tienDo.nv != 27 || tienDo.buoc == 3) vuaXongNv27 = true;
            }

            if (truocDo.nv == 26 && tienDo.nv == 26 && truocDo.buoc == 0 && tienDo.buoc == 1)
            {
                GameNotice.Show(L.T("Đã nhận lời Ông Lão! Bấm \"Ra bến đò\" để chở bầy thú qua sông."), GameNotice.Kind.Good);
            }
            if (truocDo.nv == 26 && truocDo.buoc == 1)
            {
                if (tienDo.nv != 26 || tienDo.buoc == 3) vuaXongNv26 = true;
            }

            // Nhiệm Vụ 25 xong → ngân một đoạn chuông
            if (truocDo.nv == 25 && truocDo.buoc == 2)
            {
                if (tienDo.nv != 25 || tienDo.buoc == 3)
                {
                    // The guard makes the bell phrase play once. A later update that still matches
                    // the `buoc` 2 exit does not replay it.
                    if (!vuaXongNv25)
                    {
                        vuaXongNv25 = true;
                        trang = 0;
                        choKetQua = false;
                        // `HopNhac.ChoiDay` is called with a fixed int array, a float step and
                        // null callbacks. The call happens during the state-change handling,
                        // before any panel is redrawn.
                        HopNhac.ChoiDay(new int[] { 2, 4, 6, 4, 6 }, 0.12f, null, null, 0);
                    }
                }
            }

            if (truocDo.nv == 17 && tienDo.nv == 17 && truocDo.buoc == 0 && tienDo.buoc == 1)
            {
                GameNotice.Show(L.T("Đã nhận lời Cô Hoa! Hỏi chuyện Bà Tuyết hoặc Lão Ngư để nhận lời nhắn."), GameNotice.Kind.Good);
            }
            // nv 17 completes on the jump from `buoc` 2 to nv 18.
            if (truocDo.nv == 17 && truocDo.buoc == 2 && tienDo.nv == 18 && !vuaXongNv17)
            {
                vuaXongNv17 = true;
                trang = 0;
            }

            if (truocDo.nv == 18 && tienDo.nv == 18 && truocDo.buoc == 0 && tienDo.buoc == 1)
            {
                GameNotice.Show(L.T("Nhận Lá Đơn Làm Lại Cầu Gỗ! Xin chữ ký của 3 người chơi khác."), GameNotice.Kind.Good);
            }
            if (truocDo.nv == 18 && truocDo.buoc == 2)
            {
                if (tienDo.nv != 18 || tienDo.buoc == 3)
                {
                    // This is the in-quest route for nv 18 (or any exit from `buoc` 2). The guard
                    // shared with the earlier nv 18 to nv 19 block keeps `trang` from being reset
                    // twice.
                    if (!vuaXongNv18)
                    {
                        vuaXongNv18 = true;
                        trang = 0;
                    }
                }
            }

            if (truocDo.nv == 16 && tienDo.nv == 16 && truocDo.buoc == 0 && tienDo.buoc == 1)
            {
                GameNotice.Show(L.T("Đã nhận lời Chuyên Gia Thú Cưng! Bấm \"Bắt đầu\" khi sẵn sàng tìm thú."), GameNotice.Kind.Good);
            }
            if (truocDo.nv == 16 && truocDo.buoc == 1)
            {
                // The flag is set when the new `nv` is 17 or the new `buoc` is 3.
                if (tienDo.nv == 17 || tienDo.buoc == 3) vuaXongNv16 = true;
            }

            if (truocDo.nv == 15 && truocDo.buoc == 2 && tienDo.nv == 16 && !vuaXongNv15)
            {
                vuaXongNv15 = true;
                trang = 0;
            }

            // Nhiệm Vụ 40: Kỳ Thi Trạng Nguyên
            if (truocDo.nv == 40 && tienDo.nv == 40)
            {
                if (truocDo.buoc == 0 && tienDo.buoc == 1)
                {
                    GameNotice.Show(L.T("Đã ghi danh Kỳ Thi Trạng Nguyên! Mở bảng Nhiệm Vụ để vào phòng thi."), GameNotice.Kind.Good);
                }
                // Both nv 40 finish routes (reaching `buoc` 3 here, or moving to any `nv` above 40
                // below) reset `thiVong` to -1 and close every exam panel. They share the
                // `!vuaXongNv40` guard.
                if (truocDo.buoc == 1 && tienDo.buoc == 3 && !vuaXongNv40)
                {
                    vuaXongNv40 = true;
                    trang = 0;
                    thiVong = -1;
                    DongBangThiTatCa();
                }
            }
            if (truocDo.nv == 40 && truocDo.buoc == 1 && tienDo.nv > 40 && !vuaXongNv40)
            {
                vuaXongNv40 = true;
                trang = 0;
                thiVong = -1;
                DongBangThiTatCa();
            }

            // Collection quests are recognised by `NhiemVuThuGom.La` instead of a fixed number.
            // `Cua` returns their display data, and `ten` and `tenNguoiGiao` feed the two notices.
            if (NhiemVuThuGom.La(truocDo.nv))
            {
                NhiemVuThuGom.Truyen ct = NhiemVuThuGom.Cua(truocDo.nv);
                // Nhận vụ (0 → 1)
                if (tienDo.nv == truocDo.nv && truocDo.buoc == 0 && tienDo.buoc == 1)
                    GameNotice.Show(L.F("Đã nhận \"{0}\"! Mở bảng Nhiệm Vụ để nộp hàng.", L.T(ct.ten)), GameNotice.Kind.Good);
                // Đủ hàng, quay lại gặp NPC giao (1 → 2)
                if (tienDo.nv == truocDo.nv && truocDo.buoc == 1 && tienDo.buoc == 2)
                    GameNotice.Show(L.F("Đã gom đủ hàng! Về gặp {0} để giao.", L.T(ct.tenNguoiGiao)), GameNotice.Kind.Good);
                // Rời khỏi bước 2 (giao xong) → trôi sang nhiệm vụ sau, tự mở thẻ hoàn thành
                if (truocDo.buoc == 2 && (tienDo.nv != truocDo.nv || tienDo.buoc == 3))
                {
                    // `vuaXongThuGom` stores which quest number just finished rather than a bool,
                    // so the completion view can look up its details. No guard is used here, so a
                    // later matching transition overwrites it.
                    vuaXongThuGom = truocDo.nv;
                    trang = 0;
                }
            }

            // This sets the nv 14 flag on the jump from `buoc` 1 to nv 15, without resetting
            // `trang`.
            if (truocDo.nv == 14 && truocDo.buoc == 1 && tienDo.nv == 15)
            {
                vuaXongNv14 = true;
            }

            // Nhiệm Vụ 15: đổi được món mới → nhắc món mình đang cầm
            if (truocDo.nv == 15 && tienDo.nv == 15)
            {
                if (truocDo.buoc == 0 && tienDo.buoc == 1)
                {
                    GameNotice.Show(L.T("Nhận Kẹp Tóc Cũ! Đi hỏi chuyện mọi người xem ai có gì, thèm gì."), GameNotice.Kind.Good);
                }
                else if (truocDo.buoc == 1 && tienDo.dcCam != truocDo.dcCam)
                {
                    // A `dcCam` of 1 gets its own message. Any other new value is named through
                    // `NhiemVu15DuLieu.TenDo`. The notice fires on any change in `dcCam`,
                    // including a trade down.
                    GameNotice.Show(tienDo.dcCam == 1 ? L.T("Đổi được CON BÒ SỮA! Dắt về cho Ông Lão Lang Thang.")
                        : L.F("Đổi được {0}!", L.T(NhiemVu15DuLieu.TenDo(tienDo.dcCam))), GameNotice.Kind.Good);
                }

                if (truocDo.buoc != 3 && tienDo.buoc == 3 && !vuaXongNv15)
                {
                    vuaXongNv15 = true;
                    trang = 0;
                }
            }

            if (truocDo.nv == 13 && truocDo.buoc == 2 && tienDo.nv == 14 && !vuaXongNv13)
            {
                vuaXongNv13 = true;
                trang = 0;
            }

            // Nhiệm Vụ 14: nhắc khi vừa nhận vụ với Thợ Rèn
            if (truocDo.nv == 14 && tienDo.nv == 14)
            {
                if (truocDo.buoc == 0 && tienDo.buoc == 1)
                {
                    GameNotice.Show(L.T("Đã nhận lời Thợ Rèn! Đứng cạnh ông, bấm \"Vào lò rèn\" khi sẵn sàng."), GameNotice.Kind.Good);
                }

                // Here nv 14's in-quest completion sets the flag with no guard and no `trang`
                // reset, matching the jump route above.
                if (truocDo.buoc != 3 && tienDo.buoc == 3) vuaXongNv14 = true;
            }

            if (truocDo.nv == 12 && truocDo.buoc == 2 && tienDo.nv == 13 && !vuaXongNv12)
            {
                vuaXongNv12 = true;
                trang = 0;
            }

            // Nhiệm Vụ 12: nhận que dò → đi Đồng Đất mà dò
            if (truocDo.nv == 12 && tienDo.nv == 12)
            {
                if (truocDo.buoc == 0 && tienDo.buoc == 1)
                    GameNotice.Show(L.T("Nhận que dò! Tới Đồng Đất, bấm \"Dò\" dưới chân để biết còn bao xa tới hũ bạc."), GameNotice.Kind.Good);
                else if (tienDo.buoc == 1 && truocDo.luotDo <= 0 && tienDo.luotDo > 0)
                    GameNotice.Show(L.F("Que đã sạc đầy: {0} lượt. Hũ vẫn nằm chỗ cũ!", tienDo.luotDo), GameNotice.Kind.Good);
            }

            // Nhiệm Vụ 13: hỏi chuyện người ở Thành Phố, mỗi lời kể mới thì báo số đã hỏi
            if (truocDo.nv == 13 && tienDo.nv == 13)
            {
                if (truocDo.buoc == 0 && tienDo.buoc == 1)
                    GameNotice.Show(L.T("Đã nhận lời Quản Giáo! Lên Thành Phố hỏi chuyện 12 người, câu ai kể cũng ghi ở bảng Nhiệm Vụ."), GameNotice.Kind.Good);
                else if (tienDo.buoc == 1 && SoDaHoiNv13(tienDo) > SoDaHoiNv13(truocDo))
                {
                    // The count is recomputed from the new snapshot, and the total is the length
                    // of the suspect table. When the two are equal, the question prompt replaces
                    // the counter.
                    int da = SoDaHoiNv13(tienDo);
                    int tong = NhiemVu13DuLieu.NGHI_PHAM.Length;
                    GameNotice.Show(da >= tong
                        ? L.T("Đã hỏi đủ 12 người! Ai nói sai về công việc của mình?")
                        : L.F("Đã ghi lời kể vào sổ ({0}/{1})", da, tong), GameNotice.Kind.Good);
                }
                if (truocDo.buoc != 3 && tienDo.buoc == 3 && !vuaXongNv13)
                {
                    vuaXongNv13 = true;
                    trang = 0;
                }
            }

            // nv 9 and nv 8 (below) complete only by jumping from `buoc` 1 to the next `nv`.
            if (truocDo.nv == 9 && truocDo.buoc == 1 && tienDo.nv == 10 && !vuaXongNv9)
            {
                vuaXongNv9 = true;
                trang = 0;
            }

            // Nhiệm Vụ 10: nhắc cách trao khăn khi vừa nhận vụ
            if (truocDo.nv == 10 && tienDo.nv == 10 && truocDo.buoc == 0 && tienDo.buoc == 1)
            {
                GameNotice.Show(L.T("Nhận Chiếc Khăn Len May Mắn! Tìm một người chơi chưa từng nhận khăn, đứng gần rồi bấm \"Trao khăn\"."), GameNotice.Kind.Good);
            }

            if (truocDo.nv == 8 && truocDo.buoc == 1 && tienDo.nv == 9 && !vuaXongNv8)
            {
                vuaXongNv8 = true;
                trang = 0;
            }

            // Nhiệm Vụ 9: nhắc khi vừa nhận vụ với Thợ Ghép Ngọc
            if (truocDo.nv == 9 && tienDo.nv == 9 && truocDo.buoc == 0 && tienDo.buoc == 1)
            {
                GameNotice.Show(L.T("Đã nhận lời Thợ Ghép Ngọc! Bấm \"Bắt đầu ghép\" khi sẵn sàng."), GameNotice.Kind.Good);
            }

            if (truocDo.nv == 7 && truocDo.buoc == 2 && tienDo.nv == 8 && !vuaXongNv7)
            {
                vuaXongNv7 = true;
                trang = 0;
            }

            // Nhiệm Vụ 8: nghe người ngân bài hát rồi gõ lại trên cây đàn
            if (truocDo.nv == 8 && tienDo.nv == 8)
            {
                if (truocDo.buoc == 0 && tienDo.buoc == 1)
                {
                    // Accepting nv 8 clears the played notes and deselects the current slot
                    // (`oChon = -1`), so the instrument starts empty.
                    XoaDien();
                    oChon = -1;
                    GameNotice.Show(L.T("Đã nhận lời Thương Nhân! Đi nghe Lão Ngư, Người Gác Hầm và Quản Giáo ngân bài hát."), GameNotice.Kind.Good);
                }
                else if (tienDo.buoc == 1 && tienDo.nghe.Count > truocDo.nghe.Count)
                {
                    // This compares against the length of the `NGUOI_NHO` table. `SoDaNgheNv8`
                    // counts from the new snapshot, whereas the trigger is raw `nghe` growth.
                    int da = SoDaNgheNv8(tienDo);
                    GameNotice.Show(da >= NhiemVu8DuLieu.NGUOI_NHO.Length
                        ? L.T("Đã nghe đủ ba đoạn! Gõ lại trên cây đàn rồi về Thương Nhân lên dây.")
                        : L.F("Đã nghe {0}/{1} người ngân. Mở cây đàn gõ thử ngay khi còn nhớ!",
                            da, NhiemVu8DuLieu.NGUOI_NHO.Length), GameNotice.Kind.Good);
                }
            }

            if (truocDo.nv == 6 && truocDo.buoc == 2 && tienDo.nv == 7 && !vuaXongNv6)
            {
                vuaXongNv6 = true;
                trang = 0;
            }

            // Nhiệm Vụ 7: năm lá thư, mỗi lời ghi vào Sổ Thư thì báo số đã ghi
            if (truocDo.nv == 7 && tienDo.nv == 7)
            {
                if (truocDo.buoc == 0 && tienDo.buoc == 1)
                {
                    XoaLuoi();
                    GameNotice.Show(L.T("Đã nhận năm lá thư! Đi hỏi chuyện 7 người gom manh mối, danh sách ở bảng Nhiệm Vụ."), GameNotice.Kind.Good);
                }
                else if (tienDo.buoc == 1 && tienDo.nghe.Count > truocDo.nghe.Count)
                {
                    // The newest `nghe` entry is mapped to a holder index by `ChiSoGiu`, then to a
                    // holder record by `NguoiGiu`. A null at the second step gives an empty name.
                    // The counter shows the raw `nghe.Count` over the literal 7.
                    string ten = NhiemVu7DuLieu.NguoiGiu(NhiemVu7DuLieu.ChiSoGiu(tienDo.nghe[tienDo.nghe.Count - 1]))?.ten ?? "";
                    GameNotice.Show(L.F("Đã ghi lời {0} vào Sổ Thư ({1}/{2})", L.T(ten), tienDo.nghe.Count, 7), GameNotice.Kind.Good);
                }
                else if (tienDo.buoc == 1 && tienDo.thuHong.Count < truocDo.thuHong.Count)
                {
                    // A shrinking `thuHong` list means opened letters were resealed. Because this
                    // is an else-if, an update that also grows `nghe` shows only the new-entry
                    // notice.
                    GameNotice.Show(L.T("Lão đã niêm lại thư. Lần này nghĩ cho kỹ nhé!"), GameNotice.Kind.Good);
                }
                if (truocDo.buoc != 3 && tienDo.buoc == 3 && !vuaXongNv7)
                {
                    vuaXongNv7 = true;
                    trang = 0;
                }
            }

            // Nhiệm Vụ 6: nhận lời Cô Hoa tả con bướm
            if (truocDo.nv == 6 && tienDo.nv == 6)
            {
                if (truocDo.buoc == 0 && tienDo.buoc == 1)
                {
                    GameNotice.Show(L.T("Đã nhận lời Cô Hoa! Lời cô tả con bướm có trong bảng Nhiệm Vụ."), GameNotice.Kind.Good);
                }

                if (truocDo.buoc != 3 && tienDo.buoc == 3 && !vuaXongNv6)
                {
                    vuaXongNv6 = true;
                    trang = 0;
                }
            }

            // Nhiệm Vụ 5: đón cô giúp việc, đưa liềm
            if (truocDo.nv == 5 && tienDo.nv == 5)
            {
                if (truocDo.buoc == 0 && tienDo.buoc == 1)
                {
                    GameNotice.Show(L.T("Xuống Nhà Tù đón cô giúp việc, cô ấy đứng cạnh Quản Giáo!"), GameNotice.Kind.Good);
                }
                else if (truocDo.buoc == 1 && tienDo.buoc == 2)
                {
                    GameNotice.Show(L.T("Cô giúp việc đang đi theo bạn! Lên Thành Phố tìm Thợ Rèn, nhớ nghe cô ấy kể về cây liềm."), GameNotice.Kind.Good);
                }
                else if (tienDo.buoc == 2 && tienDo.monCam > 0 && tienDo.monCam != truocDo.monCam)
                {
                    // `monCam` is used 1-based here, and 0 means nothing is held. For example,
                    // `monCam` 2 is looked up as `LayLiem(1)`. A failed lookup gives an empty
                    // name.
                    GameNotice.Show(L.F("Đã cầm {0}. Bấm \"Đưa liềm\" dưới chân cô giúp việc.",
                        L.T(NhiemVu5DuLieu.LayLiem(tienDo.monCam - 1)?.ten ?? "")), GameNotice.Kind.Good);
                }
            }
        }
        // The redraw runs for every update, including the first one with no previous snapshot.
        // Each panel is rebuilt only if its object exists, so closed panels stay closed.
        if (hoiThoai != null) VeHoiThoai();
        if (bang != null) MoBang();
        // The single book panel `soGo` is shared by several views. `soLoai` picks which one to
        // rebuild: 1, 2 and 3 have their own views, and any other value falls back to `MoSo`.
        if (soGo != null)
        {
            if (soLoai == 1) MoSoKhach();
            else if (soLoai == 2) MoSoThu();
            else if (soLoai == 3) MoXemAnh9();
            else MoSo();
        }
        if (bangNhac != null) MoBangNhac();
        if (bangGac != null) MoBangGac();
        if (bangCan != null) MoBangCan();
        if (bangKhoa != null) MoBangKhoa();
        if (bangDuoc != null) MoBangDuoc();
        if (bangSong != null) MoBangSong();
        if (bangRuong != null) MoBangRuong();
        if (bangBua != null) MoBangBua();
        if (bangCau != null) MoBangCau();
        if (bangXe != null) MoBangXe();
        if (bangBr != null) MoBangBr();
        if (bangLk != null) MoBangLk();
        if (bangKc != null) MoBangKc();
        if (bangCh != null) MoBangCh();
    }
}
