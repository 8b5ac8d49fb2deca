/*
 * Immutable records that only carry remote input events and clipboard contents; serialization,
 * coordinate scaling and key handling all happen in the code that consumes them.
 */
namespace RC.Shared.Protocol;

// ── Input events (sent via DataChannel from Viewer → Agent) ──

public record InputMouseMove(double NormalizedX, double NormalizedY);
public record InputMouseButton(int Button, bool IsDown, double NormalizedX, double NormalizedY);
public record InputMouseScroll(int DeltaX, int DeltaY, double NormalizedX, double NormalizedY);
public record InputKeyEvent(int VirtualKey, bool IsDown, bool IsExtended);
public record InputText(string Text);

// ── Clipboard ──

public record ClipboardTextMessage(string Text);
/// <summary>
/// Each format is nullable, so one message can carry any subset of text, HTML, RTF and image bytes.
/// </summary>
public record ClipboardDataMessage(string? Text, string? Html, string? Rtf, byte[]? Image);
