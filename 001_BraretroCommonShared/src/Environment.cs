/*
 * Collects facts about the machine the process runs on and exposes them through one shared
 * instance, created on first use and reached via Current. The OS property builds an
 * OperatingSystem value from three things: the platform and version the framework reports, and a
 * 64-bit check. It caches that value, which turns itself into display text using resource strings.
 * Other members look up the host name, the machine account SID through advapi32 LookupAccountName,
 * and a network adapter's physical address, each on demand and without caching. CompareOSVersion
 * asks kernel32 whether the running OS has exactly a given major and minor version.
 */
using System;
using System.ComponentModel;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using Braretro.Common.Logging;
using Braretro.Common.Net;
using Braretro.Common.Utility;
using Xenocode.Client.Attributes;

namespace Braretro.Common.Shared
{
    /// <summary>
    /// 実行環境情報
    /// </summary>
    public class Environment
    {
        /// <summary>
        /// データコンテナ:OS情報
        /// </summary>
        public class OperatingSystem
        {
            /// <summary>
            /// Set only in the constructor and read through the properties, so the values that
            /// Equals and GetHashCode depend on cannot change after construction.
            /// </summary>
            private Environment.Platform _ePlatform;
            private Version _verOS;
            private Environment.Architecture _eArchitecture;

            /// <summary>
            ///　プラットフォーム種別情報 
            /// </summary>
            public Environment.Platform Platform
            {
                get { return _ePlatform; }
            }

            /// <summary>
            ///　バージョン
            /// </summary>
            public Version Version
            {
                // May be null; ToString, Equals and GetHashCode each handle a null version.
                get { return _verOS; }
            }

            /// <summary>
            /// アーキテクチャ
            /// </summary>
            public Environment.Architecture Architecture
            {
                get { return _eArchitecture; }
            }

            //---------------------------------------------------------------------

            /// <summary>
            /// コンストラクタ
            /// </summary>
            /// <param name="ePlatform">プラットフォーム種別</param>
            /// <param name="verOS">OSバージョン</param>
            /// <param name="eArchitecture">アーキテクチャ</param>
            public OperatingSystem(Environment.Platform ePlatform, Version verOS, Environment.Architecture eArchitecture)
            {
                _ePlatform = ePlatform;
                _eArchitecture = eArchitecture;
                _verOS = verOS;
            }

            //---------------------------------------------------------------------

            /// <summary>
            /// 文字列化
            /// </summary>
            /// <returns>文字列化された自情報</returns>
            public override string ToString()
            {
                // プラットフォーム情報
                if (_ePlatform != Platform.WinNT)
                {
                    // Outside the WinNT family the enum names are used as text. For example,
                    // Unknown with a null version and X64 yields "Unknown X64". A version, when
                    // present, is formatted and placed right after the platform name, with only
                    // the spacing the resource format itself supplies.
                    return string.Concat(_ePlatform,
                        _verOS == null ? string.Empty : string.Format(Resource.OperatingSystemVersionFormat, _verOS.ToString()),
                        " ", _eArchitecture);
                }

                // 数値情報
                string strOS = Resource.OperatingSystemPlatformWindows;
                // With no version, the result is just the Windows resource string followed by the
                // architecture text.
                if (_verOS != null)
                {
                    // 数値情報の英文字化を試行
                    string strSubOS = string.Empty;
                    // Only these major/minor pairs have their own resource string: 5.0 to 5.2, 6.0
                    // to 6.3, and 10.0. For example, version 6.1.7601 selects the Win7 resource,
                    // while 6.4 matches no case and leaves strSubOS empty.
                    switch (_verOS.Major)
                    {
                        case 0x05:
                            switch (_verOS.Minor)
                            {
                                case 0x00:
                                    strSubOS = Resource.OperatingSystemVersionWindows2000;
                                    break;
                                case 0x01:
                                    strSubOS = Resource.OperatingSystemVersionWindowsXP;
                                    break;
                                case 0x02:
                                    strSubOS = Resource.OperatingSystemVersionWindowsXP2003;
                                    break;
                            }
                            break;
                        case 0x06:
                            switch (_verOS.Minor)
                            {
                                case 0x00:
                                    strSubOS = Resource.OperatingSystemVersionWindowsVista;
                                    break;
                                case 0x01:
                                    strSubOS = Resource.OperatingSystemVersionWindowsWin7;
                                    break;
                                case 0x02:
                                    strSubOS = Resource.OperatingSystemVersionWindowsWin8;
                                    break;
                                case 0x03:
                                    strSubOS = Resource.OperatingSystemVersionWindowsWin81;
                                    break;
                            }
                            break;
                        case 0x0a:
                            switch (_verOS.Minor)
                            {
                                case 0x00:
                                    strSubOS = Resource.OperatingSystemVersionWindowsWin10;
                                    break;
                            }
                            break;
                    }

                    // 英文字化できなかった場合は数値情報を付加
                    if (string.IsNullOrEmpty(strSubOS))
                    {
                        // Unmatched pairs fall back to the full Version text, which includes the
                        // build and revision when they are set.
                        strSubOS = string.Format(Resource.OperatingSystemVersionFormat, _verOS.ToString());
                    }
                    // A single space separates the Windows platform word from the version part.
                    strOS = strOS + " " + strSubOS;
                }

                // アーキテクチャ
                switch (_eArchitecture)
                {
                    // 32ビット
                    case Environment.Architecture.X86:
                        strOS = strOS + " " + Resource.OperatingSystemArchitecture32bit;
                        break;
                    // 64ビット
                    case Environment.Architecture.X64:
                        strOS = strOS + " " + Resource.OperatingSystemArchitecture64bit;
                        break;
                    // 特定不能
                    case Environment.Architecture.Unknown:
                        // Unknown adds nothing, so the text ends after the version part.
                        break;
                    // 仕様範囲外の値が来た場合早期発覚のために例外を投げる
                    default:
                        // AnyCpu is a defined member but still lands here, so ToString throws for
                        // a WinNT instance built with it. The OS property never builds AnyCpu.
                        throw new ArgumentException(string.Format("Unknown architecture '{0}'.", _eArchitecture));
                }

                return strOS;
            }

