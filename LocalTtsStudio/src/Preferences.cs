using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
namespace TalreRen.LocalTtsStudio {
/// <summary>
/// The user's choices, kept as preferences.json in the per-user data folder. A missing or unreadable
/// file gives the defaults.
/// </summary>
internal sealed class Preferences { public string ModelFolder{get;set;}=AppPaths.InData("Model"); public string OutputFolder{get;set;}=Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments); public string Voice{get;set;}="F1"; public string Language{get;set;}="en"; public int Speed{get;set;}=100; public bool MinimizeToTray{get;set;}=true; public bool AutoPlay{get;set;} public string SourceLanguage{get;set;}="auto";
 public static Preferences Load(){try{return new JavaScriptSerializer().Deserialize<Preferences>(File.ReadAllText(AppPaths.InData("preferences.json")))??new Preferences();}catch{return new Preferences();}} public void Save()=>File.WriteAllText(AppPaths.InData("preferences.json"),new JavaScriptSerializer().Serialize(this),Encoding.UTF8);}
/// <summary>
/// The per-user data folder (kept by the uninstaller), the diagnostic log, the shell and the icon
/// that lies beside the exe.
/// </summary>
internal static class AppPaths { public static string InData(string name){string folder=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"AI Craft Pad","Local TTS Studio");Directory.CreateDirectory(folder);return Path.Combine(folder,name);}
 public static void Log(Exception ex){try{File.AppendAllText(InData("diagnostics.log"),DateTime.Now.ToString("s")+" "+ex+Environment.NewLine);}catch{}} public static void Open(string path){using(Process.Start(new ProcessStartInfo(path){UseShellExecute=true})){}}
 public static Icon Icon(int size)=>new Icon(Path.Combine(Application.StartupPath,"LocalTTSStudio.ico"),size,size); public static Image Logo(){using(Icon icon=Icon(48))return icon.ToBitmap();}}
}
