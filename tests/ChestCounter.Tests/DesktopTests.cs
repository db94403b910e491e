/*
 * Runs the desktop executable under mono with --smoke and expects exit code 0.
 */
namespace ChestCounter.Tests;

public class DesktopTests
{
    [Fact]
    public void SmokeFindsAgentAndParser() =>
        Assert.Equal(0, Built.Run(Built.Start("mono", Path.Combine(Built.Desktop, "ChestCounter.Desktop.exe"), "--smoke")).Code);
}
