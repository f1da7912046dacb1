/*
 * Builds a diagnostic report on a local client installation and either writes it as indented JSON
 * to a new file from the command line or shows it in a window that can save and refresh it.
 * Collect records the OS, screens and DPI, then reads a two-line version pointer under the install
 * root, finds that version's executable, hashes it with SHA-256 and compares the hash to the one
 * in the pointer. It records the outcome as a status string in the report's "client" dictionary.
 * CheckPath vets every path before it is touched, ToJson re-indents the serializer's compact
 * output, and WriteNew will not replace an existing file. Main uses command-line mode when any
 * argument is given and the window otherwise.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal static class Diagnostics
{
    /// <summary>
    /// Thrown only by CheckPath, so Collect can report path violations as their own status before
    /// the general catch handles everything else.
    /// </summary>
    sealed class UnsafePathException : Exception { }

    internal const string ToolVersion = "1.0.0";

    internal static string DefaultRoot
    {
        // The install location is Programs\Runelanes under the user's local application data
        // folder. The form always uses it, and Main uses it unless --install-root is given.
        get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Runelanes"); }
    }

    /// <summary>
    /// Each early return leaves a status showing how far the checks got. The status starts as
    /// NotInstalled and stays that way when the root directory does not exist.
    /// </summary>
    internal static Dictionary<string, object> Collect(string root)
    {
        var report = new Dictionary<string, object>();
        report["schemaVersion"] = 1;
        report["toolVersion"] = ToolVersion;
        report["createdUtc"] = DateTime.UtcNow.ToString("o");
        report["windowsVersion"] = Environment.OSVersion.Version.ToString();
        report["operatingSystem64Bit"] = Environment.Is64BitOperatingSystem;
        var screens = new List<object>();
        foreach (var screen in Screen.AllScreens)
            screens.Add(new Dictionary<string, object> { { "width", screen.Bounds.Width }, { "height", screen.Bounds.Height }, { "primary", screen.Primary } });
        report["screens"] = screens;
        // The desktop handle (IntPtr.Zero) gives the system DPI, rounded to a whole value such as
        // 96 or 144.
        using (var graphics = Graphics.FromHwnd(IntPtr.Zero))
            report["reportedSystemDpi"] = Math.Round(graphics.DpiX);

        var client = new Dictionary<string, object>();
        client["integrityScope"] = "Runelanes.exe only; no certificate trust assessment";
        client["status"] = "NotInstalled";
        report["client"] = client;

        try
        {
            // The root is normalized first so that CheckPath's prefix test compares like with
            // like. A malformed root throws here and ends as InstallationUnreadable.
            root = Path.GetFullPath(root);
            if (!Directory.Exists(root)) return report;
            var pointer = Path.Combine(root, "current-version.txt");
            // This check runs before File.Exists, so a redirected pointer file is never opened.
            CheckPath(root, pointer);
            if (!File.Exists(pointer)) { client["status"] = "VersionPointerMissing"; return report; }
            if (new FileInfo(pointer).Length > 4096L) { client["status"] = "InvalidVersionPointer"; return report; }
            var lines = File.ReadAllLines(pointer, Encoding.UTF8);
            // The pointer must have exactly two lines: a version such as 1.2.3 or 1.2.3-beta.1,
            // and 64 hex digits. The ".." test matters because the suffix class allows dots, so
            // "1.2.3-.." would otherwise match and climb out of versions.
            if (lines.Length != 2 || lines[0].Length > 64 || lines[0].Contains("..") ||
                !Regex.IsMatch(lines[0], @"^\d{1,3}\.\d{1,3}\.\d{1,3}(?:-[A-Za-z0-9.-]+)?$") ||
                !Regex.IsMatch(lines[1], "^[a-fA-F0-9]{64}$")) { client["status"] = "InvalidVersionPointer"; return report; }
            var executable = Path.Combine(root, "versions", lines[0], "Runelanes.exe");
            // The version line becomes a path segment, so the composed path is checked against the
            // root again.
            CheckPath(root, executable);
            // The version is stored before the existence check, so it still appears in the report
            // when the executable is missing.
            client["version"] = lines[0];
            if (!File.Exists(executable)) { client["status"] = "ClientExecutableMissing"; return report; }
            // The cap is 256 MiB (268,435,456 bytes); larger files are not hashed.
            if (new FileInfo(executable).Length > 256L * 1024 * 1024) { client["status"] = "ClientExecutableTooLarge"; return report; }
            string hash;
            using (var stream = File.OpenRead(executable))
            using (var sha = SHA256.Create())
                hash = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
            client["executableSha256"] = hash;
            // The case-insensitive comparison accepts an upper-case hash in the pointer file.
            client["status"] = string.Equals(lines[1], hash, StringComparison.OrdinalIgnoreCase) ? "VersionPointerMatches" : "ClientHashMismatch";
        }
        catch (UnsafePathException) { client["status"] = "UnsafeInstallationPath"; }
        catch (Exception) { client["status"] = "InstallationUnreadable"; }
        return report;
    }

    /// <summary>
    /// Throws UnsafePathException if the normalized path falls outside root. Appending the
    /// separator stops sibling matches: a root of C:\A would otherwise accept C:\AB\x. It also
    /// throws if any existing component, walking from the path itself up to the volume root, is a
    /// reparse point such as a symlink or junction. That walk includes folders above the install
    /// root.
    /// </summary>
    static void CheckPath(string root, string path)
    {
        var full = Path.GetFullPath(path);
        if (!full.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new UnsafePathException();
        // Path.GetDirectoryName returns null at the volume root, which ends the loop.
        for (var current = full; !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
            if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new UnsafePathException();
    }

    /// <summary>
    /// Pretty-prints with a small state machine over the characters, using two spaces per nesting
    /// level. Inside string literals every character is copied as is. A backslash marks the next
    /// character as escaped, so \" does not end the string and braces or commas inside values are
    /// left alone. For example, {"a":1} becomes {, then   "a": 1, then } on separate lines.
    /// </summary>
    internal static string ToJson(Dictionary<string, object> report)
    {
        var compact = new JavaScriptSerializer().Serialize(report);
        var result = new StringBuilder();
        var quoted = false;
        var escaped = false;
        var indent = 0;
        foreach (var ch in compact)
        {
            if (quoted)
            {
                result.Append(ch);
                if (escaped) escaped = false;
                else if (ch == '\\') escaped = true;
                else if (ch == '"') quoted = false;
                continue;
            }
            if (ch == '"') { quoted = true; result.Append(ch); continue; }
            // The level is increased before writing the indent, so a member's contents are
            // indented one level deeper than its opening bracket.
            if (ch == '{' || ch == '[') { result.Append(ch).AppendLine(); result.Append(' ', ++indent * 2); continue; }
            // The level is reduced before writing the indent, so the closing bracket lines up with
            // the line that opened it.
            if (ch == '}' || ch == ']') { result.AppendLine(); result.Append(' ', --indent * 2).Append(ch); continue; }
            if (ch == ',') { result.Append(ch).AppendLine().Append(' ', indent * 2); continue; }
            if (ch == ':') { result.Append(": "); continue; }
            result.Append(ch);
        }
        // The output ends with a newline.
        return result.AppendLine().ToString();
    }

    /// <summary>
    /// FileMode.CreateNew throws IOException if the file already exists. The text is written as
    /// UTF-8 without a byte order mark.
    /// </summary>
    internal static void WriteNew(string path, string report)
    {
        using (var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        using (var writer = new StreamWriter(output, new UTF8Encoding(false)))
            writer.Write(report);
    }

    /// <summary>
    /// Accepted forms are --report-output FILE and --report-output FILE --install-root DIR. Exit
    /// codes are 2 for wrong arguments, 1 for any failure while collecting or writing, and 0 for
    /// success.
    /// </summary>
    [STAThread]
    static int Main(string[] args)
    {
        if (args.Length > 0)
        {
            try
            {
                if (args.Length != 2 && args.Length != 4) return 2;
                if (args[0] != "--report-output") return 2;
                var root = DefaultRoot;
                if (args.Length == 4)
                {
                    if (args[2] != "--install-root") return 2;
                    root = args[3];
                }
                WriteNew(args[1], ToJson(Collect(root)));
                return 0;
            }
            catch { return 1; }
        }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new DiagnosisForm());
        return 0;
    }

    /// <summary>
    /// Window mode: shows the summary and the JSON preview, and saves the previewed text on
    /// request.
    /// </summary>
    sealed class DiagnosisForm : Form
    {
        string json;
        readonly TextBox preview = new TextBox();
        readonly Label summary = new Label();
        readonly Label status = new Label();

        internal DiagnosisForm()
        {
            float scale;
            using (var graphics = Graphics.FromHwnd(IntPtr.Zero))
                scale = graphics.DpiX / 96.0f;
            // Pixel sizes are scaled by hand from 96 DPI, which is why AutoScaleMode is None. At
            // 144 DPI the scale is 1.5, so device(760) gives 1140.
            Func<int, int> device = value => (int)Math.Round(value * scale);
            Text = "Runelanes Diagnosehilfe";
            AutoScaleMode = AutoScaleMode.None;
            ClientSize = new Size(device(760), device(670));
            MinimumSize = new Size(device(620), device(560));
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Segoe UI", 10.0f);
            BackColor = Color.FromArgb(7, 19, 29);
            ForeColor = Color.FromArgb(225, 231, 232);
            // Six rows: title, summary, note, preview (taking the remaining height), status line
            // and buttons.
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(device(24)), ColumnCount = 1, RowCount = 6 };
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, device(58)));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, device(78)));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, device(76)));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, device(32)));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, device(52)));
            var title = new Label { Text = "RUNELANES  /  DIAGNOSE", Dock = DockStyle.Fill, AutoSize = false, Font = new Font("Segoe UI", 18.0f, FontStyle.Bold), ForeColor = Color.FromArgb(217, 181, 113), TextAlign = ContentAlignment.MiddleLeft };
            summary.Dock = DockStyle.Fill;
            summary.AutoSize = false;
            summary.TextAlign = ContentAlignment.MiddleLeft;
            var note = new Label { Dock = DockStyle.Fill, AutoSize = false, Text = "Version, Dateiprüfsumme, Windows-Version und Bildschirmgrößen.\nKeine Kontodaten oder Protokolle. Der Bericht bleibt auf deinem Gerät.", ForeColor = Color.FromArgb(174, 190, 197) };
            preview.Dock = DockStyle.Fill;
            preview.ReadOnly = true;
            preview.Multiline = true;
            preview.WordWrap = true;
            preview.ScrollBars = ScrollBars.Vertical;
            preview.Font = new Font("Consolas", 10.0f);
            preview.BackColor = Color.FromArgb(16, 34, 45);
            preview.ForeColor = ForeColor;
            preview.BorderStyle = BorderStyle.FixedSingle;
            preview.AccessibleName = "Vorschau des Diagnoseberichts";
            status.Dock = DockStyle.Fill;
            status.AutoSize = false;
            status.ForeColor = Color.FromArgb(99, 200, 213);
            status.TextAlign = ContentAlignment.MiddleLeft;
			status.AccessibleRole = AccessibleRole.StaticText;
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false };
            // The form's dark BackColor is reused as the text color on the gold button.
            var save = new Button { Text = "Bericht speichern", Width = device(180), Height = device(42), BackColor = Color.FromArgb(217, 181, 113), ForeColor = BackColor, FlatStyle = FlatStyle.Flat, Margin = new Padding(device(3)) };
            var refresh = new Button { Text = "Erneut prüfen", Width = device(148), Height = device(42), BackColor = Color.FromArgb(16, 34, 45), ForeColor = ForeColor, FlatStyle = FlatStyle.Flat, Margin = new Padding(device(12), device(3), device(3), device(3)) };
            save.Click += Save;
            refresh.Click += (sender, args) => RefreshReport();
            buttons.Controls.Add(save);
            buttons.Controls.Add(refresh);
            layout.Controls.Add(title, 0, 0);
            layout.Controls.Add(summary, 0, 1);
            layout.Controls.Add(note, 0, 2);
            layout.Controls.Add(preview, 0, 3);
            layout.Controls.Add(status, 0, 4);
            layout.Controls.Add(buttons, 0, 5);
            Controls.Add(layout);
            // The report is filled in once at construction, so the preview is never empty.
            RefreshReport();
        }

        /// <summary>
        /// Always checks DefaultRoot. It caches the JSON in json so that Save writes exactly the
        /// text shown in the preview.
        /// </summary>
        void RefreshReport()
        {
            var report = Collect(DefaultRoot);
            var client = (Dictionary<string, object>)report["client"];
            var version = client.ContainsKey("version") ? (string)client["version"] : "nicht erkannt";
            var state = (string)client["status"];
            // Maps each status string set in Collect to the German summary sentence shown in the
            // window.
            var labels = new Dictionary<string, string> {
                { "VersionPointerMatches", "Startdatei passt zur installierten Versionsangabe." },
                { "ClientHashMismatch", "Startdatei weicht von der installierten Versionsangabe ab." },
                { "NotInstalled", "Keine Standardinstallation gefunden." },
                { "VersionPointerMissing", "Die installierte Versionsangabe fehlt." },
                { "InvalidVersionPointer", "Die installierte Versionsangabe ist ungültig." },
                { "ClientExecutableMissing", "Die Startdatei fehlt." },
                { "UnsafeInstallationPath", "Die Installation enthält eine Dateiumleitung; Prüfung ausgelassen." },
                { "InstallationUnreadable", "Die Installation konnte nicht gelesen werden." },
				{ "ClientExecutableTooLarge", "Die Startdatei ist ungewöhnlich groß; Prüfung ausgelassen." }
            };
            summary.Text = "Installierte Version: " + version + "\n" + labels[state];
            json = ToJson(report);
            preview.Text = json;
            status.Text = "Prüfe die Vorschau, bevor du den Bericht weitergibst.";
        }

        /// <summary>
        /// Writes the cached JSON from the last refresh, not a fresh report. Because WriteNew uses
        /// CreateNew, choosing an existing file raises IOException and shows a message asking for a
        /// new name, even after the overwrite prompt is confirmed.
        /// </summary>
        void Save(object sender, EventArgs args)
        {
            using (var dialog = new SaveFileDialog())
            {
                dialog.Title = "Diagnosebericht speichern";
                dialog.Filter = "JSON-Bericht (*.json)|*.json";
                dialog.DefaultExt = "json";
                dialog.AddExtension = true;
                // The suggested name uses local time, for example
                // Runelanes-Diagnose-20240131-142005.json.
                dialog.FileName = "Runelanes-Diagnose-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".json";
                dialog.OverwritePrompt = true;
                dialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                dialog.RestoreDirectory = true;
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                try { WriteNew(dialog.FileName, json); status.Text = "Bericht gespeichert. Er wurde nicht versendet."; }
                catch (IOException) { MessageBox.Show(this, "Die Datei ist bereits vorhanden oder kann nicht geschrieben werden. Wähle einen neuen Dateinamen.", "Runelanes", MessageBoxButtons.OK, MessageBoxIcon.Information); }
                catch { MessageBox.Show(this, "Der Bericht konnte nicht gespeichert werden. Wähle einen anderen Speicherort.", "Runelanes", MessageBoxButtons.OK, MessageBoxIcon.Information); }
            }
        }
    }
}
