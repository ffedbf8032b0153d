using Talvelor.Shell.Core;
using Talvelor.Shell.Core.Native;
using System.Runtime.InteropServices;
using NM=Talvelor.Shell.Native.NativeMethods;

namespace Talvelor.Shell;
// OS clipboard notification plus file/text/image reading for clipboard history.
internal sealed class ClipboardWatcher: IClipboardWatcher {
    public ClipboardWatcher(IntPtr window, ShellClipboard clipboard, Action<Action> runOnUi, TagLog log) {
        this.window=window; this.clipboard=clipboard; this.runOnUi=runOnUi; this.log=log;
    }
    public const uint WmClipboardUpdate=797; // WM_CLIPBOARDUPDATE
    const long MaxDibBytes=0x10000000;
    const int SettleMs=100;
    readonly object gate=new();
    Action<ClipboardRead>? copied;Task queue=Task.CompletedTask;
    IntPtr window;ShellClipboard clipboard;Action<Action> runOnUi;TagLog log;
    [DllImport("user32.dll",SetLastError=true)] static extern bool AddClipboardFormatListener(IntPtr hwnd);
    [DllImport("kernel32.dll")] static extern nuint GlobalSize(IntPtr mem);
    public void Watch(Action<ClipboardRead> copied) {
        this.copied=copied;
        runOnUi(() => { if(!AddClipboardFormatListener(window)) log.Warn("clipboard history can't listen",new(){["error"]=Marshal.GetLastWin32Error()}); });
    }
    public void Changed() {
        var copied=this.copied;if(copied==null||clipboard.HistoryHeld) return;
        var sequence=NM.GetClipboardSequenceNumber();NM.GetWindowThreadProcessId(NM.GetForegroundWindow(),out var pid);
        lock(gate) {
            queue=queue.ContinueWith(_ => {
                try { var read=Read(sequence,pid);if(read!=null) copied(read); }
                catch(Exception e) { log.Warn("clipboard copy not read",new(){["error"]=e.GetType().Name}); }
            },TaskScheduler.Default);
        }
    }
    static ClipboardRead? Read(uint sequence,uint pid) {
        Thread.Sleep(SettleMs);
        if(NM.GetClipboardSequenceNumber()!=sequence||Excluded()) return null;
        byte[]? drop=null,png=null,dib=null;string? text=null;
        if(!Open()) return null;
        try {
            if(NM.IsClipboardFormatAvailable(15u)) drop=Bytes(15u,MaxDibBytes); // CF_HDROP
            else if(NM.IsClipboardFormatAvailable(13u)) text=Text(); // CF_UNICODETEXT
            else { var id=NM.RegisterClipboardFormatW("PNG");if(id!=0&&NM.IsClipboardFormatAvailable(id)) png=Bytes(id,26_214_400); }
            if(drop==null&&text==null&&png==null&&NM.IsClipboardFormatAvailable(8u)) dib=Bytes(8u,MaxDibBytes); // CF_DIB
        } finally { NM.CloseClipboard(); }
        var app=pid==0?null:Paste.AppOf(pid);
        if(drop!=null) return new ClipboardRead(sequence,app,ClipboardHistory.DropFiles(drop),null,null,null);
        if(text!=null) return new ClipboardRead(sequence,app,null,text,null,null);
        if(png!=null||dib!=null) return new ClipboardRead(sequence,app,null,null,png,dib==null?null:ClipboardHistory.Dib(dib));
        return null;
    }
    static bool Excluded() {
        if(Available("ExcludeClipboardContentFromMonitorProcessing")!=0||Available("Clipboard Viewer Ignore")!=0) return true;uint id=Available("CanIncludeInClipboardHistory");
        if(id==0||!Open()) return false;
        try { var value=Bytes(id,64);return value!=null&&value.Length>=4&&BitConverter.ToInt32(value)==0; }
        finally { NM.CloseClipboard(); }
    }
    static uint Available(string name) { var id=NM.RegisterClipboardFormatW(name);return id!=0&&NM.IsClipboardFormatAvailable(id)?id:0; }
    static bool Open() {
        for(var attempt=0;attempt<10;attempt++) { if(NM.OpenClipboard(0)) return true;Thread.Sleep(20); }
        return false;
    }
    static byte[]? Bytes(uint format,long max) { var handle=NM.GetClipboardData(format);if(handle==0) return null;var size=(long)GlobalSize(handle);if(size<=0||size>max) return null;
        var pointer=NM.GlobalLock(handle);if(pointer==0) return null;try {
        var data=new byte[size];Marshal.Copy(pointer,data,0,data.Length);return data;
    }finally { NM.GlobalUnlock(handle); } }
    static string? Text() { var handle=NM.GetClipboardData(13);if(handle==0) return null;var pointer=NM.GlobalLock(handle);if(pointer==0) return null;try {
        var chars=(int)Math.Min((long)GlobalSize(handle)/2,32_001);
        var text=Marshal.PtrToStringUni(pointer,chars);var nul=text.IndexOf('\0');return nul<0?text:text[..nul];
    }finally { NM.GlobalUnlock(handle); } }
}
