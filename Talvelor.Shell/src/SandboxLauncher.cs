/*
 * Runs a command inside a Windows AppContainer, or checks that AppContainers work, or deletes a
 * named container profile, as chosen by the parsed arguments. A launch creates or reuses the
 * profile and adds folder ACL entries for it. It can also map a drive letter onto a folder, then
 * builds a proc-thread attribute list holding the container SID, capabilities and an explicit list
 * of inheritable handles. It then starts the child, puts it in a job object and returns the
 * child's exit code. Errors reach the caller as a stderr line plus an exit code, either through
 * Fail directly or through exceptions that Run catches.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using Talvelor.Shell.Core.App;
using Talvelor.Shell.Native;

namespace Talvelor.Shell{
internal static class SandboxLauncher{
/// <summary>
/// Session-local name, so every launcher in one logon session contends for the same mutex while
/// picking drive letters.
/// </summary>
const string DriveMutex="Local\\Talvelor.SandboxDrive";
const int ErrorFileNotFound=2;
const int ErrorPathNotFound=3;
/// <summary>
/// Delete treats these two results, like 0, as success, so deleting a profile that is already gone
/// still returns 0.
/// </summary>
const int HrNotFound=unchecked((int)0x80070490);
const int HrFileNotFound=unchecked((int)0x80070002);
static readonly SecurityIdentifier AllAppPackages=new SecurityIdentifier("S-1-15-2-1");
static readonly SecurityIdentifier InternetClient=new SecurityIdentifier("S-1-15-3-1");

/// <summary>
/// Lets helpers deep in a launch fail with a chosen exit code, which Run hands back unchanged.
/// </summary>
sealed class SandboxException:Exception{
public SandboxException(string message,int exit):base(message){Exit=exit;}
public int Exit{get;}
}

/// <summary>
/// Exit codes: 2 for bad arguments, the exception's own code for SandboxException, 3 for the listed
/// system errors. Any other exception propagates.
/// </summary>
public static int Run(IReadOnlyList<string> args){
try{
var request=Sandbox.Parse(args,Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
return request.Mode==Sandbox.Mode.Check?Check()
:request.Mode==Sandbox.Mode.Delete?Delete(request.Name)
:Launch(request);
}catch(ArgumentException e){return Fail(e.Message,2);}
catch(SandboxException e){return Fail(e.Message,e.Exit);}
catch(Exception e) when(e is Win32Exception||e is IOException||e is UnauthorizedAccessException||e is InvalidOperationException)
{return Fail(e.Message,3);}
}

static int Fail(string message,int exit){
Console.Error.WriteLine("talvelor sandbox: "+message);
return exit;
}

static int Check(){
// Deriving a SID for a fixed name probes AppContainer support without creating a profile; the
// printed line tells the caller the probe passed.
var rc=NativeMethods.DeriveAppContainerSidFromAppContainerName("Talvelor.Check",out var sid);
if(rc!=0)return Fail($"AppContainers are unavailable (0x{rc:x8})",3);
NativeMethods.FreeSid(sid);
Console.Out.WriteLine("talvelor-sandbox 1");
Console.Out.Flush();
return 0;
}

static int Delete(string name){
var rc=NativeMethods.DeleteAppContainerProfile(name);
if(rc!=HrFileNotFound&&rc!=HrNotFound&&rc!=0)
return Fail($"can't delete {name} (0x{rc:x8})",3);
return 0;
}

static SecurityIdentifier Container(string name){
var rc=NativeMethods.CreateAppContainerProfile(name,name,"Talvelor sandbox",0,0,out var sid);
// On this one result code, the SID is instead derived from the name, so a second launch with the
// same name reuses the profile.
if(rc==unchecked((int)0x800700b7))
rc=NativeMethods.DeriveAppContainerSidFromAppContainerName(name,out sid);
if(rc!=0)throw new SandboxException($"can't make the AppContainer {name} (0x{rc:x8})",3);
// The native SID is freed in finally after the managed SecurityIdentifier has been built from it,
// even if that construction throws.
try{return new SecurityIdentifier(sid);}
finally{NativeMethods.FreeSid(sid);}
}

static int Launch(Sandbox.Request r){
var exe=r.Argv[0];
// Checked before any profile or ACL change, so a missing program leaves nothing modified and
// returns 127.
if(!File.Exists(exe))return Fail(exe+" not found",127);
var container=Container(r.Name);
// These ACL entries stay in place after the child exits; the finally block does not remove them.
foreach(var dir in r.Read)
Grant(dir,container,FileSystemRights.ReadAndExecute,InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit);
foreach(var dir in r.Write)
Grant(dir,container,FileSystemRights.Modify,InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit);

//  The ones every child may read.
foreach(var dir in r.Shared)
GrantShared(dir);

// The child is given no environment block of its own, so it inherits this process's variables,
// including this filled-in value.
if(string.IsNullOrEmpty(Environment.GetEnvironmentVariable("LOCALAPPDATA")))
Environment.SetEnvironmentVariable("LOCALAPPDATA",Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));

// Every HGlobal buffer is recorded here so the finally block frees all of them on each exit path,
// including early returns.
var allocated=new List<IntPtr>();
IntPtr Alloc(int size){var p=Marshal.AllocHGlobal(size);allocated.Add(p);return p;}

string mapped=null;
IntPtr attr=IntPtr.Zero,job=IntPtr.Zero;
var process=default(NativeMethods.ProcessInformation);
try{
var capabilityCount=0;
var capabilities=IntPtr.Zero;
// The native structure holds a pointer to the SID, so its binary form is copied into unmanaged
// memory that must live until CreateProcessW returns.
if(r.Net){
var raw=new byte[InternetClient.BinaryLength];
InternetClient.GetBinaryForm(raw,0);
var sid=Alloc(raw.Length);
Marshal.Copy(raw,0,sid,raw.Length);
capabilities=Alloc(Marshal.SizeOf<NativeMethods.SidAndAttributes>());
Marshal.StructureToPtr(new NativeMethods.SidAndAttributes{Sid=sid,Attributes=4}
,capabilities,false);
capabilityCount=1;
}
var containerBytes=new byte[container.BinaryLength];
container.GetBinaryForm(containerBytes,0);
var sidBytes=Alloc(containerBytes.Length);
Marshal.Copy(containerBytes,0,sidBytes,containerBytes.Length);
var securityCapabilities=Alloc(Marshal.SizeOf<NativeMethods.SecurityCapabilities>());
Marshal.StructureToPtr(new NativeMethods.SecurityCapabilities{AppContainerSid=sidBytes
,Capabilities=capabilities,CapabilityCount=(uint)capabilityCount}
,securityCapabilities,false);
var true_=Alloc(4);
Marshal.WriteInt32(true_,1);

//  Our console passes through, built from the real standard handles, or a
//  redirected child such as git would inherit an invalid handle.
NativeMethods.GetStartupInfoW(out var startup);
//  Exactly these; 0 means no list, no handles.
var handles=new List<IntPtr>();

// Accepts a handle only if it is a real value, is not already listed, and GetHandleInformation
// reports bit 1 set in its flags.
void Keep(IntPtr h){
if(h!=IntPtr.Zero&&h!=new IntPtr(-1)&&h!=new IntPtr(-2)&&!handles.Contains(h)
&&NativeMethods.GetHandleInformation(h,out var flags)&&(flags&1)!=0)handles.Add(h);
}
var stdoutput=NativeMethods.GetStdHandle(-11);
var stdinput=NativeMethods.GetStdHandle(-10);
var stderror=NativeMethods.GetStdHandle(-12);
Keep(stdinput);Keep(stdoutput);Keep(stderror);

//  The C runtime too, which a child dropped will otherwise write to.
if(startup.Reserved2Size>0&&startup.Reserved2!=IntPtr.Zero){
var buffer=new byte[startup.Reserved2Size];
Marshal.Copy(startup.Reserved2,buffer,0,buffer.Length);
// CrtHandles reads the C runtime's handle table from the startup data, using this process's
// pointer size as the entry width.
foreach(var l in Sandbox.CrtHandles(buffer,IntPtr.Size))
Keep(new IntPtr(l));
}

// At least one pointer is allocated, so the buffer is never zero-sized even when no handle
// qualified.
var list=Alloc(IntPtr.Size*Math.Max(1,handles.Count));
for(var i=0;i<handles.Count;i++)Marshal.WriteIntPtr(list,i*IntPtr.Size,handles[i]);

//  Inheritance is all on, so only our standard handles are allowed through.
var size=IntPtr.Zero;
// The first call only reports the needed size in size; the second initializes the buffer. The
// count 3 matches the three updates below.
NativeMethods.InitializeProcThreadAttributeList(IntPtr.Zero,3,0,ref size);
var attributes=Alloc((int)size);
if(!NativeMethods.InitializeProcThreadAttributeList(attributes,3,0,ref size))
throw new Win32Exception();
attr=attributes;

// The handle-list attribute is added only when handles is non-empty, the same condition passed as
// the inherit argument to CreateProcessW.
if(!NativeMethods.UpdateProcThreadAttribute(attr,0,0x20009
,securityCapabilities,Marshal.SizeOf<NativeMethods.SecurityCapabilities>(),IntPtr.Zero,IntPtr.Zero)
||!NativeMethods.UpdateProcThreadAttribute(attr,0,0x2000e
,true_,4,IntPtr.Zero,IntPtr.Zero)
||handles.Count>0&&!NativeMethods.UpdateProcThreadAttribute(attr,0
,0x20002,list,IntPtr.Size*handles.Count,IntPtr.Zero,IntPtr.Zero))
throw new Win32Exception();

var info=new NativeMethods.StartupInfoEx{AttributeList=attr};
// The size is that of the whole extended structure, so the attribute list that follows StartupInfo
// is reached.
info.StartupInfo.Size=Marshal.SizeOf<NativeMethods.StartupInfoEx>();
info.StartupInfo.Flags=0x100;
info.StartupInfo.StdInput=stdinput;
info.StartupInfo.StdOutput=stdoutput;
info.StartupInfo.StdError=stderror;
// Passing our own C runtime data lets the child's runtime see the same inherited handles.
info.StartupInfo.Reserved2Size=startup.Reserved2Size;
info.StartupInfo.Reserved2=startup.Reserved2;

string at=null;
if(r.Drive!=null){
//  Before the child is in the container, or it can't enumerate the real
//  folder it is pinned down to.
Grant(r.Drive,container,FileSystemRights.ReadAndExecute,InheritanceFlags.None);
mapped=MapDrive(r.Drive);
// The working directory is re-expressed under the mapped letter; a current folder outside --drive
// fails with exit code 2.
at=Sandbox.DriveDirectory(r.Drive,Environment.CurrentDirectory,mapped)
?? throw new SandboxException("the working folder is not in --drive",2);
}

var line=new StringBuilder(Sandbox.CommandLine(r.Argv));
if(!NativeMethods.CreateProcessW(exe,line,IntPtr.Zero,IntPtr.Zero,handles.Count>0
,0x8040cu,IntPtr.Zero,at,ref info,out process)){
var error=Marshal.GetLastWin32Error();
var message="can't start "+exe+": "+new Win32Exception(error).Message;
// Returns from inside try, so the finally block still unmaps the drive and frees the buffers.
// Errors 2 and 3 map to 127, anything else to 126.
return Fail(message,error is ErrorFileNotFound or ErrorPathNotFound?127:126);
}

job=NativeMethods.CreateJobObjectW(IntPtr.Zero,null);
var limit=new NativeMethods.JobExtendedLimitInformation();
limit.BasicLimitInformation.LimitFlags=0x2400;
// On any failure here the child is terminated before ResumeThread, so it never runs outside the
// job.
if(job==IntPtr.Zero
||!NativeMethods.SetInformationJobObject(job,9,ref limit
,Marshal.SizeOf<NativeMethods.JobExtendedLimitInformation>())
||!NativeMethods.AssignProcessToJobObject(job,process.Process)){
var error=Marshal.GetLastWin32Error();
NativeMethods.TerminateProcess(process.Process,1);
throw new Win32Exception(error);
}
NativeMethods.ResumeThread(process.Thread);

NativeMethods.WaitForSingleObject(process.Process,uint.MaxValue);
NativeMethods.GetExitCodeProcess(process.Process,out var exit);
// The unsigned code is cast to int, so an exit code of 0xFFFFFFFF is returned as -1.
return (int)exit;
}finally{
// Runs even on exceptions. The attribute list is deleted before its memory is freed, because attr
// points into one of the allocated buffers.
if(mapped!=null)NativeMethods.DefineDosDeviceW(14u,mapped,r.Drive);
if(process.Thread!=IntPtr.Zero)NativeMethods.CloseHandle(process.Thread);
if(process.Process!=IntPtr.Zero)NativeMethods.CloseHandle(process.Process);
if(job!=IntPtr.Zero)NativeMethods.CloseHandle(job);
if(attr!=IntPtr.Zero)NativeMethods.DeleteProcThreadAttributeList(attr);
allocated.ForEach(Marshal.FreeHGlobal);
}
}

static string MapDrive(string drive){
using var mutex=new Mutex(false,DriveMutex);
// The wait's result is ignored, so after a 10-second timeout mapping continues without the mutex.
// An abandoned mutex still counts as acquired.
try{mutex.WaitOne(TimeSpan.FromSeconds(10));}
catch(AbandonedMutexException){}
try{
char[] buffer=new char[1024];
string Target(string letter){
// QueryDosDeviceW fills a null-separated list; only its first target is used. A result of 0 means
// the letter is undefined.
var n=NativeMethods.QueryDosDeviceW(letter,buffer,buffer.Length);
return n==0?null:new string(buffer,0,(int)n).Split('\0')[0];
}
bool Exists(string letter)=>Target(letter)!=null;

//  Ours for this same folder, or one whose own folder has gone away.
for(var c='Z';c>='D';c--){
var letter=c+":";
var target=Target(letter);
if(target==null)continue;
// StaleDrive decides from the target, the requested folder and a folder-existence check; a
// non-null result is passed back to DefineDosDeviceW with the flags used for cleanup.
var stale=Sandbox.StaleDrive(target,drive,Directory.Exists);
if(stale!=null)NativeMethods.DefineDosDeviceW(14u,letter,stale);
}

var free=Sandbox.FreeLetter(Exists)
?? throw new SandboxException("no free drive letter",3);
if(!NativeMethods.DefineDosDeviceW(8u,free,drive))
throw new Win32Exception(Marshal.GetLastWin32Error(),"can't map a drive letter");
return free;
}finally{
try{mutex.ReleaseMutex();}
catch(ApplicationException){}
}
}

static void Grant(string dir,SecurityIdentifier sid,FileSystemRights rights,InheritanceFlags inherit){
var info=new DirectoryInfo(dir);
// A missing folder fails with exit code 2, the same code Run uses for argument errors.
if(!info.Exists)throw new SandboxException("no folder "+dir,ErrorFileNotFound);
var acl=info.GetAccessControl();
// Skipping an existing match avoids adding duplicate rules and rewriting an unchanged ACL.
if(Granted(acl,sid,rights,inherit))return;
acl.AddAccessRule(new FileSystemAccessRule(sid,rights,inherit,PropagationFlags.None,AccessControlType.Allow));
info.SetAccessControl(acl);
}

//  We are not an administrator, so rewriting the folder's own security is
//  denied; it is already all that is wanted there, since no one else gets in.
static void GrantShared(string dir){
try{
Grant(dir,AllAppPackages,FileSystemRights.ReadAndExecute
,InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit);
}catch(UnauthorizedAccessException){
// InheritanceFlags.None accepts a matching rule with any inheritance, because masking with None
// always yields None.
if(!Granted(new DirectoryInfo(dir).GetAccessControl(),AllAppPackages
,FileSystemRights.ReadAndExecute,InheritanceFlags.None))throw;
}
}

static bool Granted(DirectorySecurity acl,SecurityIdentifier sid,FileSystemRights rights
,InheritanceFlags inherit){
foreach(FileSystemAccessRule rule in acl.GetAccessRules(true,true,typeof(SecurityIdentifier))){
// A rule matches when its rights and inheritance contain all the requested bits. A Modify rule
// satisfies a ReadAndExecute request because Modify includes every ReadAndExecute bit. Inherited
// rules count too.
if(rule.AccessControlType!=AccessControlType.Allow||!rule.IdentityReference.Equals(sid)
||(rule.FileSystemRights&rights)!=rights||(rule.InheritanceFlags&inherit)!=inherit)continue;
//  An inherit-only ACE never reaches the folder itself.
if((rule.PropagationFlags&PropagationFlags.InheritOnly)!=0)continue;
return true;
}
return false;
}
}
}
