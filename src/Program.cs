/*
 * A Windows Forms launcher that starts a bundled Python backend on a fixed loopback port, waits
 * until it is ready, opens its dashboard and stops it again, with one copy allowed per user
 * session. Main holds a named mutex to turn away a second copy, then runs the Controller form.
 * BeginStart checks the runtime and the port, picks a model from the local model server on port
 * 11434, and spawns the backend with its output appended to a log file. A 750 ms timer drives
 * Tick, which notices when the backend exits, enforces a 120-second readiness deadline, and opens
 * the dashboard once a status file and two HTTP probes agree. StopOwned asks the backend to exit
 * by writing a per-run signal file and kills it only after a timeout.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

internal static class Program {
    [STAThread]
    private static void Main() {
        bool created;
        // The mutex stays owned until Application.Run returns, and created is false when another
        // process already holds the name; the Local\ prefix limits this to the current session.
        using (var mutex = new Mutex(true, @"Local\JarvinAI.Release.1", out created)) {
            if (!created) {
                MessageBox.Show("Jarvin è già avviato. Usa la finestra di controllo esistente.", "JARVIN AI");
                return;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Controller());
        }
    }
}

internal class Controller : Form {
    private const int Port = 18765;
    private const string Url = "http://127.0.0.1:18765";
    private readonly string app;
    private readonly string home;
    private string data, docs, stopFile, log;
    private Process server;
    /// <summary>
    /// pending is true from a successful spawn until readiness is confirmed; stopping makes Tick
    /// return early while StopOwned runs; opening blocks a second dashboard launch while one is in
    /// progress.
    /// </summary>
    private bool pending, stopping, opening;
    private DateTime started;
    /// <summary>
    /// The output and error handlers run on thread-pool threads, so appends to the shared log file
    /// go through this lock.
    /// </summary>
    private readonly object logLock = new object();
    private Label status;
    private Button start, stop, open;
    private Timer timer;

    public Controller() {
        app = AppDomain.CurrentDomain.BaseDirectory;
        home = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JarvinAI");
        Text = "JARVIN AI — Controllo";
        Width = 590; Height = 310;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(22, 16, 36);
        ForeColor = Color.White;
        Font = new Font("Segoe UI", 10);
        data = Path.Combine(home, "Data"); docs = Path.Combine(home, "Documenti");
        Directory.CreateDirectory(data); Directory.CreateDirectory(docs);
        log = Path.Combine(data, "launcher.log");
        var title = new Label { Text = "JARVIN AI  /  MARK VII", Left = 20, Top = 18, Width = 530, Height = 36, Font = new Font("Segoe UI", 19, FontStyle.Bold), ForeColor = Color.MediumPurple };
        Controls.Add(title);
        status = new Label { Text = "Pronto per avviare il motore locale.", Left = 20, Top = 65, Width = 535, Height = 65 };
        Controls.Add(status);
        start = Make("Avvia", 20, 135, 125, delegate { BeginStart(); });
        stop = Make("Arresta", 155, 135, 125, delegate { StopOwned(); });
        open = Make("Apri Jarvin", 290, 135, 140, delegate { OpenDashboard(); });
        Make("Documenti", 20, 185, 125, delegate { Process.Start(docs); });
        Make("Registro", 155, 185, 125, delegate { if (File.Exists(log)) Process.Start("notepad.exe", Quote(log)); });
        Make("Esci", 290, 185, 140, delegate { Close(); });
        var credit = new Label { Text = "Personalizzazione di Paolo Verdi · Studio Esempio\nBasato su OpenJarvis · Apache 2.0", Left = 20, Top = 232, Width = 540, Height = 40, ForeColor = Color.Silver };
        Controls.Add(credit);
        stop.Enabled = false; open.Enabled = false;
        timer = new Timer(); timer.Interval = 750; timer.Tick += delegate { Tick(); };
        timer.Start();
        // FormClosing stops the timer before StopOwned, so Tick cannot act on a server that is
        // being torn down.
        Shown += delegate { BeginStart(); };
        FormClosing += delegate { timer.Stop(); StopOwned(); };
    }

    private Button Make(string text, int x, int y, int w, EventHandler click) {
        var b = new Button { Text = text, Left = x, Top = y, Width = w, Height = 36, FlatStyle = FlatStyle.Flat, ForeColor = Color.White, BackColor = Color.FromArgb(46, 34, 72) };
        b.Click += click; Controls.Add(b); return b;
    }

    private static string Quote(string s) { return "\"" + s + "\""; }

    private void Log(string text) {
        // A null line is what the redirected streams deliver when they close, so it is dropped;
        // write failures are swallowed.
        if (text == null) return;
        try { lock (logLock) { File.AppendAllText(log, DateTime.Now.ToString("s") + " " + text + Environment.NewLine); } } catch { }
    }

    private static string Get(string url, int ms) {
        var req = (HttpWebRequest)WebRequest.Create(url);
        // Setting the proxy to null sends loopback requests directly; the timeout bounds both the
        // connection and the reads, and a failed or error response throws.
        req.Timeout = ms; req.ReadWriteTimeout = ms; req.Proxy = null;
        using (var response = req.GetResponse()) using (var reader = new StreamReader(response.GetResponseStream())) return reader.ReadToEnd();
    }

    /// <summary>
    /// Prefers an exact name match, otherwise returns the first non-empty name in list order: for
    /// names "", "a", "qwen2.5:14b" it returns "qwen2.5:14b", and for "", "a", "b" it returns "a".
    /// An unreachable server or an empty list throws, and BeginStart reports the error.
    /// </summary>
    private static string Model() {
        var tags = new JavaScriptSerializer().Deserialize<ModelList>(Get("http://127.0.0.1:11434/api/tags", 2500));
        string fallback = null;
        foreach (var model in tags.models ?? new ModelInfo[0]) {
            if (string.IsNullOrEmpty(model.name)) continue;
            if (model.name == "qwen2.5:14b") return model.name;
            if (fallback == null) fallback = model.name;
        }
        if (fallback == null) throw new Exception("Nessun modello Ollama installato. Installa un modello prima di avviare Jarvin.");
        return fallback;
    }

    private void BeginStart() {
        // Ignores the request while a start is in flight or a backend is already owned.
        if (pending || server != null) return;
        start.Enabled = false; pending = true; stopping = false; status.Text = "Controllo Ollama e porta locale...";
        try {
            string py = Path.Combine(app, "runtime", "python.exe");
            if (!File.Exists(py)) throw new Exception("Runtime Python assente: reinstallare il pacchetto.");
            // Binding and releasing the port only probes that nothing else listens there now; it
            // is freed again before the backend binds it.
            var listener = new TcpListener(IPAddress.Loopback, Port);
            try { listener.Start(); } catch (SocketException) { throw new Exception("Porta 18765 occupata. Chiudi la sessione di sviluppo di Jarvin o il servizio che la usa."); }
            finally { listener.Stop(); }
            string model = Model();
            // The model name is placed inside a quoted command-line argument, so a quote or line
            // break would break the argument list.
            if (model.IndexOfAny(new char[] { '"', '\r', '\n' }) >= 0) throw new Exception("Nome modello non valido.");
            // A fresh GUID per run means a leftover signal file from an earlier run cannot stop
            // the new backend.
            stopFile = Path.Combine(data, "stop-" + Guid.NewGuid().ToString("N") + ".signal");
            var info = new ProcessStartInfo(py, "-I -X utf8 " + Quote(Path.Combine(app, "release_server.py")) + " serve --host 127.0.0.1 --port " + Port + " --engine ollama --model " + Quote(model));
            info.WorkingDirectory = data; info.UseShellExecute = false; info.CreateNoWindow = true;
            info.RedirectStandardOutput = true; info.RedirectStandardError = true;
            StringDictionary env = info.EnvironmentVariables;
            env["OPENJARVIS_HOME"] = data; env["JARVIN_DOCUMENTS_DIR"] = docs; env["JARVIN_STOP_FILE"] = stopFile;
            env["OLLAMA_HOST"] = "http://127.0.0.1:11434"; env["OPENJARVIS_NO_UPDATE_CHECK"] = "1";
            // Removing the inherited config variable keeps the backend on the data folder set
            // through OPENJARVIS_HOME.
            env.Remove("OPENJARVIS_CONFIG"); env["PYTHONUTF8"] = "1";
            Log("Avvio Jarvin, modello " + model);
            var process = new Process(); process.StartInfo = info;
            process.OutputDataReceived += delegate(object s, DataReceivedEventArgs e) { Log(e.Data); };
            process.ErrorDataReceived += delegate(object s, DataReceivedEventArgs e) { Log(e.Data); };
            if (!process.Start()) throw new Exception("Avvio backend non riuscito.");
            // The asynchronous readers may only begin after Start has succeeded; the process is
            // recorded first so Tick and StopOwned can see it.
            server = process; process.BeginOutputReadLine(); process.BeginErrorReadLine();
            // started is the reference for the 120-second deadline checked in Tick.
            started = DateTime.UtcNow; stop.Enabled = true; status.Text = "Avvio motore: " + model + "...";
        } catch (Exception e) { pending = false; start.Enabled = true; status.Text = "Avvio non riuscito: " + e.Message; Log(e.ToString()); }
    }

    private void Tick() {
        if (server == null || stopping) return;
        if (server.HasExited) {
            // Covers both a crash during startup and an exit after readiness, and resets the
            // buttons so a new start is possible.
            int code = server.ExitCode; server.Dispose(); server = null; pending = false; start.Enabled = true; stop.Enabled = false; open.Enabled = false;
            status.Text = "Backend arrestato (codice " + code + "). Consulta il registro.";
            return;
        }
        if (!pending) return;
        // StopOwned sets its own status text, which this line then replaces with the timeout
        // message; at 750 ms per tick that is about 160 attempts.
        if ((DateTime.UtcNow - started).TotalSeconds > 120) { StopOwned(); status.Text = "Backend non pronto entro 120 secondi. Consulta il registro."; return; }
        try {
            // A missing or half-written file, a parse error or an HTTP failure all fall into the
            // empty catch, and the check simply repeats on the next tick.
            string raw = File.ReadAllText(Path.Combine(data, "server.json"));
            var info = new JavaScriptSerializer().DeserializeObject(raw) as Dictionary<string, object>;
            // server.json must report this very process's id and the expected port, so a file left
            // by an earlier or different backend is ignored.
            if (info == null || !info.ContainsKey("pid") || Convert.ToInt32(info["pid"]) != server.Id || !info.ContainsKey("port") || Convert.ToInt32(info["port"]) != Port) return;
            if (!Get(Url + "/health", 500).Contains("ok")) return;
            if (!Get(Url + "/v1/jarvin/system", 700).StartsWith("{")) return;
            // pending is cleared before calling OpenDashboard because that method refuses to run
            // while pending is true.
            pending = false; open.Enabled = true; status.Text = "Backend online. I documenti rimangono nella tua cartella locale.";
            OpenDashboard();
        } catch { }
    }

    private void OpenDashboard() {
        if (opening || server == null || server.HasExited || pending) return;
        opening = true;
        try {
            // Looks in the 32-bit Program Files folder first, then the 64-bit one; if found, the
            // page opens as an app window with its own profile under home, otherwise the system's
            // default handler opens the URL.
            string edge = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Microsoft\\Edge\\Application\\msedge.exe");
            if (!File.Exists(edge)) edge = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Microsoft\\Edge\\Application\\msedge.exe");
            if (File.Exists(edge)) {
                Process.Start(new ProcessStartInfo(edge, "--app=" + Url + "/command --user-data-dir=" + Quote(Path.Combine(home, "BrowserProfile")))
                    { UseShellExecute = false });
            } else Process.Start(new ProcessStartInfo(Url + "/command") { UseShellExecute = true });
        } catch (Exception e) { status.Text = "Apri manualmente " + Url + "/command. " + e.Message; }
        finally { opening = false; }
    }

    private void StopOwned() {
        // Clearing pending and setting stopping makes Tick skip its work while the shutdown
        // proceeds.
        stopping = true; pending = false; open.Enabled = false; stop.Enabled = false;
        if (server != null) {
            try {
                if (!server.HasExited) {
                    // The backend receives this path through JARVIN_STOP_FILE. The UI thread then
                    // blocks for up to 15 seconds, plus up to 3 more after a kill.
                    File.WriteAllText(stopFile, "stop");
                    if (!server.WaitForExit(15000)) { Log("Timeout arresto: termino esclusivamente il processo creato dal launcher."); server.Kill(); server.WaitForExit(3000); }
                }
            } catch (Exception e) { Log(e.ToString()); }
            finally { server.Dispose(); server = null; }
        }
        // Deletes the signal file even when the backend exited on its own; errors are ignored.
        try { if (stopFile != null && File.Exists(stopFile)) File.Delete(stopFile); } catch { }
        start.Enabled = true; stopping = false; status.Text = "Jarvin arrestato. I tuoi dati sono conservati.";
    }

    /// <summary>
    /// The lowercase property names match the keys in the tags JSON, {"models":[{"name":...}]},
    /// which JavaScriptSerializer maps by name.
    /// </summary>
    public class ModelList { public ModelInfo[] models { get; set; } }
    public class ModelInfo { public string name { get; set; } }
}
