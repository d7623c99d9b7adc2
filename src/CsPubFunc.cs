/*
 * Decides whether to show a license-expiry dialog and then shows it. FuncCheckLimit parses the
 * remaining days and returns early in four cases: an INI file exists under roaming AppData, the
 * kind is empty or unknown, or a Multi kind runs without the admin role. Otherwise it builds a
 * per-user registry path from the version and a short kind code. _GetSkipIndex turns the days into
 * a bracket whose flag _GetSkipFlag reads there, and unless the call is a command or the flag is
 * set, a XAML template is shown on a WpfUiHost thread. The static days and registryKey stay set so
 * the dialog's OK button can store the bracket's flag through _SetSkipFlag.
 */
using System.Reflection;
using System.Windows;
using System.IO;
using Microsoft.Win32;

namespace IjChkLimit
{
    public class CsPubFunc
    {
        /// <summary>
        /// Resets the shared static fields, so constructing another instance clears the days and
        /// registry path that an open dialog would read back.
        /// </summary>
        public CsPubFunc()
        {
            days = 0;
            templateFileName = "";
            registryKey = "";
        }

        protected static int days = 0;
        protected static string templateFileName = "";
        /// <summary>
        /// Holds the kind-specific CheckLimit path once FuncCheckLimit passes its early exits;
        /// getRegKey hands it to the dialog so the flag is written where it was read.
        /// </summary>
        protected static string registryKey = "";

        public static string getRegKey()
        {
            return registryKey;
        }
        public static int getDays()
        {
            return days;
        }

        /// <summary>
        /// Maps remaining days to a skip bracket: 31–60 gives 1, 16–30 gives 2, 8–15 gives 3, and 7
        /// down to 1 give 4 to 10, one index per day. More than 60 gives 100 and zero or less gives
        /// -1, both outside the stored range. For example 20 days gives 2 and 3 days gives 8, so a
        /// flag set at 20 days no longer applies once the count reaches 15.
        /// </summary>
        public static int _GetSkipIndex(int iDays)
        {
            int iSkipIndex = -1;

            if (60 < iDays)
            {
                iSkipIndex = 100;
            }
            else if (30 < iDays && iDays <= 60)
            {
                iSkipIndex = 1;
            }
            else if (15 < iDays && iDays <= 30)
            {
                iSkipIndex = 2;
            }
            else if (7 < iDays && iDays <= 15)
            {
                iSkipIndex = 3;
            }
            else if (iDays == 7)
            {
                iSkipIndex = 4;
            }
            else if (iDays == 6)
            {
                iSkipIndex = 5;
            }
            else if (iDays == 5)
            {
                iSkipIndex = 6;
            }
            else if (iDays == 4)
            {
                iSkipIndex = 7;
            }
            else if (iDays == 3)
            {
                iSkipIndex = 8;
            }
            else if (iDays == 2)
            {
                iSkipIndex = 9;
            }
            else if (iDays == 1)
            {
                iSkipIndex = 10;
            }
            return iSkipIndex;
        }

        /// <summary>
        /// Stores the flag under HKCU as a DWORD 1 or 0, named after the bracket, and creates the
        /// key if needed. Indexes outside 0–10, such as 100 or -1, are ignored, and failures are
        /// only logged.
        /// </summary>
        public static void _SetSkipFlag(int iSkipIndex, string regKey, bool bFlag)
        {
            try
            {
                if (iSkipIndex < 0 || 10 < iSkipIndex) return;

                string subkeyName = string.Format("SkipFlag_{0}", iSkipIndex);

                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(regKey))
                {
                    if (key != null)
                    {
                        key.SetValue(subkeyName, bFlag ? 1 : 0, Microsoft.Win32.RegistryValueKind.DWord);
                    }
                }
            }
            catch (Exception ex)
            {
                TraceLogger.Log($"_SetSkipFlag Error (Key={regKey}, Val={bFlag})", ex);
            }
        }

