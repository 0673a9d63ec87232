/*
 * Shows the update in a small window: once the window is on screen, the worker runs on a
 * background thread and reports progress through UpdateProgress. The worker ends the run through
 * ShowMessageAndExit, which shows an optional message and closes the window. If the user closes
 * the window first, the worker is asked to stop its threads. The constructor must wire the form
 * and the exit callback into the worker before the window is shown, because the worker starts only
 * from the Shown handler.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace TorbeTra
{
    public partial class Form1 : Form
    {
        private AutoUpdateWorker m_worker;

        public Form1(AutoUpdateWorker worker)
        {
            InitializeComponent();
            m_worker = worker;
            m_worker.SetForm(this);
            m_worker.showMsgAndExitApp = ShowMessageAndExit;
            Shown += Form1_Shown;
            FormClosed += Form1_FormClosed;
        }

        private void ShowMessageAndExit(String msg)
        {
            if (!IsHandleCreated) // the window was closed already
            {
                return;
            }
            // Invoke, not BeginInvoke: the window is closed before the worker goes on (to Application.Exit)
            Invoke(new MethodInvoker(delegate
            {
                // An empty message closes the window without showing a dialog.
                if (msg != "")
                {
                    MessageBox.Show(msg, Text);
                }
                Close();
            }));
        }

        private void UpdateProgress(float progress, String msg)
        {
            if (!IsHandleCreated) // the download threads may still report after the window was closed
            {
                return;
            }
            BeginInvoke(new MethodInvoker(delegate
            {
                // The progress is a fraction from 0 to 1; for example, 0.25 with the default
                // Maximum of 100 gives a Value of 25.
                progressBar.Value = (int)(progress * progressBar.Maximum);
                statusLabel.Text = msg;
            }));
        }

        private void Form1_Shown(object sender, EventArgs e)
        {
            // Starting the work on Shown keeps the message loop free to paint the window and its
            // progress; as a background thread, it does not keep the process alive once the window
            // has closed.
            Thread worker = new Thread(() => m_worker.RunAutoUpdate(UpdateProgress));
            worker.IsBackground = true;
            worker.Start();
        }

        private void Form1_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Stopping is only asked for when the worker has not finished yet, which covers a
            // window closed by the user during the update.
            if (!m_worker.IsFinished())
            {
                m_worker.StopAllThreads();
            }
        }
    }
}
