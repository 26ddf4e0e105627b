using System;
using System.IO;
using Xunit;

/// <summary>
/// The start: a command's error prints one line and the next command still runs; a filter's
/// comparison must be one its condition takes; an imported vault is addressed to its account.
/// </summary>
public class StartTests
{
    /// <summary>Runs the commands as the start does and returns the lines they print.</summary>
    private static string[] Run(params string[][] commands)
    {
        TextWriter console = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try
        {
            foreach (string[] command in commands)
                Program.Run(command);
        }
        finally
        {
            Console.SetOut(console);
        }
        return output.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
    }

    [Fact]
    public void AnErrorInACommandPrintsALineAndTheNextCommandRuns()
    {
        ServiceListener.Account();
        string[] lines = Run(new[] { "filter", "true" },
            new[] { "upload", "str38837", "v", "docs", Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")) },
            new[] { "nosuch" },
            new[] { "settings" });
        Assert.StartsWith("error: usage: filter", lines[0]);
        Assert.StartsWith("error: no such file or folder", lines[1]);
        Assert.StartsWith("error: unknown command", lines[2]);
        Assert.Contains(lines, line => line.StartsWith("RetryCount = "));
    }

    [Fact]
    public void AComparisonTheConditionDoesNotTakeIsRefusedAndNotSaved()
    {
        FileMatchCondition[] saved = AppStore.Instance.PersistentEntries;
        try
        {
            Assert.StartsWith("error: ", Assert.Single(Run(new[] { "filter", "false", "FileName", "GreaterThan", "*.log" })));
            Assert.Equal(saved.Length, AppStore.Instance.PersistentEntries.Length);
        }
        finally
        {
            AppStore.Instance.PersistentEntries = saved;
        }
    }

    [Fact]
    public void AnImportedVaultIsAddressedToItsAccount()
    {
        using (var l = new ServiceListener(r => ServiceListener.Response.Json("{}")))
        {
            CloudAccount account = ServiceListener.Account();
            account.AddOption(new XmlItem(StringTable.a(38837), "shared", "123456789012"));
            Program.Run(new[] { "vault", StringTable.a(38837), "shared" });
            Assert.Equal("/123456789012/shared", Assert.Single(l.Requests).Path);
        }
    }
}
