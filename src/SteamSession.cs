/*
 * Opens a Steam API session as the game's app in order to obtain a Web API authentication ticket
 * and the user's Steam ID. Open temporarily points the Steam app and game environment variables at
 * the game's id, initialises the API and then calls ReadTicket. ReadTicket requests the ticket and
 * pumps Steam callbacks by hand until the matching response arrives. Dispose cancels the ticket,
 * wipes its bytes and shuts the API down. Failures are raised as SteamFallbackException with a
 * localised message.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
namespace BraraVex {
/// <summary>
/// The message is passed through UiLocale.Text here, so callers pass the Chinese source text.
/// </summary>
sealed class SteamFallbackException:InvalidOperationException{public SteamFallbackException(string message):base(UiLocale.Text(message)){}}
sealed class SteamSession:IDisposable{
const string Library="steam_api64.dll";
[StructLayout(LayoutKind.Sequential)]private struct Callback{public int User;public int Kind;public IntPtr Data;public int Size;}
[DllImport(Library,CallingConvention=CallingConvention.Cdecl)]static extern int SteamAPI_InitFlat(StringBuilder error);
[DllImport(Library,CallingConvention=CallingConvention.Cdecl)]static extern void SteamAPI_Shutdown();
[DllImport(Library,CallingConvention=CallingConvention.Cdecl)]static extern IntPtr SteamAPI_SteamUser_v023();
[DllImport(Library,CallingConvention=CallingConvention.Cdecl)]static extern ulong SteamAPI_ISteamUser_GetSteamID(IntPtr self);
[DllImport(Library,CallingConvention=CallingConvention.Cdecl)]static extern uint SteamAPI_ISteamUser_GetAuthTicketForWebApi(IntPtr self,string identity);
[DllImport(Library,CallingConvention=CallingConvention.Cdecl)]static extern void SteamAPI_ISteamUser_CancelAuthTicket(IntPtr self,uint token);
[DllImport(Library,CallingConvention=CallingConvention.Cdecl)]static extern int SteamAPI_GetHSteamPipe();
[DllImport(Library,CallingConvention=CallingConvention.Cdecl)]static extern void SteamAPI_ManualDispatch_Init();
[DllImport(Library,CallingConvention=CallingConvention.Cdecl)]static extern void SteamAPI_ManualDispatch_RunFrame(int pipe);
[DllImport(Library,CallingConvention=CallingConvention.Cdecl)][return:MarshalAs(UnmanagedType.I1)]static extern bool SteamAPI_ManualDispatch_GetNextCallback(int pipe,out Callback callback);
[DllImport(Library,CallingConvention=CallingConvention.Cdecl)]static extern void SteamAPI_ManualDispatch_FreeLastCallback(int pipe);
/// <summary>
/// user and handle are kept so Dispose can cancel the issued ticket.
/// </summary>
IntPtr user;uint handle;public ulong Id{get;private set;}public byte[] Ticket{get;private set;}
public static SteamSession Open(){
var appId=Environment.GetEnvironmentVariable("SteamAppId");var gameId=Environment.GetEnvironmentVariable("SteamGameId");
// The previous values are restored in the finally block even when initialisation fails. A
// previously unset variable is removed again.
Environment.SetEnvironmentVariable("SteamAppId",SteamLibrary.WizardAppId);Environment.SetEnvironmentVariable("SteamGameId",SteamLibrary.WizardAppId);
// If reading the ticket throws, the half-built session is disposed so the API is still shut down.
try{var code=SteamAPI_InitFlat(new StringBuilder(1024));if(code!=0)throw new SteamFallbackException(InitFailure(code));var session=new SteamSession();try{session.ReadTicket();return session;}catch{session.Dispose();throw;}}
finally{Environment.SetEnvironmentVariable("SteamAppId",appId);Environment.SetEnvironmentVariable("SteamGameId",gameId);}
}
/// <summary>
/// When no Steam process runs in this Windows session, this returns a hint to open Steam, which the
/// exception constructor translates. Otherwise the message reports the SDK error code.
/// </summary>
static string InitFailure(int code){
using(var current=Process.GetCurrentProcess()){
var clients=Process.GetProcessesByName("steam");
try{if(!clients.Any(client=>!client.HasExited&&client.SessionId==current.SessionId))return"请先打开 Steam，登录对应 Steam 账号并确认已添加 Wizard101。";}
finally{foreach(var client in clients)client.Dispose();}
}
return string.Format(CultureInfo.InvariantCulture,UiLocale.Text("已检测到 Steam，但无法建立认证会话（SDK {0}）。请确认 Steam 已登录，并与 Zalrinex 使用相同的 Windows 权限运行。"),code);
}
void ReadTicket(){
// Manual dispatch is initialised before the ticket request so its response can be collected below.
// A zero ID, ticket handle or pipe aborts the session.
user=SteamAPI_SteamUser_v023();if(user==IntPtr.Zero)throw new SteamFallbackException("Steam 用户接口不可用。");Id=SteamAPI_ISteamUser_GetSteamID(user);SteamAPI_ManualDispatch_Init();handle=SteamAPI_ISteamUser_GetAuthTicketForWebApi(user,"Wizard101");var pipe=SteamAPI_GetHSteamPipe();if(Id==0||handle==0||pipe==0)throw new SteamFallbackException("Steam 没有返回有效会话。");
// Polls for up to 30 seconds, sleeping 40 ms between frames. A matching callback (kind 168, with
// this handle in its first int) carries a result at offset 4, which must be 1, and a length at
// offset 8. The ticket bytes start at offset 12. The length must be 1 to 2560 and fit inside Size,
// so 240 bytes need a Size of at least 252. Every callback is freed, and unrelated ones are
// dropped.
var clock=Stopwatch.StartNew();while(clock.ElapsedMilliseconds<30000){SteamAPI_ManualDispatch_RunFrame(pipe);Callback callback;while(SteamAPI_ManualDispatch_GetNextCallback(pipe,out callback)){try{if(callback.Kind==168&&callback.Size>=12&&Marshal.ReadInt32(callback.Data)==(int)handle){int returned=Marshal.ReadInt32(callback.Data,8);if(Marshal.ReadInt32(callback.Data,4)!=1||returned<1||returned>2560||returned+12>callback.Size)throw new SteamFallbackException("Steam 返回的登录票据不可用。");Ticket=new byte[returned];Marshal.Copy(IntPtr.Add(callback.Data,12),Ticket,0,returned);}}finally{SteamAPI_ManualDispatch_FreeLastCallback(pipe);}if(Ticket!=null)return;}Thread.Sleep(40);}throw new SteamFallbackException("等待 Steam 登录票据超时。");}
/// <summary>
/// The fields are reset afterwards, so a second Dispose does not cancel the ticket again.
/// </summary>
public void Dispose(){if(user!=IntPtr.Zero&&handle!=0)SteamAPI_ISteamUser_CancelAuthTicket(user,handle);if(Ticket!=null)Array.Clear(Ticket,0,Ticket.Length);SteamAPI_Shutdown();user=IntPtr.Zero;handle=0;}
}}
