/*
 * Puts a notification-area icon in front of MainWindow: its menu, double-click and balloon click
 * all call back into the window to show it, check now or exit, and Notify shows balloon messages.
 * The NotifyIcon is visible from construction until Dispose hides and releases it.
 */
using System;
using System.Drawing;
using System.Windows;
using WinForms = System.Windows.Forms;

namespace AlroFen.Updater.Views;

/// <summary>System tray icon with a small context menu.</summary>
public sealed class TrayIcon : IDisposable
{
    private readonly WinForms.NotifyIcon _icon;

    public TrayIcon(MainWindow window)
    {
        _icon = new WinForms.NotifyIcon
        {
            Text = "FLUGSTROM 650 Updater",
            Visible = true,
        };

        var resource = Application.GetResourceStream(
            new Uri("pack://application:,,,/Assets/app.ico"));
        if (resource != null) using (var stream = resource.Stream) _icon.Icon = new Icon(stream);

        var menu = new WinForms.ContextMenuStrip();
        menu.Items.Add("Open FLUGSTROM 650 Updater", null, (_, _) => window.ShowFromTray());
        // Showing the window first lets the user watch the check; CheckNowAsync returns without
        // checking when a check or install is already running.
        menu.Items.Add("Check for updates now", null, async (_, _) =>
        {
            window.ShowFromTray();
            await window.CheckNowAsync();
        });
        menu.Items.Add(new WinForms.ToolStripSeparator());
        menu.Items.Add("Exit", null, (_, _) => window.ExitApp());
        _icon.ContextMenuStrip = menu;

        _icon.DoubleClick += (_, _) => window.ShowFromTray();
        _icon.BalloonTipClicked += (_, _) => window.ShowFromTray();
    }

    public void Notify(string title, string text)
    {
        // 8000 is the balloon timeout in milliseconds; the info icon is used for every message.
        _icon.ShowBalloonTip(8000, title, text, WinForms.ToolTipIcon.Info);
    }

    public void Dispose()
    {
        _icon.Visible = false;
        _icon.Dispose();
    }
}
