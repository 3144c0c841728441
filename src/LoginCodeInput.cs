/*
 * Reformats typed text into a lowercase "abc-def" login code, keeps the caret on the same letter,
 * and reports when all six letters are present.
 */
namespace TalneVio.App;

internal static class LoginCodeInput
{
    internal static (string Text, int CaretIndex, bool CanLogin) Normalize(string input, int caretIndex)
    {
        int caret = Math.Clamp(caretIndex, 0, input.Length);
        string letters = new(input.Where(char.IsAsciiLetter).Take(6).Select(char.ToLowerInvariant).ToArray());
        string formatted = letters.Length < 3 ? letters : letters[..3] + "-" + letters[3..];
        int letterCaret = Math.Min(input[..caret].Count(char.IsAsciiLetter), 6);
        // With exactly three letters before it, the caret moves past the dash unless it sits right
        // before a dash typed at index 3.
        bool needsDash = letterCaret > 3 || letterCaret == 3 && (input.Length <= 3 || input[3] != '-' || caret != 3);
        return (formatted, Math.Min(letterCaret + (needsDash ? 1 : 0), formatted.Length), letters.Length == 6);
    }
}
