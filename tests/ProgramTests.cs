using System;
using System.IO;
using Xunit;

namespace WindowsNativeUtils.Tests
{
  public class ProgramTests
  {
    static void Run(params string[] args) {
      typeof(WindowsNativeUtils.RegistryOptions).Assembly.EntryPoint.Invoke(null, new object[] { args });
    }

    [Fact]
    public void GetOsBitPrintsTheOperatingSystemsBitness() {
      var output = new StringWriter();
      var consoleOut = Console.Out;
      Console.SetOut(output);
      try {
        Run("get-os-bit");
      } finally {
        Console.SetOut(consoleOut);
      }
      Assert.Equal(Environment.Is64BitOperatingSystem ? "x64" : "x86", output.ToString().Trim());
    }
  }
}
