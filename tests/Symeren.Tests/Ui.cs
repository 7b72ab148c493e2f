using System.Reflection;

/// <summary>Runs a form on its own STA thread and answers the dialogs it opens (message boxes and the folder dialog are forms under Mono).</summary>
static class Ui
{
    /// <summary>Each dialog that opens gets the next answer: given its text, the answer returns the button to click. Returns the dialogs' texts.</summary>
    public static List<string> Run(Form form, Action<Form> act, params Func<Form, string>[] answers)
    {
        var texts = new List<string>();
        // Windows Forms dialogs need an STA thread with its own message loop.
        var thread = new Thread(() =>
        {
            // The timer's tick also ends this thread's loop once the form is disposed.
            _Answering(form, texts, answers).Tick += (s, e) => { if (form.IsDisposed) Application.ExitThread(); };
            form.Shown += (s, e) => act(form);
            Application.Run(form);
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        // After 60 s the form is closed on its own thread, and the method waits up to 10 s more.
        // The texts collected so far are returned either way.
        if (!thread.Join(TimeSpan.FromSeconds(60)))
        {
            form.BeginInvoke(new Action(form.Close));
            thread.Join(TimeSpan.FromSeconds(10));
        }
        return texts;
    }

    /// <summary>Answers the dialogs that a running form opens, on its thread; dispose to stop.</summary>
    public static IDisposable AnswerOn(Form form, List<string> texts, params Func<Form, string>[] answers) =>
        (IDisposable)form.Invoke(new Func<IDisposable>(() => _Answering(form, texts, answers)));

    static System.Windows.Forms.Timer _Answering(Form form, List<string> texts, Func<Form, string>[] answers)
    {
        var queue = new Queue<Func<Form, string>>(answers);
        var timer = new System.Windows.Forms.Timer { Interval = 200 };
        timer.Tick += (s, e) =>
        {
            // The list is copied because clicking a button closes its dialog and changes
            // OpenForms.
            foreach (var dialog in Application.OpenForms.Cast<Form>().Where(f => f != form && f.Visible && f.Modal).ToList())
            {
                // Mono's message box keeps its text in a private field, so other dialogs fall back
                // to their Text.
                string text = dialog.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(dialog) as string ?? dialog.Text;
                // The list is locked because the test thread reads it too.
                lock (texts) texts.Add(text);
                // Once the answers run out, each dialog gets Cancel.
                string button = queue.Count > 0 ? queue.Dequeue()(dialog) : "Cancel";
                // If no button has that text, the dialog stays open, and it is recorded and
                // answered again on the next tick.
                dialog.Controls.OfType<Button>().FirstOrDefault(b => b.Text == button)?.PerformClick();
            }
        };
        timer.Start();
        return timer;
    }

    public static Func<Form, string> Answer(string button, Action? before = null) => _ => { before?.Invoke(); return button; };

    /// <summary>Picks the folder in the folder dialog's tree, then OK.</summary>
    public static Func<Form, string> Folder(string path) => dialog =>
    {
        var tree = dialog.Controls.Cast<Control>().First(c => c.GetType().Name == "FolderBrowserTreeView");
        tree.GetType().GetProperty("SelectedPath", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance)!.SetValue(tree, path);
        return "OK";
    };

    /// <summary>Types the path into the file dialog, then Open.</summary>
    public static Func<Form, string> File(string path) => dialog =>
    {
        // Takes the last control whose type is exactly ComboBox, searching the dialog's controls
        // and their direct children.
        dialog.Controls.Cast<Control>().SelectMany(c => c.Controls.Cast<Control>().Prepend(c)).OfType<ComboBox>().Last(c => c.GetType() == typeof(ComboBox)).Text = path;
        return "Open";
    };

    public static T Field<T>(object o, string name) => (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(o);
}
