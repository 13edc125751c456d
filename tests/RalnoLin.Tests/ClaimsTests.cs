/*
 * A ClaimStore refuses a claim that overlaps another and names the owner in the reason. Building
 * inside someone else's claim needs the bypass flag or trust. The store caps the claims per owner
 * and reloads them from its folder.
 */
using Xunit;

namespace RalnoLin.Tests
{
    public class ClaimsTests
    {
        [Fact]
        public void ClaimRefusesOverlapAndLimitAndLetsTrustedBuild()
        {
            string dir = TestEnv.NewDir();
            var store = new ClaimStore(dir);
            Claim c = store.Create("Alice", 0, 0, 5, 2, out string why);
            Assert.NotNull(c);
            Assert.Null(store.Create("Bob", 10, 0, 5, 2, out why));
            Assert.Contains("Alice", why);
            Assert.False(store.CanBuild("Bob", false, 3, 3));
            Assert.True(store.CanBuild("Bob", true, 3, 3));
            Assert.True(store.CanBuild("Bob", false, 6, 0));
            c.trusted.Add("Bob");
            Assert.True(store.CanBuild("Bob", false, 3, 3));
            Assert.NotNull(store.Create("Alice", 100, 100, 3, 2, out why));
            // A third claim by the same owner is refused, and only the two accepted claims are
            // reloaded.
            Assert.Null(store.Create("Alice", 200, 200, 3, 2, out why));
            // La sauvegarde garde les zones.
            Assert.Equal(2, new ClaimStore(dir).list.Count);
        }
    }
}
