/*
 * Runs the launcher's entry point, a signed self-update check, a delayed player-count display and
 * the interface text lookup. Main reads the command-line flags and picks a profile folder. It
 * takes a per-profile mutex, loads local state and tries to repair the game folder. Then it runs
 * the launcher window and may start a fresh copy of itself after the window closes. Updates.Check
 * downloads a signed manifest and verifies it with an Ed25519 key shipped beside the executable.
 * It then checks the installer's hash and size before starting it. UiLocale swaps the Chinese
 * source strings for English ones from a JSON table when the language is "en".
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.OpenSsl;
namespace BraraVex {
/// <summary>
/// Shows new or higher counts at once but holds back a drop for five seconds. For example, with
/// Current at 10, a sample of 7 starts the timer and a sample of 8 inside that window only replaces
/// latest. When the timer ticks, Current becomes 8. A null sample, or a rise back to 10 or more,
/// confirms at once and stops the timer.
/// </summary>
sealed class PresenceDisplay:IDisposable{
readonly System.Windows.Forms.Timer timer=new System.Windows.Forms.Timer{Interval=5000};
readonly Action<int?>changed;
int? latest;
public int? Current{get;private set;}
public PresenceDisplay(Action<int?>changed){this.changed=changed;timer.Tick+=(sender,args)=>Confirm();}
public void Sample(int? count){latest=count;if(!Current.HasValue||!count.HasValue||count.Value>=Current.Value)Confirm();else if(!timer.Enabled)timer.Start();}
/// <summary>
/// Skips the callback when the confirmed value has not changed, so listeners see each distinct
/// value once.
/// </summary>
internal void Confirm(){timer.Stop();if(Current==latest)return;Current=latest;changed(Current);}
public void Reset(){latest=null;Confirm();}
public void Dispose(){timer.Dispose();}}
static class Updates{
internal static readonly string Feed=Common.Distribution+"/file/braraVex/";
/// <summary>
/// Accepts three numeric parts of up to six digits each, plus an optional lowercase pre-release
/// suffix such as "-beta.1".
/// </summary>
static readonly Regex VersionFormat=new Regex(@"^\d{1,6}\.\d{1,6}\.\d{1,6}(?:-[a-z0-9.]+)?$");
public static async Task Check(IWin32Window owner,string current){
string text;
// A message containing 404 is treated as "no public update yet". Any other HTTP failure propagates
// to the caller.
try{using(var timeout=new CancellationTokenSource(TimeSpan.FromSeconds(8)))text=await Common.ReadText(Feed+"latest.json",32768,timeout.Token);}
catch(HttpRequestException ex){if(!ex.Message.Contains("404"))throw;MessageBox.Show(owner,UiLocale.Text("当前轻量预览暂无公开更新。"),UiLocale.Text("BraraVex 更新"));return;}
var root=Common.Object(Common.Json().DeserializeObject(text));var payload=Convert.FromBase64String(Common.Text(root,"payload"));var signature=Convert.FromBase64String(Common.Text(root,"signature"));
// A PEM object that is not an Ed25519 public key yields null and is rejected below.
Ed25519PublicKeyParameters key;using(var reader=File.OpenText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"release-key.pem")))key=new PemReader(reader).ReadObject() as Ed25519PublicKeyParameters;
if(key==null||signature.Length!=64)throw new InvalidDataException(UiLocale.Text("更新签名不正确。"));
// The signature covers the raw payload bytes, so the manifest is parsed only after they verify.
var verifier=new Ed25519Signer();verifier.Init(false,key);verifier.BlockUpdate(payload,0,payload.Length);if(!verifier.VerifySignature(signature))throw new InvalidDataException(UiLocale.Text("更新签名校验失败。"));
var manifest=Common.Object(Common.Json().DeserializeObject(Common.Utf8.GetString(payload)));var version=Common.Text(manifest,"version");var file=Common.Text(manifest,"file");var hash=Common.Text(manifest,"sha256");var size=Convert.ToInt64(Common.Get(manifest,"size"),CultureInfo.InvariantCulture);
// The size limit is 25 MiB (26,214,400 bytes), and the file name must embed exactly the manifest
// version.
if(!VersionFormat.IsMatch(version)||!Regex.IsMatch(hash,"^[0-9a-f]{64}$")||size<=0||size>25*1024*1024||file!="zalrinex-"+version+"-win64-setup.exe")throw new InvalidDataException(UiLocale.Text("轻量更新清单无效。"));
var remote=new Version(version.Split('-')[0]);var local=new Version(current.Split('-')[0]);
// The suffix is ignored for numeric comparison. Remote 1.2.0-beta against local 1.2.0 counts as
// current. Remote 1.2.0 against local 1.2.0-beta is offered because the versions differ and the
// remote has no suffix.
if(remote<local||(remote==local&&(version==current||version.Contains("-"))))
{MessageBox.Show(owner,UiLocale.Text("已是当前轻量版本。"),UiLocale.Text("BraraVex 更新"));return;}
if(MessageBox.Show(owner,UiLocale.Text("下载 BraraVex ")+version+"？",UiLocale.Text("BraraVex 更新"),MessageBoxButtons.YesNo)!=DialogResult.Yes)return;
// A fresh GUID-named folder keeps each attempt's download separate.
var directory=Path.Combine(Path.GetTempPath(),"BraraVex-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(directory);var setup=Path.Combine(directory,file);var started=false;
try{string downloadHash;using(var timeout=new CancellationTokenSource(TimeSpan.FromMinutes(5)))downloadHash=await Common.Download(Feed+file,setup,size,null,timeout.Token);if(downloadHash!=hash||new FileInfo(setup).Length!=size)throw new InvalidDataException(UiLocale.Text("安装包校验失败。"));
if(MessageBox.Show(owner,UiLocale.Text("更新已校验。退出启动器并打开安装程序？"),UiLocale.Text("BraraVex 更新"),MessageBoxButtons.YesNo)==DialogResult.Yes)
{
using(var process=Process.Start(new ProcessStartInfo{FileName=setup,UseShellExecute=true}))
started=process!=null;
// The launcher exits only once the installer process has actually started.
if(started)Application.Exit();
}
}
finally{if(!started){if(File.Exists(setup))File.Delete(setup);Directory.Delete(directory);}}
}}
static class Program{
[STAThread]static void Main(string[] args){
Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);
var profile=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"BraraVex");
var legacyPath=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),"zalrinex","config.json");
var safeGraphics=Array.IndexOf(args,"--safe-graphics")>=0;var offline=Array.IndexOf(args,"--offline")>=0;var isolated=false;
// Substring(10) drops the "--profile=" prefix. The legacy config then moves inside that profile,
// and the last such flag wins.
foreach(var arg in args)if(arg.StartsWith("--profile=",StringComparison.Ordinal)){profile=Path.GetFullPath(arg.Substring(10));legacyPath=Path.Combine(profile,"legacy.json");isolated=true;}
// Isolated profiles get a name from the first 24 hex characters of their path's SHA-256. Different
// profiles can therefore run side by side, while one profile runs only once.
var relaunch=false;var relaunchArgs=args;var mutexName="Local\\BraraVex-"+(isolated?Common.Hex(SHA256.Create().ComputeHash(Common.Utf8.GetBytes(profile))).Substring(0,24):"default");bool owns;
using(var single=new Mutex(true,mutexName,out owns))
{
// A second instance for the same profile exits silently.
if(!owns)return;
// Errors while locating the game folder are swallowed so the window still opens. Offline recovery
// relaunches with the two safety flags, and Distinct prevents duplicates.
try{var state=new LocalState(profile,legacyPath);try{if(!GameLaunch.IsWizardRoot(state.Settings.wizardRoot)){state.Settings.wizardRoot=SteamLibrary.FindWizard(SteamLibrary.Find());state.Save();}}catch(Exception){ }using(var window=new LauncherWindow(state,legacyPath,safeGraphics,offline)){Application.Run(window);relaunch=window.RelaunchRequested;if(window.OfflineRecoveryRequested)relaunchArgs=args.Concat(new[]{"--offline","--safe-graphics"}).Distinct().ToArray();}}
catch(Exception ex){MessageBox.Show(UiLocale.Text("BraraVex 启动失败。\n")+ex.Message,"BraraVex",MessageBoxButtons.OK,MessageBoxIcon.Error);}
}
// The relaunch happens after the mutex is released, so the new process can acquire it.
if(relaunch){var startInfo=new ProcessStartInfo(Application.ExecutablePath,string.Join(" ",relaunchArgs.Select(GameLaunch.Quote)));startInfo.UseShellExecute=true;using(var start=Process.Start(startInfo)){}}
}}
static class UiLocale{
public static string Language{get;set;}=InstallerLanguage();
/// <summary>
/// A valid value in install-language.txt overrides the system UI culture. Any other content falls
/// back to "zh-CN" for Chinese cultures and "en" otherwise.
/// </summary>
public static string InstallerLanguage(){var path=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"install-language.txt");if(File.Exists(path)){var value=File.ReadAllText(path).Trim();if(value=="en"||value=="zh-CN")return value;}return CultureInfo.CurrentUICulture.TwoLetterISOLanguageName=="zh"?"zh-CN":"en";}
/// <summary>
/// The table loads once on first use. A missing file gives an empty table, so Text returns the
/// source strings.
/// </summary>
static readonly Lazy<IDictionary<string,object>> English=new Lazy<IDictionary<string,object>>(()=>{var path=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"web","locale","en.json");return File.Exists(path)?Common.Object(Common.Json().DeserializeObject(File.ReadAllText(path))):new Dictionary<string,object>();});
public static object View(){return new{language=Language,text=Language=="en"?English.Value:null};}
/// <summary>
/// Returns the source string unless the language is English and the table holds a string value for
/// it.
/// </summary>
public static string Text(string source){object value;return Language!="en"||!English.Value.TryGetValue(source,out value)||!(value is string)?source:(string)value;}}
}
