// A catalog entry with its search rank (NavyConsole.ConsoleWindow.Filter).
internal sealed class ScoredEntry<TEntry, TRank>
{
    /// <summary>
    /// Immutable pair; both fields are set once in the constructor.
    /// </summary>
    internal readonly TEntry Entry;
    internal readonly TRank Rank;
    internal ScoredEntry(TEntry entry, TRank rank) { Entry = entry; Rank = rank; }
}
