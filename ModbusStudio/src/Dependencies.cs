/*
 * Detects USB serial bridge adapters through WMI, turns their driver state into a
 * DependencyStatus, and guides the user through installing a missing driver. Inspect enumerates
 * Plug and Play devices and passes the counts and names to Assess, which picks the status.
 * InstallRequiredDriver checks with Inspect off the UI thread. For the Ftdi family it hands off to
 * InstallFtdi, which downloads or accepts a vendor installer, verifies it and runs it. Otherwise
 * it stages and validates a user-chosen INF and adds it with pnputil. Both paths work in a per-run
 * temp folder and finish by calling Inspect again.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Windows;
using Microsoft.Win32;
using Modbus.Core;
using ModbusStudio.Security;
namespace ModbusStudio;
public static class Dependencies {
  /// <summary>
  /// Any failure, including WMI being unavailable, becomes an "unknown" status rather than an
  /// exception, so callers always get a message to show.
  /// </summary>
  public static DependencyStatus Inspect() {
    try { int n = 0; List<string> missing = new(), errors = new();
      BridgeFamily family = BridgeFamily.Unknown;
      using var s = new System.Management.ManagementObjectSearcher("SELECT Name, PNPDeviceID, ConfigManagerErrorCode, PNPClass, Service, Present FROM Win32_PnPEntity");
      foreach (System.Management.ManagementObject dev in s.Get()) using (dev) {
        string id = dev["PNPDeviceID"]?.ToString() ?? "", name = dev["Name"]?.ToString() ?? "USB serial device";
        int code = Convert.ToInt32(dev["ConfigManagerErrorCode"] ?? 0);
        // Entries Windows marks as not present, or with code 45 (not currently connected), are
        // skipped, as is anything BridgeDevices does not recognize as a serial bridge, so stale
        // devices are not counted.
        bool? present = dev["Present"] as bool?; if (present == false || code == 45 || !BridgeDevices.IsSerialBridge(id, name, dev["PNPClass"]?.ToString() ?? "", dev["Service"]?.ToString() ?? "")) continue;
        // Code 28 means no driver is installed. Only the first such device sets family, so with
        // two undriven adapters from different vendors the message names the vendor of the first
        // one enumerated. Any other nonzero code becomes an error entry that carries the code.
        n++; if (code == 28) { if (missing.Count == 0) family = PortInfo.Classify(id, name); missing.Add(name); } else if (code != 0 && code != 45) errors.Add($"{name} (Device Manager code {code})");
      }
      return Assess(n, missing, errors, family);
    } catch (Exception e) { return new("unknown", "Unable to verify USB serial driver requirements: " + e.Message); }
  }
  /// <summary>
  /// Kept apart from WMI so the decision runs on plain counts and lists. A missing driver beats an
  /// error: with adapters 2, missing ["A"] and errors ["B"], the result is "missing" and B is not
  /// reported. adapters only matters when both lists are empty.
  /// </summary>
  public static DependencyStatus Assess(int adapters, IReadOnlyCollection<string> missing, IReadOnlyCollection<string> errors, BridgeFamily family = BridgeFamily.Unknown) {
    if (missing.Count > 0) return new("missing", "The " + BridgeDevices.VendorName(family) + " driver is missing for: " + string.Join(", ", missing), family);
    if (errors.Count > 0) return new("error", "Resolve the following USB device errors before continuing: " + string.Join(", ", errors));
    return adapters != 0 ? new("ready", "Connected USB serial bridges report no missing drivers. The application runtime is included.") : new("no-adapter", "No recognized USB serial bridge is connected. Existing COM ports can still be used. The application runtime is included.");
  }
  /// <summary>
  /// Returns Inspect's result unchanged unless a driver is missing, so calling it when nothing is
  /// needed installs nothing.
  /// </summary>
  public static async Task<DependencyStatus> InstallRequiredDriver(Window? owner) {
    DependencyStatus status=await Task.Run(Inspect); if(status.Status!="missing")return status;
    // The Ftdi family uses the download-and-run installer path. Other families need a
    // user-supplied INF package.
    if(status.Family==BridgeFamily.Ftdi)return await InstallFtdi(owner);
    string vendor=BridgeDevices.VendorName(status.Family);
    string downloads=status.Family switch{
      BridgeFamily.Wch=>"https://www.wch-ic.com/downloads/CH341SER_ZIP.html",
      BridgeFamily.SiliconLabs=>"https://www.silabs.com/software-and-tools/usb-to-uart-bridge-vcp-drivers",
      BridgeFamily.Prolific=>"https://www.prolific.com.tw/",
      _=>"your adapter manufacturer's official website"};
    string prompt=status.Message+$"\n\nDo you consent to installing its official Windows driver package? Select the .inf file from a package downloaded and extracted from:\n{downloads}\n\nThe Windows driver catalog must have a trusted signature. Windows PnPUtil will verify the package and request administrator permission. Declining stops driver setup.";
    // The prompt defaults to No. Any answer other than Yes, including closing the box, ends setup
    // as "declined".
    if((owner==null?Localizer.Show(prompt,"USB serial driver permission",MessageBoxButton.YesNo,MessageBoxImage.Question,MessageBoxResult.No):Localizer.Show(owner,prompt,"USB serial driver permission",MessageBoxButton.YesNo,MessageBoxImage.Question,MessageBoxResult.No))!=MessageBoxResult.Yes)return new("declined","Driver installation was declined. Setup has stopped.",status.Family);
    var dialog=new OpenFileDialog{Title=Localizer.TranslateText("Select the official "+vendor+" driver INF"),Filter=Localizer.TranslateText("Windows driver information (*.inf)|*.inf")};
    if((owner==null?dialog.ShowDialog():dialog.ShowDialog(owner))!=true)return new("declined","No driver INF selected. Setup has stopped.",status.Family);
    // A GUID-named folder per run keeps staged files apart from earlier attempts. The finally
    // block removes it.
    string temp=Path.Combine(Path.GetTempPath(),"Modrelix-inf-"+Guid.NewGuid().ToString("N"));
    try{
      string inf;string catalog;
      // Staging copies the chosen INF into temp, and validation returns its catalog path. An
      // exception from either becomes a "failed" status, so pnputil never runs.
      try{inf=await Task.Run(()=>DriverPackageSecurity.Stage(dialog.FileName,temp));catalog=await Task.Run(()=>DriverPackageSecurity.ValidateInf(inf,status.Family));}catch(Exception ex){return new("failed","Driver setup did not complete: "+ex.Message,status.Family);}
      // Holding both staged files open with FileShare.Read while pnputil runs keeps other
      // processes from opening them for writing between validation and installation.
      using(var validatedInf=new FileStream(inf,FileMode.Open,FileAccess.Read,FileShare.Read))
      using(var validatedCatalog=new FileStream(catalog,FileMode.Open,FileAccess.Read,FileShare.Read)){
        string pnputil=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),"System32","pnputil.exe");
        // UseShellExecute with the runas verb is what raises the elevation prompt. The INF path is
        // quoted because the temp path may contain spaces.
        var start=new ProcessStartInfo(pnputil,$"/add-driver \"{inf}\" /install"){UseShellExecute=true,Verb="runas",WorkingDirectory=temp};
        using var process=Process.Start(start)??throw new IOException("Windows driver installation did not start.");
        await process.WaitForExitAsync();
        // Exit 3010 is the Windows convention for success that needs a restart, so it is accepted
        // alongside 0.
        if(process.ExitCode!=0 && process.ExitCode!=3010)return new("failed",$"Windows rejected the driver package or setup was cancelled (exit {process.ExitCode}).",status.Family);
        // The pause gives Plug and Play time to bind the new driver before devices are inspected
        // again.
        await Task.Delay(1500); return await Task.Run(Inspect);
      }
    }catch(Exception ex){return new("failed","Driver setup did not complete: "+ex.Message,status.Family);}
    finally{try{if(Directory.Exists(temp))Directory.Delete(temp,true);}catch(IOException){}catch(UnauthorizedAccessException){}}
  }
  public static async Task<DependencyStatus> InstallFtdi(Window? owner) {
    // Chooses the owned or unowned dialog overload, always with No as the default.
    MessageBoxResult Ask(string message,string title,MessageBoxButton buttons,MessageBoxImage icon)=>owner!=null?Localizer.Show(owner,message,title,buttons,icon,MessageBoxResult.No):Localizer.Show(message,title,buttons,icon,MessageBoxResult.No);
    if (Ask("The FTDI VCP driver is required for the connected adapter.\n\nDo you agree to download and run the official FTDI driver installer? It may request administrator permission and display its own license agreement.\n\nIf you decline, setup stops without installing a driver.","FTDI driver permission",MessageBoxButton.YesNo,MessageBoxImage.Question)!=MessageBoxResult.Yes) return new("declined","Driver installation was declined. Setup has stopped.");
    // The folder is created up front because the archive and installer are written into it with
    // FileMode.CreateNew, which fails rather than overwriting.
    string temp=Path.Combine(Path.GetTempPath(),"Modrelix-driver-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(temp);
    try{
      string executable=null!;
      try{
        // Automatic redirects are off so every hop passes through the AllowedDownload check in the
        // loop. The client timeout and the token each give up after 45 seconds.
        using var http=new HttpClient(new HttpClientHandler{AllowAutoRedirect=false}){Timeout=TimeSpan.FromSeconds(45)};
        using var downloadTimeout=new CancellationTokenSource(TimeSpan.FromSeconds(45));
        var uri=new Uri("https://ftdichip.com/wp-content/uploads/2021/08/CDM212364_Setup.zip");string archive=Path.Combine(temp,"FTDI.zip");int redirects=0;
        while(true){
          if(!DriverSecurity.AllowedDownload(uri))throw new IOException("Only HTTPS downloads from the official FTDI host are permitted.");
          using var response=await http.GetAsync(uri,HttpCompletionOption.ResponseHeadersRead,downloadTimeout.Token);
          int statusCode=(int)response.StatusCode;
          // redirects++>=3 allows three redirects: the fourth 3xx response sees redirects at 3 and
          // throws. A relative Location is resolved against the current URI.
          if(statusCode>=300&&statusCode<400){if(redirects++>=3||response.Headers.Location==null)throw new IOException("Unexpected vendor redirect.");uri=new Uri(uri,response.Headers.Location);continue;}
          response.EnsureSuccessStatusCode();
          var total=response.Content.Headers.ContentLength;
          // ContentLength may be null. The comparison is then false, and only the limit passed to
          // CopyBounded applies.
          if(total>32L*1024*1024)throw new IOException("The vendor archive is too large.");
          using var input=await response.Content.ReadAsStreamAsync(downloadTimeout.Token);using var output=new FileStream(archive,FileMode.CreateNew,FileAccess.Write,FileShare.None);
          await DriverSecurity.CopyBounded(input,output,32L*1024*1024,downloadTimeout.Token);
          break;
        }
        using var zip=ZipFile.OpenRead(archive);
        var installers=zip.Entries.Where(e=>e.Name.EndsWith(".exe",StringComparison.OrdinalIgnoreCase)).ToArray();
        // Exactly one .exe entry is accepted, with a declared size above zero and at most 64 MiB.
        // An archive holding two installers is rejected.
        if(installers.Length!=1 || installers[0].Length<=0 || installers[0].Length>64*1024*1024)throw new IOException("The vendor archive must contain one installer within the permitted size.");
        executable=Path.Combine(temp,"FTDI-vendor-setup.exe");
        using var installerInput=installers[0].Open();
        using var installerOutput=new FileStream(executable,FileMode.CreateNew,FileAccess.Write,FileShare.None);
        await DriverSecurity.CopyBounded(installerInput,installerOutput,64L*1024*1024,downloadTimeout.Token);
      }catch(Exception ex){
        // Any download or extraction failure falls back to a file the user picks, which is copied
        // into temp and verified the same way.
        if(Ask("The official FTDI download is unavailable.\n\n"+ex.Message+"\n\nChoose Yes to select an official FTDI installer (.exe) you have downloaded, or No to stop setup. Its signature and publisher will be verified before it can run.","FTDI download unavailable",MessageBoxButton.YesNo,MessageBoxImage.Warning)!=MessageBoxResult.Yes)return new("failed","The driver download was unavailable. Installation has not completed.");
        var chooser=new OpenFileDialog{Title=Localizer.TranslateText("Select the official FTDI VCP installer"),Filter=Localizer.TranslateText("FTDI installer (*.exe)|*.exe")};
        if((owner==null?chooser.ShowDialog():chooser.ShowDialog(owner))!=true)return new("declined","No driver installer selected. Setup has stopped.");
        executable=Path.Combine(temp,"FTDI-selected-setup.exe");
        using var selected=new FileStream(chooser.FileName,FileMode.Open,FileAccess.Read,FileShare.Read);using var destination=new FileStream(executable,FileMode.CreateNew,FileAccess.Write,FileShare.None);
        // The default token means this copy has no timeout, unlike the download path.
        await DriverSecurity.CopyBounded(selected,destination,64L*1024*1024,default);
      }
      // Opening the installer with FileShare.Read before verification keeps it from being opened
      // for writing until it has run.
      using var verifiedInstaller=new FileStream(executable,FileMode.Open,FileAccess.Read,FileShare.Read);
      await Task.Run(()=>DriverSecurity.VerifyFtdiInstaller(executable));
      var start=new ProcessStartInfo(executable){UseShellExecute=true,Verb="runas",WorkingDirectory=Path.GetDirectoryName(executable)};
      using var process=Process.Start(start)??throw new IOException("The driver installer did not start.");
      await process.WaitForExitAsync();
      if(process.ExitCode!=0 && process.ExitCode!=3010)return new("failed",$"The FTDI installer exited with code {process.ExitCode}. Application setup has not completed.");
      await Task.Delay(1500); var after=await Task.Run(Inspect);
      // If the driver is still missing after the installer succeeds, the status is replaced with
      // reconnect-or-restart advice. Any other result is returned as is.
      return after.Status=="missing"?new("missing","The driver is still missing. Complete the vendor installer, reconnect the adapter or restart Windows, then retry setup."):after;
    }catch(Exception ex){return new("failed","Driver installation did not complete: "+ex.Message);}finally{try{Directory.Delete(temp,true);}catch(IOException){}catch(UnauthorizedAccessException){}}
  }
}
