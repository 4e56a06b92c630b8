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
    }
}
