namespace LordeMex.Agent.Gui.Ui;

/// <summary>Saatin yanındaki simge: durum penceresi ve <see cref="GuiActions"/> menüsü.</summary>
internal sealed class TrayApp : ApplicationContext
{
    private readonly NotifyIcon _icon;
    private readonly StatusForm _status = new() { KeepAliveOnClose = true };

    public TrayApp(bool showWindow)
    {
        var menu = new ContextMenuStrip { Font = Theme.Body };
        menu.Items.Add("Durumu göster", null, (_, _) => ShowStatus());
        menu.Items.Add("Yeniden bağlan", null, (_, _) => GuiActions.Reconnect(_status));
        menu.Items.Add("Yeni bağlantı kodu…", null, (_, _) => GuiActions.EnterNewCode(_status));
        menu.Items.Add("Ayarları değiştir…", null, (_, _) => GuiActions.OpenSettings(_status));
        menu.Items.Add("Günlük klasörü", null, (_, _) => GuiActions.OpenLogs());
        menu.Items.Add("Paneli aç", null, (_, _) => GuiActions.OpenPanel());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Kapat", null, (_, _) => ExitThread());

        _icon = new NotifyIcon { Icon = Theme.AppIcon, Text = "LordeMex Ajanı", ContextMenuStrip = menu, Visible = true };
        _icon.DoubleClick += (_, _) => ShowStatus();

        if (showWindow) ShowStatus();
    }

    public void ShowStatus()
    {
        _status.RefreshStatus();
        WindowSignal.BringToFront(_status);
    }

    protected override void ExitThreadCore()
    {
        _icon.Visible = false;
        _status.KeepAliveOnClose = false;
        _status.Close();
        base.ExitThreadCore();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _icon.Dispose();
            _status.Dispose();
        }
        base.Dispose(disposing);
    }
}
