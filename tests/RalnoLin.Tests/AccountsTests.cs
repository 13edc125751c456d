/*
 * Checks that Accounts refuses the password "court", refuses a second account whose name differs
 * only in case, and reloads from the file so that a new instance accepts the stored password under
 * any casing. It also checks that the plain password never appears in the file.
 */
using System.IO;
using Xunit;

namespace RalnoLin.Tests
{
    public class AccountsTests
    {
        [Fact]
        public void RegisterThenCheckPasswordAcrossReload()
        {
            string path = Path.Combine(TestEnv.NewDir(), "accounts.json");
            var acc = new Accounts(path);
            Assert.False(acc.Create("Bob", "court", out string why));
            Assert.True(acc.Create("Bob", "secret1", out why));
            Assert.False(acc.Create("bob", "secret2", out why));
            var again = new Accounts(path);
            Assert.True(again.Check("BOB", "secret1"));
            Assert.False(again.Check("Bob", "secret2"));
            Assert.DoesNotContain("secret1", File.ReadAllText(path));
        }
    }
}
