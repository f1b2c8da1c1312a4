/*
 * Models one product build and where its files come from and go to. The constructor fixes the
 * Program Files target path and, optionally, the auto-update target path; SetDistFileNames and
 * then ConfigurePackage fill the components from DistComponents and resolve each file's paths. The
 * status methods use GetInstalledBuild to find the highest numbered build folder under the product
 * folder. They compare it with packageBuild to set the install, upgrade, repair and older-version
 * flags. Lookup methods then map a component and file name to resolved or installed paths.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Collections.Generic;
using InstallerCommon;


namespace Product.Package
{
    public class ProductPackage
    {
        public string packageId;
        public int packageBuild;
        public int packageAutoUpdateBuild;
        public int packageGalmeTixBuild;

        public int installedPackageBuild;
        public int installedGalmeTixBuild;

        public string distributionPath;
        public string programFilesX86BasePath;
        public string programAutoUpdateBasePath;

        public string programPackagePath;
        public string programInstallPath;
        public string programAutoUpdateInstallPath;

        public bool validInstallationExists;
        public bool configurForAutoUpdate;
        public bool notInstalled;
        public bool canUpgrade;
        public bool requiresRepair;
        public bool olderVersion;

        public string galmeTixFolderName;
        public string programFilesInstallFolderName;

        public string syncApplicationName;
        public string galmeTixServceName;
        public string syncDaemonName;
        public string syncShellName;
        public string gatewayShellName;
        public string shellExtName;
        public string syncmfInfFileName;
        public string syncmfCatFileName;
        public string syncmfSysFileName;
        public string autoUpgraderName;
        public string diagnosticName;

        public List<PackageComponent> components;


        /// <summary>
        /// majorBuild names the numbered build folder, and minorBuild is used only for the
        /// auto-update path. Example: programFilesPath C:\Program Files (x86) with majorBuild 12
        /// gives C:\Program Files (x86)\&lt;programfiles_install_folder&gt;\12.
        /// </summary>
        public ProductPackage(string productId, string galmeTixFolder, int majorBuild, int minorBuild, int infinityBuild, string distPath, string programFilesPath, string programAutoUpdatePath, bool configureAutoUpdate )
        {
            this.packageId = productId;
            this.galmeTixFolderName = galmeTixFolder;
            this.packageBuild = majorBuild;
            this.packageAutoUpdateBuild = minorBuild;
            this.packageGalmeTixBuild = infinityBuild;
            this.distributionPath = distPath;
            this.programFilesX86BasePath = programFilesPath;
            this.programAutoUpdateBasePath = programAutoUpdatePath;
            this.configurForAutoUpdate = configureAutoUpdate;

            this.validInstallationExists = false;
            this.notInstalled = false;
            this.canUpgrade = false;
            this.requiresRepair = false;
            this.olderVersion = false;

            this.components = new List<PackageComponent>();

            this.programFilesInstallFolderName = BuildConfig.programfiles_install_folder;

            this.programPackagePath = Path.Combine(this.programFilesX86BasePath, this.programFilesInstallFolderName);
            this.programInstallPath = Path.Combine(this.programPackagePath, this.packageBuild.ToString());

            if ( this.configurForAutoUpdate )
            {
                // Debug.Assert is compiled out of release builds, so there a zero minorBuild still
                // yields a path ending in Build\0.
                Debug.Assert( this.packageAutoUpdateBuild != 0 );
                // Example: base P, product id X and minorBuild 5 give P\X\Build\5; when
                // auto-update is off, this field stays null.
                this.programAutoUpdateInstallPath = Path.Combine(this.programAutoUpdateBasePath, this.packageId, @"Build", this.packageAutoUpdateBuild.ToString());
            }
        }

        public void SetDistFileNames(string syncApplication, string galmeTixServce, string syncDaemon, string syncShell, string gatewayShell, string shellExt, string syncmfInfFile, string syncmfCatFile, string syncmfSysFile, string autoUpgrader, string diagnostic)
        {
            this.syncApplicationName = syncApplication;
            this.galmeTixServceName = galmeTixServce;
            this.syncDaemonName = syncDaemon;
            this.syncShellName = syncShell;
            this.gatewayShellName = gatewayShell;
            this.shellExtName = shellExt;
            this.syncmfInfFileName = syncmfInfFile;
            this.syncmfCatFileName = syncmfCatFile;
            this.syncmfSysFileName = syncmfSysFile;
            this.autoUpgraderName = autoUpgrader;
            this.diagnosticName = diagnostic;
        }

        /// <summary>
        /// Each call appends the components again, so this should run once, after SetDistFileNames.
        /// A file's source is distributionPath joined with its distribution location. Its target is
        /// the component folder under programInstallPath, or under programAutoUpdateInstallPath
        /// when auto-update is set. That folder is then joined with installedName, or with the
        /// distribution file name when installedName is null.
        /// </summary>
        public void ConfigurePackage()
        {
            DistComponents.SetProductPackage(this);

            foreach (PackageComponent component in this.components)
            {
                string componentInstallPath = Path.Combine(this.programInstallPath, component.componentName);
                foreach (PackageFile file in component.files)
                {
                    file.resolvedDistPath = Path.Combine(this.distributionPath, file.distributionLocation);
                    if (file.installedName == null)
                    {
                        if(this.configurForAutoUpdate)
                            file.resolvedInstallPath = Path.Combine(this.programAutoUpdateInstallPath, component.componentName, Path.GetFileName(file.resolvedDistPath));
                        else
                            file.resolvedInstallPath = Path.Combine(componentInstallPath, Path.GetFileName(file.resolvedDistPath));
                    }
                    else
                    {
                        if (this.configurForAutoUpdate)
                            file.resolvedInstallPath = Path.Combine(this.programAutoUpdateInstallPath, component.componentName, file.installedName);
                        else
                            file.resolvedInstallPath = Path.Combine(componentInstallPath, file.installedName);
                    }
                }
            }
        }


        /// <summary>
        /// Prefers build folders found on disk. If there are none, it falls back to the build and
        /// path recorded in the installer config, accepted only when that path starts with
        /// systemPathProgram. Example: installed 11 against package 12 sets canUpgrade, 13 sets
        /// olderVersion and 12 sets requiresRepair. These flags are only ever set to true here, so
        /// results from an earlier status call carry over.
        /// </summary>
        public void InstallStatus( InstallerCommon.InstallerConfig installerConfig )
        {
            GetInstalledBuild();
            // check for valid installation

            if (Directory.Exists(programPackagePath) && installedPackageBuild > 0)
            {
                validInstallationExists = true;
                notInstalled = false;
            }
            else
            {
                if(installerConfig.productIdInstalledMajorBuildPath != null && installerConfig.productIdInstalledMajorBuildPath.StartsWith(installerConfig.systemPathProgram))
                {
                    // The recorded build replaces the 0 left by GetInstalledBuild, so the
                    // comparison below uses it.
                    installedPackageBuild = installerConfig.productIdInstalledMajorBuild;
                    validInstallationExists = true;
                    notInstalled = false;
                }
                else
                {
                    validInstallationExists = false;
                    notInstalled = true;
                }
            }

            if (validInstallationExists)
            {
                if (installedPackageBuild < packageBuild)
                    canUpgrade = true;
                else if (installedPackageBuild > packageBuild)
                    olderVersion = true;
                else
                    requiresRepair = true;
            }
        }


        /// <summary>
        /// Checks the build found on disk against markedInstalledVersion. A mismatch sets
        /// requiresRepair and leaves validInstallationExists false, so no upgrade or older-version
        /// check follows. Unlike InstallStatus, equal builds set no repair flag here, and there is
        /// no fallback to the installer config.
        /// </summary>
        public void LaunchStatus( int markedInstalledVersion )
        {
            GetInstalledBuild();
            // check for valid installation
            if (Directory.Exists(programPackagePath) && installedPackageBuild > 0)
            {
                if ( markedInstalledVersion != installedPackageBuild )
                {
                    requiresRepair = true;
                    validInstallationExists = false;
                    notInstalled = false;
                }
                else
                {
                    validInstallationExists = true;
                    notInstalled = false;
                }
            }
            else
            {
                validInstallationExists = false;
                notInstalled = true;
            }

            if (validInstallationExists)
            {
                if (installedPackageBuild < packageBuild)
                    canUpgrade = true;
                else if (installedPackageBuild > packageBuild)
                    olderVersion = true;
            }
        }


        /// <summary>
        /// Points programInstallPath at the installed build instead of packageBuild, so paths
        /// resolved from it afterwards target what is on disk; with nothing found, it ends in \0.
        /// </summary>
        public void UninstallStatus()
        {
            GetInstalledBuild();
            programInstallPath = Path.Combine(programPackagePath, installedPackageBuild.ToString());

            // check for valid installation
            if (Directory.Exists(programPackagePath) && installedPackageBuild > 0)
            {
                validInstallationExists = true;
                notInstalled = false;
            }
            else
            {
                validInstallationExists = false;
                notInstalled = true;
            }
        }


        /// <summary>
        /// Resets both builds to 0, scans the whole tree under programPackagePath, and takes the
        /// highest top-level folder name that parses as a 16-bit integer. A name like "12" counts,
        /// while "old" or "40000" throws in Convert.ToInt16 and is skipped. The GalmeTix build is
        /// then read from buildnum.txt in that build's galmeTixFolderName folder, and it stays 0 if
        /// the file is absent.
        /// </summary>
        public void GetInstalledBuild()
        {
            this.installedPackageBuild = 0;
            this.installedGalmeTixBuild = 0;

            Dictionary<string, List<FolderProcessing.ChildFile>> install_files = new Dictionary<string, List<FolderProcessing.ChildFile>>();

            FolderProcessing top_folder = new FolderProcessing(programPackagePath);
            top_folder.get_children( true, install_files );

            foreach( FolderProcessing folder in top_folder.children_folders )
            {
                try
                {
                    int build_num = Convert.ToInt16( folder.folder_name );
                    if( build_num > this.installedPackageBuild )
                        this.installedPackageBuild = build_num;
                }
                catch( Exception ) {}
            }

            if( this.installedPackageBuild > 0 )
            {
                string build_path = Path.Combine( this.programPackagePath, this.installedPackageBuild.ToString(), this.galmeTixFolderName );

                GetBuildnum( build_path, out this.installedGalmeTixBuild );
            }
        }

        /// <summary>
        /// Reads the whole file and parses it with Convert.ToInt16, which accepts surrounding
        /// whitespace such as a trailing newline. Only a missing file or folder returns false with
        /// 0. Other failures, such as non-numeric text or a value above 32767, propagate to the
        /// caller as exceptions.
        /// </summary>
        public static bool GetBuildnum( string installPackagePath, out int updateBuildNum )
        {
            updateBuildNum = 0;
            string build_num_path = Path.Combine( installPackagePath, @"buildnum.txt" );

            try
            {
                string buildNumFromServer = "";
                using (FileStream fs = new FileStream(build_num_path, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (StreamReader sr = new StreamReader(fs))
                {
                    buildNumFromServer = sr.ReadToEnd();
                }

                updateBuildNum = Convert.ToInt16(buildNumFromServer);
                return true;
            }
            catch (FileNotFoundException ) { }
            catch (DirectoryNotFoundException ) { }

            return false;
        }


        /// <summary>
        /// Valid only after ConfigurePackage. Matches the installed file name, not the distribution
        /// name, so a renamed file must be looked up by its new name; returns the first match in
        /// component order, or null.
        /// </summary>
        public string GetComponentFilePath(string componentName, string fileName)
        {
            foreach (PackageComponent component in this.components)
            {
                if (component.componentName == componentName)
                {
                    foreach (PackageFile file in component.files)
                    {
                        if (Path.GetFileName(file.resolvedInstallPath) == fileName)
                        {
                            return file.resolvedInstallPath;
                        }
                    }
                }
            }
            return null;
        }


        /// <summary>
        /// The same lookup as GetComponentFilePath, also keyed by installed name, but it returns
        /// the source path under distributionPath.
        /// </summary>
        public string GetComponentDistributionPath(string componentName, string fileName)
        {
            foreach( PackageComponent component in this.components )
            {
                if( component.componentName == componentName )
                {
                    foreach( PackageFile file in component.files )
                    {
                        if( Path.GetFileName( file.resolvedInstallPath ) == fileName )
                        {
                            return file.resolvedDistPath;
                        }
                    }
                }
            }
            return null;
        }


        /// <summary>
        /// Builds the path from the installedPackageBuild set by a status call, without checking
        /// that it exists; before any status call that build is 0.
        /// </summary>
        public string GetInstalledComponentFilePath( string componentName, string fileName )
        {
            return Path.Combine(programPackagePath, installedPackageBuild.ToString(), componentName, fileName);
        }
    }


    public class PackageComponent
    {
        public PackageComponent(string name)
        {
            componentName = name;
            files = new List<PackageFile>();
        }

        public string componentName;
        public List<PackageFile> files;
    }


    public class PackageFile
    {
        /// <summary>
        /// A null installedName means the file keeps the name part of distLocation when
        /// ConfigurePackage resolves its target.
        /// </summary>
        public PackageFile(string distLocation, string installedName = null)
        {
            distributionLocation = distLocation;
            if (installedName != null)
                this.installedName = installedName;
        }

        public string distributionLocation;
        public string installedName;
        /// <summary>
        /// Both resolved paths stay null until ConfigurePackage fills them.
        /// </summary>
        public string resolvedDistPath;
        public string resolvedInstallPath;
    }
}
