/*
 * Checks how LoginCodeInput.Normalize turns raw input and a caret position into (text, caret,
 * complete) for codes of three letters, a dash and three letters.
 */
namespace TalneVio.App.Tests;

public sealed class LoginCodeInputTests
{
    [Fact]
    public void TypingTheThirdLetterAddsTheDashAndMovesTheCaretPastIt()
    {
        Assert.Equal(("abc-", 4, false), LoginCodeInput.Normalize("abc", 3));
        Assert.Equal(("abc-d", 5, false), LoginCodeInput.Normalize("abcd", 4));
    }

    [Fact]
    public void PastedTextKeepsSixLowercaseLettersAndCompletesTheCode()
    {
        Assert.Equal(("abc-def", 7, true), LoginCodeInput.Normalize("  AB1C-d e!fG", 13));
    }

    [Fact]
    public void CaretJustBeforeATypedDashStaysThere()
    {
        // Caret 3 sits before the dash already typed, so it is not moved past it.
        Assert.Equal(("abc-d", 3, false), LoginCodeInput.Normalize("abc-d", 3));
    }
}
