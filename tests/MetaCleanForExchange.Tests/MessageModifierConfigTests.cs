/*
 * Tests MessageModifierConfig by writing chosen lines into the settings file next to the agent's
 * assembly, building a new config and checking what it exposes. SettingsFile keeps the shipped
 * text so each test's Dispose can write it back. The "settings file" collection, shared with
 * MessageModifierTests, keeps xUnit from running these tests in parallel with others that rewrite
 * the same file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using MetaClean.Messaging.Attachments;
using Xunit;

namespace MetaCleanForExchange.Tests
{
    /// <summary>
    /// The settings file in the agent's folder, which the tests of the "settings file" collection
    /// rewrite one at a time; Restore puts the shipped file back.
    /// </summary>
    internal static class SettingsFile
    {
        public static readonly string Folder = Path.GetDirectoryName(typeof(MessageModifierConfig).Assembly.Location);
        private static readonly string path = Path.Combine(Folder, "metaClean-config.conf");
        /// <summary>
        /// Static initializers run in order before the first write, so this holds the file as
        /// shipped.
        /// </summary>
        private static readonly string shipped = File.ReadAllText(path);

        public static void Write(params string[] lines)
        {
            File.WriteAllLines(path, lines);
        }

        public static MessageModifierConfig Load(params string[] lines)
        {
            Write(lines);
            // The file is written before the config is built, so the new config sees these lines.
            return new MessageModifierConfig();
        }

        public static void Restore()
        {
            File.WriteAllText(path, shipped);
        }
    }

    [Collection("settings file")]
    public class MessageModifierConfigTests : IDisposable
    {
        public void Dispose()
        {
            SettingsFile.Restore();
        }

        [Fact]
        public void FileTypesAndSignedPdfSetting()
        {
            // Expected: PDF, Microsoft and ZIP extensions in that order with OO left out, FileType
            // only "pdf,mo" though ZIP is on, and ProtectPDFSigned "false" for
            // ProcessPDFSigned=true.
            MessageModifierConfig config = SettingsFile.Load("fileType-PDF=true", "fileType-MO=true", "fileType-OO=false", "fileType-ZIP=true", "fileType-ProcessPDFSigned=true");

            Assert.Equal(MyGlobals.pdfExtension.Concat(MyGlobals.microsoftExtension).Concat(MyGlobals.zipExtension), config.ExtensionsArray);
            Assert.Equal("pdf,mo", config.FileType);
            Assert.Equal("false", config.ProtectPDFSigned);
        }

        [Fact]
        public void MetadataTemplateFallsBackToRemoveWhenItsFileIsMissing()
        {
            string template = Path.Combine(SettingsFile.Folder, "..", "template-2.properties");
            // With template-2.properties missing one folder up, the value falls back to "remove";
            // once an empty file exists, the name is kept.
            Assert.Equal("remove", SettingsFile.Load("removeAllMetadata=template-2").RemoveMetadata);

            File.WriteAllText(template, "");
            try
            {
                Assert.Equal("template-2", SettingsFile.Load("removeAllMetadata=template-2").RemoveMetadata);
            }
            finally
            {
                File.Delete(template);
            }
        }

        [Theory]
        [InlineData("a.example,b.example", "a.example,b.example")]
        [InlineData("a.example;b.example", "a.example,b.example")]
        [InlineData("a.example,,b.example", "a.example,b.example")]
        [InlineData("a.example,localhost,b.example", "a.example,b.example")]
        [InlineData("a.e", "")]
        public void ExcludedDomainsList(string value, string expected)
        {
            // Semicolons also separate, empty entries and "localhost" are dropped, and "a.e"
            // yields no domain at all.
            MessageModifierConfig config = SettingsFile.Load("excluded-domains-to=" + value);

            Assert.Equal(expected, string.Join(",", config.ExcludedDomainsTo.Values));
        }

        [Theory]
        [InlineData("trial")]
        [InlineData("VGhpcyBpcyBub3QgYW4gYWN0aXZhdGlvbiBrZXk=")]
        public void WithoutAValidActivationCodeThePowerStaysOff(string activationCode)
        {
            MessageModifierConfig config = SettingsFile.Load("metaCleanPowerOn=true", "activationCode=" + activationCode);

            Assert.Equal("false", config.MetaCleanPowerOn);
        }

        [Fact]
        public void RewrittenFileIsReloadedAndEmptiedFileIsNot()
        {
            MessageModifierConfig config = SettingsFile.Load("fileType-PDF=true");
            Thread.Sleep(2100);

            SettingsFile.Write("fileType-MO=true");
            // Polls every 100 ms for up to 10 s: the config is expected to reload the rewritten
            // file itself, without a new Load.
            Stopwatch waited = Stopwatch.StartNew();
            while (config.FileType != "mo" && waited.Elapsed < TimeSpan.FromSeconds(10)) Thread.Sleep(100);
            Assert.Equal("mo", config.FileType);
            Thread.Sleep(2100);

            // An empty file is expected to leave the loaded settings in place, so FileType stays
            // "mo".
            SettingsFile.Write();
            Thread.Sleep(3000);
            Assert.Equal("mo", config.FileType);
        }
    }
}
