namespace ZenreVex;

internal static class WeldariaAttentionSelection
{
    /// <summary>Speech counts only while the voice state says speaking and its amplitude is above zero.</summary>
    internal static bool ActiveSpeech(bool speaking, float level) => speaking && level > 0f;
}
