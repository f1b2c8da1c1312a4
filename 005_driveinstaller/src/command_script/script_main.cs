using System;
using System.Text;
using System.IO;
using System.Collections.Generic;
using command_script.services;
using command_script.handlers;
using System.Web.Script.Serialization;
using System.Diagnostics;
using System.Security.Cryptography;
using SharpRaven;
using System.Reflection;

namespace command_script
{
    internal class script_main
    {
        public static string ddk = "YOUR_DIST_DAT_KEY";
        static void Main(string[] args)
        {
            configure();

            logger.log("startup : 'default_command'");
            execute("default_command");
        }

        /*
         *  Any application configuration should be held in the config.json and loaded by this 
         *  function before command execution.
         */
        public static void configure()
        {
            string base_path = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);

            string config_path = Path.Combine(base_path, "config.json");


            Dictionary<string, object> overwrite_plan = null;
            bool dist_dat_opened = decrypt_dist_dat("win.drive.install.script", ddk, base_path, "dist.dat", "dist.dat.json", out overwrite_plan);
            Debug.Assert(dist_dat_opened, "cannot open dist.dat");
            var config_results = new Dictionary<string, object>();
            load_config("win.drive.install.script", config_path, out config_results);

            if (config_results != null)
            {
                foreach (var key in config_results.Keys)
                {
                    object tmp_out = null;
                    if (overwrite_plan.TryGetValue(key, out tmp_out))
                    {
                        overwrite_plan[key] = config_results[key];
                    }
                    else
                    {
                        overwrite_plan.Add(key, config_results[key]);
                    }
                }
            }

#if DEBUG
            if (overwrite_plan["log.path"].ToString().StartsWith(".\\"))
                overwrite_plan["log.path"] = overwrite_plan["log.path"].ToString().Replace(".\\", base_path + "\\");            
#endif

            sentry.default_config(overwrite_plan);
            logger.default_config(overwrite_plan);
            command_args.default_config(overwrite_plan);

            var args = Environment.GetCommandLineArgs();

        }

        /*
         * This function dispatches the execution to the appropriate handler for the requested command.
         */
        public static void execute(string command_process)
        {
            handlers.dispatch.command_arg_dispatcher(command_process);
        }

