using System;
using System.Drawing;
using System.Windows.Forms;

namespace ZalnoTia.CardReport
{
    /// <summary>
    /// The tool's one window. The report starts as soon as the window is
    /// shown; when it is saved, the stream test is offered and then the chip
    /// check is run, each added to the same report.
    /// </summary>
    internal sealed class MainWindow : Form
    {
        private readonly ReportRun _run;
        private readonly Label _status = new();
        private readonly TextBox _log = new();
        private readonly Button _button = new();

        private bool _running;
        private bool _closing;
        // 0 while the report runs, 1 while the stream test runs, 2 after.
        private int _stage;

        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainWindow());
        }

        public MainWindow()
        {
            // The run tells from its own threads.
            _run = new ReportRun(e =>
            {
                if (IsHandleCreated && !IsDisposed) BeginInvoke(new Action(() => Tell(e)));
            });

            Text = "ZalnoTia Card Report " + ReportRun.Version;
            Font = SystemFonts.MessageBoxFont!;
            AutoScaleDimensions = new(96, 96);
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new(560, 360);
            StartPosition = FormStartPosition.CenterScreen;

            _status.Bounds = new(20, 16, 520, 40);
            _status.Text = "Starting the report...";
            Controls.Add(_status);

            _log.Bounds = new(20, 64, 520, 236);
            _log.Multiline = true;
            _log.ReadOnly = true;
            _log.ScrollBars = ScrollBars.Vertical;
            Controls.Add(_log);

            _button.Bounds = new(436, 314, 104, 30);
            _button.Text = "&Stop";
            _button.Click += (s, e) =>
            {
                if (_running) _run.Stop();
                else Close();
            };
            Controls.Add(_button);

            Shown += (s, e) => Start(_run.StartReport);

            // A run that is closed on is stopped, and the window closes when the run has ended,
            // so that the report says how it ended.
            FormClosing += (s, e) =>
            {
                if (!_running) return;
                _closing = true;
                _run.Stop();
                e.Cancel = true;
            };
        }

        private void Start(Action start)
        {
            _running = true;
            _button.Text = "&Stop";
            start();
        }

        private void Tell(RunEvent e)
        {
            switch (e.Kind)
            {
                case RunEvent.Kinds.Step:
                    _status.Text = e.Text;
                    Log(e.Text);
                    return;
                case RunEvent.Kinds.Detail:
                    Log(e.Text);
                    return;
                case RunEvent.Kinds.Waiting:
                    _status.Text = "Waiting for the driver to answer: " + e.Text;
                    Log(_status.Text);
                    return;
                case RunEvent.Kinds.Finished:
                    Log("The report is saved: " + e.Path);
                    if (!string.IsNullOrEmpty(e.Text)) Log(e.Text);
                    break;
                case RunEvent.Kinds.Failed:
                    Log("The run stopped: " + e.Text + " The report is saved: " + e.Path);
                    break;
                case RunEvent.Kinds.TimedOut:
                    Log("The driver did not answer during \"" + e.Text + "\". The report is saved: " + e.Path
                        + ". Run the tool again: that step is left out next time.");
                    break;
            }

            _running = false;
            if (_closing)
            {
                Close();
                return;
            }
            _status.Text = "Done. Please send the report to " + ReportRun.WebPage;
            _button.Text = "&Close";
            if (e.Kind == RunEvent.Kinds.Finished) Next();
        }

        // After the report, the stream test when the user starts it; after that, the chip check.
        private void Next()
        {
            if (_stage == 0)
            {
                _stage = 1;
                if (_run.CanTestStream)
                {
                    var choices = _run.InputChoices;
                    using var question = new StreamQuestion(choices, _run.CurrentInput(choices));
                    if (question.ShowDialog(this) == DialogResult.OK)
                    {
                        var chosen = question.Chosen;
                        Start(() => _run.StartStreamTest(chosen));
                        return;
                    }
                }
            }
            if (_stage == 1)
            {
                _stage = 2;
                if (_run.CanCheckChips) Start(_run.StartChipCheck);
            }
        }

        private void Log(string text) => _log.AppendText(text + Environment.NewLine);
    }
}
