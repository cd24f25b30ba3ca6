/*
 * A command-line tool that registers or removes a per-user file association under
 * HKEY_CURRENT_USER in the Windows registry. The first argument picks the action, and the second
 * names a JSON file that LoadRegistryOptions reads into a RegistryOptions. The install branches
 * write a ProgID under Software\Classes with an icon and an open command, then list it in the
 * extension's OpenWithProgids key. The Windows 10 branch also writes Capabilities and
 * RegisteredApplications entries. The delete branches remove the same keys and values through two
 * helpers that skip anything absent, and a further action prints the operating system's bitness.
 */
using System;
using System.IO;
using System.Json;

namespace WindowsNativeUtils
{
  /// <summary>
  /// Holds the five strings read from the JSON file, which Main combines into registry key paths,
  /// value names and data.
  /// </summary>
  public class RegistryOptions
  {
    public string appName;
    public string appDescription;
    public string defaultIconPath;
    public string executablePath;
    public string fileExtension;
  }

  class Program
  {
    /// <summary>
    /// Deletes subKey and everything beneath it. When the key does not exist, OpenSubKey returns
    /// null and nothing happens, so a delete branch can run again without failing at this step.
    /// </summary>
    static void DeleteRegistryKey(Microsoft.Win32.RegistryKey key, string subKey) {
      Microsoft.Win32.RegistryKey openKey = key.OpenSubKey(subKey);
      if (openKey != null) {
        // The handle only tells that the key exists, so it is closed before the tree is deleted.
        openKey.Close();
        key.DeleteSubKeyTree(subKey);
      }
    }
    /// <summary>
    /// Opens subKey writable and removes one named value. Passing false to DeleteValue means a
    /// missing value raises no error, and a missing key is skipped, so both absences are tolerated.
    /// </summary>
    static void DeleteRegistryValue(Microsoft.Win32.RegistryKey key, string subKey, string value) {
      Microsoft.Win32.RegistryKey openKey = key.OpenSubKey(subKey, true);
      if (openKey != null) {
        openKey.DeleteValue(value, false);
        // Without this the handle stays open until the process exits.
        openKey.Close();
      }
    }
    /// <summary>
    /// Reads the whole file, parses it as JSON and takes each field by its exact key from the root
    /// object. When Main passes an empty path because no second argument was given, the
    /// StreamReader constructor throws ArgumentException.
    /// </summary>
    static RegistryOptions LoadRegistryOptions(string filePath) {
      using (StreamReader r = new StreamReader(filePath)) {
        string text = r.ReadToEnd();
        JsonObject jsonObject = JsonValue.Parse(text) as JsonObject;
        return new RegistryOptions {
          appName = (string)jsonObject["appName"],
          appDescription = (string)jsonObject["appDescription"],
          defaultIconPath = (string)jsonObject["defaultIconPath"],
          executablePath = (string)jsonObject["executablePath"],
          fileExtension = (string)jsonObject["fileExtension"]
        };
      }
    }
    /// <summary>
    /// Each branch compares the first argument exactly, so at most one branch runs. An unknown or
    /// missing action does nothing, and the process exits normally.
    /// </summary>
    [STAThread]
    static void Main(string[] args)
    {
      var method = "";
      if (args.Length > 0) {
        method = args[0];
      }
      // Windows 7
      if (method == "registry-windows7") {
        var filePath = "";
        if (args.Length > 1) {
          filePath = args[1];
        }

        var registryOptions = LoadRegistryOptions(filePath);
        var appName = registryOptions.appName;
        var defaultIconPath = registryOptions.defaultIconPath;
        var executablePath = registryOptions.executablePath;
        var fileExtension = registryOptions.fileExtension;

        // With appName "MyApp" and fileExtension "txt", the ProgID key is Software\Classes\MyApp
        // and the extension key is Software\Classes\.txt\OpenWithProgids. The dot is added here,
        // so a JSON value of ".txt" would become "..txt".
        var appNamePath = @"Software\Classes\" + appName;
        var defaultIconKeyPath = appNamePath + @"\DefaultIcon";
        var openCommandPath = appNamePath + @"\shell" + @"\open";
        var commandPath = openCommandPath + @"\command";
        var extensionPath = @"Software\Classes\." + fileExtension + @"\OpenWithProgids";

        // SetValue creates any missing keys along the path, and an empty name writes the key's
        // default value.
        Microsoft.Win32.Registry.SetValue($"HKEY_CURRENT_USER\\{defaultIconKeyPath}", "", defaultIconPath, Microsoft.Win32.RegistryValueKind.String);
        Microsoft.Win32.Registry.SetValue($"HKEY_CURRENT_USER\\{openCommandPath}", "FriendlyAppName", appName, Microsoft.Win32.RegistryValueKind.String);
        // Quoting the executable and %1 keeps paths that contain spaces as single arguments, and
        // the shell replaces %1 with the path of the file being opened.
        Microsoft.Win32.Registry.SetValue($"HKEY_CURRENT_USER\\{commandPath}", "", $"\"{executablePath}\" \"%1\"", Microsoft.Win32.RegistryValueKind.String);
        // The ProgID is written as the value name with empty data, because the name, not the data,
        // lists the app under the extension.
        Microsoft.Win32.Registry.SetValue($"HKEY_CURRENT_USER\\{extensionPath}", appName, "", Microsoft.Win32.RegistryValueKind.String);
      }

      // Windows 7
      if (method == "delete-registry-windows7") {
        var filePath = "";
        if (args.Length > 1) {
          filePath = args[1];
        }

        var registryOptions = LoadRegistryOptions(filePath);
        var appName = registryOptions.appName;
        var fileExtension = registryOptions.fileExtension;

        var appNamePath = @"Software\Classes\" + appName;
        var extensionPath = @"Software\Classes\." + fileExtension + @"\OpenWithProgids";

        // Removes the whole ProgID tree, then only this app's entry in OpenWithProgids, leaving
        // the extension key and other apps' entries in place.
        DeleteRegistryKey(Microsoft.Win32.Registry.CurrentUser, appNamePath);
        DeleteRegistryValue(Microsoft.Win32.Registry.CurrentUser, extensionPath, appName);
      }

      // Windows 10
      if (method == "registry-windows10") {
        var filePath = "";
        if (args.Length > 1) {
          filePath = args[1];
        }

        var registryOptions = LoadRegistryOptions(filePath);
        var appName = registryOptions.appName;
        var appDescription = registryOptions.appDescription;
        var defaultIconPath = registryOptions.defaultIconPath;
        var executablePath = registryOptions.executablePath;
        var fileExtension = registryOptions.fileExtension;

        // Capabilities lives under Software\appName, outside Classes. Its path is also stored as
        // the data of this app's RegisteredApplications value below.
        var applicationRegPath = @"Software\" + appName + @"\Capabilities";
        var fileAssociationPath = @"Software\" + appName + @"\Capabilities\FileAssociations";
        var defaultIconKeyPath = @"Software\Classes\" + appName + @"\DefaultIcon";
        var shellPath = @"Software\Classes\" + appName + @"\shell";
        var openCommandPath = shellPath + @"\Open";
        var commandPath = openCommandPath + @"\command";
        var extensionPath = @"Software\Classes\." + fileExtension + @"\OpenWithProgIds";

        Microsoft.Win32.Registry.SetValue($"HKEY_CURRENT_USER\\{applicationRegPath}", "ApplicationName", appName, Microsoft.Win32.RegistryValueKind.String);
        Microsoft.Win32.Registry.SetValue($"HKEY_CURRENT_USER\\{applicationRegPath}", "ApplicationDescription", appDescription, Microsoft.Win32.RegistryValueKind.String);
        Microsoft.Win32.Registry.SetValue($"HKEY_CURRENT_USER\\Software\\RegisteredApplications", appName, applicationRegPath, Microsoft.Win32.RegistryValueKind.String);
        Microsoft.Win32.Registry.SetValue($"HKEY_CURRENT_USER\\{defaultIconKeyPath}", "", defaultIconPath, Microsoft.Win32.RegistryValueKind.String);
        // The shell key's default value names the verb used by default, here the Open subkey whose
        // command is written next.
        Microsoft.Win32.Registry.SetValue($"HKEY_CURRENT_USER\\{shellPath}", "", "Open", Microsoft.Win32.RegistryValueKind.String);
        Microsoft.Win32.Registry.SetValue($"HKEY_CURRENT_USER\\{commandPath}", "", $"\"{executablePath}\" \"%1\"", Microsoft.Win32.RegistryValueKind.String);
        Microsoft.Win32.Registry.SetValue($"HKEY_CURRENT_USER\\{extensionPath}", appName, "", Microsoft.Win32.RegistryValueKind.String);
        // Inside Capabilities, the value name is the dotted extension and its data is the ProgID,
        // for example ".txt" mapped to "MyApp".
        Microsoft.Win32.Registry.SetValue($"HKEY_CURRENT_USER\\{fileAssociationPath}", $".{fileExtension}", appName, Microsoft.Win32.RegistryValueKind.String);
      }

      // Windows 10
      if (method == "delete-registry-windows10") {
        var filePath = "";
        if (args.Length > 1) {
          filePath = args[1];
        }

        var registryOptions = LoadRegistryOptions(filePath);
        var appName = registryOptions.appName;
        var fileExtension = registryOptions.fileExtension;

        // Deleting Software\appName also removes the Capabilities subtree beneath it, so neither
        // Capabilities path needs its own delete.
        var applicationRegPath = @"Software\" + appName;
        var appNamePath = @"Software\Classes\" + appName;
        var extensionPath = @"Software\Classes\." + fileExtension + @"\OpenWithProgIds";

        DeleteRegistryKey(Microsoft.Win32.Registry.CurrentUser, applicationRegPath);
        DeleteRegistryKey(Microsoft.Win32.Registry.CurrentUser, appNamePath);
        DeleteRegistryValue(Microsoft.Win32.Registry.CurrentUser, "Software\\RegisteredApplications", appName);
        DeleteRegistryValue(Microsoft.Win32.Registry.CurrentUser, extensionPath, appName);
      }

      if (method == "get-os-bit") {
        // Reports the operating system's bitness rather than the process's, so a 32-bit process on
        // 64-bit Windows still prints x64.
        Console.WriteLine(Environment.Is64BitOperatingSystem ? "x64" : "x86");
      }
    }
  }
}
