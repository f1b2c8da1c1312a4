using System.IO;
using Microsoft.Win32;
using Product.Package;
using Xunit;

namespace InstallerCommon.Tests
{
    public class InstallTests
    {
        [Theory]
        [InlineData(0, "notInstalled")]
        [InlineData(120, "olderVersion")]
        [InlineData(100, "canUpgrade")]
        [InlineData(110, "requiresRepair")]
        public void InstallStatus_decides_from_the_installed_build(int installedBuild, string expected)
        {
            using (var t = new TestPackage())
            {
                if (installedBuild != 0)
                    Directory.CreateDirectory(Path.Combine(BuildConfig.programfiles_install_folder, installedBuild.ToString(), "GalmeTix"));
                InstallerConfig config = t.Config();
                ProductPackage package = t.Package(config, 110);

                package.InstallStatus(config);

                Assert.Equal(expected == "notInstalled", package.notInstalled);
                Assert.Equal(expected == "olderVersion", package.olderVersion);
                Assert.Equal(expected == "canUpgrade", package.canUpgrade);
                Assert.Equal(expected == "requiresRepair", package.requiresRepair);
            }
        }

        [Fact]
        public void LaunchStatus_asks_for_repair_when_the_marked_version_differs_from_disk()
        {
            using (var t = new TestPackage())
            {
                Directory.CreateDirectory(Path.Combine(BuildConfig.programfiles_install_folder, "110"));
                InstallerConfig config = t.Config();
                ProductPackage package = t.Package(config, 110);

                package.LaunchStatus(109);

                Assert.True(package.requiresRepair);
                Assert.False(package.validInstallationExists);
            }
        }

        [Fact]
        public void Fresh_install_copies_configures_registers_and_sets_the_version()
        {
            using (var t = new TestPackage())
            {
                // On Windows the framework check reads this value; Mono's registry starts empty.
                using (RegistryKey ndp = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"))
                    ndp.SetValue("Release", 528040);
                InstallerConfig config = t.Config();
                ProductPackage package = t.Package(config, 110);
                t.WriteDistribution(package);

                int result = InstallProduct.install_product_admin(package, config, new Logger(), false);

                Assert.Equal(1, result);
                string service = package.GetComponentFilePath("GalmeTix", config.galmeTixServceName);
                Assert.True(File.Exists(service));
                Assert.Contains("\"win.galmetix.service\"", File.ReadAllText(Path.Combine(Path.GetDirectoryName(service), "config.json")));
                Assert.Contains("PortKey = " + config.syncmfPortKey, File.ReadAllText(package.GetComponentFilePath("GalmeTix", config.syncmfInfFileName)));
                Assert.True(File.Exists(config.programInstallTokenPath));
                Assert.True(File.Exists(Path.Combine(t.root, "RegisterInfinity.exe.trace")));
                Assert.Equal(110, new InstallerConfig(BuildConfig.programfiles_install_folder).installVersion.get_version());
                Assert.NotNull(WindowsRegistry.update_registry.windows_registry_read(RegistryHive.CurrentUser,
                    @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + config.productName, "UninstallString"));
            }
        }

        [Fact]
        public void Install_stops_with_minus_2_when_a_distribution_file_is_missing()
        {
            using (var t = new TestPackage())
            {
                InstallerConfig config = t.Config();
                ProductPackage package = t.Package(config, 110);
                t.WriteDistribution(package);
                File.Delete(Path.Combine(t.dist, "launch.exe"));

                Assert.Equal(-2, InstallProduct.install_product_admin(package, config, new Logger(), false));
                Assert.Equal(0, config.installVersion.get_version());
            }
        }

        [Fact]
        public void Minor_upgrade_installs_into_the_auto_update_build_folder()
        {
            using (var t = new TestPackage())
            {
                InstallerConfig config = t.Config();
                ProductPackage package = t.Package(config, 110, 111);
                t.WriteDistribution(package);
                Directory.CreateDirectory(Path.GetDirectoryName(config.programInstallTokenPath));

                int result = UpgradeProduct.minor_upgrade_product(package, config, new RepairStatus(), new Logger());

                Assert.Equal(1, result);
                Assert.True(File.Exists(Path.Combine(t.root, "appdata", config.productId, "Build", "111", "Installer", "launch.exe")));
            }
        }

        [Fact]
        public void Repair_reinstalls_the_files_and_reregisters_the_helpers()
        {
            using (var t = new TestPackage())
            {
                InstallerConfig config = t.Config();
                ProductPackage package = t.Package(config, 110);
                t.WriteDistribution(package);
                Directory.CreateDirectory(Path.GetDirectoryName(config.programInstallTokenPath));

                int result = RepairProduct.repair_product(package, config, new RepairStatus(), new Logger(), false);

                Assert.Equal(1, result);
                Assert.True(File.Exists(package.GetComponentFilePath("Installer", "launch.exe")));
                Assert.True(File.Exists(Path.Combine(t.root, "syncshell_register.exe.trace")));
            }
        }
    }
}