            //---------------------------------------------------------------------

            /// <summary>
            /// 同値比較を実行
            /// </summary>
            /// <param name="obj">解析対象</param>
            /// <returns>比較結果(同値か否か)</returns>
            public override bool Equals(object obj)
            {
                // A null argument, or one of any other type, compares unequal.
                OperatingSystem opOS = obj as OperatingSystem;
                if (opOS == null)
                {
                    return false;
                }

                // Version's == operator compares by value and treats two nulls as equal, so two
                // instances that both have null versions count as equal.
                return (this.Platform == opOS.Platform) && (this.Version == opOS.Version) &&
                    (this.Architecture == opOS.Architecture);
            }

            //---------------------------------------------------------------------

            /// <summary>
            /// オブジェクトハッシュ値生成
            /// </summary>
            /// <returns>オブジェクトに応じたハッシュ値</returns>
            public override int GetHashCode()
            {
                // XOR of the three component hashes, with a null version contributing 0, so
                // instances that Equals treats as equal always produce the same hash.
                return (this.Platform.GetHashCode())
                    ^ ((Version == null) ? 0 : Version.GetHashCode())
                    ^ this.Architecture.GetHashCode();
            }
        }

        //---------------------------------------------------------------------

        /// <summary>
        /// 実行形式プラットフォーム
        /// </summary>
        [RenameSymbol(false)]
        public enum Architecture
        {
            /// <summary>
            /// 特定不能
            /// </summary>
            Unknown = 0,
            /// <summary>
            /// 32ビット版
            /// </summary>
            X86 = 1,
            /// <summary>
            /// 64ビット版
            /// </summary>
            X64 = 2,
            /// <summary>
            /// どちらでも動作。それぞれのOS環境で最適な動作をすることを意味する。
            /// </summary>
            AnyCpu = 3,
        }

        //---------------------------------------------------------------------

        /// <summary>
        /// OSｼﾞｪﾈﾚｰｼｮﾝ情報
        /// </summary>
        [RenameSymbol(false)]
        public enum Platform
        {
            /// <summary>
            /// 特定不能
            /// </summary>
            Unknown = 0,
            /// <summary>
            /// Windowsファミリ
            /// </summary>
            WinNT = 1,
        }

        //---------------------------------------------------------------------

        private static object s_CreateLock = new object();
        /// <summary>
        /// Assigned once by Current. Because the constructor is private, no other instance is
        /// created.
        /// </summary>
        private static Environment s_Current = null;

        /// <summary>
        /// Filled on the first read of OS and reused on every later read.
        /// </summary>
        private Environment.OperatingSystem _os;

        /// <summary>
        /// Mirrors the Win32 account-type values, starting at 1. It is used only as the out
        /// parameter of LookupAccountName, and the value returned there is never inspected.
        /// </summary>
        private enum SID_NAME_USE
        {
            SidTypeUser = 1,
            SidTypeGroup,
            SidTypeDomain,
            SidTypeAlias,
            SidTypeWellKnownGroup,
            SidTypeDeletedAccount,
            SidTypeInvalid,
            SidTypeUnknown,
            SidTypeComputer
        }

