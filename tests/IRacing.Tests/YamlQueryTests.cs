using Xunit;

namespace IRacing.Tests
{
    public class YamlQueryTests
    {
        [Fact]
        public void ThrowsYamlQueryExceptionOnEveryError()
        {
            var query = new YamlQuery("DriverInfo:\n Drivers:\n - CarIdx: 0\n   UserName: Pace Car\n");

            // A missing key, no matching item, no item for a null value and a node that is no scalar.
            Assert.Throws<YamlQuery.YamlQueryException>(() => query["WeekendInfo"]);
            Assert.Throws<YamlQuery.YamlQueryException>(() => query["DriverInfo"]["Drivers"]["CarIdx", 1]);
            Assert.Throws<YamlQuery.YamlQueryException>(() => query["DriverInfo"]["Drivers"]["CarIdx", (int?)null]);
            Assert.Throws<YamlQuery.YamlQueryException>(() => query["DriverInfo"].Value);

            // Text that is not YAML.
            Assert.Throws<YamlQuery.YamlQueryException>(() => new YamlQuery("DriverInfo: {")["DriverInfo"]);
        }
    }
}
