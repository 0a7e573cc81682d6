/*
 * Runs the launcher end to end against a fresh temporary data folder and checks its labels,
 * button, log, loaded level and the files it leaves. Each test builds any manifest or cache it
 * needs, then calls Run, which hosts the launcher with console output captured and fill values
 * recorded. Version packing is tested directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class LauncherTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance per test, so each test gets its own empty folder, and Dispose
    /// deletes it.
    /// </summary>
    private readonly string mDataPath = Directory.CreateTempSubdirectory().FullName;
    private readonly List<float> mFills = new List<float>();
    private readonly StringWriter mLog = new StringWriter();

    public void Dispose()
    {
        Directory.Delete(mDataPath, true);
    }

    private string ContentPath { get { return Path.Combine(mDataPath, "Library", "content"); } }

    private string CachePath { get { return Path.Combine(mDataPath, "Cache"); } }

    /// <summary>
    /// Console output is swapped for mLog so that log text can be asserted. The finally restores it
    /// even when the launcher throws.
    /// </summary>
    private LauncherHost Run()
    {
        var console = Console.Out;
        Console.SetOut(mLog);
        try
        {
            var host = new LauncherHost(mDataPath);
            // The host reports a fill only when it differs from the last one, so mFills holds each
            // distinct progress value in order.
            host.Run(mFills.Add);
            return host;
        }
        finally
        {
            Console.SetOut(console);
        }
    }

    private void WriteManifest(string contentList)
    {
        Directory.CreateDirectory(ContentPath);
        File.WriteAllText(Path.Combine(ContentPath, "content.json"), "{\"ContentList\":" + contentList + "}");
    }

    private string Entry(string md5, string path)
    {
        return "{\"MD5\":\"" + md5 + "\",\"NativePath\":\"" + path + "\"}";
    }

    /// <summary>
    /// Convert.ToHexString gives uppercase hex, which is what the manifests are written with.
    /// </summary>
    private static string Md5Of(string path)
    {
        using (var stream = File.OpenRead(path))
            return Convert.ToHexString(MD5.HashData(stream));
    }

    [Fact]
    public void StartUpShowsTheBaseVersionAndGoesOnWithoutContent()
    {
        // With no manifest under Library/content, the expected outcome is the base version, the
        // CheckSum label and a move on to the next level.
        var host = Run();

        Assert.Equal("0.0.1.0(Base) Base package", host.Launcher.CtrlVersion.text);
        Assert.Contains("version: 0.0.1.0  description: Base package  base[revision: 0  assetbundle: 1  verint: 1]", mLog.ToString());
        Assert.Equal("Label(CheckSum)", host.ShownMessages);
        Assert.Equal("Second", Application.loadedLevelName);
    }

    [Fact]
    public void CacheIsClearedOnlyWhenTheBaseVersionChanges()
    {
        var cached = Path.Combine(CachePath, "bundle");
        Directory.CreateDirectory(CachePath);
        File.WriteAllText(cached, "x");
        Run();
        Assert.Empty(Directory.GetFileSystemEntries(CachePath));
        Assert.Equal("0.0.1.0", PlayerPrefs.GetString("LastBaseVersion"));

        File.WriteAllText(cached, "x");
        // The recorded version now matches, so the cached file must survive.
        Run();
        Assert.True(File.Exists(cached));

        // An older recorded version makes the base version differ again, so the cache is cleared
        // once more.
        PlayerPrefs.SetString("LastBaseVersion", "0.0.0.0");
        Run();
        Assert.False(File.Exists(cached));
        Assert.Equal("0.0.1.0", PlayerPrefs.GetString("LastBaseVersion"));
    }

    [Fact]
    public void MatchingContentIsHashedWithRisingProgressAndGoesOn()
    {
        var file = Path.Combine(mDataPath, "big.bin");
        // 64 << 20 is 64 MiB of zeros, large enough for hashing to span several frames and report
        // fills between 0 and 1.
        using (var stream = File.Create(file))
            stream.SetLength(64 << 20);
        WriteManifest("[" + Entry(Md5Of(file), file) + "," + Entry("", "") + "]");

        var host = Run();

        // Equal to its sorted copy means the fill never went down.
        Assert.Equal(mFills.OrderBy(fill => fill), mFills);
        Assert.Contains(mFills, fill => fill > 0 && fill < 1);
        Assert.Equal("Label(CheckSum)", host.ShownMessages);
        Assert.Equal("Second", Application.loadedLevelName);
        Assert.True(File.Exists(Path.Combine(ContentPath, "content.json")));
    }

    [Theory]
    [InlineData("damaged", "[{\"MD5\":\"00000000000000000000000000000000\",\"NativePath\":\"{file}\"}]")]
    [InlineData("missing", "[{\"MD5\":\"{md5}\",\"NativePath\":\"{file}.missing\"}]")]
    [InlineData("not an array", "{\"MD5\":\"{md5}\",\"NativePath\":\"{file}\"}")]
    [InlineData("no MD5", "[{\"NativePath\":\"{file}\"}]")]
    public void BadContentIsWipedAndShowsDamagedWithTheButton(string fault, string contentList)
    {
        var file = Path.Combine(mDataPath, "a.txt");
        File.WriteAllText(file, "abc");
        WriteManifest(contentList.Replace("{file}", file).Replace("{md5}", Md5Of(file)));

        var host = Run();

        // The content folder must still exist, since GetFileSystemEntries throws on a missing
        // folder. It is expected to be empty.
        Assert.Empty(Directory.GetFileSystemEntries(ContentPath));
        Assert.Equal("Label(Damaged)", host.ShownMessages);
        // The fault text labels which case failed.
        Assert.True(host.Launcher.CtrlDeleteBtn.activeSelf, fault);
        Assert.False(host.Launcher.CtrlProgressNode.activeSelf);
        Assert.Equal("Second", Application.loadedLevelName);
    }

    [Fact]
    public void SecondLauncherDisablesItself()
    {
        var first = new LauncherHost(mDataPath);
        // Only Awake runs on the first host, so its launcher holds the instance when the second
        // starts.
        first.Call("Awake");
        var second = new LauncherHost(mDataPath);
        second.Run(mFills.Add);
        var instance = Launcher.Instance;
        // Ends the first launcher as a scene change would.
        first.Call("OnDestroy");

        Assert.Same(first.Launcher, instance);
        Assert.False(second.Launcher.enabled);
        // No fills means the second launcher never ran a frame after its Awake.
        Assert.Empty(mFills);
        Assert.Equal("Launcher", Application.loadedLevelName);
    }

    [Fact]
    public void ToVersionIntPacksThreePartsAndRejectsPartsOver255()
    {
        // The first three parts fill one byte each, giving 1 << 16 | 2 << 8 | 255 = 0x0102FF. The
        // fourth part, 9, is dropped.
        Assert.Equal(0x0102FF, Launcher.ToVersionInt("1.2.255.9"));
        Assert.Throws<Exception>(() => Launcher.ToVersionInt("1.256.0"));
    }
}
