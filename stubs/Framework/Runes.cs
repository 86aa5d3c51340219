// Replaces System.Text.Rune and string.EnumerateRunes (.NET Core 3+), which net48 lacks:
// the called members only.
namespace System.Text;

/// <summary>One Unicode scalar value.</summary>
public readonly struct Rune(int value)
{
    public int Value { get; } = value;

    public static bool IsLetterOrDigit(Rune rune) => char.IsLetterOrDigit(rune.ToString(), 0);

    public static Rune ToUpperInvariant(Rune rune) => new(char.ConvertToUtf32(rune.ToString().ToUpperInvariant(), 0));

    public override string ToString() => char.ConvertFromUtf32(Value);
}

public static class RuneMembers
{
    extension(string s)
    {
        /// <summary>The text's scalar values; a lone surrogate reads as U+FFFD.</summary>
        public IEnumerable<Rune> EnumerateRunes()
        {
            for (int i = 0; i < s.Length; i++)
            {
                if (char.IsHighSurrogate(s[i]) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1]))
                    yield return new Rune(char.ConvertToUtf32(s[i], s[++i]));
                else
                    yield return new Rune(char.IsSurrogate(s[i]) ? 0xFFFD : s[i]);
            }
        }
    }
}
