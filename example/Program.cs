using System;
using System.Threading;
using System.Windows.Forms;
using org.talbetec.dispatching;

namespace org.talbetec.dispatching.example
{
    /// <summary>
    /// Opens a form and, from a worker thread, gets one task per command-line word onto the UI thread;
    /// a last task closes the form.
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static int Main(string[] words)
        {
            Form form = new Form();
            form.Text = "Dispatcher example";
            Label label = new Label();
            label.Dock = DockStyle.Fill;
            form.Controls.Add(label);
            Thread ui = Thread.CurrentThread;
            Dispatcher.InitDispatcher();
            form.Shown += (sender, e) => new Thread(() =>
            {
                foreach (string word in words)
                {
                    Dispatcher.invoke(() =>
                    {
                        label.Text = word;
                        Console.WriteLine(word + (Thread.CurrentThread == ui ? " (UI thread)" : " (not the UI thread)"));
                    });
                }
                Dispatcher.invoke(form.Close);
            }).Start();
            Application.Run(form);
            return 0;
        }
    }
}
