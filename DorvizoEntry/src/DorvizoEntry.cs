/*
 * Decides what the launcher starts and then starts it. Command first checks that the install
 * folder sits under the local application data folder and that install-state.ini carries the
 * expected AppId, then checks the launch options. If update-state.json points to an update whose
 * journal is not in a finished phase, Command checks the approval record, the worker manifest and
 * every worker file by SHA-256, and returns the recovery worker's command line. Otherwise it
 * returns the command line for the installed version's runtime. Main quotes that command line and
 * starts it, and any exception becomes an error box with exit code 1.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
public static class DorvizoEntry {
private const string AppId = "C079A468-9AB0-49EE-B9CD-6B5D0DFE1237";
private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength=262144, RecursionLimit=32 };
/// <summary>
/// Returns the full path. It walks from the path up through each parent folder and throws if any
/// existing item on the way is a reparse point, so a link can never redirect a later read.
/// </summary>
public static string Plain(string path) {
 if(!Path.IsPathRooted(path)||path.StartsWith(@"\\")||path.IndexOf(':',2)>=0)throw new IOException("Absolute local path required");
 string full=Path.GetFullPath(path);
 for(string p=full;!string.IsNullOrEmpty(p);p=Path.GetDirectoryName(p)){if(File.Exists(p)||Directory.Exists(p)){if((File.GetAttributes(p)&FileAttributes.ReparsePoint)!=0)throw new IOException("Linked path rejected");}}
 return full;
}
static bool Same(string a,string b){return string.Equals(Plain(a),Plain(b),StringComparison.OrdinalIgnoreCase);}
static string Text(IDictionary<string,object> value,string key){return (string)value[key];}
/// <summary>
/// The size cap and the strict UTF-8 decoder, which throws on invalid bytes, reject a record before
/// it is parsed.
/// </summary>
static Dictionary<string,object> Object(byte[] raw){if(raw.Length>262144)throw new IOException("Oversized update record");return Json.Deserialize<Dictionary<string,object>>(new System.Text.UTF8Encoding(false,true).GetString(raw));}
static byte[] Read(string path){path=Plain(path);if(new FileInfo(path).Length>262144)throw new IOException("Oversized update record");return File.ReadAllBytes(path);}
static string Hash(string path){using(var s=File.OpenRead(Plain(path)))using(var h=SHA256.Create())return BitConverter.ToString(h.ComputeHash(s)).Replace("-","").ToLowerInvariant();}
static string Hash(byte[] raw){using(var h=SHA256.Create())return BitConverter.ToString(h.ComputeHash(raw)).Replace("-","").ToLowerInvariant();}
/// <summary>
/// The object must hold exactly the listed keys, no more and no fewer, so an unexpected extra field
/// is an error.
/// </summary>
static void Keys(Dictionary<string,object> value,params string[] keys){if(value==null||value.Count!=keys.Length||keys.Any(k=>!value.ContainsKey(k)))throw new IOException("Unexpected update fields");}
/// <summary>
/// Reads install-state.ini and returns the value of key in section [DORVIZO], or "" if either is
/// missing. Section names are case-sensitive and keys are not, so "[DORVIZO]" with "Version=1.2.3"
/// gives "1.2.3" for "version".
/// </summary>
static string Ini(string root,string key){var sections=new Dictionary<string,Dictionary<string,string>>(StringComparer.Ordinal);Dictionary<string,string> current=null;
var lines=new System.Text.UTF8Encoding(false,true).GetString(Read(Path.Combine(root,"install-state.ini"))).TrimStart('\uFEFF').Split('\n');
foreach(string line in lines){string item=line.Trim();if(item.Length==0||item.StartsWith(";")||item.StartsWith("#"))continue;
if(item.StartsWith("[")){if(!item.EndsWith("]")||item.Length<3)throw new IOException("Invalid installation section");string name=item.Substring(1,item.Length-2);if(sections.ContainsKey(name))throw new IOException("Duplicate installation section");current=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);sections.Add(name,current);continue;}
// A field before any section, a line with no '=' or one starting with '=', and a repeated key all
// stop the parse instead of being skipped.
int equals=item.IndexOf('=');if(current==null||equals<=0)throw new IOException("Invalid installation field");string entry=item.Substring(0,equals).Trim();if(entry.Length==0||current.ContainsKey(entry))throw new IOException("Duplicate installation field");current.Add(entry,item.Substring(equals+1).Trim());}
Dictionary<string,string> dorvizo;string found;return sections.TryGetValue("DORVIZO",out dorvizo)&&dorvizo.TryGetValue(key,out found)?found:"";}
/// <summary>
/// Needs three numbers with no leading zeros, each at most 65535. "1.20.3" passes, while "01.2.3"
/// and "70000.0.0" throw.
/// </summary>
static void Version(string value){if(!Regex.IsMatch(value,@"^(0|[1-9][0-9]{0,4})\.(0|[1-9][0-9]{0,4})\.(0|[1-9][0-9]{0,4})$")||value.Split('.').Any(p=>int.Parse(p)>65535))throw new IOException("Invalid version");}
/// <summary>
/// Maps a forward-slash manifest name such as "runtime/pythonw.exe" to root\runtime\pythonw.exe. It
/// rejects empty or dot segments and reserved characters, and the prefix check stops the result
/// from leaving root.
/// </summary>
static string Child(string root,string relative){if(string.IsNullOrEmpty(relative)||relative.Contains('\\')||relative.Contains(':')||relative.Split('/').Any(p=>p==""||p=="."||p==".."||p.EndsWith(".")||p.EndsWith(" ")||p.IndexOfAny(new[]{'<','>','\"','|','?','*'})>=0))throw new IOException("Invalid worker file name");
string full=Plain(Path.Combine(root,relative.Replace('/',Path.DirectorySeparatorChar)));if(!full.StartsWith(Plain(root)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new IOException("Worker path escape");return full;}
public static string[] Command(string root,string[] args) {
 root=Plain(root);string local=Plain(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
 // The root must be below the local application data folder but outside its Dorvizo and DorvizoBeta
 // folders.
 if(!root.StartsWith(local+"\\",StringComparison.OrdinalIgnoreCase)||(root+"\\").StartsWith(local+@"\Dorvizo\",StringComparison.OrdinalIgnoreCase)||(root+"\\").StartsWith(local+@"\DorvizoBeta\",StringComparison.OrdinalIgnoreCase)||Ini(root,"AppId")!=AppId)throw new IOException("Invalid installation owner");
 // --no-browser takes no value. --data, --bind and --port each use the next argument as their
 // value, which is passed on unchecked.
 for(int i=0;i<args.Length;i++)if(args[i]!="--no-browser"){if(args[i]!="--data"&&args[i]!="--bind"&&args[i]!="--port")throw new IOException("Unsupported launch option");if(++i==args.Length)throw new IOException("Missing launch value");}
 string state=Path.Combine(root,"update-state.json");
 if(File.Exists(state)){var update=Object(Read(state));Keys(update,"directory","id");string directory=Plain(Text(update,"directory"));string id=Text(update,"id");
  if(!Regex.IsMatch(id,"^[0-9a-f]{32}$"))throw new IOException("Invalid transaction id");
  var journal=Object(Read(Path.Combine(directory,"journal.json")));if(!Same(Text(journal,"root"),root)||Text(journal,"id")!=id)throw new IOException("Foreign journal");string phase=Text(journal,"phase");
  // A finished journal falls through to the normal launch, so an update-state.json left behind
  // does not block startup.
  if(!new[]{"committed","rolled_back","aborted"}.Contains(phase)){
  if(!new[]{"prepared","snapshotted","installing","launching","recovering","restoring","relaunching","recovery_failed","recovery_blocked"}.Contains(phase))throw new IOException("Unknown recovery phase");
  // The hash of approved.json must match the one in update-entry.json before approved.json itself
  // is trusted and parsed.
  var entry=Object(Read(Path.Combine(root,"update-entry.json")));Keys(entry,"directory","id","approval_sha256","manifest_sha256");var approvalRaw=Read(Path.Combine(directory,"approved.json"));if(!Same(Text(entry,"directory"),directory)||Text(entry,"id")!=id||Hash(approvalRaw)!=Text(entry,"approval_sha256"))throw new IOException("Unapproved recovery");
  var approval=Object(approvalRaw);if(Text(approval,"id")!=id||!Same(Text(approval,"root"),root))throw new IOException("Approval owner mismatch");
  string worker=Plain(Path.Combine(directory,"worker"));string manifest=Path.Combine(worker,"payload-manifest.json");var manifestRaw=Read(manifest);if(Hash(manifestRaw)!=Text(entry,"manifest_sha256"))throw new IOException("Worker manifest changed");
  var payload=Object(manifestRaw);var files=(Dictionary<string,object>)payload["files"];var listed=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
  // The case-insensitive set rejects manifest names that differ only by case, which would
  // otherwise name the same file on Windows.
  foreach(var item in files){if(!listed.Add(item.Key)||Hash(Child(worker,item.Key))!=(string)item.Value)throw new IOException("Worker content changed");}
  if(!listed.Contains("runtime/pythonw.exe")||!listed.Contains("app/dorvizo/update_worker.py"))throw new IOException("Incomplete recovery worker");
  // The folder must hold exactly the listed files plus the manifest. Any extra file, even a
  // harmless one, blocks recovery.
  var disk=new HashSet<string>(listed.Select(n=>Child(worker,n)),StringComparer.OrdinalIgnoreCase);disk.Add(Plain(manifest));if(!disk.SetEquals(Files(worker)))throw new IOException("Unlisted recovery code");
  return new[]{Child(worker,"runtime/pythonw.exe"),"-B","-X","utf8","-m","dorvizo.update_worker","--transaction",directory};
  }
 }
 string version=Ini(root,"Version");Version(version);
 return new[]{Plain(Path.Combine(root,"versions",version,"runtime","pythonw.exe")),"-B","-X","utf8","-m","dorvizo.desktop_windows"}.Concat(args).ToArray();
}
/// <summary>
/// Each entry goes through Plain, so a reparse point anywhere inside the worker folder throws while
/// the files are listed.
/// </summary>
static IEnumerable<string> Files(string folder){foreach(var raw in Directory.EnumerateFileSystemEntries(Plain(folder))){var full=Plain(raw);if(Directory.Exists(full))foreach(var nested in Files(full))yield return nested;else yield return full;}}
/// <summary>
/// Applies Windows argument quoting. Backslashes before a quote are doubled and the quote escaped,
/// and trailing backslashes are doubled, so a"b becomes "a\"b" and C:\dir\ becomes "C:\dir\\".
/// </summary>
static string Quote(string value){return "\""+Regex.Replace(value,@"(\\*)""","$1$1\\\"")+new string('\\',value.Reverse().TakeWhile(c=>c=='\\').Count())+"\"";}
/// <summary>
/// While the named mutex exists, an update or recovery is running, so the launcher only shows a
/// wait notice and returns 0.
/// </summary>
[STAThread] static int Main(string[] args){try{Mutex mutex;if(Mutex.TryOpenExisting(@"Local\DORVIZO.Beta.Update.1",out mutex)){mutex.Dispose();MessageBox.Show("DORVIZO 업데이트 또는 복구 중입니다. 잠시 기다려 주세요.","DORVIZO");return 0;}
 string root=Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);string[] command=Command(root,args);
 // The child process starts in its executable's folder, and the launcher returns without waiting
 // for it.
 Process.Start(new ProcessStartInfo(command[0],string.Join(" ",command.Skip(1).Select(Quote))){UseShellExecute=false,CreateNoWindow=true,WorkingDirectory=Path.GetDirectoryName(command[0])});return 0;
 }catch(Exception){MessageBox.Show("DORVIZO 실행 또는 업데이트 복구를 시작하지 못했습니다. 사용자 데이터와 복구 자료를 삭제하지 말고 설치 복구/진단을 요청하세요.","DORVIZO",MessageBoxButtons.OK,MessageBoxIcon.Error);return 1;}}
}
