/*
 * Runs the built helper in a fresh dotnet child process per call and checks only its exit code and
 * the trimmed stdout line. All runs within one test share that test's temp store file through
 * WEBAUTHN_STUB_STORE, so a credential registered in one run is visible to later runs, and Dispose
 * deletes the file. The tests expect exit 0 on success, 1 when the operation fails, and 2 for bad
 * arguments.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

/// <summary>
/// Starts the built helper as the vault does: mode and ID as arguments in, the one JSON line on
/// stdout and the exit code out. The helper finds the stand-ins from stubs/ beside it, and each
/// test keeps its credentials in a store file of its own.
/// </summary>
public class HelloHelperTests : IDisposable
{
    readonly string store = Path.GetTempFileName();

    public void Dispose() { File.Delete(store); }

    int Run(string device, out string json, params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "HelloHelper.dll"));
        foreach (var a in args) start.ArgumentList.Add(a);
        start.Environment["WEBAUTHN_STUB_STORE"] = store;
        // A null device removes the variable so any value inherited from the runner's environment
        // cannot leak in; "none" and "cancel" select the other device behaviours.
        if (device == null) start.Environment.Remove("WEBAUTHN_STUB_DEVICE");
        else start.Environment["WEBAUTHN_STUB_DEVICE"] = device;
        using (var p = Process.Start(start))
        {
            // Stdout is read to the end before WaitForExit so a full pipe buffer cannot block the
            // child forever.
            json = p.StandardOutput.ReadToEnd().Trim();
            p.WaitForExit();
            return p.ExitCode;
        }
    }

    string Register()
    {
        string json;
        Assert.Equal(0, Run(null, out json, "register"));
        // The ID must be one or more lowercase hex pairs, so "0a1b" matches while an odd-length
        // "abc" does not.
        var m = Regex.Match(json, "^\\{\"ok\":true,\"credId\":\"((?:[0-9a-f]{2})+)\"\\}$");
        Assert.True(m.Success, json);
        return m.Groups[1].Value;
    }

    [Fact]
    public void AvailableFollowsTheDevice()
    {
        string json;
        Assert.Equal(0, Run(null, out json, "available"));
        Assert.Equal("{\"ok\":true,\"available\":true}", json);
        Assert.Equal(0, Run("none", out json, "available"));
        Assert.Equal("{\"ok\":true,\"available\":false}", json);
    }

    [Fact]
    public void RegisteredCredentialAsserts()
    {
        string id = Register();
        string json;
        Assert.Equal(0, Run(null, out json, "assert", id));
        Assert.Equal("{\"ok\":true}", json);
    }

    [Fact]
    public void DeleteIsOkTwiceAndTheCredentialIsGone()
    {
        string id = Register();
        string json;
        Assert.Equal(0, Run(null, out json, "delete", id));
        Assert.Equal("{\"ok\":true}", json);
        // Deleting an ID that is already gone still exits 0, whereas asserting it fails with
        // not_found.
        Assert.Equal(0, Run(null, out json, "delete", id));
        Assert.Equal("{\"ok\":true}", json);
        Assert.Equal(1, Run(null, out json, "assert", id));
        Assert.Equal("{\"ok\":false,\"error\":\"not_found\",\"hr\":\"0x80090011\"}", json);
    }

    [Fact]
    public void CleanupDeletesEveryCredentialAndCounts()
    {
        Register();
        Register();
        string json;
        Assert.Equal(0, Run(null, out json, "cleanup"));
        Assert.Equal("{\"ok\":true,\"deleted\":2,\"failed\":0}", json);
        // A second cleanup counting 0 shows the first one emptied the store.
        Assert.Equal(0, Run(null, out json, "cleanup"));
        Assert.Equal("{\"ok\":true,\"deleted\":0,\"failed\":0}", json);
    }

    [Fact]
    public void CancelledSheetFailsRegister()
    {
        string json;
        Assert.Equal(1, Run("cancel", out json, "register"));
        Assert.Equal("{\"ok\":false,\"error\":\"cancelled\",\"hr\":\"0x800704C7\"}", json);
    }

    [Theory]
    [InlineData]
    [InlineData("assert")]
    [InlineData("assert", "abc")]
    [InlineData("assert", "zz")]
    [InlineData("unknown")]
    public void BadArgumentsExitWith2(params string[] args)
    {
        string json;
        Assert.Equal(2, Run(null, out json, args));
        Assert.Equal("{\"ok\":false,\"error\":\"bad_args\",\"hr\":\"0x00000000\"}", json);
    }
}
