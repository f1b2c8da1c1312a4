using System.Collections.Generic;
using System.IO;
using Xunit;

namespace InstallerCommon.Tests
{
    public class DataFileTests
    {
        [Fact]
        public void Auto_update_data_and_install_version_survive_a_reload()
        {
            using (var t = new TestPackage())
            {
                string path = Path.Combine(t.root, "Launcher", "autoupdate.json");
                var data = new AutoUpdateData(path);
                data.set_build_nbr("112");
                data.set_pending_install_build_nbr("113");
                var reloaded = new AutoUpdateData(path);
                Assert.Equal(112, reloaded.get_build_nbr());
                Assert.Equal(113, reloaded.get_pending_install_build_nbr());

                // an empty file, then build numbers above 32767
                File.WriteAllText(path, "");
                data = new AutoUpdateData(path);
                data.set_build_nbr("40000");
                data.set_pending_install_build_nbr("40001");
                reloaded = new AutoUpdateData(path);
                Assert.Equal(40000, reloaded.get_build_nbr());
                Assert.Equal(40001, reloaded.get_pending_install_build_nbr());

                InstallerConfig config = t.Config();
                config.installVersion.set_version("57");
                Assert.Equal(57, config.installVersion.version);
                Assert.Equal(57, t.Config().installVersion.version);
            }
        }

        [Fact]
        public void Session_config_and_daemon_access_token()
        {
            using (var t = new TestPackage())
            {
                string session = Path.Combine(t.root, "user", "setting.json");
                Directory.CreateDirectory(Path.GetDirectoryName(session));
                Assert.Null(ApplicationConfig.getSyndDaemonUserSessionConfig(session));
                ApplicationConfig.createSyndDaemonUserSessionConfig(session, 41234, "data");
                Dictionary<string, object> read = ApplicationConfig.getSyndDaemonUserSessionConfig(session);
                Assert.Equal(41234, read["sync_dist.deploy.server.port"]);
                Assert.Equal("data", read["sync_dist.deploy.dir"]);

                string install = Path.Combine(t.root, "install.token");
                string access = Path.Combine(t.root, "user", "sync_daemon", "access.token");
                File.WriteAllText(install, "first");
                Assert.True(ApplicationConfig.createDaemonAccessToken(install, access, out bool restart));
                Assert.False(restart);
                Assert.False(ApplicationConfig.createDaemonAccessToken(install, access, out restart));
                File.WriteAllText(install, "second");
                Assert.True(ApplicationConfig.createDaemonAccessToken(install, access, out restart));
                Assert.True(restart);
                Assert.Equal("second", File.ReadAllText(access));
            }
        }
    }
}
