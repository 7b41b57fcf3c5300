/*
 * Checks that DecryptText gives back what EncryptText encrypted only under the same password; with
 * another password it must return some other string, not throw.
 */
using Xunit;

namespace MetaCleanForExchange.Tests
{
    public class GeneralToolsTests
    {
        [Fact]
        public void DecryptGivesTheTextBackOnlyWithTheSamePassword()
        {
            GeneralTools tools = new GeneralTools();
            string encrypted = tools.EncryptText("plain text of the tests", "first password");

            Assert.Equal("plain text of the tests", tools.DecryptText(encrypted, "first password"));
            Assert.NotEqual("plain text of the tests", tools.DecryptText(encrypted, "second password"));
        }
    }
}
