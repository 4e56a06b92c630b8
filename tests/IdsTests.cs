/*
 * Checks that Ids.GetType reads the character after the id prefix, either four characters or
 * "temp:", and maps it to a type number. The assembly attribute runs all tests one at a time, so
 * those sharing the Host singleton and proto file don't overlap.
 */
using System;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Desktop.Tests
{
    public class IdsTests
    {
        [Fact]
        public void GetTypeReadsTheTypeCharacterAfterThePrefix()
        {
            Assert.Equal(Ids.THREAD, Ids.GetType("abcdAxyz"));
            Assert.Equal(Ids.FOLDER, Ids.GetType("temp:Oxyz"));
            Assert.Equal(-1, Ids.GetType("abcd"));
        }

        [Fact]
        public void GetTypeMapsNavigationLowercaseAndDigitsAndRejectsOtherCharacters()
        {
            Assert.Equal(Ids.NAVIGATION_OBJECT, Ids.GetType("navigation:home"));
            // Lowercase maps 'a' to 26 through 'z' to 51 and digits '0' to 52 through '9' to 61;
            // '-' throws.
            Assert.Equal(26, Ids.GetType("abcdaxyz"));
            Assert.Equal(51, Ids.GetType("abcdzxyz"));
            Assert.Equal(52, Ids.GetType("abcd0xyz"));
            Assert.Equal(61, Ids.GetType("abcd9xyz"));
            Assert.Throws<Exception>(() => Ids.GetType("abcd-xyz"));
        }
    }
}
