/*
 * Watches a running process for up to 60 seconds and repeatedly decides whether its user has been
 * idle, publishing each verdict as a heartbeat file with a busy flag and as a receipt file.
 * Observe checks the target's session, executable path and file version. It then hands a probe and
 * a pulse callback to Coordinate, which polls every 100 ms and ends with a revoking pulse whenever
 * the process still exists. The probe combines desktop, last-input and window-state checks through
 * WindowBusy. CausalQa drives Coordinate with a simulated clock to check the pulse sequence and
 * the heartbeat text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
internal static class LegacyInteraction{[DllImport("kernel32.dll")]static extern uint GetCurrentThreadId();[DllImport("user32.dll")]static extern IntPtr GetThreadDesktop(uint thread);[DllImport("user32.dll",SetLastError=true)]static extern IntPtr OpenInputDesktop(uint flags,bool inherit,uint access);[DllImport("user32.dll")]static extern bool CloseDesktop(IntPtr desktop);[DllImport("user32.dll",SetLastError=true,CharSet=CharSet.Unicode)]static extern bool GetUserObjectInformation(IntPtr handle,int index,StringBuilder text,int bytes,out int needed);[DllImport("user32.dll")]static extern bool GetLastInputInfo(ref LastInput input);[DllImport("user32.dll")]static extern short GetAsyncKeyState(int key);[StructLayout(LayoutKind.Sequential)]struct LastInput{public uint Size;public uint Tick;}[DllImport("user32.dll",SetLastError=true)]static extern bool EnumDesktopWindows(IntPtr desktop,WindowCallback callback,IntPtr data);[DllImport("user32.dll")]static extern uint GetWindowThreadProcessId(IntPtr window,out uint pid);[DllImport("user32.dll")]static extern bool IsWindowVisible(IntPtr window) ;[DllImport("user32.dll",CharSet=CharSet.Unicode)]static extern int GetWindowText(IntPtr window,StringBuilder title,int count);[StructLayout(LayoutKind.Sequential)]struct Rect{public int Left,Top,Right,Bottom;}[StructLayout(LayoutKind.Sequential)]struct GuiThread{public uint Size,Flags;public IntPtr Active,Focus,Capture,MenuOwner,MoveSize,Caret;public Rect CaretRect;}[DllImport("user32.dll")]static extern bool GetGUIThreadInfo(uint thread,ref GuiThread info);delegate bool WindowCallback(IntPtr window,IntPtr data);
 /// <summary>
 /// Returns "" for a zero handle or a failed call, so the "Default" comparisons in Observe then
 /// fail. The buffer size is passed in bytes, two per UTF-16 char.
 /// </summary>
 static string DesktopName(IntPtr desktop){if(desktop==IntPtr.Zero){return "";
}var text=new StringBuilder(256);int needed;
if(!GetUserObjectInformation(desktop,2,text,text.Capacity*2,out needed)){return "";
}return text.ToString();}
 /// <summary>
 /// A window whose title equals title exactly counts as a main window. Two such windows, or any
 /// visible window with another title, mark the process busy. The result is true when busy or when
 /// not proven, so an enumeration that stops early or finds no main window counts as busy.
 /// </summary>
 internal static bool WindowBusy(int pid,IntPtr desktop,string title,out bool proven){bool found=false,busy=false;int mains=0;var threads=new HashSet<uint>();bool complete=EnumDesktopWindows(desktop,delegate(IntPtr window,IntPtr ignored){uint owner;uint thread=GetWindowThreadProcessId(window,out owner);if((int)owner!=pid){return true;
}var text=new StringBuilder(256);GetWindowText(window,text,text.Capacity);bool main=text.ToString()==title;if(main){found=true;mains++;threads.Add(thread);if(mains>1){busy=true;}}if(IsWindowVisible(window)){threads.Add(thread);if(!main){busy=true;}}return true;
},IntPtr.Zero);
// A thread counts as busy if its GUI info cannot be read, if any flag in mask 0x1e is set, or if
// it has a capture, menu-owner or move/size window.
foreach(uint thread in threads){var info=new GuiThread{Size=(uint)Marshal.SizeOf(typeof(GuiThread))};if(!GetGUIThreadInfo(thread,ref info)||(info.Flags&0x1e)!=0||info.Capture!=IntPtr.Zero||info.MenuOwner!=IntPtr.Zero||info.MoveSize!=IntPtr.Zero){busy=true;
}}proven=complete&&found&&threads.Count>0;return !proven||busy;
}
 internal static bool CurrentWindowBusy(int pid,string title,out bool proven){return WindowBusy(pid,GetThreadDesktop(GetCurrentThreadId()),title,out proven);
}
internal sealed class Snapshot{internal bool Exists;internal bool Allowed;internal bool BridgeReady;internal double MomentEpoch,LastInteractionEpoch;internal uint InputTick;internal string Reason;}
 /// <summary>
 /// Returns 0 as soon as a probe reports the process gone, and 3 once elapsed reaches limit. The
 /// finally block fires after a timeout or an exception if the last snapshot still had the process.
 /// It pulses a disallowed snapshot whose last interaction equals its moment, so readers see the
 /// process as busy. If the first probe throws, latest is null and no final pulse is sent.
 /// </summary>
 internal static int Coordinate(Func<Snapshot> probe,Action<Snapshot> pulse,Action<int> sleep,Func<double> elapsed,double limit){Snapshot latest=null;
try{while(elapsed()<limit){latest=probe();pulse(latest);if(!latest.Exists){return 0;
}sleep(100);
}return 3;
}finally{if(latest!=null&&latest.Exists){pulse(new Snapshot{Exists=true,Allowed=false,BridgeReady=false,InputTick=latest.InputTick,MomentEpoch=latest.MomentEpoch,LastInteractionEpoch=latest.MomentEpoch,Reason="bridge-stopped"});
}}}
 /// <summary>
 /// Each scenario advances a fake clock through sleep, so with limit 0.4 it probes at 0, 0.1, 0.2
 /// and 0.3, and the final "bridge-stopped" pulse makes five pulses. "idle" exits on its second
 /// probe, with one counted pulse and no final pulse.
 /// </summary>
 internal static bool CausalQa(){foreach(string kind in new[]{"idle","menu","input","session0","timeout"}){double clock=0;int step=0,pulses=0,revokedAt=0;bool safe=false,revoked=false;int result;
result=Coordinate(delegate{step++;if(kind=="idle"&&step>1){return new Snapshot{Exists=false,Reason="exited"};
}bool allowed=kind=="idle"||kind=="timeout"||(step==1&&(kind=="menu"||kind=="input"));
return new Snapshot{Exists=true,Allowed=allowed,BridgeReady=kind!="session0",InputTick=kind=="input"&&step>1?2U:1U,MomentEpoch=100+clock,LastInteractionEpoch=allowed?80:100+clock,Reason=kind};
},delegate(Snapshot state){if(!state.Exists){return;
}pulses++;if(state.Allowed){if(!state.BridgeReady||state.MomentEpoch-state.LastInteractionEpoch<10){throw new InvalidOperationException("unsafe heartbeat");
}safe=true;return;
}if(safe&&!revoked){revoked=true;revokedAt=step;
}},delegate(int ms){clock+=ms/1000.0;
},delegate{return clock;
},0.4
);
// Menu and input must be revoked by the second probe, and timeout only by the final pulse after
// step 4. Session0 is never allowed and ends with 3.
if(kind=="idle"&&(result!=0||pulses!=1||!safe||revoked)){return false;
}if(kind=="session0"&&(result!=3||safe)){return false;
}if(kind!="idle"&&pulses!=5){return false;
}if((kind=="menu"||kind=="input")&&revokedAt!=2){return false;
}if(kind=="timeout"&&revokedAt!=4){return false;
}if(kind!="idle"&&kind!="session0"&&(result!=3||!safe||!revoked)){return false;
}}var heartbeat=new Snapshot{Exists=true,Allowed=true,BridgeReady=true,MomentEpoch=100.125,LastInteractionEpoch=89.125};if(HeartbeatJson(123,7,heartbeat)!="{\"schema\":1,\"pid\":123,\"session_id\":7,\"momento_epoch\":100.125,\"last_interaction_epoch\":89.125,\"busy\":false}"){return false;
}heartbeat.Allowed=false;if(!HeartbeatJson(123,7,heartbeat).EndsWith("\"busy\":true}")){return false;
}return true;
}
 /// <summary>
 /// The subtraction ignores DateTimeKind, so callers pass UTC values.
 /// </summary>
 static double Epoch(DateTime value){return (value-new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc)).TotalSeconds;
}
 /// <summary>
 /// Walks from the full path up to the root and throws if any existing component is a reparse
 /// point.
 /// </summary>
 static void AssertRegularPath(string path){for(string current=Path.GetFullPath(path);!string.IsNullOrEmpty(current);current=Path.GetDirectoryName(current)){if((File.Exists(current)||Directory.Exists(current))&&(File.GetAttributes(current)&FileAttributes.ReparsePoint)!=0){throw new IOException("redirected bridge path");
}}}
 /// <summary>
 /// The temporary file lies beside the target, so Replace or Move swaps it within one directory.
 /// The finally block deletes it if the write or the swap failed.
 /// </summary>
 static void AtomicJson(string path,string json){AssertRegularPath(path);string temporary=path+"."+Guid.NewGuid().ToString("N")+".tmp";
try{File.WriteAllText(temporary,json,new System.Text.UTF8Encoding(false));
if(File.Exists(path)){File.Replace(temporary,path,null);
}else{File.Move(temporary,path);
}}finally{if(File.Exists(temporary)){File.Delete(temporary);
}}}
 internal static string HeartbeatJson(int pid,int session,Snapshot state){return "{\"schema\":1,\"pid\":"+pid.ToString(CultureInfo.InvariantCulture)+",\"session_id\":"+session.ToString(CultureInfo.InvariantCulture)+",\"momento_epoch\":"+state.MomentEpoch.ToString("0.000",CultureInfo.InvariantCulture)+",\"last_interaction_epoch\":"+state.LastInteractionEpoch.ToString("0.000",CultureInfo.InvariantCulture)+",\"busy\":"+(state.Allowed?"false":"true")+"}";
}
 /// <summary>
 /// momento_epoch here is the time of writing, not the snapshot's moment. result is null on
 /// per-pulse receipts.
 /// </summary>
 static void Receipt(string path,int pid,Snapshot state,int? result){string json="{\"schema\":1,\"pid\":"+pid.ToString(CultureInfo.InvariantCulture)+",\"observer_session\":"+Process.GetCurrentProcess().SessionId.ToString(CultureInfo.InvariantCulture)+",\"ready_heartbeat\":"+(state.BridgeReady?"true":"false")+",\"allowed\":"+(state.Allowed?"true":"false")+",\"exists\":"+(state.Exists?"true":"false")+",\"reason\":\""+state.Reason+"\",\"result\":"+(result.HasValue?result.Value.ToString(CultureInfo.InvariantCulture):"null")+",\"momento_epoch\":"+Epoch(DateTime.UtcNow).ToString("0.000",CultureInfo.InvariantCulture)+"}";
AtomicJson(path,json);
}
 /// <summary>
 /// Returns 0 when the process exits during the watch. It returns 2 for the wrong executable or
 /// version, or when the final receipt cannot be written. It returns 3 for the wrong session, a
 /// timeout or any exception, which the catch records as a disallowed "probe-failed". Each pulse
 /// writes a receipt, but writes the heartbeat only while the same process is alive.
 /// </summary>
 internal static int Observe(int pid,string reportPath){var latest=new Snapshot{Exists=true,Allowed=false,Reason="not-proven"};int result=3;
try{reportPath=Path.GetFullPath(reportPath);Directory.CreateDirectory(Path.GetDirectoryName(reportPath));using(Process target=Process.GetProcessById(pid)){using(Process own=Process.GetCurrentProcess()){if(own.SessionId==0||target.SessionId!=own.SessionId){latest.Reason="wrong-session";Receipt(reportPath,pid,latest,3);return 3;
}
// The version must parse as exactly 2.3.0.0. The start time captured here lets every probe and
// pulse detect another process reusing the pid. In the probe, unsigned tick subtraction gives the
// quiet time even across counter wrap, and last interaction is never earlier than process start: a
// process started 4 s ago after a minute without input stays "recent-input" until 10 s. Allowed
// requires both desktops named "Default", WindowBusy false, neither key code 1 nor 2 down, and 10
// s of quiet.
string path=Path.GetFullPath(target.MainModule.FileName);if(!string.Equals(path,@"C:\fenvebex\widget\FenveBex.Widget.exe",StringComparison.OrdinalIgnoreCase)){latest.Reason="wrong-executable";Receipt(reportPath,pid,latest,2);return 2;
}var versionInfo=FileVersionInfo.GetVersionInfo(path);Version fileVersion;if(!Version.TryParse(versionInfo.FileVersion,out fileVersion)||fileVersion!=new Version(2,3,0,0)){latest.Reason="not-legacy-230";Receipt(reportPath,pid,latest,2);return 2;
}DateTime created=target.StartTime.ToUniversalTime();double createdEpoch=Epoch(created);string title="IxvoMex 2.3.0";var heartbeatPath=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"FenveBex","widget-interaction.json");AssertRegularPath(heartbeatPath);Directory.CreateDirectory(Path.GetDirectoryName(heartbeatPath));var clock=Stopwatch.StartNew();result=Coordinate
(delegate{target.Refresh();if(target.HasExited){return latest=new Snapshot{Exists=false,Allowed=false,Reason="exited"};
}double now=Epoch(DateTime.UtcNow);var snapshot=new Snapshot{Exists=true,Allowed=false,MomentEpoch=now,LastInteractionEpoch=now,Reason="desktop-unproven"};if(target.StartTime.ToUniversalTime()!=created){snapshot.Reason="identity-changed";return latest=snapshot;
}IntPtr thread=GetThreadDesktop(GetCurrentThreadId());IntPtr input=OpenInputDesktop(0,false,0x0001);try{if(DesktopName(thread)!="Default"||DesktopName(input)!="Default"){return latest=snapshot;
}var last=new LastInput{Size=(uint)Marshal.SizeOf(typeof(LastInput))};if(!GetLastInputInfo(ref last)){snapshot.Reason="input-unproven";return latest=snapshot;
}snapshot.InputTick=last.Tick;uint quiet=(uint)Environment.TickCount-last.Tick;snapshot.LastInteractionEpoch=Math.Max(createdEpoch,now-(quiet/1000.0));bool busy;bool proven;busy=WindowBusy(pid,thread,title,out proven);snapshot.BridgeReady=proven;if(busy){snapshot.Reason=proven?"menu-popover-drag":"gui-not-on-desktop";return latest=snapshot;
}if(now-snapshot.LastInteractionEpoch<10||(GetAsyncKeyState(1)&0x8000)!=0||(GetAsyncKeyState(2)&0x8000)!=0){snapshot.Reason="recent-input";return latest=snapshot;
}snapshot.Allowed=true;snapshot.Reason="idle-ten-seconds";return latest=snapshot;
}finally{if(input!=IntPtr.Zero){CloseDesktop(input);
}}}
,delegate(Snapshot state){latest=state;target.Refresh();if(state.Exists&&!target.HasExited&&target.StartTime.ToUniversalTime()==created){AtomicJson(heartbeatPath,HeartbeatJson(pid,target.SessionId,state));
}Receipt(reportPath,pid,state,null);
},delegate(int ms){Thread.Sleep(ms);
},delegate{return clock.Elapsed.TotalSeconds;
},60
);
}}}
catch{latest.Allowed=false;latest.BridgeReady=false;latest.Reason="probe-failed";result=3;}try{Receipt(reportPath,pid,latest,result);}catch{return 2;
}return result;
}
}
