/*
 * Cursor shapes numbered explicitly from 0 to 12, so each value stays fixed.
 */
namespace RC.Shared.Protocol;

public enum CursorType
{
    Arrow = 0,
    IBeam = 1,
    Wait = 2,
    Cross = 3,
    Hand = 4,
    SizeAll = 5,
    SizeNS = 6,
    SizeWE = 7,
    SizeNESW = 8,
    SizeNWSE = 9,
    No = 10,
    AppStarting = 11,
    None = 12
}
