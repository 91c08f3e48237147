/*
 * Each case drives the service only through files: Start writes Config.xml and a Shop.mdf whose
 * text is unique to the folder, then the asserts read log.txt, the files in Bak and the Time value
 * read back from Config.xml. Start must run before any wait or assert, and Dispose undoes it: it
 * stops the service through its lock file, kills the stub and deletes the folder. InstallTests
 * only checks that installutil succeeds on the built service and prints OnAfterInstall.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

// Each case runs the service under mono-service, in a folder of its own, against the SQL Server
// stand-in of stubs/ started in that folder.
public class ServiceTests : IDisposable
{
    static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
    readonly string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    Process server;

    void Start(string time, string database)
    {
        Directory.CreateDirectory(Path.Combine(dir, "Bak"));
        Directory.CreateDirectory(Path.Combine(dir, "data"));
        File.WriteAllText(Path.Combine(dir, "data", "Shop.mdf"), "Shop " + dir);
        // Port 0 makes the OS pick a free port, which is released at once so the stub can bind it.
        TcpListener free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        int port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        File.WriteAllText(Path.Combine(dir, "Config.xml"), "<Config><Set><Time>" + time + "</Time><Frequency>1</Frequency><Server>127.0.0.1," + port
            + "</Server><User>sa</User><Pwd>pw</Pwd><DataBase>" + database + "</DataBase></Set></Config>");
        // The relative "data" argument resolves against dir, so the stub reads the Shop.mdf
        // written above, and its password pw matches Config.xml.
        server = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(Bin, "SqlServer.exe") + "\" pw data " + port) { WorkingDirectory = dir, UseShellExecute = false });
        ProcessStartInfo service = new ProcessStartInfo("mono-service", "-d:" + dir + " -l:" + dir + "/lock \"" + Path.Combine(Bin, "DataBaseBakupServer.exe") + "\"") { UseShellExecute = false };
        // Lets Mono read paths as Windows does, so that a path with a stray backslash fails as it would there.
        service.EnvironmentVariables["MONO_IOMAP"] = "all";
        // The mono-service launcher exits once the service is running in the background, so the
        // log is then polled for the start line.
        Process.Start(service).WaitForExit();
        WaitFor("数据库备份服务启动");
    }

    void Stop()
    {
        // The lock file holds the service's process id, and kill sends it a termination signal,
        // which the service logs as its stop line.
        Process.Start("kill", File.ReadAllText(Path.Combine(dir, "lock")).Trim()).WaitForExit();
        WaitFor("数据库备份服务关闭");
    }

    string Log()
    {
        // The log may not exist yet, so a read error counts as an empty log and polling goes on.
        try { return File.ReadAllText(Path.Combine(dir, "log.txt")); }
        catch (IOException) { return ""; }
    }

    int Count(string text)
    {
        return Regex.Matches(Log(), Regex.Escape(text)).Count;
    }

    string Time()
    {
        return Regex.Match(File.ReadAllText(Path.Combine(dir, "Config.xml")), "<Time>(.*)</Time>").Groups[1].Value;
    }

    void WaitFor(string text)
    {
        // Polls up to 300 times at 200 ms, about 60 seconds, before the assert fails.
        for (int i = 0; i < 300 && Count(text) == 0; i++)
            Thread.Sleep(200);
        Assert.Contains(text, Log());
    }

    [Fact]
    public void StartAndStopLogEachLineOnce()
    {
        Start(DateTime.Today.ToString("yyyy-MM-dd"), "Shop");
        Stop();
        Assert.Equal(1, Count("数据库备份服务启动"));
        Assert.Equal(1, Count("数据库备份服务关闭"));
    }

    [Theory]
    [InlineData("")]
    [InlineData("2000-01-01")]
    public void BackupIsMadeWhenNoneOrOldOneIsRecorded(string time)
    {
        Start(time, "Shop");
        WaitFor("备份数据库成功");
        string bak = Assert.Single(Directory.GetFiles(Path.Combine(dir, "Bak")));
        Assert.Matches(@"^\d{12}\.bak$", Path.GetFileName(bak));
        Assert.Equal(File.ReadAllText(Path.Combine(dir, "data", "Shop.mdf")), File.ReadAllText(bak));
        Assert.Equal(DateTime.Today.ToString("yyyy-MM-dd"), Time());
        Assert.Equal(1, Count("开始备份操作"));
    }

    [Fact]
    public void NoBackupWhenTodaysIsRecorded()
    {
        Start(DateTime.Today.ToString("yyyy-MM-dd"), "Shop");
        // Waiting for the completion line keeps an empty Bak folder from passing only because the
        // service had not yet run.
        WaitFor("备份操作完成");
        Assert.Empty(Directory.GetFiles(Path.Combine(dir, "Bak")));
    }

    [Fact]
    public void UnknownDatabaseIsLoggedAndNotRecorded()
    {
        Start("", "Nope");
        WaitFor("备份数据库失败!原因可能是Database 'Nope' does not exist.");
        Assert.Empty(Directory.GetFiles(Path.Combine(dir, "Bak")));
        Assert.Equal("", Time());
    }

    public void Dispose()
    {
        // The lock file exists only once Start launched the service, so a case that failed earlier
        // skips Stop.
        if (File.Exists(Path.Combine(dir, "lock")))
            Stop();
        if (server != null)
            server.Kill();
        Directory.Delete(dir, true);
    }
}

public class InstallTests
{
    [Fact]
    public void InstallutilRunsProjectInstaller()
    {
        Process p = Process.Start(new ProcessStartInfo("mono", "/usr/lib/mono/4.5/installutil.exe DataBaseBakupServer.exe") { WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory, UseShellExecute = false, RedirectStandardOutput = true });
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        Assert.Equal(0, p.ExitCode);
        Assert.Contains("OnAfterInstall", output);
    }
}
