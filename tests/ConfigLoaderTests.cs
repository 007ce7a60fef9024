/*
 * Checks that ConfigLoader copies appSettings keys from a config file onto settings objects, and
 * that defaults stay when the file is absent. Each test writes or names a file in the fixture
 * folder. It then calls LoadMappedAppConfig with a settings object and a language, and reads back
 * the result flags and the settings properties.
 */
using System;
using System.IO;
using torneTec.Common.MessageHandler;
using torneTec.Common.MessageHandler.Storage;
using Xunit;

namespace torneTec.Common.MessageHandler.Tests
{
    public class ConfigLoaderTests : ServiceFixture
    {
        [Fact]
        public void AppSettingsSetConfigElements()
        {
            string file = Path.Combine(this.Folder, "app.config");
            File.WriteAllText(file, "<configuration><appSettings>"
                + "<add key=\"ServerQueryTimeout\" value=\"00:00:05\" /><add key=\"Debug\" value=\"true\" />"
                + "<add key=\"CompatibleLoggerVersion\" value=\"3.1.0.0\" /><add key=\"MaxLogFileSize\" value=\"100\" />"
                + "</appSettings></configuration>");
            var remote = new MessageServiceRemoteSettings();
            var settings = new MessageServiceSettings();

            // One file loads both settings objects. Loaded is expected true but AllSet false,
            // while KeepAliveTimeout, which the file lacks, keeps its 3-minute value.
            ConfigLoadingResult result = ConfigLoader.LoadMappedAppConfig(remote, file, English);
            ConfigLoader.LoadMappedAppConfig(settings, file, English);

            Assert.True(result.Loaded);
            Assert.False(result.AllSet);
            Assert.Equal(TimeSpan.FromSeconds(5), remote.ServerQueryTimeout);
            Assert.True(remote.Debug);
            Assert.Equal(new Version(3, 1, 0, 0), remote.CompatibleLoggerVersion);
            Assert.Equal(TimeSpan.FromMinutes(3), remote.KeepAliveTimeout);
            Assert.Equal(100, settings.MaxLogFileSize);
            Assert.True(settings.Debug);
        }

        [Fact]
        public void MissingFileKeepsDefaults()
        {
            var remote = new MessageServiceRemoteSettings();

            // With no file, Loaded is false and ServerQueryTimeout stays at 30 seconds, not the 5
            // seconds the other test reads.
            ConfigLoadingResult result = ConfigLoader.LoadMappedAppConfig(remote, Path.Combine(this.Folder, "none.config"), English);

            Assert.False(result.Loaded);
            Assert.Equal(TimeSpan.FromSeconds(30), remote.ServerQueryTimeout);
        }
    }
}
