/*
 * Holds a desktop companion's connection settings, its settings dialog, a dark menu colour table,
 * an owner-drawn toggle and a redacting file logger. SettingsDialog builds a candidate
 * UploaderSettings from its fields, validates it and saves it. Unless SoloDesktop.Ready is set,
 * Load and Save run under a per-path named mutex, and the API key is stored DPAPI-encrypted in a
 * separate credential file that the settings JSON points to by id. Loading migrates version 1
 * files, legacy config files and the legacy origin, then writes them back in the current form.
 * UploaderLog keeps static state behind one lock, writes nothing until Configure enables it, and
 * masks registered secrets and key-like patterns in every line.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Runtime.ExceptionServices;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Security.Permissions;
using Microsoft.Win32;

/// <summary>
/// Gives the image margin, the drop-down background and its gradient stops one dark colour, so the
/// menu shows no gradient, with separate colours for the selected item and the border.
/// </summary>
internal class HubMenuColors : ProfessionalColorTable
{
  public override Color ImageMarginGradientBegin { get { return ColorTranslator.FromHtml("#101826"); } }
  public override Color ImageMarginGradientMiddle { get { return ImageMarginGradientBegin; } }
  public override Color ImageMarginGradientEnd { get { return ImageMarginGradientBegin; } }
  public override Color ToolStripDropDownBackground { get { return ImageMarginGradientBegin; } }
  public override Color MenuItemSelected { get { return ColorTranslator.FromHtml("#50321B"); } }
  public override Color MenuBorder { get { return ColorTranslator.FromHtml("#33445E"); } }
}

// Owner-drawn toggle switch with a caption and hint.
internal class StartupToggle : CheckBox
{
  /// <summary>
  /// When set, the control uses a 28-unit design height instead of 44 and does not draw Hint.
  /// </summary>
  internal bool SingleLine;
  internal String Caption = "Start with Windows";
  internal String Hint = "Quiet launch into tray";
  public StartupToggle()
  {
    SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
    Cursor = Cursors.Hand;
  }
  protected override void OnPaint(PaintEventArgs e)
  {
    Graphics graphics = e.Graphics;
    graphics.Clear(BackColor);
    graphics.SmoothingMode = SmoothingMode.AntiAlias;
    // Drawing happens on a fixed design canvas scaled to the real Height. For example, a two-line
    // toggle 66 pixels high gets scale 1.5, so the track centre at 22 units lands at 33 pixels.
    float designHeight = SingleLine ? 28f : 44f;
    float scale = Height / designHeight;
    float trackY = SingleLine ? 14f : 22f;
    graphics.ScaleTransform(scale, scale);
    // A 20-unit pen with round caps from x 10 to x 30 draws a pill spanning 0 to 40 units. The
    // 12-unit knob sits at x 4 when off and x 24 when on, centred on the track line.
    using (Pen track = new Pen(Checked ? Color.FromArgb(255, 138, 31) : Color.FromArgb(90, 102, 120), 20f))
    {
      track.StartCap = track.EndCap = LineCap.Round;
      graphics.DrawLine(track, 10f, trackY, 30f, trackY);
    }
    using (SolidBrush knob = new SolidBrush(Color.FromArgb(7, 11, 18)))
      graphics.FillEllipse(knob, Checked ? 24f : 4f, trackY - 6f, 12f, 12f);
    // The caption starts at x 52, clear of the 40-unit track.
    using (Font titleFont = new Font("Segoe UI", 13f, FontStyle.Regular, GraphicsUnit.Pixel))
    using (SolidBrush text = new SolidBrush(ForeColor))
      graphics.DrawString(Caption, titleFont, text, 52f, SingleLine ? 4f : 3f);
    if (!SingleLine)
      using (Font hintFont = new Font("Segoe UI", 11f, FontStyle.Regular, GraphicsUnit.Pixel))
      using (SolidBrush muted = new SolidBrush(Color.FromArgb(125, 139, 161)))
        graphics.DrawString(Hint, hintFont, muted, 52f, 25f);
    if (Focused)
      using (Pen focus = new Pen(Color.FromArgb(255, 138, 31)))
      {
        focus.DashStyle = DashStyle.Dot;
        // The width is divided by scale because the transform is already applied. Subtracting 1
        // keeps the right and bottom edges of the dotted rectangle inside the control.
        graphics.DrawRectangle(focus, 0f, 0f, (Width / scale) - 1f, designHeight - 1f);
      }
  }
}
internal class UploaderSettings
{
  internal const String LegacyOrigin = "https://fieldatlas.legacy.example";
  internal const String HostedOrigin = "https://edfa.example";
  /// <summary>
  /// StateOrigin maps the hosted origin back to the legacy one, and MigrateOrigin does the reverse.
  /// Any other value passes through unchanged.
  /// </summary>
  internal static String StateOrigin(String value)
  {
    return value == HostedOrigin ? LegacyOrigin : value;
  }
  internal static String MigrateOrigin(String value)
  {
    return value == LegacyOrigin ? HostedOrigin : value;
  }
  internal static String CredentialRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                                       "FieldAtlasUploader", "Credentials");

  /// <summary>
  /// JSON shape of the settings file. Version 2 refers to a credential file by credentialId, while
  /// version 1 kept protectedKey inline, which LoadCore reads from the same text through
  /// LegacyStored.
  /// </summary>
  public class Stored
  {
    public string url, credentialId, journalPath;
    public bool verboseLogging;
    public int version = 2;
  }
  private class LegacyStored { public string protectedKey; }
  private class Credential { public string url, protectedKey; public int version = 1; }
  public String Url = HostedOrigin;
  public String ApiKey = "";
  public String JournalPath = "";
  public Boolean VerboseLogging;
  /// <summary>
  /// Hashes the full, upper-cased path with SHA-256 and renders 64 hex characters. Different
  /// spellings of the same path, by case or by relative form, therefore share one mutex name and
  /// one credential subfolder.
  /// </summary>
  private static String ProfileId(String path)
  {
    using (SHA256 hash = SHA256.Create()) return BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(Path.GetFullPath(path).ToUpperInvariant()))).Replace("-", "");
  }
  internal static String CredentialPath(String path, String id)
  {
    // The id must be exactly 32 lowercase hex characters, the Guid "N" form SaveCore creates. It
    // can therefore hold no path characters, and the file stays inside the profile's subfolder,
    // which is named by the first 24 hash characters.
    if (!Regex.IsMatch(id ?? "", "\\A[a-f0-9]{32}\\z")) throw new Exception("Invalid credential reference.");
    return Path.Combine(CredentialRoot, ProfileId(path).Substring(0, 24), id + ".json");
  }
  /// <summary>
  /// Serialises loading and saving of one settings path across processes in the session. The wait
  /// lasts up to 10 seconds, and an abandoned mutex still counts as acquired. A timeout throws
  /// IOException, which SettingsDialog reports with its generic message.
  /// </summary>
  private static T WithSettingsLock<T>(String path, Func<T> action)
  {
    using (Mutex mutex = new Mutex(false, "Local\\FieldAtlasCredentials-" + ProfileId(path)))
    {
      bool owns = false;
      try { owns = mutex.WaitOne(TimeSpan.FromSeconds(10)); }
      catch (AbandonedMutexException) { owns = true; }
      if (!owns) throw new IOException("Settings are in use. Please try again.");
      try { return action(); } finally { if (owns) mutex.ReleaseMutex(); }
    }
  }
  /// <summary>
  /// The temp file is placed in the target's own directory so that Replace or Move stays on one
  /// volume. If either step fails, the finally block deletes the leftover temp file.
  /// </summary>
  private static void WriteAtomic(String path, String text)
  {
    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
    String temp = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path)), Guid.NewGuid().ToString("N") + ".tmp");
    try
    {
      File.WriteAllText(temp, text, new UTF8Encoding(false));
      if (File.Exists(path)) File.Replace(temp, path, null);
      else File.Move(temp, path);
    }
    finally { if (File.Exists(temp)) File.Delete(temp); }
  }
  /// <summary>
  /// Best-effort delete: null is ignored, and IO or access errors are swallowed so cleanup never
  /// masks the outcome of a save.
  /// </summary>
  private static void RemoveCredential(String path)
  {
    if (path == null) return;
    try { File.Delete(path); } catch (IOException) {} catch (UnauthorizedAccessException) {}
  }
  internal static String DefaultPath
  {
    // Falls back to a FieldAtlasSolo folder under local application data when SoloDesktop.DataRoot
    // is null.
    get { return Path.Combine(SoloDesktop.DataRoot ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FieldAtlasSolo"),
                              "uploader", "settings.json"); }
  }
  internal static String DefaultJournal
  {
    get
    {
      return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Saved Games\\Frontier Developments\\Elite Dangerous");
    }
  }
  /// <summary>
  /// Returns the argument after the flag. For example, {"--x", "a"} with "--x" gives "a", while
  /// {"--x"} or a missing flag gives the fallback.
  /// </summary>
  internal static String Option(String[] args, String name, String fallback)
  {
    int index = Array.IndexOf(args, name);
    return index >= 0 && index + 1 < args.Length ? args[index + 1] : fallback;
  }
  internal String Folder
  {
    get { return String.IsNullOrWhiteSpace(JournalPath) ? DefaultJournal : JournalPath; }
  }
  internal void Validate()
  {
    Uri parsed;
    if (!Uri.TryCreate(Url, UriKind.Absolute, out parsed) || parsed.UserInfo.Length > 0 || parsed.Query.Length > 0 || parsed.Fragment.Length > 0 || parsed.AbsolutePath != "/" ||
        (parsed.Scheme != "https" && !(parsed.Scheme == "http" && (parsed.Host == "localhost" || parsed.Host == "127.0.0.1"))))
      throw new Exception("Enter an HTTPS server address without a path. HTTP is allowed only for localhost.");
    // The key must be the fixed prefix followed by exactly 43 characters of the URL-safe base64
    // alphabet. Errors here are plain Exception, so the dialog shows their text.
    if (!Regex.IsMatch(ApiKey, "\\Afa_journal_[A-Za-z0-9_-]{43}\\z"))
      throw new Exception("Paste your personal journal upload key from Field Atlas Connections.");
    if (!Directory.Exists(Folder))
      throw new Exception("Journal folder not found. Choose your Elite Dangerous journal folder.");
  }
  internal static UploaderSettings Load(String path, String legacy)
  {
    // When SoloDesktop.Ready is set, settings come from there, and neither the lock nor the files
    // are touched.
    if (SoloDesktop.Ready) return SoloDesktop.Settings();
    return WithSettingsLock(path, delegate { return LoadCore(path, legacy); });
  }
  /// <summary>
  /// Order of sources: the settings file if it exists, otherwise the legacy config if one is given
  /// and exists, otherwise defaults. Any failure while reading the settings file becomes one
  /// user-facing message.
  /// </summary>
  private static UploaderSettings LoadCore(String path, String legacy)
  {
    if (File.Exists(path))
    {
      try
      {
        String text = File.ReadAllText(path);
        JavaScriptSerializer serializer = new JavaScriptSerializer();
        Stored stored = serializer.Deserialize<Stored>(text);
        if (stored == null || (stored.version != 1 && stored.version != 2)) throw new Exception();
        String protectedKey = "";
        if (stored.version == 1) protectedKey = serializer.Deserialize<LegacyStored>(text).protectedKey;
        else if (!String.IsNullOrEmpty(stored.credentialId))
        {
          // The credential must carry the same url as the settings file. A hand-edited url in
          // either file therefore fails the load instead of pairing a key with another server.
          Credential credential = serializer.Deserialize<Credential>(File.ReadAllText(CredentialPath(path, stored.credentialId)));
          if (credential == null || credential.version != 1 || credential.url != stored.url || String.IsNullOrEmpty(credential.protectedKey))
            throw new Exception();
          protectedKey = credential.protectedKey;
        }
        // An empty protectedKey yields an empty ApiKey. Otherwise DPAPI decrypts it with
        // CurrentUser scope, so a file copied from another Windows user fails and is reported.
        String key = String.IsNullOrEmpty(protectedKey) ? "" : Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(protectedKey), null, DataProtectionScope.CurrentUser));
        UploaderSettings parsed = new UploaderSettings {
          Url = MigrateOrigin(stored.url ?? HostedOrigin), ApiKey = key, JournalPath = stored.journalPath ?? "", VerboseLogging = stored.verboseLogging };
        // Rewrites a version 1 file as version 2 with a separate credential, or persists a
        // migrated origin. SaveCore is used directly because the caller already holds the lock.
        if (stored.version == 1 || parsed.Url != stored.url) parsed.SaveCore(path);
        return parsed;
      }
      catch { throw new Exception("Saved settings or separate credentials could not be opened or migrated for this Windows user. Check folder access, or enter your connection details in Settings and save again."); }
    }
    if (!String.IsNullOrEmpty(legacy) && File.Exists(legacy))
    {
      // Values come from the old key/value config. The URL loses trailing slashes before origin
      // migration, and the result is saved at once so later loads use the new file.
      Dictionary<String, String> legacyValues = FieldAtlasUploader.ReadConfig(legacy);
      UploaderSettings migrated = new UploaderSettings {
        Url = MigrateOrigin(legacyValues.ContainsKey("FIELD_ATLAS_URL") ? legacyValues["FIELD_ATLAS_URL"].TrimEnd('/') : HostedOrigin),
        ApiKey = legacyValues.ContainsKey("FIELD_ATLAS_API_KEY") ? legacyValues["FIELD_ATLAS_API_KEY"] : "",
        JournalPath = legacyValues.ContainsKey("JOURNAL_PATH") ? legacyValues["JOURNAL_PATH"] : "" };
      migrated.SaveCore(path); return migrated;
    }
    return new UploaderSettings();
  }
  internal void Save(String path)
  {
    if (SoloDesktop.Ready)
    {
      SoloDesktop.Save(this);
      return;
    }
    WithSettingsLock(path, delegate { SaveCore(path); return true; });
  }
  /// <summary>
  /// Writes the new credential first and then the settings that point to it. On failure, only the
  /// new credential is removed. On success, the previous credential is removed, so the settings
  /// file never refers to a deleted key.
  /// </summary>
  private void SaveCore(String path)
  {
    JavaScriptSerializer serializer = new JavaScriptSerializer();
    String oldCredential = null, newCredential = null;
    try
    {
      // Finding the previous credential is best effort: an unreadable or malformed old file just
      // leaves nothing to clean up.
      if (File.Exists(path))
      {
        Stored existing = serializer.Deserialize<Stored>(File.ReadAllText(path));
        if (existing != null && existing.version == 2 && !String.IsNullOrEmpty(existing.credentialId))
          oldCredential = CredentialPath(path, existing.credentialId);
      }
    } catch {}
    Stored stored = new Stored {
      url = Url.Trim().TrimEnd('/'), journalPath = JournalPath.Trim(), verboseLogging = VerboseLogging };
    try
    {
      // With a blank key, no credentialId is written. The saved settings then carry no key, and
      // the old credential is still removed after the write.
      if (!String.IsNullOrWhiteSpace(ApiKey))
      {
        stored.credentialId = Guid.NewGuid().ToString("N");
        newCredential = CredentialPath(path, stored.credentialId);
        Credential credential = new Credential { url = stored.url,
          protectedKey = Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(ApiKey.Trim()), null, DataProtectionScope.CurrentUser))
        };
        WriteAtomic(newCredential, serializer.Serialize(credential));
      }
      WriteAtomic(path, serializer.Serialize(stored));
    }
    catch
    {
      RemoveCredential(newCredential);
      throw;
    }
    RemoveCredential(oldCredential);
  }
}
/// <summary>
/// Modal settings form. Saved is set only after a successful validate-and-save.
/// </summary>
internal class SettingsDialog : Form
{
  private readonly String path;
  private readonly TextBox url = new TextBox(), key = new TextBox(), folder = new TextBox();
  private readonly CheckBox verbose = new CheckBox();
  private readonly Label error = new Label();
  internal UploaderSettings Saved;

  internal SettingsDialog(String settingsPath, UploaderSettings settings)
  {
    path = settingsPath;
    Text = "Field Atlas - Settings";
    ClientSize = new Size(620, 510);
    FormBorderStyle = FormBorderStyle.FixedDialog;
    MaximizeBox = false;
    MinimizeBox = false;
    ShowInTaskbar = false;
    StartPosition = FormStartPosition.CenterParent;
    AutoScaleDimensions = new SizeF(96F, 96F);
    AutoScaleMode = AutoScaleMode.Dpi;
    BackColor = Color.FromArgb(10, 15, 24);
    ForeColor = Color.FromArgb(228, 233, 240);
    Font = new Font("Segoe UI", 10.5F);
    AddLabel("CONNECTION SETTINGS", 24, 20, 570, 30, Color.FromArgb(255, 138, 31));
    url.Text = settings.Url; key.Text = settings.ApiKey;
    AddLabel("Local atlas and uploader run together on this PC.", 24, 64, 572, 28, ForeColor);
    Button("EDFA account and community sharing", 24, 110, 420, delegate { SoloDesktop.OpenPage(SoloDesktop.Origin + "#setup"); });
    AddLabel("Journal folder (blank uses the default Saved Games folder)", 24, 212, 572, 24, ForeColor);
    Field(folder, 24, 240, 468); folder.Text = settings.JournalPath;
    // The picker opens at the typed folder if it exists, otherwise at the default journal folder.
    Button("Browse", 504, 238, 92, delegate { using (FolderBrowserDialog dialog = new FolderBrowserDialog {
        Description = "Choose your Elite Dangerous journal folder",
        SelectedPath = Directory.Exists(folder.Text) ? folder.Text : UploaderSettings.DefaultJournal }) if (dialog.ShowDialog(this) == DialogResult.OK) folder.Text = dialog.SelectedPath; });
    AddLabel("Your key is protected by Windows for your user account.", 24, 284, 572, 24, Color.FromArgb(125, 139, 161));
    verbose.Text = "Verbose logging"; verbose.AccessibleName = "Verbose logging";
    verbose.Checked = settings.VerboseLogging; verbose.SetBounds(24, 316, 572, 28); Controls.Add(verbose);
    AddLabel("Daily diagnostic files in logs beside the client. Off by default.", 24, 346, 572, 24, Color.FromArgb(125, 139, 161));
    error.ForeColor = Color.FromArgb(244, 211, 94); error.SetBounds(24, 378, 572, 52); Controls.Add(error);
    // Registered as CancelButton, so Escape closes the form with Cancel.
    CancelButton = Button("Cancel", 332, 454, 100, delegate { DialogResult = DialogResult.Cancel; Close(); });
    // The doubled ampersand shows a single "&" instead of marking a keyboard mnemonic.
    Button save = Button("Save && connect", 448, 454, 148, delegate { SaveSettings(); });
    save.BackColor = Color.FromArgb(255, 138, 31);
    save.ForeColor = Color.FromArgb(7, 11, 18);
    save.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
    AcceptButton = save;
    url.AccessibleName = "Server address"; key.AccessibleName = "Personal upload key"; folder.AccessibleName = "Journal folder";
  }
  private void Field(TextBox field, int x, int y, int width)
  {
    field.SetBounds(x, y, width, 30); field.BackColor = Color.FromArgb(16, 24, 38); field.ForeColor = ForeColor; field.BorderStyle = BorderStyle.FixedSingle; Controls.Add(field);
  }
  private void AddLabel(string text, int x, int y, int w, int h, Color color)
  {
    Label label = new Label { Text = text, ForeColor = color }; label.SetBounds(x, y, w, h); Controls.Add(label);
  }
  /// <summary>
  /// Creates a flat, 34-pixel-high button, wires the action to Click and returns the button so
  /// callers can restyle it or assign it as Accept or Cancel.
  /// </summary>
  private Button Button(string text, int x, int y, int width, Action action)
  {
    Button b = new Button { Text = text, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(16, 24, 38), ForeColor = ForeColor };
    b.FlatAppearance.BorderColor = Color.FromArgb(51, 68, 94); b.SetBounds(x, y, width, 34);
    b.Click += delegate { action(); }; Controls.Add(b); return b;
  }
  /// <summary>
  /// Builds the candidate from trimmed fields, then validates it, checks that the log folder is
  /// writable when verbose logging is on, and saves. An exception of exactly type Exception shows
  /// its own message. Subclasses such as IOException or CryptographicException show the generic
  /// permissions text.
  /// </summary>
  internal bool SaveSettings()
  {
    UploaderSettings candidate = new UploaderSettings { Url = url.Text.Trim(), ApiKey = key.Text.Trim(), JournalPath = folder.Text.Trim(), VerboseLogging = verbose.Checked };
    try
    {
      candidate.Validate();
      if (candidate.VerboseLogging) UploaderLog.CheckDirectory();
      candidate.Save(path); Saved = candidate; DialogResult = DialogResult.OK; Close(); return true;
    }
    catch (Exception caught) { error.Text = caught.GetType() == typeof(Exception) ? caught.Message : "Settings could not be saved. Check local folder permissions."; return false; }
  }
  protected override void Dispose(bool disposing)
  {
    // Clears the key text when the form is disposed.
    if (disposing) key.Text = "";
    base.Dispose(disposing);
  }
}
/// <summary>
/// All mutable state is static and guarded by gate. The secrets set only grows for the life of the
/// process.
/// </summary>
internal static class UploaderLog
{
  private static readonly Object gate = new Object();
  private static readonly HashSet<String> secrets = new HashSet<String>();
  private static Boolean enabled;
  private static String folder, commander = "";
  /// <summary>
  /// Receives a warning once when a write fails. It is called outside the lock, so a handler may
  /// log or show UI without deadlocking.
  /// </summary>
  internal static Action<String> Failed = delegate {};
  private static Func<DateTime> clock = () => DateTime.Now;
  internal static void SetCommander(String name)
  {
    lock (gate)
    {
      // Makes the name file-name safe. For example, " Cmdr Nova! " becomes "cmdr nova!", then
      // "cmdr-nova-", then "cmdr-nova". The result is capped at 80 characters, and an empty result
      // makes Write use "unknown".
      commander = Regex.Replace((name ?? "").Trim().ToLowerInvariant(), @"[^\p{L}\p{Nd}._-]+", "-").Trim('.', '-');
      if (commander.Length > 80) commander = commander.Substring(0, 80);
    }
  }
  internal static String DefaultDirectory
  {
    get { return Path.Combine(SoloDesktop.DataRoot ?? AppDomain.CurrentDomain.BaseDirectory, "logs"); }
  }
  /// <summary>
  /// Creates the logs folder and writes and deletes a probe file, throwing if the folder is not
  /// writable.
  /// </summary>
  internal static void CheckDirectory()
  {
    String directory = DefaultDirectory; Directory.CreateDirectory(directory);
    String probe = Path.Combine(directory, ".write-test-" + Guid.NewGuid().ToString("N"));
    try { File.WriteAllText(probe, ""); } finally { if (File.Exists(probe)) File.Delete(probe); }
  }
  internal static void Configure(Boolean value, String secret, String directory = null, Func<DateTime> time = null)
  {
    // A null directory or clock resets to the defaults, so each call fully replaces the previous
    // setup apart from the accumulated secrets.
    lock (gate) { enabled = value; folder = directory ?? DefaultDirectory; clock = time ?? (() => DateTime.Now); if (!String.IsNullOrEmpty(secret)) secrets.Add(secret); }
    if (value) Write("logging", "Verbose logging enabled for client S-1.0.0. Daily files use local dates and timestamp offsets.");
  }
  internal static void Secret(String value)
  {
    if (!String.IsNullOrEmpty(value)) lock (gate) secrets.Add(value);
  }
  /// <summary>
  /// Runs only inside the lock, because the HashSet is not synchronised. Each secret is masked both
  /// raw and URL-escaped. Pattern rules then mask upload keys, bearer tokens and key-like fields,
  /// so "password": "abc" becomes "password": "[REDACTED]".
  /// </summary>
  private static String Redact(String value)
  {
    foreach (String secret in secrets)
      if (secret.Length > 0) value = value.Replace(secret, "[REDACTED]").Replace(Uri.EscapeDataString(secret), "[REDACTED]");
    value = Regex.Replace(value, "fa_journal_[A-Za-z0-9_-]{43}", "[REDACTED]");
    value = Regex.Replace(value, "(?i)(Bearer\\s+)[A-Za-z0-9._~+/-]+=*", "$1[REDACTED]");
    return Regex.Replace(value, "(?i)((?:api[_-]?key|access_token|refresh_token|password|protectedKey)\\s*[\"']?\\s*[:=]\\s*[\"']?)[^\\s\"'&,}]+", "$1[REDACTED]");
  }
  internal static void Write(String level, String message)
  {
    String warning = null;
    lock (gate)
    {
      // Returns without doing anything while logging is disabled, including after a failed write
      // has turned it off.
      if (!enabled) return;
      try
      {
        DateTime now = clock();
        Directory.CreateDirectory(folder);
        // One file per local date and commander, for example "field-atlas-…-cmdr-cmdr-nova.log".
        String path = Path.Combine(folder, "field-atlas-" + now.ToString("yyyy-MM-dd") + "-cmdr-" + (commander.Length > 0 ? commander : "unknown") + ".log");
        // Carriage returns are removed so that CRLF text splits into lines without stray
        // characters. Every line then gets its own timestamp, offset and level.
        String redacted = Redact(message ?? "").Replace("\r", "");
        StringBuilder lines = new StringBuilder();
        foreach (String line in redacted.Split('\n')) lines.Append(now.ToString("yyyy-MM-ddTHH:mm:ss.fffzzz")).Append(" [").Append(level).Append("] ").AppendLine(line);
        // Opens the file for append with FileShare.ReadWrite, so other readers or writers of the
        // file do not block logging.
        using (FileStream stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
        using (StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(false))) writer.Write(lines.ToString());
      }
      catch { enabled = false; warning = "Verbose logging stopped: the logs folder beside the client could not be written. Check space and permissions, then enable it again in Settings."; }
    }
    // The warning is raised after the lock is released.
    if (warning != null) Failed(warning);
  }
  /// <summary>
  /// Concatenation uses the exception's ToString, so the message and stack trace are logged,
  /// redacted like any other line.
  /// </summary>
  internal static void Exception(String operation, Exception error) { Write("error", operation + ": " + error); }
  /// <summary>
  /// The console line is printed even when file logging is disabled.
  /// </summary>
  internal static void ConsoleLine(String message) { Console.WriteLine(message); Write("info", message); }
}
