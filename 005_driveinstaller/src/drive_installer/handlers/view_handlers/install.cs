/*
 * Runs the installer's decision screens. dispatch takes a view name and parameters. It either
 * starts the installation check, exits with a code for repair or upgrade, or runs the uninstaller
 * and closes the session window. check_product_installation compares the package build with the
 * installed product and shows one of four outcomes. The button options it builds name views that
 * come back through dispatch, so the dictionary keys written there must match the keys dispatch
 * reads. new_installation runs the admin install and turns its integer result into either a
 * success exit or an error dialog.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using InstallerCommon;
using SharpRaven.Data;

namespace drive_installer.handlers.view_handlers
{
    class install
    {
        /// <summary>
        /// These are the process exit codes seen by whatever launched the installer. Each one
        /// differs, so success, upgrade, repair and unexpected failure can be told apart.
        /// </summary>
        public static int SUCCESS_EXIT_CODE             = 99;
        public static int UPGRADE_EXIT_CODE             = 88;
        public static int REPAIR_EXIT_CODE              = 77;
        public static int UNEXPECTED_ERROR_EXIT_CODE    = 66;

        /// <summary>
        /// Set by the check_product_installation case before the check runs. The check reads it for
        /// both build numbers and copies it into the Update and Repair button parameters.
        /// </summary>
        public static string install_package_path;

        public static void dispatch(string view_name, Dictionary<string, object> parameters)
        {

            switch (view_name)
            {
                case "check_product_installation":

                    // Throws KeyNotFoundException if the key is missing and InvalidCastException
                    // if the value is not a string.
                    install_package_path = (string) parameters["installPackagePath"];
                    check_product_installation(install_package_path);

                    break;
                case "repair":
                    // Repair and upgrade end the process immediately with their own exit codes, so
                    // the break after each is never reached.
                    Environment.Exit(REPAIR_EXIT_CODE);

                    break;
                case "upgrade":
                    Environment.Exit(UPGRADE_EXIT_CODE);

                    break;
                case "uninstall":
                    // Reads the nested dictionary that check_product_installation stores under
                    // continueParameters. The uninstallPath key must be spelled the same in both
                    // places.
                    Dictionary<string, object> continueParameters = (Dictionary<string, object>) parameters["continueParameters"];
                    string uninstallPath = (string) continueParameters["uninstallPath"];
                    string processOutput;

                    Utils.start_process(uninstallPath,null,null,true,false,out processOutput);

                    // After the uninstaller is started, the session window is closed on its own UI
                    // thread.
                    drive_installer.controllers.lifecycle.Instance.request_exit();

                    break;
                default:
                    // An unknown view name only trips an assertion in debug builds. Release builds
                    // fall through and do nothing.
                    Debug.Assert(false);
                    break;
            }
        }

        private static void check_product_installation(string dist_package_path)
        {
            // The C# literal "\\\\" is two backslashes, so doubled separators collapse in one
            // pass. For example, C:\\pkg\\dist becomes C:\pkg\dist.
            dist_package_path = dist_package_path.Replace("\\\\", "\\");

            InstallerConfig installerConfig = new InstallerConfig(Product.Package.BuildConfig.programfiles_install_folder);

            string dialogTitle = string.Format("{0} Installer", installerConfig.productName);
            // Opens the preparing-to-install dialog. Its returned handle goes to the
            // unsupported-version and outdated dialogs and to new_installation.
            ui.loader.dialog_instance instance = ui.confirm_window.window.show_confirm_dialog_with_cancel(dialogTitle
                , "/RunBoldPreparing to install ..../RunNormal"
                , ""
                , true
                , null
                , true);

            // Only support installation on Windows 10 and above
            if (!drive_installer.services.windows_support.is_valid_windows_version()) {
                ui.confirm_window.window.show_confirm_dialog_with_cancel(
                     dialogTitle
                    ,"/RunBoldUnsupported Windows Version/RunNormal"
                    ,"Sorry, cannot install welderix.\r\nWindows version 10 or higher is required for installation."
                    , false, instance, true);
                // Returning here stops before any build number is read or any package is
                // inspected.
                return;
            }

            int installBuildVersion;
            // Reads two build numbers: one from the package folder stored by dispatch and one from
            // its infinity subfolder. Both are passed into the ProductPackage below.
            Utils.get_distribution_buildnum(install_package_path,(Logger) App.runtime.services["logger"], out installBuildVersion);

            int currentBuildVersion;
            Utils.get_distribution_buildnum(Path.Combine(install_package_path,"infinity"), (Logger)App.runtime.services["logger"], out currentBuildVersion);
            
            Product.Package.ProductPackage productPackage = new Product.Package.ProductPackage(
                installerConfig.productId,
                installerConfig.installFolderNameGalmeTix,
                installBuildVersion,
                0,
                currentBuildVersion,
                dist_package_path,
                installerConfig.systemPathProgram,
                installerConfig.systemPathUserLocalAppdata,
                false);

            productPackage.SetDistFileNames(installerConfig.syncApplicationName,
                installerConfig.galmeTixServceName,
                installerConfig.syncDaemonName,
                installerConfig.syncShellName,
                installerConfig.gatewayShellName,
                installerConfig.shellExtName,
                installerConfig.syncmfInfFileName,
                installerConfig.syncmfCatFileName,
                installerConfig.syncmfSysFileName,
                installerConfig.autoUpgraderName,
                installerConfig.supportDiagnosticName);

            // InstallStatus sets the four flags tested next. They are checked in the order
            // notInstalled, olderVersion, canUpgrade, requiresRepair, so the first true flag
            // decides the dialog. If none is true, no further dialog is shown.
            productPackage.InstallStatus(installerConfig);   

			if (productPackage.notInstalled)
            {
                // The package is configured before new_installation runs the actual install.
                productPackage.ConfigurePackage();

                new_installation(productPackage, installerConfig, instance);
            }
            else if (productPackage.olderVersion){
                ui.confirm_window.window.show_confirm_dialog_with_cancel(
                    dialogTitle
                    ,"/RunBoldOutdated Installer/RunNormal"
                    ,"You have a newer version installed already."
                    , false, instance, true);
            }
            else if (productPackage.canUpgrade)
            {
                // An installed build at or below upgradeLimit cannot be updated in place. For
                // example, with a limit of 150, build 120 gets only Uninstall or Cancel, while
                // build 200 is also offered Update.
                if (productPackage.installedPackageBuild <= installerConfig.upgradeLimit){

                    // uninstall.exe and install_coordinator.exe are expected in the same folder as
                    // the running executable.
                    string rootPath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
                    Dictionary<string, object> continueOptions = new Dictionary<string, object>();
                    Dictionary<string, object> continueParameters = new Dictionary<string, object>();

                    // The uninstall view in dispatch reads this key from continueParameters.
                    continueParameters.Add("uninstallPath", Path.Combine(rootPath, "uninstall.exe"));

                    continueOptions.Add("continueWindow", "install_window");
                    continueOptions.Add("continueView", "uninstall");
                    continueOptions.Add("continueParameters", continueParameters);

                    Dictionary<string, object> cancelOptions = new Dictionary<string, object>();
                    Dictionary<string, object> cancelParameters = new Dictionary<string, object>();
                    // Cancel names the exit window with an empty view and no parameters.
                    cancelOptions.Add("cancelWindow", "exit");
                    cancelOptions.Add("cancelView", "");
                    cancelOptions.Add("cancelParameters", cancelParameters);

                    // Passing null for the last two arguments shows only the Uninstall and Cancel
                    // buttons, with no third action.
                    ui.confirm_window.window.show_confirm_dialog(
                        dialogTitle
                        ,"/RunBoldCannot Update/RunNormal"
                        ,string.Format("The installed version ({0}) is too old to update to the new version ({1}). You can /RunItalicUninstall/RunNormal or /RunItalicCancel/RunNormal. Uninstall will completely remove {2}. After uninstalling, please try running this installer again.",productPackage.installedPackageBuild.ToString(),installBuildVersion, installerConfig.productName)
                        , "Uninstall", "Cancel"
                        , true
                        , false
                        , continueOptions
                        , cancelOptions
                        , null
                        , false
                        , null
                        , null);
                }
                else
                {
                    string rootPath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
                    Dictionary<string, object> continueOptions = new Dictionary<string, object>();
                    Dictionary<string, object> continueParameters = new Dictionary<string, object>();

                    continueParameters.Add("uninstallPath", Path.Combine(rootPath, "uninstall.exe"));

                    continueOptions.Add("continueWindow", "install_window");
                    continueOptions.Add("continueView", "uninstall");
                    continueOptions.Add("continueParameters", continueParameters);

                    Dictionary<string, object> thirdActionOptions = new Dictionary<string, object>();
                    Dictionary<string, object> thirdActionParameters = new Dictionary<string, object>();
                    // These parameters travel with the Update button to the upgrade view. That
                    // view exits with UPGRADE_EXIT_CODE.
                    thirdActionParameters.Add("upgradePath", Path.Combine(rootPath, "install_coordinator.exe"));
                    thirdActionParameters.Add("installPackagePath", install_package_path);

                    thirdActionOptions.Add("thirdActionWindow", "install_window");
                    thirdActionOptions.Add("thirdActionView", "upgrade");
                    thirdActionOptions.Add("thirdActionParameters", thirdActionParameters);

                    Dictionary<string, object> cancelOptions = new Dictionary<string, object>();
                    Dictionary<string, object> cancelParameters = new Dictionary<string, object>();
                    cancelOptions.Add("cancelWindow", "exit");
                    cancelOptions.Add("cancelView", "");
                    cancelOptions.Add("cancelParameters", cancelParameters);

                    // Same choices as the too-old case, plus a third Update button that routes to
                    // the upgrade view.
                    ui.confirm_window.window.show_confirm_dialog(
                        dialogTitle
                        ,"/RunBoldProduct Installed/RunNormal"
                        ,string.Format("An existing install has been detected. You can /RunItalicUpdate/RunNormal to the newer version, /RunItalicUninstall/RunNormal or /RunItalicCancel/RunNormal. Uninstall will remove {0}.",installerConfig.productName)
                        , "Uninstall", "Cancel"
                        , true
                        , false
                        , continueOptions
                        , cancelOptions
                        , null
                        , false
                        ,"Update"
                        ,thirdActionOptions);
                }
            }
            else if (productPackage.requiresRepair)
            {
                // This builds the same Uninstall and Cancel options as the upgrade branch, plus a
                // Repair action.
                string rootPath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
                Dictionary<string, object> continueOptions = new Dictionary<string, object>();
                Dictionary<string, object> continueParameters = new Dictionary<string, object>();

                continueParameters.Add("uninstallPath", Path.Combine(rootPath, "uninstall.exe"));

                continueOptions.Add("continueWindow", "install_window");
                continueOptions.Add("continueView", "uninstall");
                continueOptions.Add("continueParameters", continueParameters);

                Dictionary<string, object> thirdActionOptions = new Dictionary<string, object>();
                Dictionary<string, object> thirdActionParameters = new Dictionary<string, object>();
                // The Repair button's view exits with REPAIR_EXIT_CODE.
                thirdActionParameters.Add("repairPath", Path.Combine(rootPath, "install_coordinator.exe"));
                thirdActionParameters.Add("installPackagePath", install_package_path);

                thirdActionOptions.Add("thirdActionWindow", "install_window");
                thirdActionOptions.Add("thirdActionView", "repair");
                thirdActionOptions.Add("thirdActionParameters", thirdActionParameters);

                Dictionary<string, object> cancelOptions = new Dictionary<string, object>();
                Dictionary<string, object> cancelParameters = new Dictionary<string, object>();
                cancelOptions.Add("cancelWindow", "exit");
                cancelOptions.Add("cancelView", "");
                cancelOptions.Add("cancelParameters", cancelParameters);

                ui.confirm_window.window.show_confirm_dialog(
                    dialogTitle
                    ,"/RunBoldProduct Installed/RunNormal"
                    ,string.Format("This version is installed already. You can /RunItalicRepair/RunNormal, /RunItalicUninstall/RunNormal or /RunItalicCancel/RunNormal. Selecting Repair will repair any issues found with the previous install. Uninstall will remove {0}.",installerConfig.productName)
                    , "Uninstall", "Cancel"
                    , true
                    , false
                    , continueOptions
                    , cancelOptions
                    , null
                    , false
                    ,"Repair"
                    ,thirdActionOptions);
            }
        }

        /// <summary>
        /// Changes the existing dialog to show progress and calls install_product_admin. A thrown
        /// exception is reported and logged, and the process exits with UNEXPECTED_ERROR_EXIT_CODE.
        /// A result of 1 updates the application config and exits with SUCCESS_EXIT_CODE. Any other
        /// result becomes an error dialog in the same dialog instance.
        /// </summary>
        private static void new_installation(Product.Package.ProductPackage productPackage, InstallerConfig installerConfig, ui.loader.dialog_instance instance)
        {
            string dialogTitle = string.Format("{0} Installer", installerConfig.productName);
            ui.confirm_window.window.show_confirm_dialog_with_cancel(dialogTitle
                , "/RunBoldInstalling ..../RunNormal"
                , ""
                , true
                , instance
                , true);

            // Starts at 0, which neither branch below treats as success. If an exception is
            // thrown, the catch exits the process first.
            int installResult = 0;

            try
            {
                installResult = InstallProduct.install_product_admin(productPackage, installerConfig, (Logger)App.runtime.services["logger"], false);
            }
            catch (Exception ex)
            {
                // The error is sent as a fatal event, the message and stack trace are logged, and
                // the process exits, so the result checks below never run after an exception.
                string eventId = welderix.Util.Sentry.SendErrorToSentry(ex,"Unexpected Exception install_product_admin",ErrorLevel.Fatal);
                ((Logger)App.runtime.services["logger"]).log("Unexpected Exception install_product_admin : " + ex.Message);
                ((Logger)App.runtime.services["logger"]).log("Stack Trace : " + ex.StackTrace);
                
                System.Environment.Exit(UNEXPECTED_ERROR_EXIT_CODE);
            }

            // 1 is the only success value. Before exiting, the gateway URL from the build config
            // is written into the sync application's .config file.
            if (installResult == 1)
            {
                ApplicationConfig.AppConfigValues appConfigValues;
                appConfigValues = new ApplicationConfig.AppConfigValues();
                appConfigValues.appConfigValues = new Dictionary<string, string>();
                // The config path is resolved from the package, using the sync application name
                // plus ".config".
                appConfigValues.appConfigPath = productPackage.GetComponentFilePath(installerConfig.productId, installerConfig.syncApplicationName + ".config");
                appConfigValues.appConfigValues.Add("canopyGatewayHttpUrl", Product.Package.BuildConfig.canopy_gateway_http_url);
                ApplicationConfig.updateAppConfig(appConfigValues);
            }

            if (installResult != 1)
            {
                string dialogContent = string.Format("/RunBoldInstall Error/RunNormal");
                string dialogMessage = "";
                // Each negative code maps to a fixed sentence followed by the code in brackets.
                // For example, -7 gives "An error occurred during installation. Unable to
                // configure the sync daemon." and then "[-7]" on the next line.
                switch (installResult)
                {
                    case -1: // download package not found / has bad build number
                    {
                        dialogMessage = string.Format("{0} The download package cannot be found.\r\n[{1}]", "An error occurred during installation.", installResult.ToString());
                        break;
                    }
                    case -2: // invalid product installation
                    {
                        dialogMessage = string.Format("{0} A file required for the installation is missing.\r\n[{1}]", "An error occurred during installation.", installResult.ToString());
                        break;
                    }
                    case -3:
                    {
                        dialogMessage = string.Format("{0} The Uninstaller cannot be registered.\r\n[{1}]", "An error occurred during installation.", installResult.ToString());
                        break;
                    }
                    case -4:
                    {
                        dialogMessage = string.Format("{0} Unable to update the passthrough.json file.\r\n[{1}]", "An error occurred during installation.", installResult.ToString());
                        break;
                    }
                    case -5:
                    {
                        dialogMessage = string.Format("{0} Unable to configure the ValmeLor.\r\n[{1}]", "An error occurred during installation.", installResult.ToString());
                        break;
                    }
                    case -6:
                    {
                        dialogMessage = string.Format("{0} Unable to configure the GalmeTix Filter Driver.\r\n[{1}]", "An error occurred during installation.", installResult.ToString());
                        break;
                    }
                    case -7:
                    {
                        dialogMessage = string.Format("{0} Unable to configure the sync daemon.\r\n[{1}]", "An error occurred during installation.", installResult.ToString());
                        break;
                    }
                    case -8:
                    {
                        dialogMessage = string.Format("{0} Unable to configure the applications.\r\n[{1}]", "An error occurred during installation.", installResult.ToString());
                        break;
                    }
                    case -9:
                    {
                        dialogMessage = string.Format("{0} Unable to install the badging extension for Explorer.\r\n[{1}]", "An error occurred during installation.", installResult.ToString());
                        break;
                    }
                    // -10 and -11 show the same text, as do -12 and -13; only the bracketed code
                    // tells them apart.
                    case -10:
                    {
                        dialogMessage = string.Format("{0} Unable to install the GalmeTix Filter Driver.\r\n[{1}]", "An error occurred during installation.", installResult.ToString());
                        break;
                    }
                    case -11:
                    {
                        dialogMessage = string.Format("{0} Unable to install the GalmeTix Filter Driver.\r\n[{1}]", "An error occurred during installation.", installResult.ToString());
                        break;
                    }
                    case -12:
                    {
                        dialogMessage = string.Format("{0} Unable to install the ValmeLor.\r\n[{1}]", "An error occurred during installation.", installResult.ToString());
                        break;
                    }
                    case -13:
                    {
                        dialogMessage = string.Format("{0} Unable to install the ValmeLor.\r\n[{1}]", "An error occurred during installation.", installResult.ToString());
                        break;
                    }
                    case -14: // dependency 4.6.2 is missing
                    {
                        dialogMessage = string.Format("{0} The required .Net 4.6.2 is not installed.\r\n[{1}]", "An error occurred during installation.", installResult.ToString());
                        break;
                    }
                    case -15: // install token
                    {
                        dialogMessage = string.Format("{0} The install token could not be created.\r\n[{1}]", "An error occurred during installation.", installResult.ToString());
                        break;
                    }
                    case -16: // sync app token
                    {
                        dialogMessage = string.Format("{0} The sync application token could not be created.\r\n[{1}]", "An error occurred during installation.", installResult.ToString());
                        break;
                    }
                    case -17: // timeout starting service
                    {
                        dialogMessage = string.Format("{0} Unable to install the ValmeLor.\r\nThe service could not be started.\r\n[{1}]", "An error occurred during installation.", installResult.ToString());
                        break;
                    }
                    // Unlike the other cases, this message names the service through its display
                    // name from the installer config.
                    case -18: // timeout connecting to service
                    {
                        dialogMessage = string.Format("{0}\r\nThe {2} is not responding.\r\nYou may not have permission to install a service.\r\nPlease contact your IT administrator.\r\n[{1}]", "An error occurred during installation.", installResult.ToString(), installerConfig.galmeTixServceDisplayName);
                        break;
                    }
                    case -19: // installService and executable not found
                    {
                        dialogMessage = string.Format("{0} Unable to install the ValmeLor.\r\nThe program could not be found.\r\n[{1}]", "An error occurred during installation.", installResult.ToString());
                        break;
                    }
                    // Also covers 0 and any code not listed above.
                    default:
                        dialogMessage = string.Format("{0} Unexpected exception occured.\r\n[{1}]", "An error occurred during installation.", installResult.ToString());
                        break;
                }

                ui.confirm_window.window.show_confirm_dialog_with_cancel(
                    dialogTitle
                    , dialogContent
                    , dialogMessage
                    , false
                    , instance
                    , true);
            }
            else
            {
                // Reached only when the result is 1, after the config update above.
                Environment.Exit(SUCCESS_EXIT_CODE); // success
            }
        }
    }
}
