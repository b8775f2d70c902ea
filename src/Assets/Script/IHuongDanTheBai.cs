/*
 * Card guide contract: a title, a rules text and a list of entries.
 */
using System.Collections.Generic;


public interface IHuongDanTheBai
{

    string TieuDeHuongDan { get; }


    string LuatChoi { get; }


    List<DongHuongDan> DanhSachLa();
}
