using System;
using System.IO;
using Xunit;

/// <summary>
/// The start: a command's error prints one line and the next command still runs.
/// </summary>
public class StartTests
{
    [Fact]
    public void AnErrorInACommandPrintsALineAndTheNextCommandRuns()
    {
        ServiceListener.Account();
        TextWriter console = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try
        {
            Program.Run(new[] { "filter", "true" });
            Program.Run(new[] { "upload", "str38837", "v", "docs", Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")) });
            Program.Run(new[] { "nosuch" });
            Program.Run(new[] { "settings" });
        }
        finally
        {
            Console.SetOut(console);
        }
        string[] lines = output.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
        Assert.StartsWith("error: usage: filter", lines[0]);
        Assert.StartsWith("error: no such file or folder", lines[1]);
        Assert.StartsWith("error: unknown command", lines[2]);
        Assert.Contains(lines, line => line.StartsWith("RetryCount = "));
    }
}
