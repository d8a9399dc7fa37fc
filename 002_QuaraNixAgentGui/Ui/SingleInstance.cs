namespace LordeMex.Agent.Gui.Ui;

/// <summary>Adlı mutex ile tek kopya: ikinci açılış <see cref="Lock.IsFirst"/> = false görür.</summary>
internal static class SingleInstance
{
    public static Lock Acquire(string name, TimeSpan wait = default) => new(name, wait);

    /// <summary>Başka bir süreç bu kilidi tutuyor mu?</summary>
    public static bool IsHeld(string name)
    {
        using var probe = new Lock(name, TimeSpan.Zero);
        return !probe.IsFirst;
    }

    internal sealed class Lock : IDisposable
    {
        private readonly Mutex _mutex;

        public bool IsFirst { get; private set; }

        public Lock(string name, TimeSpan wait)
        {
            _mutex = new Mutex(false, name);
            try { IsFirst = _mutex.WaitOne(wait); }
            catch (AbandonedMutexException) { IsFirst = true; } // önceki sahibi çöktü
        }

        public void Dispose()
        {
            if (IsFirst) _mutex.ReleaseMutex();
            IsFirst = false;
            _mutex.Dispose();
        }
    }
}

/// <summary>Açık bir pencereyi başka bir süreçten öne getirmek için adlı olay.</summary>
internal static class WindowSignal
{
    /// <summary>Dinleyen varsa uyandırır; <paramref name="timeout"/> boyunca dinleyicinin açılmasını bekler.</summary>
    public static bool Signal(string name, TimeSpan timeout = default)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (true)
        {
            if (EventWaitHandle.TryOpenExisting(name, out var handle))
                using (handle)
                    return handle.Set();
            if (DateTime.UtcNow >= deadline) return false;
            Thread.Sleep(200);
        }
    }

    /// <summary>Her sinyalde <paramref name="action"/>'ı <paramref name="context"/> üzerinde (UI iş parçacığı) çalıştırır.</summary>
    public static IDisposable Listen(string name, SynchronizationContext? context, Action action) => new Listener(name, context, action);

    public static void BringToFront(Form form)
    {
        if (!form.Visible) form.Show();
        if (form.WindowState == FormWindowState.Minimized) form.WindowState = FormWindowState.Normal;
        form.TopMost = true; // başka uygulamanın önüne geçebilmek için kısa süre en üstte
        form.TopMost = false;
        form.Activate();
    }

    private sealed class Listener : IDisposable
    {
        private readonly EventWaitHandle _event;
        private readonly RegisteredWaitHandle _wait;

        public Listener(string name, SynchronizationContext? context, Action action)
        {
            _event = new EventWaitHandle(false, EventResetMode.AutoReset, name);
            _wait = ThreadPool.RegisterWaitForSingleObject(_event, (_, _) =>
            {
                if (context is null) action();
                else context.Post(_ => action(), null);
            }, null, Timeout.Infinite, false);
        }

        public void Dispose()
        {
            _wait.Unregister(null);
            _event.Dispose();
        }
    }
}
