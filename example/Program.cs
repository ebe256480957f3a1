/*
 * Opens a window whose panel the engine draws into, loads the level named by the first
 * command-line argument, then lets a 40 ms timer update and render the scene on each tick. Typed
 * keys become camera moves and mouse clicks go to the engine, and the status label shows the
 * camera after each move. The engine is started and bound to the panel in OnLoad before the level
 * loads, and released when the form closes.
 */
using System;
using System.Windows.Forms;
using PerunWrapper;

namespace PerunWrapper.Example
{
    /// <summary>
    /// A viewport on the engine: loads the level named on the command line, drives frames on a
    /// timer and moves the camera with the keys of PerunDLL.CAMERAMOVE (w s d a t g h f).
    /// </summary>
    public class ViewportForm : Form
    {
        private Panel viewport = new Panel();
        private Label status = new Label();
        private Timer timer = new Timer();
        private string level;

        public ViewportForm(string level)
        {
            this.level = level;
            Text = "PerunWrapper example";
            // Lets the form see key presses before the focused child control does, so OnKeyPress
            // gets them even when the panel has focus.
            KeyPreview = true;
            viewport.Dock = DockStyle.Fill;
            status.Dock = DockStyle.Bottom;
            Controls.Add(viewport);
            Controls.Add(status);
            timer.Interval = 40;
            // A time of 0 makes SceneUpdate take the elapsed time from the engine's own clock, as
            // the frame-timing test checks.
            timer.Tick += (sender, e) => { PerunDLL.SceneUpdate(0); PerunDLL.Render(true); };
            viewport.MouseDown += (sender, e) => PerunDLL.Click(e.X, e.Y, (int)ModifierKeys);
            viewport.Resize += (sender, e) => PerunDLL.UpdateViewportSize();
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            PerunDLL.StartEngine();
            PerunDLL.InitEngine(viewport, false, true);
            PerunDLL.LoadLevel(level);
            timer.Start();
            ShowCamera();
        }

        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            // The typed character code is used directly as the CAMERAMOVE value, moving one unit
            // per key press.
            PerunDLL.CameraMove((PerunDLL.CAMERAMOVE)e.KeyChar, 1f);
            ShowCamera();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // The timer stops first so that no tick calls into the engine after Release.
            timer.Stop();
            PerunDLL.Release();
            base.OnFormClosed(e);
        }

        private unsafe void ShowCamera()
        {
            float x, y, z, lookX, lookY, lookZ;
            PerunDLL.GetCameraPosition(&x, &y, &z);
            PerunDLL.GetCameraLookAt(&lookX, &lookY, &lookZ);
            status.Text = string.Format("Camera at {0} {1} {2}, looking at {3} {4} {5}", x, y, z, lookX, lookY, lookZ);
        }

        [STAThread]
        public static void Main(string[] args)
        {
            Application.Run(new ViewportForm(args[0]));
        }
    }
}
