/*
 * Thin pass-through to HashTailModifier that appends a marker to a file's end or restores the last
 * one, with no state of its own.
 */
using ED2K_Hash_Tool.Features.Core;

namespace ED2KHashTool.WpfApp.Services;

/// <summary>
/// 对 ED2K_Hash_Tool.Features.Core 的尾部追加修复与恢复能力做最小封装。
/// </summary>
public sealed class HashMutationService
{
    public void AppendMarker(string filePath, byte payloadByte, int payloadLength)
    {
        HashTailModifier.AppendMarker(filePath, payloadByte, payloadLength);
    }

    public bool TryRestoreMarker(string filePath, out string? failureReason)
    {
        return HashTailModifier.TryRestoreLastMarker(filePath, out failureReason);
    }
}
