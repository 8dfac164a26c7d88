using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http;

var installDir = Path.Combine(@"C:\ProgramData\PCManager", "bin");
bool silent = args.Contains("/silent", StringComparer.OrdinalIgnoreCase);

void Log(string m) => Console.WriteLine("→ " + m);
// Returns the real exit code only when waiting; with wait false it returns 0 whatever happens.
int Run(string exe, string args, bool wait = true)
{
    var psi = new ProcessStartInfo(exe, args) { UseShellExecute = false, CreateNoWindow = true };
    var p = Process.Start(psi)!;
    if (wait) { p.WaitForExit(); return p.ExitCode; }
    return 0;
}

try
{
    Console.WriteLine("============================================");
    Console.WriteLine("   PC Manager — Installazione agente");
    Console.WriteLine("============================================\n");
    Directory.CreateDirectory(installDir);

    // 1) .NET 10 Desktop Runtime se manca (winget)
    var runtimes = "";
    try {
        var p = Process.Start(new ProcessStartInfo("dotnet", "--list-runtimes") { RedirectStandardOutput = true, UseShellExecute = false })!;
        runtimes = p.StandardOutput.ReadToEnd(); p.WaitForExit();
    } catch {}
    // If dotnet is absent or fails, runtimes stays empty and winget runs; any 10.x desktop runtime
    // counts as present.
    if (!runtimes.Contains("Microsoft.WindowsDesktop.App 10."))
    {
        Log(".NET 10 Desktop Runtime mancante: installo (winget)…");
        Run("winget", "install --id Microsoft.DotNet.DesktopRuntime.10 -e --silent --accept-source-agreements --accept-package-agreements");
    }

    // 2) Scarica l'agente
    Log("Scarico l'agente…");
    var tmp = Path.Combine(Path.GetTempPath(), "PCAgent.zip");
    using (var http = new HttpClient())
        File.WriteAllBytes(tmp, http.GetByteArrayAsync(Environment.GetEnvironmentVariable("PCAGENT_URL") ?? "https://downloads.example/download/PCAgent.zip").GetAwaiter().GetResult());

    // 3) Ferma il servizio (se c'è) e scompatta
    Log("Installo i file…");
    Run("sc", "stop PCAgent");
    // Waits up to 30 seconds per PCAgent process so extraction doesn't meet locked files.
    foreach (var agent in Process.GetProcessesByName("PCAgent")) agent.WaitForExit(30000);
    Thread.Sleep(1500);
    ZipFile.ExtractToDirectory(tmp, installDir, overwriteFiles: true);
    // utenti standard possono scrivere nella cartella, tranne in bin (solo lettura ed esecuzione)
    Run("icacls", $"\"C:\\ProgramData\\PCManager\" /grant *S-1-5-32-545:(OI)(CI)M /T /C /Q");
    // Removing inheritance stops the parent's Modify grant for Users from reaching bin.
    Run("icacls", $"\"{installDir}\" /inheritance:r /grant:r *S-1-5-18:(OI)(CI)F *S-1-5-32-544:(OI)(CI)F *S-1-5-32-545:(OI)(CI)RX /C /Q");
    // Resetting the contents replaces their own permissions with those inherited from bin.
    Run("icacls", $"\"{Path.Combine(installDir, "*")}\" /reset /T /C /Q");

    // 4) URL protocol pcmanager://
    Log("Registro pcmanager:// …");
    var connectExe = Path.Combine(installDir, "PCAgentConnect.exe");
    Run("reg", $"add \"HKLM\\SOFTWARE\\Classes\\pcmanager\" /ve /d \"URL:PC Manager\" /f");
    Run("reg", $"add \"HKLM\\SOFTWARE\\Classes\\pcmanager\" /v \"URL Protocol\" /d \"\" /f");
    // Quoting both the exe path and %1 passes the clicked URL as one argument, even with spaces.
    Run("reg", $"add \"HKLM\\SOFTWARE\\Classes\\pcmanager\\shell\\open\\command\" /ve /d \"\\\"{connectExe}\\\" \\\"%1\\\"\" /f");

    // 5) Servizio Windows (rinstalla per aggiornare il percorso)
    Log("Creo il servizio…");
    var exe = Path.Combine(installDir, "PCAgent.exe");
    // Deleting first lets create record the current path; the delete's result is ignored, since
    // the service may not exist.
    Run("sc", "delete PCAgent");
    Thread.Sleep(1000);
    if (Run("sc", $"create PCAgent binPath= \"{exe}\" start= auto obj= LocalSystem DisplayName= \"PC Manager Agent\"") != 0)
        throw new Exception("servizio PCAgent non creato");
    // The failure count resets after 86400 seconds; the first three failures each restart the
    // service after 5000 ms.
    Run("sc", "failure PCAgent reset= 86400 actions= restart/5000/restart/5000/restart/5000");
    Run("sc", "start PCAgent");

    // 6) Scorciatoia dell'app collega in Start menu
    var shortcut = @"C:\ProgramData\Microsoft\Windows\Start Menu\Programs\PC Manager.lnk";
    Run("powershell",
        $"-NoProfile -Command \"$s=(New-Object -ComObject WScript.Shell).CreateShortcut('{shortcut}');$s.TargetPath='{connectExe}';$s.Save()\"");

    Console.WriteLine("\n✅ Installazione completata!");
    if (!silent)
    {
        Console.WriteLine("Ora apri \"PC Manager\" dal menu Start e premi “Collega” per associare questo PC al tuo account.\n");
        try { Process.Start(new ProcessStartInfo(connectExe) { UseShellExecute = true }); } catch {}
    }
}
catch (Exception ex)
{
    Console.WriteLine("\n❌ Errore: " + ex.Message);
    Environment.ExitCode = 1;
}
// Runs after both success and failure, so the console stays open to be read.
if (!silent) { Console.WriteLine("Premi un tasto per chiudere…"); Console.ReadKey(); }
