/*
 * Checks CommandLine.Parse with - and -- names, whose dashes are trimmed, and shows that a name
 * followed by another name, or by nothing, gets no pair.
 */
using Xunit;

namespace SinaWeiboWrapper.Tests
{
    public class CommandLineTests
    {
        [Fact]
        public void NamesTakeTheArgumentAfterThemAsTheirValue()
        {
            CommandArgs parsedArgs = CommandLine.Parse(new[] { "--type", "upload_image", "-job", "7" });

            Assert.Equal("upload_image", parsedArgs.ArgPairs["type"]);
            Assert.Equal("7", parsedArgs.ArgPairs["job"]);
        }

        [Fact]
        public void NameWithNoValueHasNoPair()
        {
            CommandArgs parsedArgs = CommandLine.Parse(new[] { "--type", "--job", "7", "--last" });

            Assert.False(parsedArgs.ArgPairs.ContainsKey("type"));
            Assert.Equal("7", parsedArgs.ArgPairs["job"]);
            Assert.False(parsedArgs.ArgPairs.ContainsKey("last"));
        }
    }
}
