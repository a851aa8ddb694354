/*
 * Adds and removes Windows Firewall entries through late-bound COM objects created from ProgIDs,
 * so no interop assembly is referenced. AddRule and RemoveRule work on the rule collection of
 * HNetCfg.FwPolicy2. AddApplicationRule and RemoveApplicationRule work on the
 * authorized-applications list of the current profile, reached through HNetCfg.FwMgr. Each call
 * creates its own COM objects, and no state is kept between calls.
 */
using System;

namespace Software.Windows.Security
{
    /// <summary>
    /// 防火墙规则方向
    /// </summary>
    public enum NetFwRuleDirection
    {
        InboundRule = 1
    }

    /// <summary>
    /// Windows 防火墙规则，通过防火墙的 COM 对象后期绑定调用
    /// </summary>
    public static class Firewall
    {
        private static dynamic Create(string progId)
        {
            // Passing true for throwOnError makes an unknown ProgID raise an exception here,
            // rather than passing a null type on to CreateInstance.
            return Activator.CreateInstance(Type.GetTypeFromProgID(progId, true));
        }

        /// <summary>
        /// 添加规则（Windows 6 及以上）
        /// </summary>
        public static void AddRule(string name, string applicationName, string localPorts, NetFwRuleDirection direction, int protocol, int profiles)
        {
            dynamic rule = Create("HNetCfg.FWRule");
            rule.Name = name;
            rule.ApplicationName = applicationName;
            rule.Protocol = protocol;
            // With a null port list, LocalPorts is left at the rule's default instead of being
            // set.
            if (localPorts != null)
            {
                rule.LocalPorts = localPorts;
            }
            rule.Direction = (int)direction;
            rule.Profiles = profiles;
            // In the firewall API, 1 is the allow action, so the rule permits the matched traffic.
            rule.Action = 1;
            rule.Enabled = true;
            Create("HNetCfg.FwPolicy2").Rules.Add(rule);
        }

        /// <summary>
        /// 添加应用程序例外（Windows 5）
        /// </summary>
        public static void AddApplicationRule(string name, string applicationName)
        {
            dynamic application = Create("HNetCfg.FwAuthorizedApplication");
            application.Name = name;
            application.ProcessImageFileName = applicationName;
            application.Enabled = true;
            Create("HNetCfg.FwMgr").LocalPolicy.CurrentProfile.AuthorizedApplications.Add(application);
        }

        /// <summary>
        /// 删除应用程序例外（Windows 5）
        /// </summary>
        public static void RemoveApplicationRule(string applicationName)
        {
            Create("HNetCfg.FwMgr").LocalPolicy.CurrentProfile.AuthorizedApplications.Remove(applicationName);
        }

        /// <summary>
        /// 删除一条该名称且程序路径相同的规则
        /// </summary>
        public static void RemoveRule(string name, string applicationName)
        {
            dynamic rules = Create("HNetCfg.FwPolicy2").Rules;
            foreach (dynamic rule in rules)
            {
                // Both the name and the program path must match, and the path comparison ignores
                // case, so "C:\App\X.exe" matches "c:\app\x.exe".
                if (rule.Name == name && string.Equals((string)rule.ApplicationName, applicationName, StringComparison.OrdinalIgnoreCase))
                {
                    // Returning right after Remove means the loop never continues over a
                    // collection that has just changed, and at most one Remove happens per call.
                    rules.Remove(name);
                    return;
                }
            }
        }
    }
}
