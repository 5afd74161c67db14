/*
 * Checks the label-printer setup from the console, and installs or removes the background helper.
 * Interactive prints the report from Check and then offers a menu. RunElevated calls Install or
 * Uninstall in-process when already an administrator; otherwise it relaunches this executable with
 * a UAC prompt and returns that child's exit code. Install stops running copies, copies the
 * executable into InstallDir and registers a boot-triggered scheduled task through schtasks.exe
 * that runs it with the watch argument. Uninstall reverses these steps and also calls
 * BtBridge.RemoveAll. All console text goes through T, which picks German or English.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Management;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Linq;

namespace NiimbotBt {
  public static class Setup {
	  /// <summary>
	  /// Install and Uninstall compare Self with InstalledExe under this folder to decide whether
	  /// the file can be copied or deleted directly.
	  /// </summary>
	  public static readonly string InstallDir = Path.Combine (Environment.GetFolderPath (Environment.SpecialFolder.ProgramFiles), "NiimbotBT");
	  public static string InstalledExe { get { return Path.Combine (InstallDir, "niimbot-bt.exe"); } }

	  const string TaskName = "NiimbotBT";
	  /// <summary>
	  /// StopRunning ends and deletes these task paths on every install and uninstall; they are
	  /// quoted on the command line because they contain spaces.
	  /// </summary>
	  static readonly string[] OldTasks = { @"\IT-Wartung\NiimbotBT Etikettendruck" };
	  /// <summary>
	  /// Evaluated once when the class is initialized, so a later culture change does not switch
	  /// the language.
	  /// </summary>
	  static readonly bool De = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "de";
	  /// <summary>
	  /// Path of the running executable: the copy source in Install and the target of the elevated
	  /// relaunch.
	  /// </summary>
	  static string Self { get { return System.Reflection.Assembly.GetEntryAssembly ().Location; } }

	  internal static string T (string de, string en) { return De ? de : en; }

	  /// <summary>
	  /// Runs schtasks.exe without a window and returns null on exit code 0, otherwise the trimmed
	  /// stdout plus stderr text; callers treat null as success, and several ignore the result.
	  /// </summary>
	  static string Schtasks (string args) {
		  var p = new ProcessStartInfo ("schtasks.exe", args) {
			  UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true
		  };
		  using (var proc = Process.Start (p)) {
			  var o = proc.StandardOutput.ReadToEnd () + proc.StandardError.ReadToEnd ();
			  proc.WaitForExit ();
			  // For example, /Query on a task that does not exist exits non-zero, so the caller
			  // receives a message instead of null.
			  return proc.ExitCode == 0 ? null : o.Trim ();
		  }
	  }

	  public static bool IsInstalled () {
		  // Both conditions must hold: the copied executable exists and the task query succeeds.
		  return File.Exists (InstalledExe) && Schtasks ("/Query /TN " + TaskName) == null;
	  }

	  /// <summary>
	  /// Frees the installed executable before it is copied or deleted: ends the task, removes each
	  /// old task, then kills every other niimbot-bt process and waits up to 5 seconds for each;
	  /// failures are ignored because the tasks or processes may not exist.
	  /// </summary>
	  static void StopRunning () {
		  Schtasks ("/End /TN " + TaskName);
		  foreach (var t in OldTasks) {
			  Schtasks ("/End /TN \"" + t + "\"");
			  Schtasks ("/Delete /TN \"" + t + "\" /F");
		  }
		  int self = Process.GetCurrentProcess ().Id;
		  foreach (var p in Process.GetProcessesByName ("niimbot-bt")) {
			  // The own process is skipped so that running from the installed copy does not kill
			  // itself.
			  if (p.Id != self) {
				  try { p.Kill (); p.WaitForExit (5000); } catch {}
			  }
		  }
	  }

	  /// <summary>
	  /// Returns 0 on success, and 1 when not elevated or when task creation fails.
	  /// </summary>
	  public static int Install () {
		  Title (T ("Installation", "Installation"));
		  if (!IsAdmin ()) { Bad (T ("Bitte als Administrator ausführen.", "Please run as administrator.")); return 1; }
		  StopRunning ();
		  Directory.CreateDirectory (InstallDir);
		  // When already running from InstalledExe, the copy is skipped because a file cannot be
		  // copied onto itself.
		  if (!string.Equals (Path.GetFullPath (Self), Path.GetFullPath (InstalledExe), StringComparison.OrdinalIgnoreCase)) {
			  // Retries while a just-killed process still holds the file: IOExceptions at i = 0..9
			  // are caught with a 500 ms pause, so there are 11 attempts over about 5 seconds, and
			  // the eleventh failure propagates.
			  for (int i = 0; ; i++) {
				  try { File.Copy (Self, InstalledExe, true); break; }
				  catch (IOException) when (i < 10) { System.Threading.Thread.Sleep (500); }
			  }
		  }
		  Ok (T ("Programm nach ", "Program copied to ") + InstallDir + T (" kopiert.", "."));

		  // The task starts at boot under the given SID at the highest run level. IgnoreNew
		  // prevents a second instance, PT0S removes the time limit, and a failed run restarts
		  // every minute up to 999 times. It runs InstalledExe watch in InstallDir.
		  var xml = "<?xml version=\"1.0\" encoding=\"UTF-16\"?>\n"
			+ "<Task version=\"1.4\" xmlns=\"http://schemas.microsoft.com/windows/2004/02/mit/task\">\n"
			+ "  <RegistrationInfo><Description>NIIMBOT per Bluetooth für die NIIMBOT-PC-Software (niimbot-bt). Deinstallieren: niimbot-bt.exe doppelklicken.</Description></RegistrationInfo>\n"
			+ "  <Triggers><BootTrigger><Enabled>true</Enabled></BootTrigger></Triggers>\n"
			+ "  <Principals><Principal id=\"Author\"><UserId>S-1-5-18</UserId><RunLevel>HighestAvailable</RunLevel></Principal></Principals>\n"
			+ "  <Settings>\n"
			+ "    <MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy>\n"
			+ "    <DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>\n"
			+ "    <StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>\n"
			+ "    <StartWhenAvailable>true</StartWhenAvailable>\n"
			+ "    <ExecutionTimeLimit>PT0S</ExecutionTimeLimit>\n"
			+ "    <RestartOnFailure><Interval>PT1M</Interval><Count>999</Count></RestartOnFailure>\n"
			+ "    <Priority>7</Priority>\n"
			+ "  </Settings>\n"
			+ "  <Actions Context=\"Author\"><Exec><Command>\"" + InstalledExe + "\"</Command><Arguments>watch</Arguments><WorkingDirectory>" + InstallDir + "</WorkingDirectory></Exec></Actions>\n"
			+ "</Task>";
		  string xml_path = Path.Combine (Path.GetTempPath (), "niimbot-bt-task.xml");
		  // Written with Encoding.Unicode to match the UTF-16 declaration in the XML header that
		  // schtasks reads.
		  File.WriteAllText (xml_path, xml, Encoding.Unicode);
		  // /F replaces an existing task of the same name, which lets reinstall and update reuse
		  // this path; the temp file is deleted whether or not this succeeds.
		  string err = Schtasks ("/Create /TN " + TaskName + " /XML \"" + xml_path + "\" /F");
		  File.Delete (xml_path);
			  if (err != null) { Bad (T ("Geplante Aufgabe konnte nicht angelegt werden: ", "Could not create the scheduled task: ") + err); return 1; }
			  // Starts the task immediately so no reboot is needed; its result is ignored.
			  Schtasks ("/Run /TN " + TaskName);
			  Ok (T ("Hintergrunddienst eingerichtet (startet automatisch mit Windows).", "Background service set up (starts automatically with Windows).")); Console.WriteLine ();
		  Title (T ("So geht es weiter", "Next steps"));
		  Console.WriteLine (T ("  1. Drucker einschalten (per Bluetooth gekoppelt, USB-Kabel nicht nötig).", "  1. Turn the printer on (paired via Bluetooth, no USB cable needed)."));
		  Console.WriteLine (T ("  2. NIIMBOT-PC-Software starten – nach ein paar Sekunden steht oben rechts der Drucker.", "  2. Start the NIIMBOT PC software – after a few seconds the printer appears at the top right."));
		  Console.WriteLine (T ("  3. Wie gewohnt drucken.", "  3. Print as usual."));
		  Console.WriteLine (T ("\n  Solange die NIIMBOT-Software geschlossen ist, bleibt der Drucker frei fürs Handy.", "\n  While the NIIMBOT software is closed, the printer stays free for your phone."));
		  return 0;
	  }

	  /// <summary>
	  /// Only the missing administrator check returns 1; task deletion and Bluetooth cleanup
	  /// failures do not stop the removal.
	  /// </summary>
	  public static int Uninstall () {
		  Title (T ("Deinstallation", "Uninstall"));
		  if (!IsAdmin ()) { Bad (T ("Bitte als Administrator ausführen.", "Please run as administrator.")); return 1; }
		  StopRunning ();
		  Schtasks ("/Delete /TN " + TaskName + " /F");
		  // A failure here is reported but does not stop uninstalling, so the file is still
		  // removed afterwards.
		  try { BtBridge.RemoveAll (); } catch (Exception e) { Bad (T ("Bluetooth-Kennung: ", "Bluetooth ID: ") + e.Message); }
		  Ok (T ("Hintergrunddienst entfernt, Bluetooth-Anschluss wieder im Originalzustand.", "Background service removed, Bluetooth port restored to its original state."));
		  if (File.Exists (InstalledExe)) {
			  if (string.Equals (Path.GetFullPath (Self), Path.GetFullPath (InstalledExe), StringComparison.OrdinalIgnoreCase)) {
				  // The running file cannot delete itself; let a short-lived shell remove it after exit.
				  Process.Start (new ProcessStartInfo ("cmd.exe", "/c ping -n 3 127.0.0.1 >nul & del /f /q \"" + InstalledExe + "\" & rmdir \"" + InstallDir + "\"") {
					  CreateNoWindow = true, UseShellExecute = false
				  });
			  } else {
				  // Directory.Delete throws if the folder is not empty; that is ignored, leaving
				  // the folder in place.
				  File.Delete (InstalledExe);
				  try { Directory.Delete (InstallDir); } catch {}
			  }
		  }
		  // Config.Dir is left untouched, so settings and the log survive uninstalling.
		  Ok (T ("Programm entfernt. Einstellungen/Protokoll bleiben in ", "Program removed. Settings/log remain in ") + Config.Dir + ".");
		  return 0;
	  }

	  public static bool IsAdmin () {
		  return new WindowsPrincipal (WindowsIdentity.GetCurrent ()).IsInRole (WindowsBuiltInRole.Administrator);
	  }

	  // --- Interactive mode (double-click) ---

	  static void Title (string s) { Console.ForegroundColor = ConsoleColor.Cyan; Console.WriteLine (s); Console.ResetColor (); }
	  static void Ok (string s) { Console.ForegroundColor = ConsoleColor.Green; Console.Write ("  [OK] "); Console.ResetColor (); Console.WriteLine (s); }
	  static void Bad (string s) { Console.ForegroundColor = ConsoleColor.Yellow; Console.Write ("  [!]  "); Console.ResetColor (); Console.WriteLine (s); }
	  /// <summary>
	  /// Indents each line of a multi-line hint under the preceding [OK] or [!] line.
	  /// </summary>
	  static void Hint (string s) { foreach (var line in s.Split ('\n')) Console.WriteLine ("      " + line); }

	  // Returns the exit code. Pauses before returning only in this mode.
	  public static int Interactive () {
		  Console.Title = T ("NIIMBOT Bluetooth für Windows", "NIIMBOT Bluetooth for Windows");
		  Title (T ("NIIMBOT Bluetooth für Windows", "NIIMBOT Bluetooth for Windows") + "  –  niimbot-bt 1.3.0");
		  Console.WriteLine (T ("Damit druckt die NIIMBOT-PC-Software über Bluetooth statt über USB.\n", "Lets the NIIMBOT PC software print via Bluetooth instead of USB.\n"));

		  // The check runs before the menu; its result only adds a note to the install option.
		  bool ready = Check ();
		  // Uninstall is offered, and accepted, only when both the file and the task exist.
		  bool on = IsInstalled ();

		  Console.WriteLine ();
		  if (on) {
			  Console.WriteLine (T ("  [1] Neu installieren / aktualisieren", "  [1] Reinstall / update"));
			  Console.WriteLine (T ("  [2] Deinstallieren", "  [2] Uninstall"));
			  Console.WriteLine (T ("  [0] Beenden", "  [0] Exit"));
		  } else {
			  Console.WriteLine (T ("  [1] Installieren", "  [1] Install") + (ready ? "" : T (" (geht auch schon, bevor alles oben grün ist)", " (works even before everything above is green)")));
			  Console.WriteLine (T ("  [0] Beenden", "  [0] Exit"));
		  }
		  Console.Write (T ("\nAuswahl: ", "\nChoice: "));
		  var key = Console.ReadKey ();
		  Console.WriteLine ("\n");

		  int code = 0;
		  // Any key other than an accepted 1 or 2 leaves code at 0 and does nothing.
		  if (key.KeyChar == '1') code = RunElevated ("install");
		  else if (key.KeyChar == '2' && on) code = RunElevated ("uninstall");

		  Console.WriteLine (T ("\nTaste drücken zum Schließen …", "\nPress any key to close …"));
		  // Keeps a double-clicked console window open until a key is pressed.
		  Console.ReadKey ();
		  return code;
	  }

	  // Runs the requested task as an administrator and waits for it to finish, so its outcome can be shown.
	  static int RunElevated (string verb) {
		  // Already elevated: runs in this process and prints output in this window.
		  if (IsAdmin ()) return verb == "install" ? Install () : Uninstall ();

		  // The runas verb with UseShellExecute raises the UAC prompt; the child receives the verb
		  // and --pause as arguments.
		  var p = new ProcessStartInfo (Self, verb + " --pause") {
			  Verb = "runas", UseShellExecute = true
		  };
		  // Declining the prompt makes Process.Start throw Win32Exception, which is reported here
		  // as exit code 1.
		  try {
			  using (var proc = Process.Start (p)) {
				  proc.WaitForExit ();
				  return proc.ExitCode;
			  }
		  } catch (System.ComponentModel.Win32Exception) {
			  Bad (T ("Ohne Administratorrechte geht es nicht (die Abfrage wurde abgelehnt).", "Administrator rights are required (the prompt was declined)."));
			  return 1;
		  }
	  }

	  // What the double-click screen reports: is the printer reachable, and is the software set up?
	  public static bool Check () {
		  Title (T ("Prüfung", "Check"));
		  bool ok = true;

		  // Either of the two install detections counts as installed.
		  bool niimbot_installed = BtBridge.NewAppInstalled () || BtBridge.JcPrinterInstalled ();
		  if (niimbot_installed) Ok (T ("NIIMBOT-PC-Software ist installiert.", "NIIMBOT PC software is installed."));
		  else {
			  Bad (T ("Die NIIMBOT-PC-Software fehlt.", "The NIIMBOT PC software is missing."));
			  Hint (T ("Installieren Sie sie von niimbot.com (Download → PC-Software) und starten Sie sie einmal.",
				  "Install it from niimbot.com (Download → PC software) and start it once."));
			  ok = false;
		  }

		  // paired maps a device name to a colon-separated MAC address; serial lists the Bluetooth
		  // serial ports found by B1Printer.
		  var paired = PairedNiimbot ();
		  var serial = B1Printer.FindBluetoothPrinters ();
		  if (paired.Count == 0) {
			  Bad (T ("Kein NIIMBOT-Drucker per Bluetooth gekoppelt.", "No NIIMBOT printer is paired via Bluetooth."));
			  Hint (T ("Drucker einschalten → Windows-Einstellungen → Bluetooth und Geräte → Gerät hinzufügen\n"
				  + "→ Bluetooth → Drucker auswählen (z. B. \"B1-H63…\").",
				  "Turn the printer on → Windows Settings → Bluetooth & devices → Add device\n"
				  + "→ Bluetooth → select the printer (e.g. \"B1-H63…\")."));
			  ok = false;
		  }
		  foreach (var p in paired) {
			  // Matched by exact, case-sensitive string equality, so Address must use the same
			  // colon format and letter case that PairedNiimbot builds.
			  var port = serial.FirstOrDefault (s => s.Address == p.Value);
			  if (port != null) Ok (T (p.Key + " ist gekoppelt und hat den Bluetooth-Anschluss " + port.Port + ".",
				  p.Key + " is paired and has the Bluetooth port " + port.Port + "."));
			  else {
			      Bad (T (p.Key + " ist gekoppelt, hat aber keinen COM-Anschluss.", p.Key + " is paired but has no COM port."));
			      Hint (T ("Windows-Einstellungen → Bluetooth und Geräte → Geräte → \"Weitere Bluetooth-Einstellungen\"\n"
				      + "→ Registerkarte \"COM-Anschlüsse\" → Hinzufügen … → \"Ausgehend\" → Drucker auswählen → OK.\n"
				      + "Oder: Drucker in Windows entfernen und neu koppeln.",
					  "Windows Settings → Bluetooth & devices → Devices → \"More Bluetooth settings\"\n"
					  + "→ tab \"COM Ports\" → Add … → \"Outgoing\" → select the printer → OK.\n"
					  + "Or: remove the printer in Windows and pair it again."));
			      ok = false;
			  }
		  }

		  // Installation status is reported but does not affect the returned result.
		  if (IsInstalled ()) Ok (T ("niimbot-bt ist installiert und läuft im Hintergrund.", "niimbot-bt is installed and running in the background.")); else {
			  Bad (T ("niimbot-bt ist noch nicht installiert.", "niimbot-bt is not installed yet."));
		  }
		  return ok;
	  }

	  // Paired NIIMBOT printers from the Bluetooth device list: name → MAC address.
		static Dictionary<string, string> PairedNiimbot () {
		  var result = new Dictionary<string, string> ();
		  // Bluetooth-enumerated Plug and Play devices have DeviceIDs beginning with BTHENUM.
		  using (var s = new ManagementObjectSearcher ("SELECT Name, DeviceID FROM Win32_PnPEntity WHERE DeviceID LIKE 'BTHENUM%'")) {
			  foreach (ManagementObject d in s.Get ()) {
				  var id = d["DeviceID"] as string ?? ""; var name = d["Name"] as string ?? "";
				  // Captures the 12 hex digits after DEV_, case-insensitively; entries without
				  // them are skipped.
				  var m = Regex.Match (id, @"^BTHENUM\\DEV_([0-9A-F]{12})", RegexOptions.IgnoreCase);
				  // Splits the digits into pairs, for example 0123456789AB becomes
				  // 01:23:45:67:89:AB. A later device with the same name overwrites the earlier
				  // entry.
				  if (m.Success && B1Printer.IsNiimbotName (name)) result[name] = string.Join (":", Enumerable.Range (0, 6).Select (i => m.Groups[1].Value.Substring (i * 2, 2)));
			  }
		  }
		  return result;
	  }
  }
}
