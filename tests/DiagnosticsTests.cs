/*
 * The tests drive Diagnostics in three ways: they call its non-public Main by reflection, they
 * open its nested DiagnosisForm window, and they call the static Collect, WriteNew and ToJson
 * helpers. xUnit builds a new instance for each test, so each test gets its own random temp
 * directory, which is created in the constructor and deleted in Dispose. MakeInstall fills that
 * directory with a version pointer and a client executable whose hashes agree. The window tests
 * read private fields of the form by name, so renaming those fields breaks them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Xunit;

public sealed class DiagnosticsTests : IDisposable
{
    readonly string temp = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

    public DiagnosticsTests() { Directory.CreateDirectory(temp); }

    /// <summary>
    /// The recursive delete also removes the report files and fake installs that tests leave
    /// behind.
    /// </summary>
    public void Dispose() { Directory.Delete(temp, true); }

    /// <summary>
    /// Lays out an install as Collect reads it: current-version.txt names 1.0.0 and the SHA-256 of
    /// versions/1.0.0/Runelanes.exe, which holds the given text.
    /// </summary>
    static string MakeInstall(string root, string executable)
    {
        Directory.CreateDirectory(Path.Combine(root, "versions", "1.0.0"));
        File.WriteAllText(Path.Combine(root, "versions", "1.0.0", "Runelanes.exe"), executable);
        // The pointer format is the version on the first line and the lowercase hex SHA-256 on the
        // second, each ending in a newline.
        File.WriteAllText(Path.Combine(root, "current-version.txt"), "1.0.0\n" + Sha256(executable) + "\n");
        return root;
    }

    static string Sha256(string text)
    {
        using (var sha = SHA256.Create())
            return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLowerInvariant();
    }

    static int RunMain(params string[] args)
    {
        // The array is wrapped in object[] so it reaches Main as its single string[] parameter,
        // instead of being spread out as separate arguments.
        return (int)typeof(Diagnostics).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args });
    }

    static T Field<T>(Form form, string name)
    {
        // GetField returns null for an unknown name, so a wrong field name fails here with a
        // NullReferenceException.
        return (T)form.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
    }

    static IEnumerable<Control> Descendants(Control parent)
    {
        // The walk is depth-first, listing each child before its own descendants, so buttons
        // nested inside panels are found too.
        return parent.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(Descendants(child)));
    }

    /// <summary>Opens the window on an install below XDG_DATA_HOME, where Mono puts DefaultRoot.</summary>
    Form ShowWindow()
    {
        MakeInstall(Path.Combine(temp, "Programs", "Runelanes"), "client");
        // The variable is process-wide and is set before the form is created, so the form's check
        // sees the install made above.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", temp);
        // Passing true lets Activator use the nested type's non-public parameterless constructor.
        var form = (Form)Activator.CreateInstance(typeof(Diagnostics).GetNestedType("DiagnosisForm", BindingFlags.NonPublic), true);
        form.Show();
        return form;
    }

    [Fact]
    public void CommandLineWritesNewReport()
    {
        var root = MakeInstall(Path.Combine(temp, "root"), "client");
        var file = Path.Combine(temp, "report.json");
        // Main returns 0 when the report is written and 1 when the output file already exists, and
        // in that case the file is left unchanged.
        Assert.Equal(0, RunMain("--report-output", file, "--install-root", root));
        var report = File.ReadAllText(file);
        Assert.Contains("\"status\": \"VersionPointerMatches\"", report);
        Assert.Contains("\"version\": \"1.0.0\"", report);
        Assert.Contains("\"executableSha256\": \"" + Sha256("client") + "\"", report);
        Assert.Equal(1, RunMain("--report-output", file, "--install-root", root));
        Assert.Equal(report, File.ReadAllText(file));
        // The file already exists here, yet Main returns 2, so the unknown --root option is
        // rejected before any write is attempted.
        Assert.Equal(2, RunMain("--report-output", file, "--root", root));
    }

    [Fact]
    public void WindowShowsAndRechecksInstall()
    {
        using (var form = ShowWindow())
        {
            Assert.Equal("Installierte Version: 1.0.0\nStartdatei passt zur installierten Versionsangabe.", Field<Label>(form, "summary").Text);
            Assert.Contains("\"status\": \"VersionPointerMatches\"", Field<TextBox>(form, "preview").Text);
            // Changing the executable after the window opens shows that the button runs the check
            // again rather than reusing the first result.
            File.WriteAllText(Path.Combine(temp, "Programs", "Runelanes", "versions", "1.0.0", "Runelanes.exe"), "changed");
            Descendants(form).OfType<Button>().Single(button => button.Text == "Erneut prüfen").PerformClick();
            Assert.Equal("Installierte Version: 1.0.0\nStartdatei weicht von der installierten Versionsangabe ab.", Field<Label>(form, "summary").Text);
            Assert.Contains("\"executableSha256\": \"" + Sha256("changed") + "\"", Field<TextBox>(form, "preview").Text);
        }
    }

    [Fact]
    public void SaveWritesPreviewToNewFileOnly()
    {
        using (var form = ShowWindow())
        {
            var json = Field<string>(form, "json");
            Assert.Equal(Field<TextBox>(form, "preview").Text, json);
            var file = Path.Combine(temp, "report.json");
            Diagnostics.WriteNew(file, json);
            // The bytes are compared with UTF-8 without a byte-order mark, so WriteNew must not
            // prepend one.
            Assert.Equal(new UTF8Encoding(false).GetBytes(json), File.ReadAllBytes(file));
            // A second write to an existing path throws, and the first content survives.
            Assert.Throws<IOException>(() => Diagnostics.WriteNew(file, "{}"));
            Assert.Equal(json, File.ReadAllText(file));
        }
    }

    [Theory]
    [InlineData("no root", "NotInstalled")]
    [InlineData("no pointer", "VersionPointerMissing")]
    [InlineData("1.0.0\n", "InvalidVersionPointer")]
    [InlineData("1.2.3-..\nHASH\n", "InvalidVersionPointer")]
    [InlineData("large pointer", "InvalidVersionPointer")]
    [InlineData("no executable", "ClientExecutableMissing")]
    [InlineData("other executable", "ClientHashMismatch")]
    [InlineData("linked versions", "UnsafeInstallationPath")]
    [InlineData("large executable", "ClientExecutableTooLarge")]
    public void CollectReportsStatus(string change, string expected)
    {
        var root = MakeInstall(Path.Combine(temp, "root"), "client");
        var pointer = Path.Combine(root, "current-version.txt");
        var executable = Path.Combine(root, "versions", "1.0.0", "Runelanes.exe");
        switch (change)
        {
            case "no root": root = Path.Combine(temp, "missing"); break;
            case "no pointer": File.Delete(pointer); break;
            // Over the 4096-byte bound and larger than any string, so reading it would fail.
            case "large pointer": using (var stream = File.OpenWrite(pointer)) stream.SetLength(4L << 30); break;
            case "no executable": File.Delete(executable); break;
            case "other executable": File.WriteAllText(executable, "changed"); break;
            case "linked versions":
                Directory.Move(Path.Combine(root, "versions"), Path.Combine(temp, "versions"));
                // The symlink is made with ln, so this case needs a Unix-like system with ln on
                // the PATH.
                System.Diagnostics.Process.Start("ln", "-s " + Path.Combine(temp, "versions") + " " + Path.Combine(root, "versions")).WaitForExit();
                break;
            // SetLength makes the file 256 MiB plus one byte without writing any content.
            case "large executable": using (var stream = File.OpenWrite(executable)) stream.SetLength((256L << 20) + 1); break;
            // Here "1.0.0\n" has no hash line, and "1.2.3-..\nHASH\n" has a valid hash but a
            // version containing "..".
            default: File.WriteAllText(pointer, change.Replace("HASH", Sha256("client"))); break;
        }
        var client = (Dictionary<string, object>)Diagnostics.Collect(root)["client"];
        Assert.Equal(expected, client["status"]);
        // On a mismatch, the report carries the hash of the file actually on disk.
        if (expected == "ClientHashMismatch") Assert.Equal(Sha256("changed"), client["executableSha256"]);
    }

    [Theory]
    [InlineData("a\\\"}{[,:", "{\n  \"value\": \"a\\\\\\\"}{[,:\",\n  \"next\": 1\n}\n")]
    // null stands for an empty list.
    [InlineData(null, "{\n  \"value\": [\n    \n  ],\n  \"next\": 1\n}\n")]
    public void ToJsonIndentsOutsideStrings(string text, string expected)
    {
        var report = new Dictionary<string, object> { { "value", text ?? (object)new List<object>() }, { "next", 1 } };
        // Line endings are normalised so the test holds on any platform. The first case checks
        // that the quote and backslash are escaped and that brackets, commas and colons inside a
        // string are not indented as structure.
        Assert.Equal(expected.Replace("\n", Environment.NewLine), Diagnostics.ToJson(report));
    }
}
