/*
 * Runs the Controller window through reflection in xUnit tests, giving each test a fresh temporary
 * data folder through XDG_DATA_HOME and a python3 process running ollama.py with the chosen model
 * names. A test starts that script with Ollama, then creates the form with Show, then pumps window
 * events with Until until the status label or a button shows the expected step. Private fields
 * such as "status" and "server" are read by reflection. Dispose closes the form, kills the script,
 * restores PATH and deletes the folder, so Ollama must always run before Show.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// Ports 18765 and 11434 are fixed, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ControllerTests : IDisposable {
    /// <summary>
    /// A random GUID suffix keeps each test's data folder apart from every other run.
    /// </summary>
    private readonly string xdg = Path.Combine(Path.GetTempPath(), "jarvin-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Saved at construction so Dispose can restore PATH after the notepad test puts its own folder
    /// first.
    /// </summary>
    private readonly string path = Environment.GetEnvironmentVariable("PATH");
    private Process ollama;
    private Form form;

    // Each test gets its own data folder: under Mono, LocalApplicationData is XDG_DATA_HOME.
    public ControllerTests() { Environment.SetEnvironmentVariable("XDG_DATA_HOME", xdg); }

    public void Dispose() {
        if (form != null) { form.Close(); form.Dispose(); }
        if (ollama != null) { ollama.Kill(); ollama.WaitForExit(); }
        Environment.SetEnvironmentVariable("PATH", path);
        // Errors from the delete are swallowed so cleanup can never fail a test.
        try { Directory.Delete(xdg, true); } catch { }
    }

    /// <summary>
    /// Quoting each argument lets an empty model name still reach the script as its own argument.
    /// </summary>
    private static string Quote(string s) { return "\"" + s.Replace("\"", "\\\"") + "\""; }
    private string Data(string name) { return Path.Combine(xdg, "JarvinAI", "Data", name); }

    // Starts the Ollama stand-in with these model names and waits for its first line.
    private void Ollama(params string[] models) {
        string args = string.Join(" ", new[] { Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ollama.py") }.Concat(models).Select(Quote));
        ollama = Process.Start(new ProcessStartInfo("python3", args) { UseShellExecute = false, RedirectStandardOutput = true });
        // Blocks until the script prints one line, so Show only runs after the script has produced
        // output.
        ollama.StandardOutput.ReadLine();
    }

    /// <summary>
    /// Passing true lets Activator use a non-public constructor of the type found by its
    /// assembly-qualified name.
    /// </summary>
    private void Show() { form = (Form)Activator.CreateInstance(Type.GetType("Controller, JarvinAI"), true); form.Show(); }
    private T Field<T>(string name) { return (T)form.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form); }
    private string Status { get { return Field<Label>("status").Text; } }
    private Button Button(string text) { return form.Controls.OfType<Button>().Single(b => b.Text == text); }

    // Pumps the window's events until the condition holds or 30 s pass.
    private void Until(Func<bool> done) {
        var end = DateTime.UtcNow.AddSeconds(30);
        // The test thread owns the form, so without DoEvents its queued messages would not be
        // processed while waiting.
        while (!done() && DateTime.UtcNow < end) { Application.DoEvents(); Thread.Sleep(50); }
        // Checks once more after the loop so a timeout fails with the current status text in the
        // message.
        Assert.True(done(), "Stato: " + Status);
    }

    /// <summary>
    /// Treats an enabled "Apri Jarvin" button as ready and returns the id of the process held in
    /// the server field.
    /// </summary>
    private int Ready() { Until(() => Button("Apri Jarvin").Enabled); return Field<Process>("server").Id; }

    private static bool Alive(int pid) {
        // GetProcessById throws ArgumentException when no process has that id, which counts as not
        // alive.
        try { return !Process.GetProcessById(pid).HasExited; } catch (ArgumentException) { return false; }
    }

    [Fact]
    public void StartsBackendByItselfAndGetsReady() {
        // Given an empty name, llama3 and qwen2.5:14b, the log must show that qwen2.5:14b was
        // picked.
        Ollama("", "llama3", "qwen2.5:14b"); Show(); Ready();
        string log = File.ReadAllText(Data("launcher.log"));
        Assert.Contains("Avvio Jarvin, modello qwen2.5:14b", log);
        Assert.Contains("Serving ollama engine", log);
        // Under Mono the dashboard can't be opened, so the ready step ends in the manual hint.
        Assert.Matches("^(Backend online|Apri manualmente http://127.0.0.1:18765/command)", Status);
    }

    [Fact]
    public void TakesFirstNamedModelWithoutThePreferredOne() {
        Ollama("", "llama3", "mistral"); Show();
        Until(() => Status.StartsWith("Avvio motore"));
        Assert.Equal("Avvio motore: llama3...", Status);
    }

    [Fact]
    public void StopEndsBackendAndRemovesStopFile() {
        Ollama("llama3"); Show(); int pid = Ready();
        Button("Arresta").PerformClick();
        Assert.False(Alive(pid));
        // Data("") yields the Data folder itself, so this checks that no stop-* file is left
        // there.
        Assert.Empty(Directory.GetFiles(Data(""), "stop-*"));
        Assert.DoesNotContain("Timeout arresto", File.ReadAllText(Data("launcher.log")));
        Assert.StartsWith("Jarvin arrestato", Status);
    }

    [Fact]
    public void ClosingTheWindowStopsBackend() {
        Ollama("llama3"); Show(); int pid = Ready();
        form.Close();
        Assert.False(Alive(pid));
    }

    [Fact]
    public void LogButtonHandsLogToNotepad() {
        string bin = Path.Combine(xdg, "bin"), output = Path.Combine(xdg, "notepad.out");
        Directory.CreateDirectory(bin);
        // This script writes its first argument to notepad.out, so the test can see which path the
        // button passed.
        File.WriteAllText(Path.Combine(bin, "notepad.exe"), "#!/bin/sh\necho \"$1\" > " + output + "\n");
        Process.Start("chmod", "+x " + Path.Combine(bin, "notepad.exe")).WaitForExit();
        // The colon separator means this PATH form only works on Unix-like systems.
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        Ollama("llama3"); Show();
        Until(() => Status.StartsWith("Avvio motore"));
        Button("Registro").PerformClick();
        Until(() => File.Exists(output) && File.ReadAllText(output).Length > 0);
        Assert.Equal(Data("launcher.log"), File.ReadAllText(output).Trim());
    }

    [Theory]
    [InlineData("Nessun modello Ollama installato", false, "")]
    [InlineData("Nome modello non valido.", false, "a\"b")]
    [InlineData("Porta 18765 occupata", true, "llama3")]
    [InlineData("Avvio non riuscito: ", false)]
    public void FailedStartLeavesNoBackend(string message, bool portTaken, params string[] models) {
        if (models.Length > 0) Ollama(models);
        var listener = new TcpListener(IPAddress.Loopback, 18765);
        // Holding port 18765 makes the start fail; the finally block frees the port even when
        // Until fails.
        if (portTaken) listener.Start();
        try { Show(); Until(() => Status.StartsWith("Avvio non riuscito")); } finally { listener.Stop(); }
        Assert.Contains(message, Status);
        Assert.True(Button("Avvia").Enabled);
        Assert.Null(Field<Process>("server"));
    }

    [Fact]
    public void BackendEndingByItselfIsReported() {
        Ollama("llama3"); Show();
        // Killing the backend directly makes it exit without Arresta, so the controller must
        // notice the exit on its own.
        Process.GetProcessById(Ready()).Kill();
        Until(() => Status.StartsWith("Backend arrestato (codice"));
        Assert.True(Button("Avvia").Enabled);
    }
}