        public static void load_config(string config_namespace, string config_json_path, out Dictionary<string, object> config_json_dict)
        {
            config_json_dict = new Dictionary<string, object>();
            try
            {
                string config_data_string = "";
                using (var reader = new FileStream(config_json_path, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (var sr = new StreamReader(reader))
                {
                    config_data_string = sr.ReadToEnd();
                }

                var ser = new JavaScriptSerializer();
                ser.MaxJsonLength = Int32.MaxValue;
                var config_json = ser.Deserialize<Dictionary<string, object>>(config_data_string);
                object section = null;
                if (config_json.TryGetValue(config_namespace, out section))
                    config_json_dict = (Dictionary<string, object>)section;
            }
            catch (Exception e)
            {
            }
        }

        public static bool decrypt_dist_dat(
            string config_namespace,
            string plain_key,
            string install_package_path, string file_name, string decrypt_file_name,
            out Dictionary<string, object> config_dict)
        {
            config_dict = new Dictionary<string, object>();

            try
            {
                string base64EncodedString = get_dist_dat_file(install_package_path, file_name);

                var sha256 = new System.Security.Cryptography.SHA256Managed();
                StringBuilder hex = new StringBuilder();

                byte[] key = sha256.ComputeHash(Encoding.UTF8.GetBytes(plain_key));
                byte[] cipherbytes = Convert.FromBase64String(base64EncodedString);
                string decryptedtext = WelderixEncrypt.DecryptStringFromBytes_Aes(cipherbytes, key);

                var ser = new JavaScriptSerializer();
                ser.MaxJsonLength = Int32.MaxValue;
                var root_dict = ser.Deserialize<Dictionary<string, object>>(decryptedtext);
                config_dict = (Dictionary<string, object>)root_dict[config_namespace];
                return true;
            }
            catch (Exception e)
            {
            }

            return false;
        }

        public static bool encrypt_dist_dat(string plain_text_file_path,
            string plain_key, string install_package_path, string encrypted_file_name)
        {
            try
            {

                string plaintext = get_file(plain_text_file_path);

                var sha256 = new System.Security.Cryptography.SHA256Managed();
                StringBuilder hex = new StringBuilder();

                byte[] key = sha256.ComputeHash(Encoding.UTF8.GetBytes(plain_key));
                byte[] cipherbytes = WelderixEncrypt.EncryptStringToBytes_Aes(plaintext, key);
                string base64string = Convert.ToBase64String(cipherbytes);

                try
                {
                    string encrypt_file_path = Path.Combine(install_package_path, encrypted_file_name);
                    using (var encryptfile = new FileStream(encrypt_file_path,
                        FileMode.Create, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete))
                    using (var encryptsw = new StreamWriter(encryptfile))
                    {
                        encryptsw.WriteLine(base64string);
                    }
                }
                catch (Exception e)
                {
                }

                bool result = decrypt_dist_dat("win.drive.install.script", ddk, install_package_path, encrypted_file_name, "dist.dat.encrypt.json",
                    out var resulttext);

                return true;
            }
            catch (Exception e)
            {
            }
            return false;
        }
        public static string get_dist_dat_file(string install_package_path, string file_name)
        {
            string result = null;
            string file_path = Path.Combine(install_package_path, file_name);

            try
            {
                using (var fs = new FileStream((string)file_path, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (var sr = new StreamReader(fs))
                {
                    result = sr.ReadToEnd();
                }
            }
            catch (Exception e)
            {
            }

            return result;

        }
        public static string get_file(string file_path)
        {
            string request = null;
            try
            {
                using (var fs = new FileStream((string)file_path, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (var sr = new StreamReader(fs))
                {
                    request = sr.ReadToEnd();
                }
            }
            catch (Exception e)
            {
            }

            return request;
        }

        public static class WelderixEncrypt
        {

            public static byte[] EncryptStringToBytes_Aes(string plainText, byte[] Key)
            {

                byte[] encrypted;
                byte[] IV;

                using (Aes aesAlg = Aes.Create())
                {
                    aesAlg.Key = Key;
                    aesAlg.GenerateIV();
                    IV = aesAlg.IV;
                    aesAlg.Mode = CipherMode.CBC;

                    var encryptor = aesAlg.CreateEncryptor(aesAlg.Key, aesAlg.IV);
                    using (var msEncrypt = new MemoryStream())
                    {
                        using (var csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                        {
                            using (var swEncrypt = new StreamWriter(csEncrypt))
                            {
                                swEncrypt.Write(plainText);
                            }
                            encrypted = msEncrypt.ToArray();
                        }
                    }
                }
                byte[] combinedIvCt = new byte[IV.Length + encrypted.Length];
                Array.Copy(IV, 0, combinedIvCt, 0, IV.Length);
                Array.Copy(encrypted, 0, combinedIvCt, IV.Length, encrypted.Length);

                return combinedIvCt;
            }

            public static string DecryptStringFromBytes_Aes(byte[] cipherTextCombined, byte[] Key)
            {

                string plaintext = null;

                using (Aes aesAlg = Aes.Create())
                {
                    aesAlg.Key = Key;

                    byte[] IV = new byte[aesAlg.BlockSize / 8];
                    byte[] cipherText = new byte[cipherTextCombined.Length - IV.Length];

                    Array.Copy(cipherTextCombined, IV, IV.Length);
                    Array.Copy(cipherTextCombined, IV.Length, cipherText, 0, cipherText.Length);

                    aesAlg.IV = IV;
                    aesAlg.Mode = CipherMode.CBC;

                    var decryptor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV);

                    using (var msDecrypt = new MemoryStream(cipherText))
                    {
                        using (var csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                        {
                            using (var srDecrypt = new StreamReader(csDecrypt))
                            {
                                plaintext = srDecrypt.ReadToEnd();
                            }
                        }
                    }
                }

                return plaintext;
            }
        }

    }
}
