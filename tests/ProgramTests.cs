/*
 * These tests run the program in-process through its entry point, giving it a command name and the
 * path of a JSON options file in the temp directory. They then read HKEY_CURRENT_USER to check
 * which keys and values each command wrote or removed. Each registry test wraps its work in
 * try/finally, so the extension key and the options file are removed even when an assertion fails.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace WindowsNativeUtils.Tests
{
  public class ProgramTests
  {
    // Each test names its own app and extension, so that runs sharing one registry don't meet.
    string appName = "ProgramTestApp" + Guid.NewGuid().ToString("N");
    /// <summary>
    /// With "t" plus the first 8 hex digits, the extension is 9 characters long and has no dot.
    /// </summary>
    string fileExtension = "t" + Guid.NewGuid().ToString("N").Substring(0, 8);

    static void Run(params string[] args) {
      // The arguments go inside an object array because Main takes one string[] parameter; passing
      // args alone would spread its items as separate parameters.
      typeof(WindowsNativeUtils.RegistryOptions).Assembly.EntryPoint.Invoke(null, new object[] { args });
    }
    string WriteOptions(string json) {
      // The file is named after appName, so a later write replaces the earlier file, and the
      // cleanup on the last line can rebuild the path.
      var path = Path.Combine(Path.GetTempPath(), appName + ".json");
      File.WriteAllText(path, json);
      return path;
    }
    string WriteOptions() {
      return WriteOptions("{\"appName\": \"" + appName + "\", \"appDescription\": \"A test app\", " +
        "\"defaultIconPath\": \"/opt/test app/icon.ico\", \"executablePath\": \"/opt/test app/app.exe\", " +
        "\"fileExtension\": \"" + fileExtension + "\"}");
    }
    static object Get(string subKey, string name) {
      // GetValue returns the given default, null, when the key or the value is absent, so the
      // delete checks can assert null.
      return Registry.GetValue("HKEY_CURRENT_USER\\" + subKey, name, null);
    }
    static bool Exists(string subKey) {
      return Registry.CurrentUser.OpenSubKey(subKey) != null;
    }

    [Fact]
    public void GetOsBitPrintsTheOperatingSystemsBitness() {
      var output = new StringWriter();
      var consoleOut = Console.Out;
      Console.SetOut(output);
      // Console output is restored in finally, so a throwing Run doesn't leave later tests writing
      // into this StringWriter.
      try {
        Run("get-os-bit");
      } finally {
        Console.SetOut(consoleOut);
      }
      // Trim removes the line break that the program prints after the bitness.
      Assert.Equal(Environment.Is64BitOperatingSystem ? "x64" : "x86", output.ToString().Trim());
    }

    [Fact]
    public void Windows7RegistersAndUnregistersTheApp() {
      var options = WriteOptions();
      var classPath = @"Software\Classes\" + appName;
      var extensionPath = @"Software\Classes\." + fileExtension + @"\OpenWithProgids";
      try {
        Run("registry-windows7", options);
        Assert.Equal("/opt/test app/icon.ico", Get(classPath + @"\DefaultIcon", ""));
        Assert.Equal(appName, Get(classPath + @"\shell\open", "FriendlyAppName"));
        // Both the executable and %1 are quoted, so the space in "test app" and in opened file
        // paths doesn't split the command.
        Assert.Equal("\"/opt/test app/app.exe\" \"%1\"", Get(classPath + @"\shell\open\command", ""));
        Assert.Equal("", Get(extensionPath, appName));

        Run("delete-registry-windows7", options);
        Assert.False(Exists(classPath));
        Assert.Null(Get(extensionPath, appName));
        // With nothing left to delete, a second uninstall still succeeds.
        Run("delete-registry-windows7", options);
      } finally {
        // The false argument stops this from throwing when the key is already gone. The extension
        // key is deleted here because the checks above only require the app's value to be gone.
        Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\." + fileExtension, false);
        File.Delete(options);
      }
    }

    [Fact]
    public void Windows10RegistersAndUnregistersTheApp() {
      var options = WriteOptions();
      var capabilitiesPath = @"Software\" + appName + @"\Capabilities";
      var classPath = @"Software\Classes\" + appName;
      try {
        Run("registry-windows10", options);
        Assert.Equal(appName, Get(capabilitiesPath, "ApplicationName"));
        Assert.Equal("A test app", Get(capabilitiesPath, "ApplicationDescription"));
        Assert.Equal(appName, Get(capabilitiesPath + @"\FileAssociations", "." + fileExtension));
        Assert.Equal(capabilitiesPath, Get(@"Software\RegisteredApplications", appName));
        Assert.Equal("/opt/test app/icon.ico", Get(classPath + @"\DefaultIcon", ""));
        Assert.Equal("Open", Get(classPath + @"\shell", ""));
        Assert.Equal("\"/opt/test app/app.exe\" \"%1\"", Get(classPath + @"\shell\Open\command", ""));
        // The casing differs from "OpenWithProgids" in the Windows 7 test, but registry key names
        // are case-insensitive.
        Assert.Equal("", Get(@"Software\Classes\." + fileExtension + @"\OpenWithProgIds", appName));

        Run("delete-registry-windows10", options);
        Assert.False(Exists(@"Software\" + appName));
        Assert.False(Exists(classPath));
        Assert.Null(Get(@"Software\RegisteredApplications", appName));
        Assert.Null(Get(@"Software\Classes\." + fileExtension + @"\OpenWithProgIds", appName));
      } finally {
        Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\." + fileExtension, false);
        File.Delete(options);
      }
    }

    /// <summary>
    /// Exceptions from Main reach the test wrapped in a TargetInvocationException, so ThrowsAny,
    /// which accepts derived types, is used.
    /// </summary>
    [Fact]
    public void BadOptionsFileThrowsBeforeWritingAnything() {
      try {
        // The root must be an object.
        Assert.ThrowsAny<Exception>(() => Run("registry-windows10", WriteOptions("[\"" + appName + "\"]")));
        // Every key must be present: this one lacks fileExtension.
        var missingKey = WriteOptions("{\"appName\": \"" + appName + "\", \"appDescription\": \"d\", " +
          "\"defaultIconPath\": \"i\", \"executablePath\": \"e\"}");
        Assert.ThrowsAny<Exception>(() => Run("registry-windows10", missingKey));
        // These checks confirm that neither failed run created the app key or the class key.
        Assert.False(Exists(@"Software\" + appName));
        Assert.False(Exists(@"Software\Classes\" + appName));
      } finally {
        File.Delete(Path.Combine(Path.GetTempPath(), appName + ".json"));
      }
    }
  }
}
