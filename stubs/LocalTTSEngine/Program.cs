// Stand-in for LocalTTSEngine.exe, the bundled neural speech model (Supertonic 3) and neural translator
// that the studio drives and that cannot be had here. It answers the same command line, and does the
// real work with Debian's espeak-ng (speech) and apertium (translation):
//   --install FOLDER                          renders a sample of each voice and writes manifest.txt
//   --self-test FOLDER                        speaks a short phrase; fails when the model is not installed
//   --plan FOLDER SOURCE TARGET               (text on stdin) prints {source, missing_keys, download_bytes}
//   --install-translation FOLDER SOURCE TARGET  checks and records the translator SOURCE-TARGET
//   --generate FOLDER WAV VOICE LANGUAGE SPEED SOURCE  (text on stdin) writes WAV and WAV.json
// Progress goes to standard output as "PROGRESS value stage" lines, errors to standard error.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

internal static class Program
{
    static readonly string[] Voices = { "F1", "F2", "F3", "F4", "F5", "M1", "M2", "M3", "M4", "M5" };
    static readonly Dictionary<string, string> Apertium = new() { ["en"] = "eng", ["es"] = "spa", ["fr"] = "fra", ["de"] = "deu", ["ru"] = "rus" };
    static readonly Dictionary<string, string[]> CommonWords = new()
    {
        ["en"] = new[] { "the", "and", "is", "are", "you", "to", "of", "it", "how", "this", "hello", "what", "your" },
        ["es"] = new[] { "el", "la", "los", "las", "y", "es", "que", "de", "en", "un", "una", "cómo", "hola", "estás", "por" },
        ["fr"] = new[] { "le", "la", "les", "et", "est", "vous", "je", "un", "une", "des", "du", "bonjour", "pas", "dans" },
        ["de"] = new[] { "der", "die", "das", "und", "ist", "ich", "nicht", "sie", "ein", "eine", "wie", "hallo", "zu", "mit" },
    };

