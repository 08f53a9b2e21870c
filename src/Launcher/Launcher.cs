/*
 * Starts a Windows game launcher, which either runs a self-update step chosen by command-line
 * flags or shows the launcher window after a 64-bit check and a recovery pass. Before the window
 * opens, desktop shortcuts are refreshed in the background. GameWindowStartup starts the game and
 * polls its main window until it can resize the client area to the configured size.
 * WindowsDesktopShortcuts compiles a small COM shortcut writer inside a hidden PowerShell process
 * and calls it once for each executable that exists.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Windows.Forms;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;
using System.Collections.Generic;
namespace TelriZo.Launcher {
 internal static class Program {
  /// <summary>
  /// Returns 0 on success and 1 on any failure, so the exit code tells a calling process whether
  /// the chosen mode finished.
  /// </summary>
  [STAThread] static int Main(string[] args){
   // "--apply-self" needs four arguments (directory, an int and a long, parsed in that order),
   // while "--migrate-launcher" needs only the directory and passes zeros for both numbers; any
   // other count throws before SelfUpdate is created.
   if(args.Length>0&&(args[0]=="--apply-self"||args[0]=="--migrate-launcher"))
    try{bool migrate=args[0]=="--migrate-launcher";if(args.Length!=(migrate?2:4))throw new ArgumentException("Sai tham số cập nhật Launcher.");new SelfUpdate(Path.GetFullPath(args[1]),Assets.Text("PublicKey.xml"),new WebTransport(),null).Apply(AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar),migrate,migrate?0:int.Parse(args[2]),migrate?0:long.Parse(args[3]));return 0;}catch(Exception ex){
     // The log write is wrapped in its own catch so that a failure to log cannot replace the
     // original error or skip the return.
     try{File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"self-update-error.log"),DateTime.UtcNow.ToString("o")+" "+ex+Environment.NewLine);}catch{}
     // Only "--apply-self" shows a message box; a failed migration exits with code 1 and no
     // dialog.
     if(args[0]=="--apply-self")MessageBox.Show("Chưa nâng cấp được Launcher. Bản cũ được giữ để thử lại.\n"+ex.Message,"Cập nhật Launcher");return 1;}
   // TLS 1.2 is forced here, before any WebTransport created later in this method makes requests.
   if(!Environment.Is64BitOperatingSystem){MessageBox.Show("Bản PC này yêu cầu Windows 64-bit.","Thiên Hạ Tranh Hùng");return 1;}ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;
   Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);bool preview=args.Length>0&&args[0]=="--preview";
   // "--render" lays the window out far off-screen, pumps one round of messages so it paints,
   // saves a bitmap to the given path and exits without a message loop.
   if(args.Length==2&&args[0]=="--render"){using(LauncherWindow window=new LauncherWindow(true)){window.StartPosition=FormStartPosition.Manual;window.Location=new Point(-32000,-32000);window.Show();Application.DoEvents();using(Bitmap bitmap=new Bitmap(window.Width,window.Height)){window.DrawToBitmap(bitmap,new Rectangle(0,0,bitmap.Width,bitmap.Height));bitmap.Save(args[1]);}window.Close();}return 0;}
   // Not awaited: the shortcut work runs on a pool thread while the launcher keeps starting.
   if(!preview)TelriZo.Desktop.WindowsDesktopShortcuts.EnsureAsync(AppDomain.CurrentDomain.BaseDirectory);
   // Recover runs before the window is created, so an exception from either is shown in the same
   // error box.
   try{if(!preview)new SelfUpdate(AppDomain.CurrentDomain.BaseDirectory,Assets.Text("PublicKey.xml"),new WebTransport(),null).Recover();Application.Run(new LauncherWindow(preview));return 0;}catch(Exception ex){MessageBox.Show(ex.Message,"Thiên Hạ Tranh Hùng",MessageBoxButtons.OK,MessageBoxIcon.Error);return 1;}
  }
 }

 internal static class GameWindowStartup {
   struct Rect { public int Left, Top, Right, Bottom; }
   const int Width = TelriZo.Desktop.WindowsGameWindowDefaults.Width, Height = TelriZo.Desktop.WindowsGameWindowDefaults.Height;
   [DllImport("user32.dll")] static extern bool GetClientRect(IntPtr window,out Rect rect);
   [DllImport("user32.dll")] static extern bool GetWindowRect(IntPtr window,out Rect rect);
   [DllImport("user32.dll")] static extern bool IsIconic(IntPtr window);
   [DllImport("user32.dll")] static extern bool IsZoomed(IntPtr window);
   [DllImport("user32.dll")] static extern bool SetWindowPos(IntPtr window,IntPtr after,int x,int y,int width,int height,uint flags);
   [DllImport("user32.dll")] static extern IntPtr SetThreadDpiAwarenessContext(IntPtr context);

   internal static void Start(string exe,string root){
     // UseShellExecute=false lets the working directory and arguments apply directly to the game
     // executable.
     Process process=Process.Start(new ProcessStartInfo(exe){WorkingDirectory=root,UseShellExecute=false,Arguments=TelriZo.Desktop.WindowsGameWindowDefaults.LaunchArguments});
     Task.Run(async ()=>{
       try{
         if(process==null)return;
         // 600 polls at 100 ms each give the game about 60 seconds to show a window that can be
         // sized.
         for(int observations=0;observations<600;observations++){
           process.Refresh();if(process.HasExited)break;
           if(FinishStartupSize(process.MainWindowHandle))break;
           await Task.Delay(100);
         }
       }catch(Exception){}finally{if(process!=null)process.Dispose();}
     });
   }

   /// <summary>
   /// Returns true to stop polling and false to poll again.
   /// </summary>
   static bool FinishStartupSize(IntPtr window){
     if(window==IntPtr.Zero)return false;
     // A minimized or maximized window is left as it is and ends the polling.
     if(IsIconic(window)||IsZoomed(window))return true;
     IntPtr previousDpi=IntPtr.Zero;
     try{
       // Changes the thread's DPI awareness so the sizes read below are not scaled; where the
       // entry point is missing, the default context is kept.
       try{previousDpi=SetThreadDpiAwarenessContext(new IntPtr(-4));}catch(EntryPointNotFoundException){}
       Rect client,bounds;
       if(!GetClientRect(window,out client)||!GetWindowRect(window,out bounds))return false;
       int clientWidth=client.Right-client.Left,clientHeight=client.Bottom-client.Top;
       if(clientWidth<=0||clientHeight<=0)return false;
       // A window already at the target size returns false, so polling continues and a later
       // switch to 1024×768 is still caught.
       if(clientWidth==Width&&clientHeight==Height)return false;
       // Any client size other than 1024×768 ends the polling without a change.
       if(clientWidth!=1024||clientHeight!=768)return true;
       // The frame is kept by adding the outer-minus-client difference: bounds 1040×807 around a
       // 1024×768 client add 16 and 39 to Width and Height. The flags keep the position and
       // z-order and do not activate the window.
       return SetWindowPos(window,IntPtr.Zero,0,0,Width+(bounds.Right-bounds.Left)-clientWidth,Height+(bounds.Bottom-bounds.Top)-clientHeight,0x0002|0x0004|0x0010);
     }finally{if(previousDpi!=IntPtr.Zero)SetThreadDpiAwarenessContext(previousDpi);}
   }
 }

 /// <summary>
 /// Holds one release entry read by the self-update code, with a sequence number, package hash and
 /// size, and its file list.
 /// </summary>
 internal sealed class LauncherRelease { internal long Sequence; internal string Version, PackageHash;internal long PackageSize;internal readonly List<ReleaseFile>Files=new List<ReleaseFile>(); }
}

namespace TelriZo.Desktop {
 internal static class WindowsDesktopShortcuts {
  /// <summary>
  /// C# source for PowerShell's Add-Type. Ensure leaves an existing shortcut alone if it cannot be
  /// loaded or its description is not the marker, and rewrites it only when target, working
  /// directory, icon or arguments differ.
  /// </summary>
  internal const string NativeCode=@"
using System;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
[ComImport,Guid(""00021401-0000-0000-C000-000000000046"")] class ShellLinkObject {}
[ComImport,Guid(""000214F9-0000-0000-C000-000000000046""),InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
interface IShellLinkW {
 void GetPath([Out,MarshalAs(UnmanagedType.LPWStr)] StringBuilder p,int c,IntPtr f,uint flags);
 void GetIDList(out IntPtr p); void SetIDList(IntPtr p);
 void GetDescription([Out,MarshalAs(UnmanagedType.LPWStr)] StringBuilder p,int c);
 void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string p);
 void GetWorkingDirectory([Out,MarshalAs(UnmanagedType.LPWStr)] StringBuilder p,int c);
 void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string p);
 void GetArguments([Out,MarshalAs(UnmanagedType.LPWStr)] StringBuilder p,int c);
 void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string p);
 void GetHotkey(out short p); void SetHotkey(short p); void GetShowCmd(out int p); void SetShowCmd(int p);
 void GetIconLocation([Out,MarshalAs(UnmanagedType.LPWStr)] StringBuilder p,int c,out int i);
 void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string p,int i);
 void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string p,uint r); void Resolve(IntPtr h,uint f);
 void SetPath([MarshalAs(UnmanagedType.LPWStr)] string p);
}
public static class TelriZoShortcutWriter {
 static string[] Values(IShellLinkW s){
  var p=new StringBuilder(32768);s.GetPath(p,p.Capacity,IntPtr.Zero,4);string target=p.ToString();p.Length=0;
  s.GetWorkingDirectory(p,p.Capacity);string work=p.ToString();p.Length=0;
  int index;s.GetIconLocation(p,p.Capacity,out index);string icon=p.ToString()+"",""+index;p.Length=0;
  s.GetDescription(p,p.Capacity);string desc=p.ToString();p.Length=0;s.GetArguments(p,p.Capacity);
  return new[]{target,work,icon,desc,p.ToString()};
 }
 public static string[] Read(string path){
  var o=new ShellLinkObject();try{((IPersistFile)o).Load(path,0);return Values((IShellLinkW)o);}finally{Marshal.FinalReleaseComObject(o);}
 }
 public static void Ensure(string path,string target,string work){
  var o=new ShellLinkObject();try{
   var s=(IShellLinkW)o;var f=(IPersistFile)o;
   if(File.Exists(path)){
    try{f.Load(path,0);}catch(COMException){return;}var v=Values(s);if(v[3]!=""[TELRIZO-PC]"")return;
    if(v[0]==target&&v[1]==work&&v[2]==target+"",0""&&v[4]=="""")return;
   }
   s.SetPath(target);s.SetWorkingDirectory(work);s.SetIconLocation(target,0);s.SetArguments("""");
   s.SetDescription(""[TELRIZO-PC]"");s.SetShowCmd(1);f.Save(path,true);
  }finally{Marshal.FinalReleaseComObject(o);}
 }
}";
  /// <summary>
  /// Any failure is dropped, so a missing shortcut never stops the launcher.
  /// </summary>
  internal static void EnsureAsync(string installationRoot){ThreadPool.QueueUserWorkItem(_=>{try{Ensure(installationRoot,Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));}catch(Exception){}});}
  /// <summary>
  /// Builds a PowerShell single-quoted literal; PowerShell also treats the typographic quote marks
  /// as quotes, so each one is doubled, for example it's becomes 'it''s'.
  /// </summary>
  static string Literal(string value){foreach(char quote in "'\u2018\u2019\u201A\u201B")value=value.Replace(quote.ToString(),new string(quote,2));return "'"+value+"'";}
  internal static void Ensure(string installationRoot,string desktopDirectory){
   string root=Path.GetFullPath(installationRoot);if(string.IsNullOrEmpty(desktopDirectory)||!Directory.Exists(desktopDirectory))return;
   var commands=new StringBuilder("$ErrorActionPreference='Stop'; $ProgressPreference='SilentlyContinue'; Add-Type -TypeDefinition ");commands.Append(Literal(NativeCode)).Append("; ");
   // The two arrays pair by index: each executable gets the link name at the same position.
   string[] executables={"TelriZoTranhHung.exe","Launcher.exe"},links={"Thiên Hạ Tranh Hùng - PC.lnk","Thiên Hạ Tranh Hùng - Launcher.lnk"};
   for(int i=0;i<executables.Length;i++){
    string exe=Path.Combine(root,executables[i]);if(!File.Exists(exe))continue;string lnk=Path.Combine(desktopDirectory,links[i]);
    commands.Append("[TelriZoShortcutWriter]::Ensure(").Append(Literal(lnk)).Append(",").Append(Literal(exe)).Append(",").Append(Literal(root)).Append("); ");
   }
   string windows=Environment.GetFolderPath(Environment.SpecialFolder.Windows),powerShell=Path.Combine(windows,@"System32\WindowsPowerShell\v1.0\powershell.exe");
   // -EncodedCommand expects Base64 of UTF-16LE text, which is what Encoding.Unicode produces, so
   // the script needs no shell quoting.
   var info=new ProcessStartInfo(powerShell,"-NoLogo -NoProfile -NonInteractive -OutputFormat Text -EncodedCommand "+Convert.ToBase64String(Encoding.Unicode.GetBytes(commands.ToString()))){UseShellExecute=false,RedirectStandardError=true,CreateNoWindow=true,WindowStyle=ProcessWindowStyle.Hidden};
   // Limits module lookup to the system PowerShell modules folder.
   info.EnvironmentVariables["PSModulePath"]=Path.Combine(windows,@"System32\WindowsPowerShell\v1.0\Modules");
   // A child that runs past 20 seconds or exits nonzero throws, and its standard error becomes
   // part of the message.
   using(Process child=Process.Start(info)){if(!child.WaitForExit(20000))throw new IOException("Shortcut creation did not finish within 20 seconds.");if(child.ExitCode!=0)throw new IOException("Windows could not create the desktop shortcuts: "+child.StandardError.ReadToEnd());}
  }
 }
}
