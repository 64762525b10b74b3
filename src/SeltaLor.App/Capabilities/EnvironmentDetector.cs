/*
 * Probes the Windows generation and display name, Office capabilities, Adobe Reader presence and
 * machine resources, and packs them into an immutable EnvironmentSnapshot. Detect builds the
 * snapshot under a lock and caches it in a static field, so every caller gets the same instance
 * until refresh is passed. Passing refresh also makes OfficeEngineDetector probe again. Windows
 * detection reads registry values, falls back to Environment.OSVersion, and maps any exception to
 * Unknown. MotionBudget combines the cached snapshot with the WPF render tier and the client-area
 * animation setting into a flag that is computed once.
 */
using System;
using System.IO;
using System.Windows.Media;
using Microsoft.Win32;

namespace SeltaLor.App.Capabilities
{
    /// <summary>环境快照：探测当前 OS 代际 + Office 能力 + Adobe Reader，供动效与能力决策只读。</summary>
    public sealed class EnvironmentSnapshot
    {
        public WindowsGeneration Windows { get; }
        public string WindowsName { get; }
        public OfficeCapabilities Office { get; }
        public bool HasAdobeReader { get; }
        public ResourceSnapshot Resources { get; }

        public EnvironmentSnapshot(WindowsGeneration windows, string windowsName, OfficeCapabilities office, bool adobe, ResourceSnapshot resources = null)
        {
            Windows = windows;
            WindowsName = windowsName;
            // Null office or resources are replaced with None and Empty, so IsOfficeActive and
            // IsLowEndMachine never dereference null.
            Office = office ?? OfficeCapabilities.None;
            HasAdobeReader = adobe;
            Resources = resources ?? ResourceSnapshot.Empty;
        }

        /// <summary>
        /// Windows 11 also counts here, because detection maps both 10 and 11 to Windows10Plus.
        /// </summary>
        public bool IsModernWindows { get { return Windows == WindowsGeneration.Windows10Plus; } }
        public bool IsLowEndMachine { get { return Resources.IsLowEndMachine; } }
    }

    /// <summary>
    /// 环境探测器（探测失败回「安全默认」= Unknown 代际 + 无 Adobe）。
    /// 探测结果按进程缓存；注册表/IO 异常被吞、不外溢。
    /// </summary>
    public static class EnvironmentDetector
    {
        // 缓存保证一个进程内多次访问得到同一结论；需要反映真实更新（例 Office 重装）时，上层可显式 refresh。
        private static EnvironmentSnapshot _cached;
        private static readonly object _lock = new object();

        /// <summary>探测当前环境快照。refresh=true 忽略缓存强制重探。</summary>
        public static EnvironmentSnapshot Detect(bool refresh = false)
        {
            lock (_lock)
            {
                // The check sits inside the lock, so concurrent first calls probe only once and
                // the later ones return that result.
                if (_cached != null && !refresh) return _cached;

                // Windows 代际 + 展示用产品名（展示名修正见 Windows10PlusDisplayName）
                var (gen, name) = DetectWindows();
                // Office 能力
                var office = OfficeEngineDetector.Detect(refresh);
                // Adobe Reader
                var adobe = DetectAdobeReader();
                var resources = ResourceProbe.Probe();

                _cached = new EnvironmentSnapshot(gen, name, office, adobe, resources);
                return _cached;
            }
        }

        /// <summary>测试/设计期用的快捷构造（不触发系统探测）。</summary>
        public static EnvironmentSnapshot Synthetic(WindowsGeneration windows, string windowsName, OfficeCapabilities office, bool adobe, ResourceSnapshot resources = null)
        {
            return new EnvironmentSnapshot(windows, windowsName, office, adobe, resources);
        }