        /// <summary>
        /// Out-of-range indexes are answered without the registry: 100 (more than 60 days) counts
        /// as set, so the dialog is skipped, and -1 (zero days or less) counts as clear. A missing
        /// key or value, a stored 0, or an error gives false; any other stored value gives true.
        /// </summary>
        public static bool _GetSkipFlag(int iSkipIndex, string regKey)
        {
            try
            {
                bool bFlag = false;

                if (iSkipIndex < 0 || 10 < iSkipIndex) return iSkipIndex > 10;

                string keyName = string.Format(@"SkipFlag_{0}", iSkipIndex);

                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(regKey))
                {
                    if (key != null)
                    {
                        string value = key.GetValue(keyName)?.ToString() ?? "";
                        bFlag = (value == "0" || value == string.Empty) ? false : true;
                    }
                }

                return bFlag;
            }
            catch (Exception ex)
            {
                TraceLogger.Log("_GetSkipFlag Error (Key=" + regKey + ")", ex);
                return false;
            }
        }

        /// <summary>
        /// Reads an optional DebugDays override from HKCU. Only a DWORD value, which arrives boxed
        /// as int, is accepted. A missing key, a missing value or any other type returns false and
        /// leaves debugDays at 0.
        /// </summary>
        protected static bool _GetDebugDays(out int debugDays, string regKey)
        {
            debugDays = 0;
            try
            {
                bool result = false;
                string keyName = "DebugDays";

                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(regKey))
                {
                    if (key != null)
                    {
                        object value = key.GetValue(keyName);
                        if (value != null && value is int)
                        {
                            int iValue = (int)value;
                            debugDays = iValue;
                            result = true;
                        }
                    }
                }

                return result;
            }
            catch (Exception ex)
            {
                TraceLogger.Log("_GetDebugDays Error (Key=" + regKey + ")", ex);
                return false;
            }
        }

        public void FuncCheckLimit(string str_kind, string str_days, int version, bool isCommand, string str_role)
        {
            try
            {
                TraceLogger.Log($"FuncCheckLimit Start: Kind={str_kind}, Days={str_days}, Ver={version}, Cmd={isCommand}, Role={str_role}");
                // A days string that does not parse leaves days at 0, which leads to the zero-day
                // template.
                int.TryParse(str_days, out days);
                try
                {
                    // INIファイルの存在確認
                    string appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                    string iniPath = Path.Combine(appDataPath, "IJCheckLimit", "IJCheckLimit.ini");
                    // The INI file's presence alone turns the whole check off. If the existence
                    // check itself throws, the error is logged and the check carries on.
                    if (File.Exists(iniPath))
                    {
                        TraceLogger.Log("FuncCheckLimit Skipped: INI file exists.");
                        return;
                    }
                }
                catch (Exception ex)
                {
                    TraceLogger.Log($"Check INI file Error", ex);
                }
                if (string.IsNullOrEmpty(str_kind))
                {
                    TraceLogger.Log("FuncCheckLimit End: str_kind is null or empty.");
                    return;
                }
                // A kind containing Multi is shown only when the role is exactly admin.
                if (0 <= str_kind.IndexOf("Multi") && str_role != "admin")
                {
                    TraceLogger.Log("FuncCheckLimit End: Multi license but not admin.");
                    return;
                }
                string kind = "";

                // SubstituteLicenseType
                string strLicenseType = str_kind.Replace(" - ", "-");
                // Spaced dashes are collapsed first, so "USB - P" matches "USB-P". USB-P must be
                // tested before USB, which is a substring of it and maps to the Subsc code. Trial
                // is tested separately and overrides any earlier match, so "Subscription Trial"
                // becomes Trial.
                if (0 <= strLicenseType.IndexOf("Subscription"))
                {
                    kind = "Subsc";
                }
                else if (0 <= strLicenseType.IndexOf("Maintenance"))
                {
                    kind = "Mente";
                }
                else if (0 <= strLicenseType.IndexOf("USB-P"))
                {
                    kind = "USB-P";
                }
                else if (0 <= strLicenseType.IndexOf("USB"))
                {
                    kind = "Subsc";
                }

                if (0 <= strLicenseType.IndexOf("Trial"))
                {
                    kind = "Trial";
                }

                if (kind.Length == 0)
                {
                    TraceLogger.Log("FuncCheckLimit End: Unknown Kind.");
                    return;
                }

                // SetRegPath
                registryKey = string.Format(@"SOFTWARE\GaltaTro\QUAVIREL {0} {1}\CheckLimit", version, "Subsc");

                // デバッグ日数の上書き
                if (_GetDebugDays(out int debugDays, registryKey))
                {
                    // The override is read from the Subsc path whatever the kind, and it replaces
                    // the parsed days before the bracket is chosen.
                    days = debugDays;
                    TraceLogger.Log($"DebugDays applied: {days}");
                }

                // 正式なパスでスキップフラグを判定
                registryKey = string.Format(@"SOFTWARE\GaltaTro\QUAVIREL {0} {1}\CheckLimit", version, kind);

                // registryKey now holds the kind-specific path, which both this read and the
                // dialog's later write use.
                bool skipFlag = _GetSkipFlag(_GetSkipIndex(days), registryKey);
                // 表示判定
                if (isCommand || !skipFlag)
                {
                    // A command call shows the dialog even when the bracket's flag is set.
                    string str_lastPath;

                    // Template suffix is 0 for zero or fewer days, 1 for exactly one day, and X
                    // otherwise. For example, 12 days with Maintenance gives
                    // IjCheckLimit_Mente_X.xaml in the executing assembly's folder.
                    if (days <= 0)
                    {
                        str_lastPath = string.Format("IjCheckLimit_{0}_{1}.xaml", kind, "0");
                    }
                    else if (days == 1)
                    {
                        str_lastPath = string.Format("IjCheckLimit_{0}_{1}.xaml", kind, "1");
                    }
                    else
                    {
                        str_lastPath = string.Format("IjCheckLimit_{0}_{1}.xaml", kind, "X");
                    }

                    string folderPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? "";
                    templateFileName = Path.Combine(folderPath, str_lastPath);
                    string quavirelIconPath = Path.Combine(folderPath, "ijcadicon.png");

                    TraceLogger.Log("Template: " + templateFileName);

                    if (File.Exists(templateFileName))
                    {
                        // ShowDialog blocks here until the window closes, because it runs through
                        // the host's synchronous Invoke. Stop then ends the UI thread, and
                        // disposal at the end of the block calls Stop again, which returns early
                        // because shutdown has begun.
                        using var ui = new WpfUiHost();
                        ui.Start();

                        ui.ShowDialog(() => new IjCheckLimitMain(quavirelIconPath, templateFileName, days));

                        ui.Stop();
                        TraceLogger.Log("Dialog closed successfully.");
                    }
                    else
                    {
                        TraceLogger.Log("Template file not found: " + templateFileName);
                    }
                }
                else
                {
                    TraceLogger.Log("FuncCheckLimit Skipped: Skip flag is true.");
                }
            }
            catch (Exception ex)
            {
                TraceLogger.Log("FuncCheckLimit CRITICAL ERROR", ex);
            }
        }
    }
}
