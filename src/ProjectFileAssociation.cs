/*
 * Manages a per-user file association for the .zentimer extension under
 * HKEY_CURRENT_USER\Software\Classes. The command line supplies an action, the program path, and
 * for enable an icon path. Enable writes the ProgID's name, icon and open command and lists it
 * under the extension's OpenWithProgids. Disable removes these entries only when the stored
 * command matches this program. Every successful action, status included, prints a JSON object
 * with registered, current and conflict flags. Any failure writes its message to standard error
 * and sets exit code 1.
 */
using Microsoft.Win32;
using System;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;

class ProjectFiles {
    const string Classes = @"Software\Classes\";
    const string ProgId = "Melmevio.Zentimer.Trial.Project";
    const string Extension = ".zentimer";

    [DllImport("shell32.dll")]
    static extern void SHChangeNotify(uint eventId, uint flags, IntPtr item1, IntPtr item2);

    static string Read(string key, string name) {
        // A missing key or value yields an empty string, so callers treat "" as not set.
        using (var found = Registry.CurrentUser.OpenSubKey(key)) return found == null ? "" : Convert.ToString(found.GetValue(name, ""));
    }

    static void Write(string key, string name, string value) {
        using (var created = Registry.CurrentUser.CreateSubKey(key))
            created.SetValue(name, value, RegistryValueKind.String);
    }

    /// <summary>
    /// For example, C:\App\t.exe becomes "C:\App\t.exe" "%1", so paths with spaces stay whole and
    /// the shell substitutes the opened file for %1.
    /// </summary>
    static string Command(string executable) { return "\"" + executable + "\" \"%1\""; }

    static void Main(string[] args) {
        try {
            if (args.Length < 2) throw new Exception("Missing project association command.");
            string action = args[0], program = System.IO.Path.GetFullPath(args[1]);
            string key = Classes + ProgId, extensionKey = Classes + Extension;
            // Read before acting so that disable can compare the registered command with this
            // program's command.
            string command = Read(key + @"\shell\open\command", "");
            if (action == "enable") {
                if (args.Length != 3 || !System.IO.File.Exists(program) || !System.IO.File.Exists(args[2]))
                    throw new Exception("Keep the app and its icon in a writable folder before registering project files.");
                // A quote inside either path would break the quoting used in the command and
                // DefaultIcon values.
                if (program.Contains("\"") || args[2].Contains("\"")) throw new Exception("Invalid application path.");
                Write(key, "", "Zentimer project");
                Write(key + @"\DefaultIcon", "", "\"" + System.IO.Path.GetFullPath(args[2]) + "\",0");
                Write(key + @"\shell\open\command", "", Command(program));
                Write(extensionKey + @"\OpenWithProgids", ProgId, "");
                // The extension's default ProgID is claimed only when empty, so an existing
                // handler is left in place.
                if (Read(extensionKey, "") == "") Write(extensionKey, "", ProgId);
                SHChangeNotify(0x08000000, 0, IntPtr.Zero, IntPtr.Zero);
            } else if (action == "disable") {
                // Refuses to remove an association whose command points at a different executable
                // path.
                if (command != Command(program)) throw new Exception("This association belongs to another copy of Zentimer.");
                using (var found = Registry.CurrentUser.OpenSubKey(extensionKey, true))
                    if (found != null && Convert.ToString(found.GetValue("", "")) == ProgId) found.DeleteValue("", false);
                using (var found = Registry.CurrentUser.OpenSubKey(extensionKey + @"\OpenWithProgids", true))
                    if (found != null) found.DeleteValue(ProgId, false);
                // Removes the ProgID key together with its icon and shell subkeys; false means a
                // missing key raises no error.
                Registry.CurrentUser.DeleteSubKeyTree(key, false);
                SHChangeNotify(0x08000000, 0, IntPtr.Zero, IntPtr.Zero);
            } else if (action != "status") {
                throw new Exception("Unknown project association command.");
            }
            // Re-read so the report reflects the state after enable or disable.
            command = Read(key + @"\shell\open\command", "");
            string userProgId = Read(@"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\" + Extension + @"\UserChoice", "ProgId");
            string defaultProgId = Read(extensionKey, "");
            // For conflict, an Explorer user choice of another ProgID counts first; only without a
            // user choice does a different default ProgID on the extension count.
            Console.Write(new JavaScriptSerializer().Serialize(new {
                registered = command != "",
                current = command == Command(program),
                conflict = (userProgId != "" && userProgId != ProgId) || (userProgId == "" && defaultProgId != "" && defaultProgId != ProgId)
            }));
        } catch (Exception error) { Console.Error.Write(error.Message); Environment.ExitCode = 1; }
    }
}
