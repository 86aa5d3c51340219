namespace Allelin;

/// <summary>Progress for a transfer: bytes done and, when known, the total.</summary>
readonly record struct CloudProgress(long Done, long? Total);
