using System;
using System.IO;
using Microsoft.Tools.WindowsInstallerXml;
using Xunit;

public class ZWixHelperTests
{
    static int Run(string commandLine, out string log)
    {
        var output = new StringWriter();
        // Console output is redirected so that MsiHost's message lines and result name end up in
        // the returned log.
        Console.SetOut(output);
        int result = MsiHost.Program.Main(new[] { "ZWixHelper!ZWixHelper.ZWixHelper.QuietExecAndMsgOut", "CustomActionData=" + commandLine });
        log = output.ToString();
        return result;
    }

    [Fact]
    public void RunsTheCommandAndLogsItsOutput()
    {
        string log;
        Assert.Equal(0, Run("\"sh\" -c \"echo out; echo err >&2\"", out log));
        Assert.Contains("Info: \"sh\" -c \"echo out; echo err >&2\"", log);
        // The command's stdout and stderr lines arrive together in a single Info message.
        Assert.Contains("Info: Info :" + Environment.NewLine + "out" + Environment.NewLine + "err", log);
    }

    [Theory]
    [InlineData("true")]
    [InlineData("\"true\"")]
    public void RunsAProgramWithNoArguments(string commandLine)
    {
        string log;
        Assert.Equal(0, Run(commandLine, out log));
    }

    [Theory]
    [InlineData("sh -c \"echo failed; exit 3\"", "Error: Error :\nfailed")]
    [InlineData("", "Error: Error : empty programm name")]
    public void FailsTheAction(string commandLine, string message)
    {
        string log;
        // 1603 is the value of ActionResult.Failure.
        Assert.Equal(1603, Run(commandLine, out log));
        // Expected texts are written with "\n", so they are converted to the platform newline
        // before matching.
        Assert.Contains(message.Replace("\n", Environment.NewLine), log);
    }

    [Fact]
    public void LoadsAsWixExtension()
    {
        Assert.IsType<ZWixHelper.ZWixHelper>(WixExtension.Load(typeof(ZWixHelper.ZWixHelper).Assembly.Location));
    }
}