        /// <summary>
        /// Field order and sizes follow the Win32 OSVERSIONINFOEX layout, so the struct can be
        /// passed by reference to VerifyVersionInfo.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct OSVERSIONINFOEX
        {
            public int dwOSVersionInfoSize;
            public int dwMajorVersion;
            public int dwMinorVersion;
            public int dwBuildNumber;
            public int dwPlatformId;

            /// <summary>
            /// Marshalled as an inline 128-character buffer, because the native structure embeds
            /// the string rather than pointing to it.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string szCSDVersion;

            public ushort wServicePackMajor;
            public ushort wServicePackMinor;
            public ushort wSuiteMask;
            public byte wProductType;
            public byte wReserved;
        }

        /// <summary>
        /// SetLastError lets Marshal.GetLastWin32Error retrieve the failure code in GetMachineSid.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool LookupAccountName(string sMachineName, string sMaccountName, byte[] abSid, ref int iSidLen, StringBuilder sbDomainName, ref int iDomainNameLen, out SID_NAME_USE eSidUse);

        /// <summary>
        /// Returns the mask with a comparison operator recorded for one version field; successive
        /// calls build on the returned value.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern UInt64 VerSetConditionMask(UInt64 dwlConditionMask, uint dwTypeBitMask, byte dwConditionMask);

        [DllImport("kernel32.dll")]
        private static extern bool VerifyVersionInfo([In] ref OSVERSIONINFOEX lpVersionInfo, uint dwTypeMask, ulong dwlConditionMask);

        /// <summary>
        /// Type-mask bits that choose which structure fields VerifyVersionInfo compares. VER_EQUAL
        /// requests an exact match on each chosen field.
        /// </summary>
        const uint VER_MINORVERSION = 0x0000001;
        const uint VER_MAJORVERSION = 0x0000002;
        const byte VER_EQUAL = 1;

        //---------------------------------------------------------------------

        /// <summary>
        /// コンストラクタ
        /// </summary>
        private Environment()
		{
        }

        //---------------------------------------------------------------------

        /// <summary>
        /// 現在の実行環境情報を取得
        /// </summary>
        /// <returns>実行環境情報インスタンス</returns>
        static
        public Environment Current
        {
            get
            {
                // The outer test skips the lock once the instance exists. The inner test, made
                // under the lock, stops two threads that both saw null from each creating an
                // instance.
                if (s_Current == null)
                {
                    lock (s_CreateLock)
                    {
                        if (s_Current == null)
                        {
                            s_Current = new Environment();
                        }
                    }
                }

                return s_Current;
            }
        }

        //---------------------------------------------------------------------

        /// <summary>
        /// OS情報取得
        /// </summary>
        public Environment.OperatingSystem OS
        {
            get
            {
                // Built from three sources on first access. There is no lock here, so concurrent
                // first reads may each build a value; every such value is made from the same
                // inputs.
                if (_os == null)
                {
                    Environment.Platform platform = _GetCurrentPlatform();
                    // Taken straight from the framework, so the text ToString produces depends on
                    // what the runtime reports here.
                    Version verOS = System.Environment.OSVersion.Version;
                    Environment.Architecture eArc = _GetCurrentArchitecture();
                    _os = new Environment.OperatingSystem(platform, verOS, eArc);
                }

                return _os;
            }
        }

        //----------------------------------------------------------------------

        /// <summary>
        /// OSバージョン情報 String
        /// </summary>
        public String OperatingSystemString
		{
			get
			{
				// Read fresh on every call and independent of the cached OS value.
				return System.Environment.OSVersion.VersionString;
			}
		}

        //---------------------------------------------------------------------

        /// <summary>
        /// FQDN(完全修飾ドメイン名)を取得
        /// </summary>
        /// <returns>ホスト名</returns>
        public string GetFullyQualifiedDnsName()
        {
            // Returns whatever Dns.GetHostName reports for the local machine; no further name
            // resolution is done here.
            return Dns.GetHostName();
        }

        //---------------------------------------------------------------------

