using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Ellefen.Key;
using Xunit;

namespace Tests.KeyTool;

// Runs the key tool as its user does: the built program, with the key folder set to a temporary one.
public class KeyToolTests : IDisposable
{
    private readonly string _keyDir = Directory.CreateTempSubdirectory("keytool").FullName;

    public void Dispose() => Directory.Delete(_keyDir, true);

    private (int code, string stdout, string stderr) Run(string[] args, string[]? runAs = null)
    {
        string dll = typeof(GarraRix).Assembly.Location;
        // With runAs, setpriv runs dotnet as another user, and its options come before "dotnet".
        var psi = new ProcessStartInfo(runAs == null ? "dotnet" : "setpriv") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in runAs ?? []) psi.ArgumentList.Add(a);
        if (runAs != null) psi.ArgumentList.Add("dotnet");
        psi.ArgumentList.Add(dll);
        foreach (var a in args) psi.ArgumentList.Add(a);
        psi.Environment[GarraRix.KeyDirEnv] = _keyDir;
        // Gives dotnet a writable home even when run as user 65534.
        psi.Environment["DOTNET_CLI_HOME"] = Path.GetTempPath();
        using var p = Process.Start(psi)!;
        string o = p.StandardOutput.ReadToEnd(), e = p.StandardError.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, o.Trim(), e);
    }

    [Fact]
    public void InitInfoSignSelftestRepairDelete()
    {
        var info = Run(["info"]);
        // With no key, info still prints JSON but exits 1.
        Assert.Equal(1, info.code);
        Assert.False(JsonDocument.Parse(info.stdout).RootElement.GetProperty("exists").GetBoolean());

        var init = Run(["init"]);
        Assert.Equal((0, "created"), (init.code, init.stdout));
        Assert.Equal("already exists (unchanged)", Run(["init"]).stdout);

        info = Run(["info"]);
        Assert.Equal(0, info.code);
        var json = JsonDocument.Parse(info.stdout).RootElement;
        Assert.True(json.GetProperty("exists").GetBoolean());
        Assert.Equal(32, json.GetProperty("key_id").GetString()!.Length);

        var sign = Run(["sign", "n1.box-1"]);
        Assert.Equal(0, sign.code);
        using var pub = ECDsa.Create();
        pub.ImportSubjectPublicKeyInfo(Convert.FromBase64String(json.GetProperty("public_key").GetString()!), out _);
        // The signature is raw r‖s (P1363), which selftest reports as 64 bytes.
        Assert.True(pub.VerifyData(Encoding.UTF8.GetBytes("n1.box-1"), Convert.FromBase64String(sign.stdout),
            HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation));

        var self = Run(["selftest"]);
        Assert.Equal(0, self.code);
        Assert.Contains("sign+verify=OK (sig 64 bytes)", self.stdout);

        var fix = Run(["fix-acl"]);
        Assert.Equal((0, "acl updated"), (fix.code, fix.stdout));
        if (!OperatingSystem.IsWindows())
            Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.GroupRead | UnixFileMode.OtherRead,
                File.GetUnixFileMode(Path.Combine(_keyDir, "device_key.p8")));
        // repair reports init's result and fix-acl's joined by a comma.
        Assert.Equal("already exists (unchanged), acl updated", Run(["repair"]).stdout);

        Assert.Equal("deleted", Run(["delete"]).stdout);
        Assert.Equal("not found", Run(["delete"]).stdout);
        Assert.Equal("created, acl updated", Run(["repair"]).stdout);
    }

    [Theory]
    [InlineData("sign")]
    [InlineData("frobnicate")]
    [InlineData("info a b")]
    public void UsageErrorsExitTwo(string args)
    {
        var r = Run(args.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        Assert.Equal(2, r.code);
        Assert.Contains("EllefenKeyTool", r.stderr);
    }

    [Fact]
    public void SignWithoutKeyFails()
    {
        var r = Run(["sign", "x"]);
        Assert.Equal(1, r.code);
        Assert.StartsWith("ERROR", r.stderr);
        Assert.Equal(1, Run(["selftest"]).code);
    }

    [Fact]
    public void WriteCommandsNeedAdmin()
    {
        // Runs only as root on Unix; anywhere else it returns and passes without checking.
        if (OperatingSystem.IsWindows() || !Environment.IsPrivilegedProcess) return;
        Assert.Equal(0, Run(["init"]).code);
        Assert.Equal(0, Run(["fix-acl"]).code);
        // With the folder writable by all, a refused write cannot come from the folder's own mode.
        File.SetUnixFileMode(_keyDir, (UnixFileMode)Convert.ToInt32("777", 8));
        // User and group 65534, with no supplementary groups.
        string[] nobody = ["--reuid=65534", "--regid=65534", "--clear-groups"];
        foreach (var cmd in new[] { "init", "fix-acl", "repair", "delete" })
        {
            var r = Run([cmd], nobody);
            Assert.Equal(1, r.code);
            Assert.Contains("UnauthorizedAccessException", r.stderr);
        }
        // A standard user can still use the key that root made and opened to all users.
        Assert.Equal(0, Run(["selftest"], nobody).code);
        Assert.Equal(0, Run(["info"], nobody).code);
    }
}