        private static (WindowsGeneration gen, string name) DetectWindows()
        {
            // 任何一步异常都返 Unknown
            try
            {
                var product = RegistryProbe.Value(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductName");
                // The display name is computed up front but only returned on the Windows10Plus
                // branches; older generations use the raw product name.
                var displayName = Windows10PlusDisplayName(product, RegistryProbe.Value(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentBuild"));

                // Win10/11：CurrentMajorVersionNumber >= 10 则直接认定
                var majorValue = RegistryProbe.ValueObject(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentMajorVersionNumber");
                // A registry DWORD comes back as int. A missing value or a different type fails
                // the pattern and falls through to the OSVersion check.
                if (majorValue is int major && major >= 10) return (WindowsGeneration.Windows10Plus, displayName);

                // 退化判定（Environment.OSVersion）
                var ver = Environment.OSVersion.Version;
                if (ver.Major >= 10) return (WindowsGeneration.Windows10Plus, displayName);

                // CurrentVersion 字符串退化判定：6.x 区分 7 / 8
                var build = RegistryProbe.Value(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentVersion");
                // && binds tighter than ||, so either the registry string "6.1" or OSVersion 6.1
                // selects Windows 7; the literal name is used only when the registry has no
                // product name.
                if (build == "6.1" || ver.Major == 6 && ver.Minor == 1) return (WindowsGeneration.Windows7, product ?? "Windows 7");
                if (build == "6.2" || build == "6.3" || (ver.Major == 6 && (ver.Minor == 2 || ver.Minor == 3)))
                    return (WindowsGeneration.Windows8, product ?? "Windows 8");

                // Any other version, for example CurrentVersion "6.0", ends up as Unknown with the
                // raw registry product name.
                return (WindowsGeneration.Unknown, product);
            }
            catch
            {
                // An exception also discards the product name, so callers can receive a null name.
                return (WindowsGeneration.Unknown, null);
            }
        }

        // 展示用产品名：Win11 的产品名在注册表里仍写 "Windows 10"，
        // 原样展示会把 Win11 显示成 Windows 10；故按当前构建号修正为 Win11。
        // 此函数只动字符串、不改 Windows10Plus 判定值。
        private static string Windows10PlusDisplayName(string productName, string currentBuild)
        {
            // Win11 起始构建 22000；注册表 CurrentBuild 为字符串，安全转换
            if (int.TryParse(currentBuild, out var build) && build >= 22000)
            {
                // Example: "Windows 10 Pro" with CurrentBuild "22631" becomes "Windows 11 Pro",
                // while build "19045" skips this branch and keeps the name unchanged.
                if (!string.IsNullOrEmpty(productName) &&
                    productName.StartsWith("Windows 10", StringComparison.OrdinalIgnoreCase))
                    return "Windows 11" + productName.Substring("Windows 10".Length);
                // On build 22000 or later, a missing name or one not starting with "Windows 10"
                // becomes plain "Windows 11".
                return "Windows 11";
            }
            // A missing or non-numeric build leaves the product name as it is, or gives a generic
            // label when that name is null.
            return productName ?? "Windows 10+";
        }

        private static bool DetectAdobeReader()
        {
            try
            {
                // The App Paths lookup tries the Reader executable first, then Acrobat; an
                // exception in either step skips straight to the subkey walk below.
                var path = RegistryProbe.AppPath("AcroRd32.exe");
                if (RegistryProbe.FileExists(path)) return true;

                var path64 = RegistryProbe.AppPath("Acrobat.exe");
                if (RegistryProbe.FileExists(path64)) return true;
            }
            catch { }

            // 兜底：尝试枚举 Adobe Reader 子键
            try
            {
                // Each install root is walked under every version subkey it contains.
                foreach (var root in new[] { @"SOFTWARE\Adobe\Acrobat Reader", @"SOFTWARE\Adobe\Adobe Acrobat" })
                {
                    if (AdobeInstalledUnder(root)) return true;
                }
            }
            catch { }

            return false;
        }

        private static bool AdobeInstalledUnder(string root)
        {
            // Both registry views are checked, so an install is found whether it registered as
            // 32-bit or 64-bit, whatever the bitness of this process.
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                try
                {
                    using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                    using (var key = hklm.OpenSubKey(root))
                    {
                        // continue moves on to the next view; the using blocks still dispose both
                        // keys.
                        if (key == null) continue;
                        foreach (var sub in key.GetSubKeyNames())
                        {
                            using (var k = key.OpenSubKey(sub + @"\InstallPath"))
                            {
                                // GetValue(null) reads the key's default value, which here is
                                // expected to hold the install folder.
                                var ip = k?.GetValue(null) as string;
                                if (string.IsNullOrEmpty(ip)) continue;
                                // Either executable under the install folder counts as installed.
                                if (RegistryProbe.FileExists(Path.Combine(ip, "AcroRd32.exe")) ||
                                    RegistryProbe.FileExists(Path.Combine(ip, "Acrobat.exe")))
                                    return true;
                            }
                        }
                    }
                }
                catch { }
            }
            return false;
        }
    }

    /// <summary>动效预算（性能）：低端机 → 退化关键动画，不卡顿。</summary>
    public static class MotionBudget
    {
        /// <summary>
        /// Set on the first read and never cleared, so later changes to the settings or to the
        /// snapshot are not reflected.
        /// </summary>
        private static bool? _cached;
        /// <summary>当前机器是否允许富动效（false = 调用方应跳过多余动画）。</summary>
        public static bool AllowRichMotion
        {
            get
            {
                if (_cached.HasValue) return _cached.Value;
                bool low;
                try
                {
                    low = EnvironmentDetector.Detect().Resources.IsLowEndMachine;
                }
                catch
                {
                    // If detection throws, the machine is treated as not low-end and the other two
                    // checks decide.
                    low = false;
                }

                int tier;
                try
                {
                    // Tier: 0..2（高16位）
                    tier = RenderCapability.Tier >> 16;
                }
                catch
                {
                    // Fallback values for tier and animation assume capable hardware, so a failed
                    // probe never disables motion by itself.
                    tier = 2;
                }

                bool clientAreaAnimation;
                try
                {
                    clientAreaAnimation = System.Windows.SystemParameters.ClientAreaAnimation;
                }
                catch
                {
                    clientAreaAnimation = true;
                }

                _cached = Decide(low, tier, clientAreaAnimation);
                return _cached.Value;
            }
        }

        /// <summary>测试友好的纯函数：isLowEnd / tier / clientAreaAnimation 显式传入。</summary>
        public static bool Decide(bool isLowEndMachine, int renderTier, bool clientAreaAnimation)
        {
            // All three must hold. Example: (false, 1, true) gives true, while tier 0, a low-end
            // machine, or animation switched off each give false.
            return !isLowEndMachine && renderTier > 0 && clientAreaAnimation;
        }
    }
}
