/// <summary>
/// Value equality compares both Char and Value, as with any record struct.
/// </summary>
internal readonly record struct ag<T1, T2>(T1 Char, T2 Value);
