using System.Reflection;

/// <summary>Runs a form on its own STA thread and answers the dialogs it opens (message boxes and the folder dialog are forms under Mono).</summary>
static class Ui
{
    /// <summary>Each dialog that opens gets the next answer: given its text, the answer returns the button to click. Returns the dialogs' texts.</summary>
    public static List<string> Run(Form form, Action<Form> act, params Func<string, string>[] answers)
    {
        var texts = new List<string>();
        var queue = new Queue<Func<string, string>>(answers);
        var thread = new Thread(() =>
        {
            var timer = new System.Windows.Forms.Timer { Interval = 200 };
            timer.Tick += (s, e) =>
            {
                foreach (var dialog in Application.OpenForms.Cast<Form>().Where(f => f != form && f.Visible).ToList())
                {
                    string text = dialog.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(dialog) as string ?? dialog.Text;
                    texts.Add(text);
                    string button = queue.Count > 0 ? queue.Dequeue()(text) : "Cancel";
                    dialog.Controls.OfType<Button>().FirstOrDefault(b => b.Text == button)?.PerformClick();
                }
                if (form.IsDisposed) Application.ExitThread();
            };
            form.Shown += (s, e) => act(form);
            timer.Start();
            Application.Run(form);
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        if (!thread.Join(TimeSpan.FromSeconds(60)))
        {
            form.BeginInvoke(new Action(form.Close));
            thread.Join(TimeSpan.FromSeconds(10));
        }
        return texts;
    }

    public static Func<string, string> Answer(string button, Action? before = null) => _ => { before?.Invoke(); return button; };

    /// <summary>Picks the folder in the folder dialog's tree, then OK.</summary>
    public static Func<string, string> Folder(string path) => _ =>
    {
        var tree = Application.OpenForms.Cast<Form>().Last().Controls.Cast<Control>().First(c => c.GetType().Name == "FolderBrowserTreeView");
        tree.GetType().GetProperty("SelectedPath", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance)!.SetValue(tree, path);
        return "OK";
    };

    public static T Field<T>(object o, string name) => (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(o);
}
