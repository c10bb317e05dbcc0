using System.Windows.Forms;

namespace WinScraper.Tests;

/// <summary>Runs form tests on a Windows Forms thread (under Xvfb) and finds what the forms show.</summary>
internal static class Ui
{
    /// <summary>The one Windows Forms thread of the test run, as a program has one.</summary>
    private static readonly Lazy<SynchronizationContext> UiThread = new(() =>
    {
        SynchronizationContext? context = null;
        using var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            context = new WindowsFormsSynchronizationContext();
            SynchronizationContext.SetSynchronizationContext(context);
            ready.Set();
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        return context!;
    });

    /// <summary>Runs <paramref name="body"/> on the UI thread and waits for it; the forms it left open are closed after it.</summary>
    public static void Run(Func<Task> body)
    {
        var done = new TaskCompletionSource<bool>();
        UiThread.Value.Post(async _ =>
        {
            try
            {
                await body();
                done.SetResult(true);
            }
            catch (Exception ex)
            {
                done.SetException(ex);
            }
            finally
            {
                foreach (var form in Application.OpenForms.Cast<Form>().ToList()) form.Dispose();
            }
        }, null);
        if (!done.Task.Wait(TimeSpan.FromMinutes(2))) throw new TimeoutException("The form test did not finish.");
    }

    /// <summary>Waits (pumping messages) until <paramref name="condition"/> holds.</summary>
    public static async Task Until(Func<bool> condition, int timeoutMs = 60000)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("The form never reached the expected state.");
            await Task.Delay(20);
        }
    }

    public static IEnumerable<Control> All(Control root)
        => root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    public static T Named<T>(Control root, string name) where T : Control => (T)root.Controls.Find(name, true).Single();

    /// <summary>The visible control of type <typeparamref name="T"/> showing <paramref name="text"/>.</summary>
    public static T Showing<T>(Control root, string text) where T : Control
        => All(root).OfType<T>().Single(c => c.Text == text);

    public static bool Shows(Control root, string text) => All(root).Any(c => c.Visible && c.Text == text);

    /// <summary>Waits for a message box (a form of its own on Mono) and closes it.</summary>
    public static async Task CloseMessageBox()
    {
        Form? box = null;
        await Until(() => (box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name.Contains("MessageBox"))) is not null);
        box!.Close();
    }
}
