/*
 * Runs LocalTTSStudio.exe and LocalTTSStudio-Setup.exe from the test output folder with their test
 * switches and checks exit codes and the files they write. Where a test needs the model or the
 * en-es translator, it first installs them in this process through LocalModelEngine, into the
 * folder that Preferences gives for the test's data folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using TalreRen.LocalTtsStudio;
using Xunit;

// Each test runs the built programs as a user does, with the per-user data folder in a fresh
// temporary folder; the tests that share this process's data folder run one after another.
[Collection("data folder")]
public sealed class StudioTests : IDisposable
{
    static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
    readonly string temp = Path.Combine(Path.GetTempPath(), "tts-test-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Started programs inherit this variable, so on a platform where the local application-data
    /// folder follows XDG_DATA_HOME, both this process and the programs it starts resolve
    /// AppPaths.InData under temp/data.
    /// </summary>
    public StudioTests() { Directory.CreateDirectory(temp); Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(temp, "data")); }
    public void Dispose() { try { Directory.Delete(temp, true); } catch (IOException) { } }

    /// <summary>
    /// With no preferences.json in the fresh data folder, Load gives the default, Model inside that
    /// folder.
    /// </summary>
    static string ModelFolder => Preferences.Load().ModelFolder;

    int Run(string exe, params string[] args)
    {
        // Each argument goes through Quote, so a path with a space such as "Install root" arrives
        // as one argument.
        var info = new ProcessStartInfo(Path.Combine(Bin, exe), string.Join(" ", args.Select(LocalModelEngine.Quote))) { UseShellExecute = false, RedirectStandardOutput = true };
        using var process = Process.Start(info)!;
        // Standard output is drained before waiting, so a child that writes a lot cannot stall on
        // a full pipe; the wait is capped at five minutes.
        process.StandardOutput.ReadToEnd();
        Assert.True(process.WaitForExit(300000), exe + " did not finish");
        return process.ExitCode;
    }

    [Fact]
    public void StartsAndLaysOutAtTwoScales()
    {
        Assert.Equal(0, Run("LocalTTSStudio.exe", "--ui-self-test"));
        string shots = Path.Combine(temp, "layout");
        foreach (string factor in new[] { "1.0", "1.25" })
        {
            Assert.Equal(0, Run("LocalTTSStudio.exe", "--layout-test", shots, factor));
            // Each scale factor must leave a normal and a minimum-size screenshot; any FAILED file
            // in the folder fails the test.
            Assert.True(File.Exists(Path.Combine(shots, "scale-" + factor + ".png")) && File.Exists(Path.Combine(shots, "scale-minimum-" + factor + ".png")));
        }
        Assert.Empty(Directory.GetFiles(shots, "FAILED*"));
    }

    [Fact]
    public void SelfTestNeedsTheInstalledModel()
    {
        // Exit code 1 with the fresh data folder, then 0 once the model is installed where
        // Preferences points.
        Assert.Equal(1, Run("LocalTTSStudio.exe", "--self-test"));
        new LocalModelEngine(ModelFolder).Install(CancellationToken.None, null);
        Assert.Equal(0, Run("LocalTTSStudio.exe", "--self-test"));
    }

    // Installs the model and the en-es translator as the studio does, then runs the program's own
    // end-to-end check: generation in three languages, playback, export, cancellation, persistence.
    [Fact]
    public void AcceptanceRunPasses()
    {
        var engine = new LocalModelEngine(ModelFolder);
        engine.Install(CancellationToken.None, null);
        engine.InstallTranslation("en", "es", CancellationToken.None, null);
        string result = Path.Combine(temp, "acceptance");
        Assert.Equal(0, Run("LocalTTSStudio.exe", "--acceptance-test", result));
        Assert.False(File.Exists(Path.Combine(result, "FAILED.txt")));
        var checks = File.ReadAllLines(Path.Combine(result, "acceptance.txt"));
        Assert.Equal(12, checks.Length);
        Assert.All(checks, line => Assert.StartsWith("PASS ", line));
        Assert.Contains("Cómo", File.ReadAllText(Path.Combine(result, "spanish-spoken.txt")));
        var wavs = new[] { "english.wav", "russian.wav", "spanish.wav" }.Select(name => File.ReadAllBytes(Path.Combine(result, name))).ToList();
        // Three distinct base64 strings mean the three generated files all differ from one another
        // byte for byte.
        Assert.Equal(3, wavs.Select(Convert.ToBase64String).Distinct().Count());
    }

    [Fact]
    public void PreferencesSurviveARestartAndBadFilesGiveDefaults()
    {
        var saved = Preferences.Load();
        Assert.Equal(("F1", "en", 100, "auto"), (saved.Voice, saved.Language, saved.Speed, saved.SourceLanguage));
        saved.Voice = "M3"; saved.Speed = 120; saved.SourceLanguage = "es"; saved.AutoPlay = true; saved.ModelFolder = Path.Combine(temp, "models");
        saved.Save();
        var loaded = Preferences.Load();
        Assert.Equal(("M3", 120, "es", true, saved.ModelFolder), (loaded.Voice, loaded.Speed, loaded.SourceLanguage, loaded.AutoPlay, loaded.ModelFolder));
        // Malformed JSON makes Load fall back to the defaults, so Speed is 100 again.
        File.WriteAllText(AppPaths.InData("preferences.json"), "{ not json");
        Assert.Equal(100, Preferences.Load().Speed);
    }

    [Fact]
    public void SetupInstallsItsPayloadAndRemovesIt()
    {
        string root = Path.Combine(temp, "Install root");
        // Installing twice into the same root checks that setup succeeds over an existing install.
        for (int i = 0; i < 2; i++) Assert.Equal(0, Run("LocalTTSStudio-Setup.exe", "--test-root", root));
        var files = Directory.GetFiles(root).Select(Path.GetFileName).OrderBy(name => name).ToArray();
        Assert.Equal(new[] { "LICENSE", "LocalTTSEngine.exe", "LocalTTSStudio.exe", "LocalTTSStudio.ico", "MODEL_LICENSE.txt", "NOTICE.md", "PYTHON_LICENSE.txt", "README.md", "THIRD_PARTY_LICENSES.txt", "TRANSLATION_LICENSES.txt" }, files);
        // Every installed file must match the one beside the tests byte for byte.
        Assert.All(files, name => Assert.Equal(File.ReadAllBytes(Path.Combine(Bin, name!)), File.ReadAllBytes(Path.Combine(root, name!))));
        Assert.Equal(0, Run("LocalTTSStudio-Setup.exe", "--uninstall-test-root", root));
        Assert.False(Directory.Exists(root));
    }
}
