/*
 * A retention length in days paired with its label's catalog key.
 */
namespace Talvivex.Sharing;

public readonly record struct ShareRetentionOption(int Days, string TitleKey);