    static int Main(string[] args)
    {
        try
        {
            string folder = args[1];
            switch (args[0])
            {
                case "--install": Install(folder); break;
                case "--self-test": SelfTest(folder); break;
                case "--plan": Plan(folder, args[2], args[3], ReadText()); break;
                case "--install-translation": InstallTranslation(folder, args[2] + "-" + args[3]); break;
                case "--generate": Generate(folder, args[2], args[3], args[4], int.Parse(args[5]), args[6], ReadText()); break;
                default: throw new ArgumentException("Unknown command " + args[0] + ".");
            }
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex is IndexOutOfRangeException ? "Missing arguments." : ex.Message);
            return 1;
        }
    }

    static string ReadText() => new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false)).ReadToEnd();

    static void Progress(int value, string? stage) => Console.WriteLine("PROGRESS " + value + (stage == null ? "" : " " + stage));

    static void Install(string folder)
    {
        Directory.CreateDirectory(Path.Combine(folder, "voices"));
        var manifest = new List<string>();
        for (int i = 0; i < Voices.Length; i++)
        {
            Progress(i * 100 / Voices.Length, "Installing voice " + Voices[i] + " (" + (i + 1) + " of " + Voices.Length + ")…");
            string name = "voices/" + Voices[i] + ".wav";
            Speak("en", Voices[i], 100, "This is voice " + Voices[i] + " of Local TTS Studio.", Path.Combine(folder, name));
            manifest.Add(name + "\t" + new FileInfo(Path.Combine(folder, name)).Length);
        }
        File.WriteAllLines(Path.Combine(folder, "manifest.txt"), manifest);
        Progress(100, "Model installed.");
    }

    static void RequireModel(string folder)
    {
        string manifest = Path.Combine(folder, "manifest.txt");
        if (!File.Exists(manifest) || File.ReadAllLines(manifest).Any(line => !File.Exists(Path.Combine(folder, line.Split('\t')[0]))))
            throw new IOException("The speech model is not installed in " + folder + ". Choose Install model.");
    }

    static void SelfTest(string folder)
    {
        RequireModel(folder);
        string wav = Path.Combine(Path.GetTempPath(), "LocalTTSEngine-" + Guid.NewGuid().ToString("N") + ".wav");
        try
        {
            Speak("en", "F1", 100, "Local speech is ready.", wav);
            if (new FileInfo(wav).Length <= 44) throw new IOException("The self-test produced no audio.");
            Console.WriteLine("SELF-TEST PASS " + folder);
        }
        finally { File.Delete(wav); }
    }

    static string Detect(string text)
    {
        if (text.Any(c => c >= '\u0400' && c <= '\u04FF')) return "ru";
        var words = Regex.Matches(text.ToLowerInvariant(), @"\p{L}+").Cast<Match>().Select(m => m.Value).ToList();
        return CommonWords.OrderByDescending(language => words.Count(language.Value.Contains)).First().Key;
    }

    // The apertium mode of a pair, such as eng-spa for en-es; a pair that apertium lacks is refused.
    static string Mode(string pair)
    {
        string[] languages = pair.Split('-');
        string mode = "/usr/share/apertium/modes/" + Apertium[languages[0]] + "-" + Apertium[languages[1]] + ".mode";
        if (!File.Exists(mode)) throw new IOException("No local translator is available for " + pair.ToUpperInvariant().Replace("-", " → ") + ".");
        return mode;
    }

    static bool Installed(string folder, string pair) => File.Exists(Path.Combine(folder, "translators.txt")) && File.ReadAllLines(Path.Combine(folder, "translators.txt")).Contains(pair);

    static void Plan(string folder, string source, string target, string text)
    {
        if (source == "auto") source = Detect(text);
        var missing = new List<string>();
        long bytes = 0;
        if (source != target && !Installed(folder, source + "-" + target))
        {
            string pair = source + "-" + target;
            missing.Add(pair);
            // The size of the linguistic data that the pair's mode reads.
            bytes = Regex.Matches(File.ReadAllText(Mode(pair)), "'(/[^']+)'").Cast<Match>().Select(m => m.Groups[1].Value).Distinct().Where(File.Exists).Sum(path => new FileInfo(path).Length);
        }
        Console.WriteLine(new JavaScriptSerializer().Serialize(new { source, missing_keys = missing, download_bytes = bytes }));
    }

    static void InstallTranslation(string folder, string pair)
    {
        Mode(pair);
        Progress(30, "Checking the translator " + pair.ToUpperInvariant().Replace("-", " → ") + "…");
        if (Translate(pair, "Hello.").Trim().Length == 0) throw new IOException("The translator " + pair + " gave no output.");
        Directory.CreateDirectory(folder);
        File.AppendAllText(Path.Combine(folder, "translators.txt"), pair + Environment.NewLine);
        Progress(100, "Translator installed.");
    }

    static void Generate(string folder, string wav, string voice, string language, int speed, string source, string text)
    {
        RequireModel(folder);
        if (!File.Exists(Path.Combine(folder, "voices", voice + ".wav"))) throw new IOException("The voice " + voice + " is not installed.");
        Progress(10, "Loading the local speech model…");
        string spoken = text;
        if (source != language)
        {
            string pair = source + "-" + language;
            Mode(pair);
            if (!Installed(folder, pair)) throw new IOException("The translator " + pair.ToUpperInvariant().Replace("-", " → ") + " is not installed.");
            Progress(30, "Translating locally…");
            spoken = Translate(pair, text).Trim();
        }
        Progress(50, "Generating speech…");
        Speak(language, voice, speed, spoken, wav);
        File.WriteAllText(wav + ".json", new JavaScriptSerializer().Serialize(new { source, target = language, text = spoken }), new UTF8Encoding(false));
        Progress(100, null);
    }

    static string Translate(string pair, string text)
    {
        using var process = Start("apertium", "-u " + Path.GetFileNameWithoutExtension(Mode(pair)), text);
        string output = process.StandardOutput.ReadToEnd();
        Finish(process, "apertium");
        return output;
    }

    // espeak-ng writes a WAV to a pipe with unknown sizes, which are filled in once all is written.
    static void Speak(string language, string voice, int speed, string text, string wav)
    {
        using var process = Start("espeak-ng", "-b 1 --stdout -v " + language + "+" + voice.ToLowerInvariant() + " -s " + 175 * speed / 100, text);
        using (var file = File.Create(wav))
        {
            process.StandardOutput.BaseStream.CopyTo(file);
            Finish(process, "espeak-ng");
            if (file.Length < 44) throw new IOException("espeak-ng produced no audio.");
            var writer = new BinaryWriter(file);
            file.Position = 4; writer.Write((uint)(file.Length - 8));
            file.Position = 40; writer.Write((uint)(file.Length - 44));
            writer.Flush();
        }
    }

    static Process Start(string program, string arguments, string input)
    {
        var info = new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8 };
        info.EnvironmentVariables["LC_ALL"] = "C.UTF-8";
        var process = Process.Start(info)!;
        byte[] bytes = new UTF8Encoding(false).GetBytes(input);
        process.StandardInput.BaseStream.Write(bytes, 0, bytes.Length);
        process.StandardInput.BaseStream.Close();
        return process;
    }

    static void Finish(Process process, string program)
    {
        string error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        if (process.ExitCode != 0) throw new IOException(program + " failed: " + error.Trim());
    }
}
