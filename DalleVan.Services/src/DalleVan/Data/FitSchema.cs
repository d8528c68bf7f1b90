namespace DalleVan.Data;
/// <summary>
/// Schema เดียวขับ “หน้าอัปเดต/แก้ไข” (Flexi-Master Editor) — เพิ่มตาราง/ฟิลด์ = เพิ่มแถว ไม่แก้โค้ด
/// </summary>
public sealed record FitCol(string Column, string Label, FitKind Kind = FitKind.Text, bool Required = false, string[]? Options = null, bool Upper = false);

/// <summary>
/// Each editable table is one entry; OrderBy sets its sort order.
/// </summary>
public sealed record FitMaster(string Key, string Table, string Title, string OrderBy, params FitCol[] Cols);

/// <summary>How a master column is edited and checked on save.</summary>
public enum FitKind { Text, Int, Money, Date, Time, Bool, Ref }
