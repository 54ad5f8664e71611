/*
 * Launches the game after, when needed, replacing its AppData.exe companion with a copy embedded
 * in this assembly. In normal mode, Main looks for the install folder by passing a chain of
 * candidates to Validate and stops at the first that passes. The candidates are the command-line
 * argument, that argument joined with TROPICO_FILENAME, this launcher's folder, three current-user
 * registry values and a fixed folder. Main then hashes AppData.exe with Md5File, and on a match
 * with one known digest relaunches itself elevated in "hotfix" mode, which overwrites the file.
 * The game is started last. Registry reads go through GetRegKey, which calls the advapi32
 * functions directly.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Windows.Forms;

namespace Trp5Hotfix
{
    internal static class Program
    {
        private const string TROPICO_FILENAME = "Tropico5.exe";
        /// <summary>
        /// Validate requires this file beside the game executable, and hotfix mode only writes to a
        /// target with this name, compared case-insensitively.
        /// </summary>
        private const string APPDATA_FILENAME = "AppData.exe";
     
        /// <summary>
        /// Returns a Win32 error code; zero means phkResult holds an open handle that must later go
        /// to RegCloseKey.
        /// </summary>
        [DllImport("Advapi32.dll", EntryPoint="RegOpenKeyEx")]        
        private static extern uint RegOpenKeyEx(UIntPtr hKey,String lpSubKey,uint ulOptions,int samDesired,out IntPtr phkResult);

        [DllImport("Advapi32.dll", EntryPoint = "RegCloseKey")]
        private static extern uint RegCloseKey(IntPtr hKey);      

        /// <summary>
        /// lpcbData goes in as the buffer size in bytes and comes back as the size written or
        /// needed; lpType receives the value's registry type.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "RegQueryValueEx")]
        public static extern int RegQueryValueEx( IntPtr hKey, string lpValueName,int lpReserved,ref uint lpType, System.Text.StringBuilder lpData, ref uint lpcbData);

        /// <summary>
        /// Returns the folder of the given executable path only when both that file and an
        /// AppData.exe beside it exist, else null; an exception, for example from a malformed path,
        /// also gives null. For "D:\Games\T5\Tropico5.exe" with both files present the result is
        /// "D:\Games\T5".
        /// </summary>
        private static string Validate(string tropico5ExecutableFilepathTest) {
            try
            {
                string fullname = Path.GetFullPath(tropico5ExecutableFilepathTest);
                if (!File.Exists(fullname))
                {
                    return null;
                }
                // The folder is taken from the argument as given, so a relative argument gives a
                // relative folder.
                string directoryName = Path.GetDirectoryName(tropico5ExecutableFilepathTest);
                if (!File.Exists(Path.Combine(directoryName, APPDATA_FILENAME)))
                {
                    return null;
                }
                return directoryName;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Under UAC a non-elevated process of an administrator account is not in this role, which
        /// is why Main relaunches itself with the runas verb.
        /// </summary>
        internal static bool IsRunAsAdmin()
        {
            WindowsIdentity current = WindowsIdentity.GetCurrent();
            WindowsPrincipal principal = new WindowsPrincipal(current);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// Returns the MD5 digest as 32 lowercase hex characters, two per byte. The file is read
        /// through a 1 MiB buffer with read sharing; a missing or locked file throws to the caller.
        /// </summary>
        internal static string Md5File(string filename)
        {
            byte[] hash;
            using (FileStream stream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read, 0x100000))
            {
                MD5CryptoServiceProvider provider = new MD5CryptoServiceProvider();
                hash = provider.ComputeHash(stream);
                provider.Clear();
            }
            StringBuilder builder = new StringBuilder(0x20);
            foreach (byte hashByte in hash)
            {
                builder.Append(hashByte.ToString("x2"));
            }

            return builder.ToString();
        }

        [STAThread]
        private static int Main(string[] args)
        {
            // Elevated child mode, reached from the relaunch below with "hotfix" and the quoted
            // AppData.exe path. Exit code 0 tells the waiting parent that the file was replaced.
            if (args.Length >= 1 && args[0] == "hotfix")
            {
                if (!IsRunAsAdmin())
                {
                    MessageBox.Show("Needs to be run as an administrator", "Tropico 5 Hotfix", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    return 1;
                }
                try
                {
                    // Only an existing file named AppData.exe is overwritten; any other target
                    // falls through to return 1.
                    if (File.Exists(args[1]) && Path.GetFileName(args[1]).Equals(APPDATA_FILENAME, StringComparison.InvariantCultureIgnoreCase))
                    {
                        byte[] appDataExe;
                        try
                        {
                            // The resource name is the default namespace plus the embedded file
                            // name; a missing resource gives a null stream, so the reader
                            // constructor throws and the catch reports it.
                            var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Trp5Hotfix.AppData.exe");
                            using (BinaryReader reader = new BinaryReader(stream))
                            {
                                appDataExe = reader.ReadBytes((int)stream.Length);
                            }
                        }
                        catch (Exception)
                        {
                            MessageBox.Show("Could not extract hotfix data (1)", "Tropico 5 Hotfix", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                            return 1;
                        }
                        
                        // Clearing attributes such as read-only is tried first; its failure is
                        // only remembered and reported if the write then fails too.
                        string attributesError = null;
                        try
                        {
                            File.SetAttributes(args[1], FileAttributes.Normal);
                        }
                        catch (Exception ex)
                        {
                            attributesError = ex.Message;
                        }
                        try
                        {
                            File.WriteAllBytes(args[1], appDataExe);
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show("Could not apply hotfix data (1)\n" + ((attributesError != null) ? (attributesError + "\n") : "") + ex.Message, "Tropico 5 Hotfix", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                            return 1;
                        }
                        return 0;
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("An error occured while hotfixing:\n" + ex.Message, "Tropico 5 Hotfix", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                }
                return 1;
            }

            // Holds the install folder once a candidate passes Validate; each later lookup runs
            // only while this is still null.
            string RightPath = null;           

            // The first argument may name either the executable itself or its folder.
            if (args.Length != 0)
            {
                if (RightPath == null)
                {
                    RightPath = Validate(args[0]);
                }

                if (RightPath == null)
                {
                    RightPath = Validate(Path.Combine(args[0], TROPICO_FILENAME));
                }
            }
            if (RightPath == null)
            {
                RightPath = Validate(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, TROPICO_FILENAME));
            }
            string path = null;
            if (RightPath == null)
            {
                try
                {
                    // Only the folder of the uninstall command is used, joined with
                    // TROPICO_FILENAME; quotes at either end are stripped first.
                    path = GetRegKey(RegHive.HKEY_CURRENT_USER, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Tropico5", "UninstallString");
                    if (!string.IsNullOrEmpty(path))
                    {
                        path = path.Trim(new char[] { '"' });
                        RightPath = Validate(Path.Combine(Path.GetDirectoryName(path), TROPICO_FILENAME));
                    }
                }
                catch { }

            }
            if (RightPath == null)
            {
                try
                {
                    // The empty value name reads the key's default value, which is passed to
                    // Validate as the full executable path.
                    path = GetRegKey(RegHive.HKEY_CURRENT_USER, @"Software\Microsoft\Windows\CurrentVersion\App Paths\Tropico5.exe", "");
                    if (!string.IsNullOrEmpty(path))
                    {
                        path = path.Trim(new char[] { '"' });
                        RightPath = Validate(path);
                    }
                }
                catch { }
            }
            if (RightPath == null)
            {
                try
                {
                    // The icon path is passed to Validate as the executable path itself.
                    path = GetRegKey(RegHive.HKEY_CURRENT_USER, @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Tropico5", "DisplayIcon");
                    if (!string.IsNullOrEmpty(path))
                    {
                        path = path.Trim(new char[] { '"' });
                        RightPath = Validate(path); 
                    }
                }
                catch { }
            }
            if (RightPath == null)
            {
                // Last fallback is a fixed install folder.
                RightPath = Validate(@"C:\Program Files (x86)\Quatetro Media\Tropico 5\Tropico5.exe");
            }
            if (RightPath == null)
            {
                MessageBox.Show("Tropico 5 installation not found", "Tropico 5 Hotfix", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return 1;
            }

            string appDataHash = null;
            try
            {
                // Failure to hash is fatal because the decision to hotfix depends on the digest.
                appDataHash = Md5File(Path.Combine(RightPath, APPDATA_FILENAME));
            }
            catch (Exception ex)
            {
                MessageBox.Show(String.Format("Could not read file '{0}'", Path.Combine(RightPath, APPDATA_FILENAME)) + "\n" + ex.Message, "Tropico 5 Hotfix", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return 1;
            }

            // Only an AppData.exe with this one digest is replaced; any other copy is left as it
            // is and the game starts directly.
            if (String.Equals(appDataHash, "773bfc192bd19da76e0c83af56b9fcec", StringComparison.InvariantCultureIgnoreCase))
            {
                // Relaunches this same executable with the runas verb, which together with
                // UseShellExecute shows an elevation prompt; declining it makes Process.Start
                // throw, handled below.
                ProcessStartInfo info = new ProcessStartInfo();
                info.UseShellExecute = true;
                info.WorkingDirectory = Environment.CurrentDirectory;
                info.FileName = Application.ExecutablePath;
                info.Verb = "runas";
                // The path is quoted so that spaces keep it one argument, which reaches the child
                // as args[1].
                info.Arguments = "hotfix \"" + (Path.Combine(RightPath, APPDATA_FILENAME)) + "\"";
                Process process;
                try
                {
                    process = Process.Start(info);
                }
                catch (Exception)
                {
                    MessageBox.Show("Could not hotfix Tropico 5 installation (1)", "Information", MessageBoxButtons.OK, MessageBoxIcon.Asterisk); 
                    return 1;
                }
                try
                {
                    // The parent blocks until the elevated child finishes, so the game never
                    // starts before the file is replaced.
                    process.WaitForExit();
                }
                catch { }
                if (process.ExitCode != 0)
                {
                    MessageBox.Show("Could not hotfix Tropico 5 installation (2)", "Information", MessageBoxButtons.OK, MessageBoxIcon.Asterisk); 
                    return 1;
                }
            }

            try
            {
                // Starts the game with its own folder as working directory; a launch error is
                // ignored and Main still returns 0.
                ProcessStartInfo info = new ProcessStartInfo();
                info.UseShellExecute = true;
                info.WorkingDirectory = RightPath;
                info.FileName = Path.Combine(RightPath, TROPICO_FILENAME);
                Process.Start(info);
            }
            catch { }

            return 0;
        }

        /// <summary>
        /// Tries the 64-bit registry view first, then the 32-bit view, and returns the first
        /// non-empty string or null.
        /// </summary>
        private static string GetRegKey(UIntPtr hive, string key, string property)
        {
            string result = GetRegistryKey64(hive, key, property);
            if (!string.IsNullOrEmpty(result))
            {
                return result;
            }

            result = GetRegistryKey32(hive, key, property);
            if (!string.IsNullOrEmpty(result))
            {
                return result;
            }
            return null;
        }

        public static string GetRegistryKey64(UIntPtr inHive, string inKeyName, string inPropertyName)
        {
            return GetRegistryKey(inHive, inKeyName, RegSAM.WOW64_64Key, inPropertyName);
        }

        public static string GetRegistryKey32(UIntPtr inHive, string inKeyName, string inPropertyName)
        {
            return GetRegistryKey(inHive, inKeyName, RegSAM.WOW64_32Key, inPropertyName);
        }

        /// <summary>
        /// Opens the key for querying in the requested view and reads one value into a fixed
        /// buffer; the handle is closed in finally on every path. A failed open gives null, while a
        /// value that cannot be read leaves the builder empty and gives an empty string.
        /// </summary>
        public static string GetRegistryKey(UIntPtr inHive, string inKeyName, RegSAM in32or64key, string inPropertyName)
        {
            try
            {
                IntPtr sKey = IntPtr.Zero;
                try
                {
                    if (RegOpenKeyEx(inHive, inKeyName, 0, ((int)RegSAM.QueryValue) | ((int)in32or64key), out sKey) != 0)
                    {
                        return null;
                    }
 
                    if (sKey == IntPtr.Zero)
                    {
                        return null;
                    }

                    // valueType is received and not used. dataSize is the buffer size in bytes.
                    // With the default ANSI marshalling that is 1024 characters, and the builder's
                    // extra slot holds the terminator.
                    uint valueType = 0, dataSize = 1024;
                    StringBuilder sb = new StringBuilder(1025);
                    RegQueryValueEx(sKey, inPropertyName, 0, ref valueType, sb, ref dataSize);
                    return sb.ToString();
                }
                finally
                {
                    if (sKey != IntPtr.Zero) RegCloseKey(sKey);
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Access mask bits for RegOpenKeyEx. WOW64_32Key and WOW64_64Key select a registry view
        /// and are ORed with an access right; Read and Execute share one value.
        /// </summary>
        public enum RegSAM
        {
            QueryValue = 0x0001,
            SetValue = 0x0002,
            CreateSubKey = 0x0004,
            EnumerateSubKeys = 0x0008,
            Notify = 0x0010,
            CreateLink = 0x0020,
            WOW64_32Key = 0x0200,
            WOW64_64Key = 0x0100,
            WOW64_Res = 0x0300,
            Read = 0x00020019,
            Write = 0x00020006,
            Execute = 0x00020019,
            AllAccess = 0x000f003f
        }

        /// <summary>
        /// Predefined root key handles passed as hKey; only HKEY_CURRENT_USER is used in this file.
        /// </summary>
        public static class RegHive
        {
            public static UIntPtr HKEY_LOCAL_MACHINE = new UIntPtr(0x80000002u);
            public static UIntPtr HKEY_CURRENT_USER = new UIntPtr(0x80000001u);
        }
    }
}
