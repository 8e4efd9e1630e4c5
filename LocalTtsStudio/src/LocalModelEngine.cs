using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
namespace TalreRen.LocalTtsStudio {
/// <summary>
/// Drives LocalTTSEngine.exe, which lies beside the exe, for one model folder. The engine prints
/// "PROGRESS value stage" lines as it works and its answers on the other lines; the text to speak or
/// plan goes to it as UTF-8 on standard input. The model is ready when every file that the engine's
/// manifest.txt lists is there with its size.
/// </summary>
internal sealed class LocalModelEngine { public string ModelFolder{get;} public LocalModelEngine(string modelFolder){ModelFolder=modelFolder;}
 public bool ModelReady{get{try{string manifest=Path.Combine(ModelFolder,"manifest.txt");return File.Exists(manifest)&&File.ReadAllLines(manifest).All(line=>{string[] entry=line.Split('\t');var file=new FileInfo(Path.Combine(ModelFolder,entry[0]));return file.Exists&&file.Length==long.Parse(entry[1]);});}catch{return false;}}}
 public void Install(CancellationToken token,Action<int,string?>? progress)=>Run("--install "+Quote(ModelFolder),token,progress);
 public TranslationPlan Plan(string text,string sourceLanguage,string target,CancellationToken token)=>new JavaScriptSerializer().Deserialize<TranslationPlan>(Run("--plan "+Quote(ModelFolder)+" "+sourceLanguage+" "+target,token,null,text));
 public void InstallTranslation(string source,string target,CancellationToken token,Action<int,string?>? progress)=>Run("--install-translation "+Quote(ModelFolder)+" "+source+" "+target,token,progress);
 public void Generate(string text,string voice,string language,int speed,string outputWav,CancellationToken token,Action<int,string?>? progress,string source)=>Run("--generate "+Quote(ModelFolder)+" "+Quote(outputWav)+" "+voice+" "+language+" "+speed+" "+source,token,progress,text);
 /// <summary>
 /// Returns the engine's answer lines. Cancelling kills the engine and throws
 /// OperationCanceledException; a non-zero exit throws IOException with the engine's own message.
 /// </summary>
 public string Run(string arguments,CancellationToken token,Action<int,string?>? progress,string? input=null){token.ThrowIfCancellationRequested();var answer=new StringBuilder();
  using(var process=Process.Start(new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"LocalTTSEngine.exe"),arguments){UseShellExecute=false,CreateNoWindow=true,RedirectStandardInput=true,RedirectStandardOutput=true,RedirectStandardError=true,StandardOutputEncoding=Encoding.UTF8,StandardErrorEncoding=Encoding.UTF8})!){var error=process.StandardError.ReadToEndAsync();
   using(token.Register(()=>{try{process.Kill();}catch(InvalidOperationException){}})){
    // A write that fails because the engine already ended leaves the reason to its exit code.
    try{byte[] bytes=new UTF8Encoding(false).GetBytes(input??"");process.StandardInput.BaseStream.Write(bytes,0,bytes.Length);process.StandardInput.Close();}catch(IOException){}
    for(string? line;(line=process.StandardOutput.ReadLine())!=null;){string[] parts=line.Split(new[]{' '},3);if(parts[0]=="PROGRESS"&&parts.Length>1&&int.TryParse(parts[1],out int value))progress?.Invoke(value,parts.Length>2?parts[2]:null);else answer.AppendLine(line);}
    process.WaitForExit();}
   token.ThrowIfCancellationRequested();if(process.ExitCode!=0)throw new IOException(error.Result.Trim().Length>0?error.Result.Trim():"The speech engine stopped with exit code "+process.ExitCode+".");}
  return answer.ToString();}
 /// <summary>
 /// Makes one command-line argument of a value, as Windows splits a command line: a value with
 /// spaces or quotes is quoted, a quote inside is escaped, and the backslashes before one are doubled.
 /// </summary>
 public static string Quote(string value){if(value.Length>0&&value.IndexOfAny(new[]{' ','\t','"'})<0)return value;var quoted=new StringBuilder("\"");int slashes=0;foreach(char c in value){if(c=='\\'){slashes++;continue;}quoted.Append('\\',c=='"'?slashes*2+1:slashes).Append(c);slashes=0;}return quoted.Append('\\',slashes*2).Append('"').ToString();}}
/// <summary>
/// The engine's "&lt;wav&gt;.json" and last-result.json: the languages and the text that was spoken.
/// </summary>
internal sealed class SpokenResult { public string source="",target="",text="";}
/// <summary>
/// The engine's answer to a plan: the source language (detected when "auto"), the translators still
/// to install and their download size.
/// </summary>
internal sealed class TranslationPlan { public string source="";public string[] missing_keys=new string[0];public long download_bytes;}
}
