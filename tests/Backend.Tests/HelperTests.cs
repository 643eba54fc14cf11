/*
 * Checks the small text, setting and conversion helpers, the retry wrapper and the DataTable to
 * HTML writer. Each test calls a helper with edge inputs and compares the exact result. Every test
 * starts from the request that Env.Request sets up in the constructor, so Utility can read
 * settings such as DefaultDBName and the values Env.Set writes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace Backend.Tests
{
    /// <summary>Utility's rules, Retry's outcomes and the DataTable to HTML export.</summary>
    public class HelperTests
    {
        public HelperTests()
        {
            // Runs before each test, since xUnit makes a new instance of the class for every test.
            Env.Request();
        }

        [Fact]
        public void ReadAppSetting_ConvertsOrFallsBack()
        {
            Assert.Equal("backend", Utility.ReadAppSetting<string>("DefaultDBName"));
            Env.Set("Number", "42");
            Assert.Equal(42, Utility.ReadAppSetting<int>("Number"));
            // A missing key gives the type's default, here 0, rather than an exception; the
            // overload with a fallback returns that fallback instead.
            Assert.Equal(0, Utility.ReadAppSetting<int>("Missing"));
            Assert.Equal("fallback", Utility.ReadAppSetting("Missing", "fallback"));
        }

        [Fact]
        public void ToBoolAndDecrypt_ReadTheirInputs()
        {
            Assert.True(Utility.ToBool("TRUE"));
            // Upper-case TRUE counts as true, yes does not, and null gives false rather than an
            // exception.
            Assert.False(Utility.ToBool("yes"));
            Assert.False(Utility.ToBool(null));

            // Decrypt reverses a base64 string of machine-scope DPAPI data; empty input comes back
            // empty and null comes back null.
            string secret = Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes("şifre"), null, DataProtectionScope.LocalMachine));
            Assert.Equal("şifre", Utility.Decrypt(secret));
            Assert.Equal(string.Empty, Utility.Decrypt(string.Empty));
            Assert.Null(Utility.Decrypt(null));
        }

        [Fact]
        public void SubstringExt_GivesThePartInsideTheText()
        {
            Assert.Equal("cd", Utility.SubstringExt("abcdef", 2, 2));
            // The window is clipped to the text. From 4 with length 10 only ef remains, and a
            // negative length or a start past the end gives empty. Start -1 with length 3 covers
            // positions -1 to 1, which leaves ab.
            Assert.Equal("ef", Utility.SubstringExt("abcdef", 4, 10));
            Assert.Equal(string.Empty, Utility.SubstringExt("abcdef", 3, -5));
            Assert.Equal(string.Empty, Utility.SubstringExt("abc", 7, 1));
            Assert.Equal("ab", Utility.SubstringExt("abc", -1, 3));
        }

        [Fact]
        public void ReplaceWholeWord_ReplacesOnlyWholeNamesLiterally()
        {
            // Only whole names match: @IdType keeps its @Id because a word character follows it,
            // and in the next line @Id2 is left alone for the same reason.
            Assert.Equal("@X = @IdType, @X", Utility.ReplaceWholeWord("@Id = @IdType, @Id", "@Id", "@X"));
            Assert.Equal("Id IN (1) AND Id = @Id2", Utility.ReplaceWholeWord("Id = @Id AND Id = @Id2", "Id = @Id", "Id IN (1)"));
            // The search text and the replacement are both literal, so the dot is not a wildcard
            // and $1 is not a group reference.
            Assert.Equal("a $1 b", Utility.ReplaceWholeWord("a x.y b", "x.y", "$1"));
            // Neither COMMIT is a whole word, since x comes before one and an underscore follows
            // the other, so nothing is removed.
            Assert.Equal("xCOMMIT COMMIT_", Utility.ReplaceWholeWord("xCOMMIT COMMIT_", "COMMIT", ""));
        }

        [Fact]
        public void IsContainsAndToListArray_ReadText()
        {
            // IsContains ignores case and is false for a null or empty search. ToListArray splits
            // on commas, trims each piece and converts it, and it gives an empty list for empty
            // text.
            Assert.True("Initial Catalog=x".IsContains("initial catalog"));
            Assert.False("abc".IsContains(null));
            Assert.False("abc".IsContains(string.Empty));
            Assert.Equal(new List<int> { 1, 2, 3 }, " 1, 2 ,3".ToListArray<int>());
            Assert.Empty(string.Empty.ToListArray<string>());
        }

        [Fact]
        public void Retry_ReturnsOnSuccessAndReportsFailuresByItsFlags()
        {
            int calls = 0;
            // With no attempt limit given, the call is repeated past two failures and returns 3
            // from the third try.
            Assert.Equal(3, Retry.Do(() => { if (++calls < 3) throw new InvalidOperationException(); return calls; }, 1));

            calls = 0;
            // The third argument caps the attempts at 2. Without the flag or a message, the
            // failures are swallowed and the default 0 is returned.
            Assert.Equal(0, Retry.Do<int>(() => { calls++; throw new InvalidOperationException(); }, 1, 2));
            Assert.Equal(2, calls);

            // With the flag set, every failure is collected into the AggregateException, one inner
            // exception per attempt.
            var listed = Assert.Throws<AggregateException>(() => Retry.Do(() => throw new InvalidOperationException("x"), 1, 2, true));
            Assert.Equal(2, listed.InnerExceptions.Count);
            var named = Assert.Throws<AggregateException>(() => Retry.Do(() => throw new InvalidOperationException(), 1, 2, true, "tried"));
            Assert.StartsWith("tried", named.Message);
            Assert.Equal(2, named.InnerExceptions.Count);
            // A message alone still makes the call throw, but with the flag off no inner
            // exceptions are kept.
            var messageOnly = Assert.Throws<AggregateException>(() => Retry.Do(() => throw new InvalidOperationException(), 1, 1, false, "tried"));
            Assert.Empty(messageOnly.InnerExceptions);
        }

        [Fact]
        public void ToHtml_WritesHeaderEncodedCellsAndAlternatingColours()
        {
            var table = new DataTable();
            table.Columns.Add("Name");
            table.Rows.Add("<b>");
            table.Rows.Add("x");
            // By default a header row of column names comes first, written as ordinary cells, and
            // cell text is HTML-encoded.
            Assert.Equal("<table><tr><td>Name</td></tr><tr><td>&lt;b&gt;</td></tr><tr><td>x</td></tr></table>", table.ToHtml());

            // false drops the header row, and the title is written above the table at 20px bold.
            // The first row gets a White background and the second gets #ebf4fa with Black text.
            string styled = table.ToHtml(false, "Title", 20, true);
            Assert.StartsWith("<font style='font-size: 20px; font-weight: bold;'>Title</font><table><tr><td style='background-color:White;", styled);
            Assert.Contains("<td style='background-color:#ebf4fa; color:Black;'>x</td>", styled);
            Assert.DoesNotContain("Name", styled);
        }
    }
}
