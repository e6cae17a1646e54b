/*
 * Maps a session's client name and optional via setting to a (by, via) pair, checking the via
 * setting first, then exact client names, then a "claude" substring, else a generic AI.
 */
namespace BigFind.Mcp;

/// <summary>
/// Maps the MCP session's clientInfo.name to (by, via) metadata columns.
/// </summary>
internal static class WriterInfo
{
    public const string ByClaude = "claude";
    public const string ByOpenAI = "openai";
    public const string ByAI = "ai";

    public const string ViaClaudeCode = "claude-code";
    public const string ViaClaudeDesktop = "claude-desktop";
    public const string ViaCodexChat = "codex-chat";
    public const string ViaOther = "other";

    public const string CodexClientName = "codex-mcp-client";
    public const string ClaudeCodeClientName = "claude-code";

    /// <summary>
    /// Resolves the writer metadata for a session. A via value of claude-code identifies a
    /// Claude Code session whatever the MCP client name is.
    /// </summary>
    public static (string By, string Via) Resolve(string? clientName, string? viaEnv)
    {
        // Trimmed and case-insensitive, and it wins over any client name: via " Claude-Code " with
        // client codex-mcp-client gives (claude, claude-code).
        if (string.Equals((viaEnv ?? string.Empty).Trim(), ViaClaudeCode, StringComparison.OrdinalIgnoreCase))
            return (ByClaude, ViaClaudeCode);
        // Lower-casing makes the exact checks ignore case; a null name becomes empty and ends at
        // (ai, other).
        var n = (clientName ?? string.Empty).Trim().ToLowerInvariant();
        if (n == CodexClientName) return (ByOpenAI, ViaCodexChat);
        if (n == ClaudeCodeClientName) return (ByClaude, ViaClaudeCode);
        // This runs after the exact checks, so "claude-code" never reaches it; "Claude Desktop"
        // gives (claude, claude-desktop).
        if (n.Contains(ByClaude, StringComparison.Ordinal)) return (ByClaude, ViaClaudeDesktop);
        return (ByAI, ViaOther);
    }
}
