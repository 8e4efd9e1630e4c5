/*
 * Each test gets its own engine on a fresh GUID-named temporary folder, deleted afterwards, and
 * drives the engine executable through LocalModelEngine. The tests cover install progress and
 * repair, planning and generation with and without translation, engine errors passed on as
 * messages, cancellation, and StudioForm.WavDuration on hand-built RIFF bytes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using TalreRen.LocalTtsStudio;
using Xunit;

// LocalModelEngine driving the engine beside the exe, on a model folder whose path needs quoting.
public sealed class EngineTests : IDisposable
{
    readonly string temp = Path.Combine(Path.GetTempPath(), "tts-engine-" + Guid.NewGuid().ToString("N"));
    readonly LocalModelEngine engine;
    /// <summary>
    /// The folder name holds a space and quotes, so every command line passes it through Quote's
    /// escaping: its last part arrives as model \"folder\" 1 inside the surrounding quotes.
    /// </summary>
    public EngineTests() { engine = new LocalModelEngine(Path.Combine(temp, "model \"folder\" 1")); }
    public void Dispose() { try { Directory.Delete(temp, true); } catch (IOException) { } }

    SpokenResult Generate(string text, string voice, string language, int speed, string source, string wav)
    {
        engine.Generate(text, voice, language, speed, wav, CancellationToken.None, null, source);
        return new JavaScriptSerializer().Deserialize<SpokenResult>(File.ReadAllText(wav + ".json"));
    }

    [Fact]
    public void InstallShowsProgressAndRepairPutsBackADeletedFile()
    {
        Assert.False(engine.ModelReady);
        int last = -1;
        engine.Install(CancellationToken.None, (value, stage) => last = value);
        Assert.Equal(100, last);
        Assert.True(engine.ModelReady);
        // M2.wav is listed in manifest.txt, so its loss makes ModelReady false until Install runs
        // again.
        File.Delete(Path.Combine(engine.ModelFolder, "voices", "M2.wav"));
        Assert.False(engine.ModelReady);
        engine.Install(CancellationToken.None, null);
        Assert.True(engine.ModelReady);
    }

    [Fact]
    public void GeneratesSpeechAndTranslatesAfterTheTranslatorIsInstalled()
    {
        engine.Install(CancellationToken.None, null);
        Directory.CreateDirectory(temp);
        string english = Path.Combine(temp, "en.wav"), russian = Path.Combine(temp, "ru.wav"), spanish = Path.Combine(temp, "es.wav");
        Assert.Equal("Hello there.", Generate("Hello there.", "F1", "en", 100, "en", english).text);
        var plan = engine.Plan("Добро пожаловать.", "auto", "ru", CancellationToken.None);
        Assert.Equal(("ru", 0), (plan.source, plan.missing_keys.Length));
        Assert.Equal("ru", Generate("Добро пожаловать.", "M2", "ru", 90, plan.source, russian).target);
        Assert.NotEqual(File.ReadAllBytes(english), File.ReadAllBytes(russian));
        // The English text needs en-es, which is not yet installed, so the plan lists that one key
        // with a non-zero size.
        plan = engine.Plan("Hello. How are you?", "auto", "es", CancellationToken.None);
        Assert.Equal("en", plan.source);
        Assert.Equal(new[] { "en-es" }, plan.missing_keys);
        Assert.True(plan.download_bytes > 0);
        engine.InstallTranslation("en", "es", CancellationToken.None, null);
        Assert.Empty(engine.Plan("Hello. How are you?", "en", "es", CancellationToken.None).missing_keys);
        Assert.Contains("Cómo", Generate("Hello. How are you?", "F3", "es", 105, "en", spanish).text);
        Assert.True(StudioForm.WavDuration(spanish) > 0.5);
    }

    [Fact]
    public void EngineFailuresSurfaceTheirMessage()
    {
        var missing = Assert.Throws<IOException>(() => engine.Generate("Hello.", "F1", "en", 100, Path.Combine(temp, "x.wav"), CancellationToken.None, null, "en"));
        Assert.Contains("not installed", missing.Message);
        // Detection gives en, so the plan needs EN → RU; the engine's error text reaches the
        // caller as the IOException message through Run.
        Assert.Contains("EN → RU", Assert.Throws<IOException>(() => engine.Plan("Hello, how are you?", "auto", "ru", CancellationToken.None)).Message);
    }

    // The cancel arrives with the engine's first progress line; a killed engine writes nothing more.
    [Fact]
    public void CancellingKillsTheEngine()
    {
        engine.Install(CancellationToken.None, null);
        string wav = Path.Combine(temp, "long.wav");
        using var cancel = new CancellationTokenSource();
        var watch = Stopwatch.StartNew();
        // Two thousand copies of the sentence, about 44,000 characters, keep the engine busy well
        // past its first progress line.
        Assert.ThrowsAny<OperationCanceledException>(() => engine.Generate(new StringBuilder().Insert(0, "A long text to speak. ", 2000).ToString(), "F1", "en", 100, wav, cancel.Token, (value, stage) => cancel.Cancel(), "en"));
        Thread.Sleep(3000);
        Assert.False(File.Exists(wav + ".json"));
        // Eight seconds, the three-second wait included, bounds how long the kill and the
        // exception may take.
        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(8));
    }

    /// <summary>
    /// The RIFF size is left zero; each chunk is its four-letter id, its length and its body, with
    /// one zero byte after an odd body that the length does not count.
    /// </summary>
    static byte[] Wav(params (string id, byte[] body)[] chunks)
    {
        var stream = new MemoryStream();
        var writer = new BinaryWriter(stream);
        writer.Write(Encoding.ASCII.GetBytes("RIFF")); writer.Write(0u); writer.Write(Encoding.ASCII.GetBytes("WAVE"));
        foreach (var (id, body) in chunks) { writer.Write(Encoding.ASCII.GetBytes(id)); writer.Write((uint)body.Length); writer.Write(body); if (body.Length % 2 == 1) writer.Write((byte)0); }
        return stream.ToArray();
    }

    /// <summary>
    /// Only the byte rate, at offset 8 of the 16-byte fmt body, is set; every other field is zero.
    /// </summary>
    static byte[] Format(uint byteRate) { var body = new byte[16]; BitConverter.GetBytes(byteRate).CopyTo(body, 8); return body; }

    [Fact]
    public void WavDurationSkipsOddChunkPaddingAndRefusesIncompleteFiles()
    {
        Directory.CreateDirectory(temp);
        string path = Path.Combine(temp, "test.wav");
        File.WriteAllBytes(path, Wav(("LIST", new byte[3]), ("fmt ", Format(8000)), ("data", new byte[16000])));
        // The padded three-byte LIST comes first, so fmt and data are found only when the pad byte
        // is skipped; 16000 data bytes at 8000 bytes a second give 2.0.
        Assert.Equal(2.0, StudioForm.WavDuration(path));
        var cut = Wav(("fmt ", Format(8000)), ("data", new byte[16000]));
        // Cutting 100 bytes leaves the data chunk claiming more bytes than the file holds.
        File.WriteAllBytes(path, cut.Take(cut.Length - 100).ToArray());
        Assert.Contains("incomplete", Assert.Throws<IOException>(() => StudioForm.WavDuration(path)).Message);
    }
}
