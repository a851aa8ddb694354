/*
 * Hooks a setup's install, commit, rollback and uninstall steps to configure the machine for the
 * installed application. Install adds a shared folder to the user PATH, writes the install and
 * document paths under one LocalMachine registry key, and adds firewall rules for the main
 * executable. Rollback and Uninstall undo the same three steps through the matching Remove
 * methods. Every step reads its folders from Context.Parameters, so the setup must pass targetdir,
 * appdocpath and commonfolder, each ending in a path separator, because names are appended to them
 * directly. Commit waits briefly, then launches a tip program from the install folder.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Security.Permissions;
using System.ComponentModel;
using System.Configuration.Install;
using Microsoft.Win32;

namespace Solredex.CC.Installer
{
    /// <summary>
    /// RunInstaller(true) lets installer tools and setup custom actions find and run this class.
    /// </summary>
    [RunInstaller(true)]
    public class CustomAction : System.Configuration.Install.Installer
    {
        private System.ComponentModel.IContainer components;

        public CustomAction()
        {
            InitializeComponent();
        }

        [SecurityPermission(SecurityAction.Demand)]
        public override void Install(IDictionary mySavedState)
        {
            // The base call runs first. If any of the three steps after it throws, the installer
            // treats Install as failed and calls Rollback, which removes whatever was added.
            base.Install(mySavedState);
            AddEnvironmentVariable();
            AddRegistry();
            AddFirewall();
        }

        [SecurityPermission(SecurityAction.Demand)]
        public override void Commit(IDictionary mySavedState)
        {
            base.Commit(mySavedState);
            // Waits two seconds before launching. The path relies on targetdir ending in a
            // separator: C:\App\ gives C:\App\DesktopTip.exe.
            System.Threading.Thread.Sleep(2000);
            string targetDir = this.Context.Parameters["targetdir"].Trim();
            System.Diagnostics.Process.Start(targetDir + "DesktopTip.exe");
        }

        [SecurityPermission(SecurityAction.Demand)]
        public override void Rollback(IDictionary mySavedState)
        {
            base.Rollback(mySavedState);
            RemoveEnvironmentVariable();
            RemoveRegistry();
            RemoveFirewall();
        }

        [SecurityPermission(SecurityAction.Demand)]
        public override void Uninstall(IDictionary mySavedState)
        {
            // A null saved state is treated as nothing to undo, so the base uninstall and all
            // cleanup are skipped.
            if (mySavedState == null) return;
            base.Uninstall(mySavedState);
            RemoveEnvironmentVariable();
            RemoveRegistry();
            RemoveFirewall();
        }

        private void AddRegistry()
        {
            // The Parameters indexer returns null for a key the setup did not pass, so Trim would
            // throw and fail the install.
            string targetDir = this.Context.Parameters["targetdir"].Trim();
            string appDocPath = this.Context.Parameters["appdocpath"].Trim();
            AddInstallPathKey(targetDir);
            AddDocumentPathKey(appDocPath);
        }

        private void AddFirewall()
        {
            OperatingSystem os = System.Environment.OSVersion;
            // Non-NT platforms and major versions below 5 are rejected by throwing, which during
            // Install fails and rolls back the setup.
            if (os.Platform != PlatformID.Win32NT)
            {
                throw new Exception("No Windows NT OS");
            }
            if (os.Version.Major < 5)
            {
                throw new Exception("OS Version Low");
            }
            string targetDir = this.Context.Parameters["targetdir"].Trim();
            // Major version 6 and later gets two inbound rules for the same program, one for TCP
            // and one for UDP. Earlier versions get a single application exception instead.
            if (os.Version.Major >= 6)
            {
                Software.Windows.Security.Firewall.AddRule("CC人脉通讯", targetDir + "CC.exe", null, Software.Windows.Security.NetFwRuleDirection.InboundRule, (int)System.Net.Sockets.ProtocolType.Tcp, int.MaxValue);
                Software.Windows.Security.Firewall.AddRule("CC人脉通讯", targetDir + "CC.exe", null, Software.Windows.Security.NetFwRuleDirection.InboundRule, (int)System.Net.Sockets.ProtocolType.Udp, int.MaxValue);
            }
            else
            {
                Software.Windows.Security.Firewall.AddApplicationRule("CC人脉通讯", targetDir + "CC.exe");
            }
        }

        private void AddEnvironmentVariable()
        {
            // With commonfolder D:\Common\ and user PATH C:\a;C:\b, the folder is
            // D:\Common\CallingCards and the new PATH is C:\a;C:\b;D:\Common\CallingCards. If PATH
            // is unset, the list holds only the folder.
            string sharedFolder = this.Context.Parameters["commonfolder"].Trim() + "CallingCards";
            List<string> entries = new List<string>();
            string s = System.Environment.GetEnvironmentVariable("PATH", EnvironmentVariableTarget.User);
            if (s != null)
            {
                // Split keeps empty entries, so a trailing semicolon yields an empty item that is
                // written back as it was.
                entries = new List<string>(s.Split(new char[] { ';' }));
            }
            bool check = false;
            foreach (string d in entries)
            {
                // The match is an exact, case-sensitive comparison, so a differently cased entry
                // for the same folder counts as absent and a second one is appended.
                if (d == sharedFolder)
                {
                    check = true;
                    break;
                }
            }
            if (check == false)
            {
                entries.Add(sharedFolder);
                s = string.Join(";", entries);
                System.Environment.SetEnvironmentVariable("PATH", s, EnvironmentVariableTarget.User);
            }
            // Setting the current directory throws if the folder does not exist, failing the
            // install even when PATH already held it.
            System.Environment.CurrentDirectory = sharedFolder;
        }

        private void RemoveRegistry()
        {
            // Deletes the whole key, taking both the InstallPath and DocumentPath values written
            // by AddRegistry.
            RemoveSubKey(@"SOFTWARE\DALVELIN\CallingCards");
        }

        private void RemoveFirewall()
        {
            OperatingSystem os = System.Environment.OSVersion;
            if (os.Platform != PlatformID.Win32NT)
            {
                throw new Exception("No Windows NT OS");
            }
            if (os.Version.Major < 5)
            {
                throw new Exception("OS Version Low");
            }
            string targetDir = this.Context.Parameters["targetdir"].Trim();
            if (os.Version.Major >= 6)
            {
                Software.Windows.Security.Firewall.RemoveRule("CC人脉通讯", targetDir + "CC.exe");
                Software.Windows.Security.Firewall.RemoveRule("CC人脉通讯", targetDir + "CC.exe");
            }
            else
            {
                Software.Windows.Security.Firewall.RemoveApplicationRule(targetDir + "CC.exe");
            }
        }

        private void RemoveEnvironmentVariable()
        {
            string sharedFolder = this.Context.Parameters["commonfolder"].Trim() + "CallingCards";
            List<string> entries = new List<string>();
            string s = System.Environment.GetEnvironmentVariable("PATH", EnvironmentVariableTarget.User);
            if (s != null)
            {
                entries = new List<string>(s.Split(new char[] { ';' }));
            }
            // i counts the entries before the first match, so only that first occurrence is
            // removed: PATH C:\a;X;X becomes C:\a;X. When there is no match, PATH is left
            // untouched.
            Int32 i = 0;
            bool check = false;
            foreach (string d in entries)
            {
                if (d == sharedFolder)
                {
                    check = true;
                    break;
                }
                i++;
            }
            if (check)
            {
                entries.RemoveAt(i);
                s = string.Join(";", entries);
                System.Environment.SetEnvironmentVariable("PATH", s, EnvironmentVariableTarget.User);
            }
        }

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // components is only set by InitializeComponent, so the null check covers a disposal
            // before construction finished.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
        }

        #endregion

        /// <summary>
        /// 添加安装目录注册表项
        /// </summary>
        /// <param name="keyValue"></param>
        public void AddInstallPathKey(string keyValue)
        {
            try
            {
                // Opening for write under LocalMachine requires administrator rights, and any
                // failure is passed on to the caller.
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\DALVELIN\CallingCards", true))
                {
                    // OpenSubKey returns null when the key does not exist yet, so the key is
                    // created. Either branch leaves InstallPath set to the given value.
                    if (key == null)
                    {
                        using (RegistryKey keyNew = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\DALVELIN\CallingCards"))
                        {
                            keyNew.SetValue("InstallPath", keyValue);
                        }
                    }
                    else
                    {
                        key.SetValue("InstallPath", keyValue);
                    }
                }
            }
            catch (System.Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// 添加应用程序数据存放路径注册表项
        /// </summary>
        /// <param name="keyValue"></param>
        public void AddDocumentPathKey(string keyValue)
        {
            try
            {
                // Uses the same open-or-create pattern as AddInstallPathKey, writing DocumentPath
                // into the same key so both values sit together and RemoveSubKey clears both.
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\DALVELIN\CallingCards", true))
                {
                    if (key == null)
                    {
                        using (RegistryKey keyNew = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\DALVELIN\CallingCards"))
                        {
                            keyNew.SetValue("DocumentPath", keyValue);
                        }
                    }
                    else
                    {
                        key.SetValue("DocumentPath", keyValue);
                    }
                }
            }
            catch (System.Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// 删除子键
        /// </summary>
        /// <param name="key">子键名称</param>
        public void RemoveSubKey(string key)
        {
            try
            {
                // Any failure, such as a missing key or denied access, is swallowed, so rollback
                // and uninstall go on even when the key was never created.
                Registry.LocalMachine.DeleteSubKeyTree(key);
            }
            catch (System.Exception)
            {

            }
        }
    }
}