        /// <summary>
        /// マシン SIDを取得
        /// </summary>
        /// <returns>マシンセキュリティ識別子</returns>
        public SecurityIdentifier GetMachineSid()
        {
            // SID の値を取得
            int iSidLen = 1024;
            // Both lengths are passed by ref and may be rewritten by the native call. The buffers
            // start at 1024, and the second lookup below reuses whatever lengths the first one
            // left.
            int iDomainNameLen = 1024;

            byte[] abSID = new byte[iSidLen];
            StringBuilder sbDomainName = new StringBuilder(iDomainNameLen);
            SID_NAME_USE eSidName = SID_NAME_USE.SidTypeUnknown;

            // OS 問わずまずコレをためす
            if (Environment.LookupAccountName(null, System.Environment.MachineName, abSID, ref iSidLen, sbDomainName, ref iDomainNameLen, out eSidName))
            {
                // The SID is parsed from offset 0. Its own header fixes its length, so the unused
                // tail of the 1024-byte buffer is ignored.
                return new SecurityIdentifier(abSID, 0);
            }
            // xp や 2003 だと MachineName に $ をうしろにつけないと取得できない。

            if (Environment.LookupAccountName(null, System.Environment.MachineName + "$", abSID, ref iSidLen, sbDomainName, ref iDomainNameLen, out eSidName))
            {
                // The same buffers receive the result of the retry with "$" appended to the
                // machine name.
                return new SecurityIdentifier(abSID, 0);
            }

            // Reached only when both lookups fail; the reported error code is the one left by the
            // second call.
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        //---------------------------------------------------------------------

        /// <summary>
        /// MacAddress を取得
        /// </summary>
        /// <returns>MacAddress文字列</returns>
        public string GetMacAddress()
        {
            // The order of this array decides which adapter is chosen below.
            NetworkInterface[] athNics = NetworkInterface.GetAllNetworkInterfaces();

            // 1件以上ある場合はループ
            if (athNics.Length != 0)
            {
                // Returns the first Ethernet-family or 802.11 adapter in enumeration order.
                // Operational status is not checked, so a disconnected adapter can still be
                // chosen. The text is PhysicalAddress.ToString, hex digits without separators.
                foreach (NetworkInterface ni in athNics)
                {
                    // インターフェース種別から判定
                    if (ni.NetworkInterfaceType == NetworkInterfaceType.Ethernet ||
                        ni.NetworkInterfaceType == NetworkInterfaceType.Ethernet3Megabit ||
                        ni.NetworkInterfaceType == NetworkInterfaceType.FastEthernetFx ||
                        ni.NetworkInterfaceType == NetworkInterfaceType.FastEthernetT ||
                        ni.NetworkInterfaceType == NetworkInterfaceType.GigabitEthernet ||
                        ni.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)
                    {
                        // hostのMac取得できたのでリターン
                        return ni.GetPhysicalAddress().ToString();
                    }
                }

                // 有線・無線のインターフェースが見つからない場合は、最初の1件目を返す。
                return athNics[0].GetPhysicalAddress().ToString();
            }

            // A machine with no adapters at all gets an empty string rather than an exception.
            return string.Empty;
        }

        //---------------------------------------------------------------------

        /// <summary>
        /// 実行環境のアーキテクチャを取得
        /// </summary>
        /// <returns>アーキテクチャ</returns>
        private static Architecture _GetCurrentArchitecture()
        {
            // Only X64 or X86 is ever returned. Unknown and AnyCpu are never chosen, so ToString
            // on the cached OS value never reaches its throwing branch.
            if (Util.IsOS64Bit == true)
            {
                return Environment.Architecture.X64;
            }
            return Environment.Architecture.X86;
        }

        //---------------------------------------------------------------------

        /// <summary>
        /// OS プラットフォーム情報取得
        /// </summary>
        /// <returns>OSプラットフォーム</returns>
        private static Platform _GetCurrentPlatform()
        {
            // Any other PlatformID value maps to Unknown, which sends ToString down its branch
            // that prints enum names.
            if (System.Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                return Environment.Platform.WinNT;
            }

            return Environment.Platform.Unknown;
        }

        //---------------------------------------------------------------------

        /// <summary>
        /// OSバージョンが、引数で与えられたメジャー、マイナーと
        /// 同一かチェック。
        /// </summary>
        /// <param name="major">比較対象major</param>
        /// <param name="minor">比較対象minor</param>
        /// <returns>比較結果</returns>
        static
        internal bool CompareOSVersion(int major, int minor)
        {
            OSVERSIONINFOEX osInfo;
            osInfo = new OSVERSIONINFOEX();
            // The size field must hold the marshalled size of the structure; the API relies on
            // this field to know which structure version it was given.
            osInfo.dwOSVersionInfoSize = Marshal.SizeOf(osInfo);
            // Only major and minor are set. The remaining fields stay zero, and the type mask
            // below tells the API to look at just these two.
            osInfo.dwMajorVersion = major;
            osInfo.dwMinorVersion = minor;

            var dwlConditionMask = default(UInt64);
            // Each call records VER_EQUAL for one field, so the finished mask requires an exact
            // match on both major and minor.
            dwlConditionMask = VerSetConditionMask(dwlConditionMask, VER_MAJORVERSION, VER_EQUAL);
            dwlConditionMask = VerSetConditionMask(dwlConditionMask, VER_MINORVERSION, VER_EQUAL);

            // Returns true only when the running OS has exactly this major and minor; for example,
            // CompareOSVersion(6, 1) on a 6.2 system returns false. A mismatch and an API failure
            // both come back as false, with no error code surfaced.
            return VerifyVersionInfo(ref osInfo, (VER_MINORVERSION | VER_MAJORVERSION), dwlConditionMask);
        }
	}
}
