/*
 * Prepares a Minecraft installation for a NeoForge modpack. It checks that the official launcher
 * is installed and closed, and puts hash-verified tool archives (Ferium, a Java runtime) into a
 * tools folder. It then runs the NeoForge installer against a temporary staging copy of the game
 * files and registers a launcher profile that points at a separate instance folder. Every file
 * download goes through DownloadAsync, which limits hosts and checks a SHA-1 or SHA-256 digest
 * while streaming. Staged files are merged into the real launcher root only where no file exists
 * yet, and the HttpClient, whether passed in or created, is disposed with the service.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace WeldeLor;

internal sealed class MinecraftSetupService:IDisposable
{
 /// <summary>
 /// Pinned Ferium release and the SHA-256 digest its archive must match; the version also names the
 /// install folder, so a new version installs next to an older one rather than over it.
 /// </summary>
 private const string FeriumVersion="4.7.1"; private const string FeriumHash="6f4ca9cb9e0bb7458a8ec7c25873853afac9a1ccd8eaed71a1fd44515ba46fa0";
 /// <summary>
 /// Fixed source and SHA-256 digest for Java 25, used in place of the Adoptium lookup that serves
 /// every other major version.
 /// </summary>
 private const string Java25Mirror="https://packs.example/tools/java-25-windows-x64.zip"; private const string Java25Hash="636bdc13dc649ddc7d5921c5c7d23cca6e44fd19d662b45cc9c02135a6c96c42";
 private readonly HttpClient _http; private readonly string _tools;
 /// <summary>
 /// Only a client created here gets the 30-minute timeout, so large archives are not cut off; the
 /// user agent is added to whichever client is used.
 /// </summary>
 internal MinecraftSetupService(string tools,HttpClient? http=null)
 { _tools=tools;_http=http??new HttpClient{Timeout=TimeSpan.FromMinutes(30)};_http.DefaultRequestHeaders.UserAgent.ParseAdd("WeldeLor/1.0"); }
 /// <summary>
 /// Throws when any process named MinecraftLauncher is running; the process handles are disposed in
 /// every case, including the throwing one.
 /// </summary>
 internal static void EnsureLauncherClosed()
 { var p=Process.GetProcessesByName("MinecraftLauncher"); try{ if(p.Length>0)throw new InvalidOperationException("Bitte den Minecraft-Launcher vollständig schließen und die Einrichtung erneut starten."); }finally{foreach(var x in p)x.Dispose();} }

 /// <summary>
 /// A missing launcher_profiles.json throws InvalidOperationException, and a missing or non-object
 /// "profiles" value throws InvalidDataException; malformed JSON throws from the parser itself.
 /// </summary>
 internal static void ValidateLauncher(string root)
 { var profiles=Path.Combine(root,"launcher_profiles.json"); if(!File.Exists(profiles)) throw new InvalidOperationException("Bitte zuerst den offiziellen Minecraft-Launcher installieren, einmal öffnen und anmelden. Danach vollständig schließen und hier erneut einrichten.");
  var json=JsonNode.Parse(File.ReadAllText(profiles)); if(json?["profiles"] is not JsonObject) throw new InvalidDataException("Die Minecraft-Launcher-Konfiguration enthält keine gültigen Profile. Bitte den offiziellen Launcher einmal öffnen."); }
 /// <summary>
 /// Example: "neoforge-21.1.77" gives "21.1.77" and "neoforge-21.1.77-beta-asmfix" gives
 /// "21.1.77-beta". The version needs three or four numeric parts, and only -asmfix or -asm-9.11.1
 /// may follow it; anything else throws.
 /// </summary>
 internal static string GetInstallerVersion(string loader)
 { var m=Regex.Match(loader,@"^neoforge-(\d+(?:\.\d+){2,3}(?:-beta)?)(?:-asmfix|-asm-9\.11\.1)?$",RegexOptions.CultureInvariant);
  if(!m.Success)throw new InvalidDataException("Dieses NeoForge-Profil kann nicht automatisch installiert werden: "+loader); return m.Groups[1].Value; }

 /// <summary>
 /// Reuses ferium.exe when the versioned folder already holds it; otherwise it downloads, verifies
 /// and extracts the archive there and then confirms the executable exists.
 /// </summary>
 internal async Task<string> EnsureFeriumAsync(IProgress<string> status,CancellationToken token)
 { var dir=Path.Combine(_tools,"ferium-"+FeriumVersion);var exe=Path.Combine(dir,"ferium.exe"); if(File.Exists(exe))return exe;
   status.Report("Ferium wird heruntergeladen und geprüft…");
   await InstallZipAsync($"https://github.com/gorilla-devs/ferium/releases/download/v{FeriumVersion}/ferium-windows-msvc.zip",FeriumHash,dir,token);
   if(!File.Exists(exe))throw new InvalidDataException("Das Ferium-Archiv enthält keine ferium.exe.");
   return exe; }
 /// <summary>
 /// Searches all subfolders of tools/java-{major} for java.exe, so the archive's inner layout does
 /// not matter. Versions other than 25 take the first asset the Adoptium query returns, along with
 /// its own checksum. Single() throws if the extracted tree holds zero or several java.exe files.
 /// </summary>
 internal async Task<string> EnsureJavaAsync(int major,IProgress<string> status,CancellationToken token)
 { var dir=Path.Combine(_tools,"java-"+major); var existing=Directory.Exists(dir)?Directory.EnumerateFiles(dir,"java.exe",SearchOption.AllDirectories).FirstOrDefault():null; if(existing!=null)return existing;
  status.Report($"Java {major} wird bereitgestellt (nur für Selvotia)…");
  if(major==25){ await InstallZipAsync(Java25Mirror,Java25Hash,dir,token); return Directory.EnumerateFiles(dir,"java.exe",SearchOption.AllDirectories).Single(); }
  var url=$"https://api.adoptium.net/v3/assets/latest/{major}/hotspot?architecture=x64&image_type=jre&os=windows&vendor=eclipse";
  using var assets=JsonDocument.Parse(await _http.GetStringAsync(url,token)); var package=assets.RootElement.EnumerateArray().First().GetProperty("binary").GetProperty("package");
  await InstallZipAsync(package.GetProperty("link").GetString()!,package.GetProperty("checksum").GetString()!,dir,token);
  return Directory.EnumerateFiles(dir,"java.exe",SearchOption.AllDirectories).Single(); }
 internal async Task<string> EnsureLoaderAsync(string root,string version,string loader,IProgress<string> status,CancellationToken token)
 {
  // The loader id is parsed first, so an unsupported id fails before anything is downloaded.
  var installerVersion=GetInstallerVersion(loader); status.Report("Minecraft-Version und Java-Anforderung werden geprüft…");
  using var versions=JsonDocument.Parse(await _http.GetStringAsync("https://piston-meta.mojang.com/mc/game/version_manifest_v2.json",token));
  // When no id matches, FirstOrDefault on JsonElement yields a default element whose ValueKind is
  // Undefined; that is how a missing version is detected.
  var entry=versions.RootElement.GetProperty("versions").EnumerateArray().FirstOrDefault(item=>item.GetProperty("id").GetString()==version); if(entry.ValueKind==JsonValueKind.Undefined)throw new InvalidDataException("Minecraft-Version nicht gefunden: "+version);
  // A uniquely named work folder holds every download and the staging tree, and the finally block
  // deletes it whether installation succeeds or fails.
  var work=Path.Combine(_tools,".setup-"+Guid.NewGuid().ToString("N")); Directory.CreateDirectory(work);
  try {
   var vanillaJson=Path.Combine(work,"version.json"); await DownloadAsync(entry.GetProperty("url").GetString()!,vanillaJson,entry.GetProperty("sha1").GetString(),true,token);
   // The Java major comes from the vanilla version JSON, so the installer runs on the runtime that
   // version declares; the same java.exe path is returned to the caller.
   using var vanilla=JsonDocument.Parse(await File.ReadAllTextAsync(vanillaJson,token)); var javaMajor=vanilla.RootElement.GetProperty("javaVersion").GetProperty("majorVersion").GetInt32(); var java=await EnsureJavaAsync(javaMajor,status,token);
   // An existing loader profile skips installation, but it is still validated, so one that
   // inherits from another Minecraft version throws instead of being reused.
   if(File.Exists(Path.Combine(root,"versions",loader,loader+".json")))
   {
    ValidateLoader(root,version,loader);
    return java;
   }
   status.Report("Minecraft-Basis und NeoForge-Installer werden heruntergeladen…");
   // Builds a minimal launcher directory with the vanilla version JSON, the client jar and an
   // empty profiles file; the installer is pointed at this folder instead of the real root.
   var staging=Path.Combine(work,"minecraft"); var clientDir=Path.Combine(staging,"versions",version); Directory.CreateDirectory(clientDir);
   File.Copy(vanillaJson,Path.Combine(clientDir,version+".json"));
   var client=vanilla.RootElement.GetProperty("downloads").GetProperty("client");
   await DownloadAsync(client.GetProperty("url").GetString()!,Path.Combine(clientDir,version+".jar"),client.GetProperty("sha1").GetString(),true,token);
   File.WriteAllText(Path.Combine(staging,"launcher_profiles.json"),"{\"profiles\":{}}");
   var installerUrl=$"https://maven.neoforged.net/releases/net/neoforged/neoforge/{installerVersion}/neoforge-{installerVersion}-installer.jar";
   var installer=Path.Combine(work,"installer.jar");
   // The installer jar is checked against the SHA-256 published next to it, which is fetched as
   // text and trimmed.
   var installerHash=(await _http.GetStringAsync(installerUrl+".sha256",token)).Trim();
   await DownloadAsync(installerUrl,installer,installerHash,false,token);
   status.Report("NeoForge wird installiert. Das kann mehrere Minuten dauern…");
   // A non-zero installer exit code throws from RunAsync and includes the start of its output.
   await RunAsync(java,["-jar",installer,"--install-client",staging],work,token);
   // The installer names its profile neoforge-{installerVersion}, which differs from the requested
   // loader id whenever that id carries an ASM suffix.
   var installedId="neoforge-"+installerVersion; var createdProfile=Path.Combine(staging,"versions",installedId,installedId+".json");
   if(!File.Exists(createdProfile))throw new InvalidDataException("Der NeoForge-Installer hat das erwartete Versionsprofil nicht erzeugt.");
   ValidateLoader(staging,version,installedId);
   // For suffixed ids, the generated profile is saved under the requested id and each org.ow2.asm
   // library is switched to 9.11.1. Example: "org.ow2.asm:asm-tree:9.7" becomes
   // "org.ow2.asm:asm-tree:9.11.1" with path org/ow2/asm/asm-tree/9.11.1/asm-tree-9.11.1.jar, and
   // the jar is fetched and checked against its published SHA-1.
   if(loader!=installedId){
     var profileText=await File.ReadAllTextAsync(createdProfile,token); var profile=JsonNode.Parse(profileText)!.AsObject(); profile["id"]=loader;
     foreach(var library in profile["libraries"]!.AsArray())
     {
      var name=library!["name"]!.GetValue<string>();
      if(!name.StartsWith("org.ow2.asm:",StringComparison.Ordinal))continue;
      // In group:artifact:version coordinates, index 1 is the artifact id.
      var artifact=name.Split(':')[1];
      var relative=$"org/ow2/asm/{artifact}/9.11.1/{artifact}-9.11.1.jar";
      var url="https://maven.neoforged.net/releases/"+relative;
      var sha1=(await _http.GetStringAsync(url+".sha1",token)).Trim();
      var target=Path.Combine(staging,"libraries",relative.Replace('/',Path.DirectorySeparatorChar));
      await DownloadAsync(url,target,sha1,true,token);
      library["name"]="org.ow2.asm:"+artifact+":9.11.1";
      // The size is read from the downloaded file after its SHA-1 check has passed.
      library["downloads"]=new JsonObject{["artifact"]=new JsonObject{["path"]=relative,["url"]=url,["sha1"]=sha1,["size"]=new FileInfo(target).Length}};
     }
     var profileDir=Path.Combine(staging,"versions",loader); Directory.CreateDirectory(profileDir);
     File.WriteAllText(Path.Combine(profileDir,loader+".json"),profile.ToJsonString(new JsonSerializerOptions{WriteIndented=true}));
    }
    // Staged libraries and versions, including the vanilla copies, are merged without overwriting
    // existing files and then validated again in the real root.
    CopyMissing(Path.Combine(staging,"libraries"),Path.Combine(root,"libraries")); CopyMissing(Path.Combine(staging,"versions"),Path.Combine(root,"versions"));
   ValidateLoader(root,version,loader); return java;
  } finally { Directory.Delete(work,true); }
 }
 /// <summary>
 /// The loader id must be 1 to 64 characters, start with a letter or digit, and use only letters,
 /// digits, dot, underscore or hyphen. The profile JSON must then exist, with "id" equal to the
 /// loader and "inheritsFrom" equal to the version; a missing property throws KeyNotFoundException
 /// from GetProperty.
 /// </summary>
 internal static void ValidateLoader(string root,string version,string loader)
 { if(!Regex.IsMatch(loader,@"^[A-Za-z0-9][A-Za-z0-9._-]{0,63}$"))throw new InvalidDataException("Ungültige Loader-ID."); var json=Path.Combine(root,"versions",loader,loader+".json"); if(!File.Exists(json))throw new FileNotFoundException("NeoForge fehlt. Bitte „Auf diesem PC einrichten“ verwenden.",json); using var doc=JsonDocument.Parse(File.ReadAllText(json)); if(doc.RootElement.GetProperty("id").GetString()!=loader||doc.RootElement.GetProperty("inheritsFrom").GetString()!=version)throw new InvalidDataException("Das NeoForge-Profil gehört nicht zur gewählten Minecraft-Version."); }
 /// <summary>
 /// Ferium commands run through RunAsync with the instance folder as working directory, and the
 /// core preparation runs with upgrade disabled.
 /// </summary>
 internal async Task ConfigureFeriumAsync(string executable,string instance,string version,string title,IProgress<string> status,CancellationToken token)
 {
  status.Report("Separates Ferium-Profil wird eingerichtet und Mods werden erfasst…");
  var ferium=new FeriumService(
   (exe,arguments,cancellation)=>RunAsync(exe,arguments,instance,cancellation));
  await ferium.PrepareCoreAsync(executable,instance,version,upgrade:false,token);
 }
 /// <summary>
 /// The key "zalmemex-{version}" gives one profile per Minecraft version.
 /// </summary>
 internal static void RegisterProfile(string root,string instance,string version,string loader,string title,string java){RegisterNamedProfile(root,instance,version,loader,title,java,"zalmemex-"+version);}
 /// <summary>
 /// An existing entry under the key is reused only when its gameDir matches the instance, ignoring
 /// case. Its other properties survive in a deep clone while name, type, lastVersionId, gameDir and
 /// javaDir are set. A uniquely named backup copy of the file is made before the atomic write.
 /// </summary>
 internal static void RegisterNamedProfile(string root,string instance,string version,string loader,string title,string java,string key)
 { EnsureLauncherClosed(); ValidateLauncher(root); ValidateLoader(root,version,loader);
  var path=Path.Combine(root,"launcher_profiles.json"); var json=JsonNode.Parse(File.ReadAllText(path))!.AsObject(); var profiles=json["profiles"]!.AsObject();
  if(profiles[key] is JsonObject existing && !string.Equals(existing["gameDir"]?.GetValue<string>(),instance,StringComparison.OrdinalIgnoreCase))
   throw new InvalidOperationException("Ein gleichnamiges Launcher-Profil verweist auf einen anderen Ordner und wird nicht überschrieben.");
  var p=profiles[key] as JsonObject; p=(JsonObject?)p?.DeepClone()??new JsonObject();
  p["name"]=title;p["type"]="custom";p["lastVersionId"]=loader;p["gameDir"]=instance;if(java!=null)p["javaDir"]=java; profiles[key]=p;
  MinecraftServers.Ensure(instance,version);
  File.Copy(path,path+".zalmemex-backup-"+Guid.NewGuid().ToString("N")); SettingsStore.WriteAtomically(path,json.ToJsonString(new JsonSerializerOptions{WriteIndented=true})); }
 /// <summary>
 /// First checks each launcher profile whose lastVersionId starts with "neoforge-" and passes
 /// validation for the version, using its gameDir or the root when gameDir is absent. It then
 /// checks instances/{prefix}{version}/mods for three fixed prefixes. A folder counts only if it
 /// holds at least one .jar, and null means none qualified.
 /// </summary>
 internal static string? FindLocalMods(string root,string version)
 {
  var profiles=Path.Combine(root,"launcher_profiles.json");
  if(File.Exists(profiles)&&JsonNode.Parse(File.ReadAllText(profiles))?["profiles"]?.AsObject() is {} profileSet)
   foreach(var profile in profileSet)
   {
    var node=profile.Value; var loader=node?["lastVersionId"]?.GetValue<string>();
    if(loader==null||!loader.StartsWith("neoforge-",StringComparison.Ordinal))continue;
    // Profiles with a missing, mismatched or incomplete loader JSON are skipped, so the search
    // continues; any other exception type propagates.
    try{ValidateLoader(root,version,loader);}catch(Exception ex) when(ex is IOException or InvalidDataException or KeyNotFoundException){continue;}
    var mods=Path.Combine(node?["gameDir"]?.GetValue<string>()??root,"mods");
    if(Directory.Exists(mods)&&Directory.EnumerateFiles(mods,"*.jar").Any())return mods;
   }
  foreach(var name in new[]{"neoforge-","smart home-","smarthome-"}){var instance=Path.Combine(root,"instances",name+version,"mods");if(Directory.Exists(instance)&&Directory.EnumerateFiles(instance,"*.jar").Any())return instance;}
  return null;
 }
 /// <summary>
 /// Extraction goes to a staging folder that is moved into place with one Directory.Move, so the
 /// destination appears only after a verified, complete extraction. An existing destination throws
 /// rather than being merged into.
 /// </summary>
 private async Task InstallZipAsync(string url,string hash,string destination,CancellationToken token)
 { Directory.CreateDirectory(_tools); var work=Path.Combine(_tools,".download-"+Guid.NewGuid().ToString("N")); Directory.CreateDirectory(work);
  try { var zip=Path.Combine(work,"package.zip"); await DownloadAsync(url,zip,hash,false,token); var staging=Path.Combine(work,"extracted"); ZipFile.ExtractToDirectory(zip,staging);
   if(Directory.Exists(destination))throw new IOException("Unvollständige Tool-Installation gefunden. Bitte diesen Ordner prüfen und entfernen: "+destination);
   Directory.Move(staging,destination);
  } finally { Directory.Delete(work,true); }
 }
 private async Task DownloadAsync(string url,string destination,string? expectedHash,bool sha1,CancellationToken token)
 {
  // Only HTTPS URLs on the listed hosts pass; anything else throws before a request is sent.
  var uri=new Uri(url); var allowed=uri.Scheme=="https"&&(uri.Host is "piston-meta.mojang.com" or "launcher.mojang.com" or "piston-data.mojang.com" or "api.adoptium.net" or "github.com" or "maven.neoforged.net" or "packs.example");
  if(!allowed)throw new HttpRequestException("Setup-Download von unzulässigem Host blockiert: "+uri.Host);
  // ResponseHeadersRead streams the body instead of buffering it fully in memory.
  Directory.CreateDirectory(Path.GetDirectoryName(destination)!); using var response=await _http.GetAsync(uri,HttpCompletionOption.ResponseHeadersRead,token); response.EnsureSuccessStatusCode();
  using var source=await response.Content.ReadAsStreamAsync(token); using var file=File.Create(destination);
  // The sha1 flag chooses SHA-1, otherwise SHA-256; each 1 MiB chunk is written and hashed in the
  // same loop, so the digest covers exactly the bytes written.
  var alg=sha1?System.Security.Cryptography.SHA1.Create():null; var sha256=sha1?null:System.Security.Cryptography.SHA256.Create(); var buffer=new byte[1024*1024]; int read;
  while((read=await source.ReadAsync(buffer,token))>0){token.ThrowIfCancellationRequested();await file.WriteAsync(buffer.AsMemory(0,read),token);alg?.TransformBlock(buffer,0,read,null,0);sha256?.TransformBlock(buffer,0,read,null,0);}
  alg?.TransformFinalBlock([],0,0);sha256?.TransformFinalBlock([],0,0);var actual=Convert.ToHexString(alg?.Hash??sha256!.Hash!).ToLowerInvariant();
  // The lowercase hex digest is compared ignoring case, so published hashes in uppercase also
  // match.
  if(!string.Equals(actual,expectedHash,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Download-Prüfsumme passt nicht: "+Path.GetFileName(destination));
 }
 /// <summary>
 /// Copies each file to the same relative path under destination, creating folders as needed and
 /// skipping any file already there; a missing source does nothing.
 /// </summary>
 private static void CopyMissing(string source,string destination) { if(!Directory.Exists(source))return; foreach(var file in Directory.EnumerateFiles(source,"*",SearchOption.AllDirectories)){var target=Path.Combine(destination,Path.GetRelativePath(source,file));Directory.CreateDirectory(Path.GetDirectoryName(target)!);if(!File.Exists(target))File.Copy(file,target);} }
 /// <summary>
 /// Arguments go through ArgumentList, so no quoting is needed. Stdin is closed at once, and stdout
 /// and stderr are read concurrently while the process runs. On cancellation the whole process tree
 /// is killed and awaited before rethrowing. Combined output is logged, and a non-zero exit throws
 /// with at most its first 1200 characters.
 /// </summary>
 internal static async Task<string> RunAsync(string executable,IEnumerable<string> arguments,string directory,CancellationToken token)
 { var info=new ProcessStartInfo(executable){WorkingDirectory=directory,UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true,RedirectStandardInput=true}; foreach(var argument in arguments)info.ArgumentList.Add(argument);
   using var process=Process.Start(info) ?? throw new IOException("Programm konnte nicht gestartet werden: "+executable); process.StandardInput.Close(); var stdout=process.StandardOutput.ReadToEndAsync(); var stderr=process.StandardError.ReadToEndAsync();
   try{await process.WaitForExitAsync(token);}catch(OperationCanceledException){if(!process.HasExited)process.Kill(true);await process.WaitForExitAsync(CancellationToken.None);throw;}
   var output=(await stdout)+"\n"+(await stderr);LauncherLogger.Info(Path.GetFileName(executable)+": "+output);
   if(process.ExitCode!=0)throw new InvalidOperationException($"{Path.GetFileName(executable)} fehlgeschlagen (Exitcode {process.ExitCode}). Details im Launcher-Log.\n"+output[..Math.Min(output.Length,1200)]);
   return output; }
 public void Dispose()=>_http.Dispose();
}
